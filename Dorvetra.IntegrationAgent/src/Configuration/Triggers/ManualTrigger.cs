/*
 * Fires only when Fire is called directly, and only while started and not paused. When Fire gets
 * no data it passes the settings given to Initialize instead. Start, Pause, Continue and Stop just
 * set or clear the active flag, and no resources are held.
 */
using System;
using System.Collections.Generic;
using Dorvetra.IntegrationAgent.Extensibility;


namespace Dorvetra.IntegrationAgent.Configuration.Triggers
{
    public class ManualTrigger : ITriggerInstance
    {
        private string _configId;
        private string _triggerId;
        /// <summary>
        /// Kept by reference and used as the fallback data for Fire.
        /// </summary>
        private IDictionary<string, string> _settings;
        private bool _isActive;



        public void Initialize(string configId, string triggerId, IDictionary<string, string> settings,
            IConfigSettings configSettings)
        {
            this._configId = configId;
            this._triggerId = triggerId;
            this._settings = settings;
            this._isActive = false;
        }

        public event EventHandler<TriggerEventArgs> Fired;

        public bool IsActive
        {
            get { return this._isActive; }
        }

        public bool Start()
        {
            this._isActive = true;
            return true;
        }

        public void Pause()
        {
            this._isActive = false;
        }

        public void Continue()
        {
            this._isActive = true;
        }

        public bool Fire(IDictionary<string, string> data)
        {
            if (IsActive && Fired != null)
            {
                // A null argument is replaced with the trigger's own settings, so the event's Data
                // is never null unless those settings were null.
                if (data == null) data = _settings;

                TriggerEventArgs e = new TriggerEventArgs()
                {
                    ConfigId = this._configId,
                    TriggerId = this._triggerId,
                    Data = data
                };
                Fired(this, e);

                return true;
            }

            return false;
        }

        public void Stop()
        {
            this._isActive = false;
        }
    }
}
