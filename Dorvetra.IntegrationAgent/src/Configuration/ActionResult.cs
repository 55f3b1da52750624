/*
 * Holds one action's outcome: a success flag, text, an optional table and pause, and the action;
 * the ActionResults map is reachable only through IActionResult.
 */
using System.Collections.Generic;
using System.Data;
using Dorvetra.IntegrationAgent.Extensibility;

namespace Dorvetra.IntegrationAgent.Configuration
{
	public class ActionResult : IActionResult
	{
		public bool Success { get; set; }
		public string ResultText { get; set; }
		public DataTable Data { get; set; }
		public int? SleepMilliseconds { get; set; }
		public IAction Action { get; set; }

		Dictionary<string, IActionResult> IActionResult.ActionResults { get; set; }
	}
}
