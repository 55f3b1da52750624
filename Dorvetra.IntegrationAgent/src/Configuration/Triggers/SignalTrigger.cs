/*
 * Registers itself with the configuration's signal hub connection during Initialize, and is fired
 * through Fire. ttl and retrydelay are read as integers and exposed as TTL and RetryDelay. Fire
 * reports false when a handler sets Cancel.
 */
using System;
using System.Collections.Generic;
using Dorvetra.IntegrationAgent.Extensibility;


namespace Dorvetra.IntegrationAgent.Configuration.Triggers
{
    public class SignalTrigger : ITriggerInstance
    {
        private string _configId;
        private string _triggerId;
        private bool _isStopped;
        private bool _isActive;
        private int _ttl;
        private int _retryDelay;

        public void Initialize(string configId, string triggerId, IDictionary<string, string> settings, IConfigSettings config)
        {
            _configId = configId;
            _triggerId = triggerId;

            // Missing keys leave the values at 0, and int.Parse throws on non-numeric text.
            if (settings.ContainsKey("ttl")) _ttl = int.Parse(settings["ttl"]);
            if (settings.ContainsKey("retrydelay")) _retryDelay = int.Parse(settings["retrydelay"]);

            // Registration happens before Start, so a Fire arriving earlier returns false until
            // the trigger is started.
            config.GetSignalHubConnection().EnlistTrigger(triggerId, this);
        }

        public int TTL
        {
            get { return _ttl; }
        }

        public int RetryDelay
        {
            get { return _retryDelay; }
        }

        /// <summary>
        /// Set only by Stop and never cleared, not even by a later Start.
        /// </summary>
        public bool IsStopped
        {
            get { return _isStopped; }
        }

        public bool IsActive
        {
            get { return _isActive; }
        }

        public bool Start()
        {
            _isActive = true;
            return _isActive;
        }

        public void Pause()
        {
            _isActive = false;
        }

        public void Continue()
        {
            _isActive = true;
        }

        public void Stop()
        {
            _isStopped = true;
            _isActive = false;
        }

        public event EventHandler<TriggerEventArgs> Fired;

        public bool Fire(IDictionary<string, string> data)
        {
            if (!IsActive || Fired == null)
                return false;

            var triggerEventArgs = new TriggerEventArgs {ConfigId = _configId, TriggerId = _triggerId, Data = data};

            Fired(this, triggerEventArgs);

            // Handlers run synchronously, so setting Cancel to true in any of them makes Fire
            // return false even though the event was raised.
            return !triggerEventArgs.Cancel;
        }
    }
}
