/*
 * Event data for a fired trigger: the config and trigger ids, a string map of data, and a cancel
 * flag.
 */
using System;
using System.Collections.Generic;

namespace Dorvetra.IntegrationAgent.Extensibility
{
    public class TriggerEventArgs : EventArgs
    {
        #region Data Members

        private bool _cancel = false;

        #endregion

        #region Properties

        public string ConfigId { get; set; }

        public string TriggerId { get; set; }

        public IDictionary<string, string> Data { get; set; }

        /// <summary>
        /// Once set to true, Cancel stays true. For example, if one handler sets it to true and a
        /// later handler sets it to false, it remains true, so any handler can veto the event.
        /// </summary>
        public bool Cancel
        {
            get { return _cancel; }
            set
            {
                // Only allow false to become true
                if (!_cancel)
                    _cancel = value;
            }
        }

        #endregion
    }
}
