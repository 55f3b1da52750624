/*
 * The state a task run carries: results gathered per action and the task being run.
 */
using System;
using System.Collections.Generic;

namespace Dorvetra.IntegrationAgent.Extensibility
{
    public interface ITaskData
    {
        Dictionary<String, IActionResult> ActionResults { get; set; }
        ITask Task { get; }
    }
}
