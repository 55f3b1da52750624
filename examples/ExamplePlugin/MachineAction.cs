using System;
using System.Data;
using Dorvetra.IntegrationAgent.Extensibility;

namespace ExamplePlugin
{
    /// <summary>
    /// A plug-in action: &lt;action id="machine" type="ExamplePlugin.MachineAction,ExamplePlugin"&gt;.
    /// The agent creates it with no settings; its one row tells where the agent runs.
    /// </summary>
    public class MachineAction : IActionInstance
    {
        public IActionResult Result { get; private set; }

        public IActionResult Run()
        {
            var table = new DataTable("machine");
            table.Columns.Add("MachineName");
            table.Columns.Add("UserName");
            table.Columns.Add("ProcessorCount");
            table.Rows.Add(Environment.MachineName, Environment.UserName, Environment.ProcessorCount);
            return Result = new Result { Success = true, ResultText = "Read the machine's name.", Data = table };
        }
    }
}
