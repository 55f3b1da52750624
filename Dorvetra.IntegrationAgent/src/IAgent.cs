namespace Dorvetra.IntegrationAgent
{
    /// <summary>
    /// The agent as started by the console program and by the Windows service.
    /// </summary>
    public interface IAgent
    {
        void Start(string applicationPath, bool consoleMode, bool export = false);
        void Shutdown();
    }
}
