using System;
using Dorvetra.IntegrationAgent.Extensibility;

namespace Dorvetra.IntegrationAgent.Configuration.Actions.PivotFormChangesAction
{
    /// <summary>
    /// Pivots the form change rows of an earlier query result into one row per instance.
    /// </summary>
    public class PivotFormChangesActionInstance : IActionInstance
    {
        private readonly ITaskData _taskData;
        private readonly Settings _settings;
        private IActionResult _result;

        public struct Settings
        {
            public static Settings Default()
            {
                return new Settings
                {
                    PivotFormChangesConfig = new PivotFormChangesConfig()
                };
            }

            public string QueryId { get; set; }
            public string TargetTableName { get; set; }
            public PivotFormChangesConfig PivotFormChangesConfig { get; set; }
            public bool IgnoreApplicationId { get; set; }
        }

        public PivotFormChangesActionInstance(ITaskData taskData, Settings settings)
        {
            _taskData = taskData;
            _settings = settings;
        }

        public IActionResult Run()
        {
            throw new NotImplementedException("[formdata]");
        }

        public IActionResult Result
        {
            get { return _result; }
        }
    }
}
