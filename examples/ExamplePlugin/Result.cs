using System.Collections.Generic;
using System.Data;
using Dorvetra.IntegrationAgent.Extensibility;

namespace ExamplePlugin
{
    /// <summary>
    /// What a plug-in action returns: the agent reads Success and ResultText, and keeps Data for the
    /// actions after it under the action's id.
    /// </summary>
    public class Result : IActionResult
    {
        public bool Success { get; set; }
        public string ResultText { get; set; }
        public DataTable Data { get; set; }
        public int? SleepMilliseconds { get; set; }
        public Dictionary<string, IActionResult> ActionResults { get; set; } = new Dictionary<string, IActionResult>();
        public IAction Action { get; set; }
    }
}
