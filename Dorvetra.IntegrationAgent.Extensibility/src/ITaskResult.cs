/*
 * The outcome of one task run: a success flag, text, and the run's task data.
 */
using System;

namespace Dorvetra.IntegrationAgent.Extensibility
{
    public interface ITaskResult
    {
        #region Properties

        Boolean Success { get; set; }
        String ResultText { get; set; }
        ITaskData Data { get; set; }

        #endregion
    }
}
