/*
 * Carries one task run's outcome. TaskResult holds the success flag and the text, and its TaskData
 * holds the task and an initially empty map of action results by key; Trigger seeds that map with
 * the trigger's data under the trigger id.
 */
using Dorvetra.IntegrationAgent.Extensibility;

namespace Dorvetra.IntegrationAgent.Configuration
{
    public class TaskData : ITaskData
    {
        public System.Collections.Generic.Dictionary<string, IActionResult> ActionResults { get; set; }
        public ITask Task { get; }

        public TaskData(ITask task)
        {
            this.Task = task;
            this.ActionResults = new System.Collections.Generic.Dictionary<string, IActionResult>();
        }
    }
    public class TaskResult :ITaskResult
    {
        public bool Success { get; set; }

        public string ResultText { get; set; }

        public ITaskData Data { get; set; }

        public TaskResult(ITask task)
        {
            this.Data = new TaskData(task);
        }
    }
}
