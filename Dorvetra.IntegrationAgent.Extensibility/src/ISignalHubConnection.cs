namespace Dorvetra.IntegrationAgent.Extensibility
{
    public interface ISignalHubConnection
    {
        /// <summary>
        /// Registers a trigger instance to watch the connection for invoked events for the specified trigger (based on triggerId)
        /// </summary>
        void EnlistTrigger(string triggerId, ITriggerInstance triggerInstance);

        /// <summary>
        /// Returns whether the hub connection started.
        /// </summary>
        bool Start();

        /// <summary>
        /// Returns whether the call to the hub method succeeded.
        /// </summary>
        bool Invoke(string method, params object[] args);
    }
}
