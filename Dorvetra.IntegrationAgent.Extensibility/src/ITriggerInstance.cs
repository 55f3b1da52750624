/*
 * An event source that starts a task. A caller calls Initialize with the config and trigger ids,
 * then calls Start, and can later call Pause, Continue or Stop. Fire raises the Fired event with
 * the given data.
 */
using System;
using System.Collections.Generic;

namespace Dorvetra.IntegrationAgent.Extensibility
{
    public interface ITriggerInstance
    {
        #region Properties

        bool IsActive { get; }

        #endregion

        #region Events

        /// <summary>
        /// Handlers receive a TriggerEventArgs, which carries a Cancel flag.
        /// </summary>
        event EventHandler<TriggerEventArgs> Fired;

        #endregion

        #region Methods

        void Initialize(string configId, string triggerId, IDictionary<string, string> settings,
            IConfigSettings configSettings);

        bool Start();

        void Pause();

        void Continue();

        bool Fire(IDictionary<string, string> data);

        void Stop();

        #endregion
    }
}
