/*
 * Carries what one action run produced, possibly with nested results.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Dorvetra.IntegrationAgent.Extensibility
{
    public interface IActionResult
    {
        #region Properties

        Boolean Success { get; set; }
        String ResultText { get; set; }
        DataTable Data { get; set; }
        /// <summary>
        /// Nullable, so no value means no delay was asked for.
        /// </summary>
        Int32? SleepMilliseconds { get; set; }

        #endregion

        /// <summary>
        /// Results of nested actions, keyed by string.
        /// </summary>
        Dictionary<String, IActionResult> ActionResults { get; set; }

        /// <summary>
        /// Points back to the action that produced this result.
        /// </summary>
        IAction Action { get; set; }
    }
}
