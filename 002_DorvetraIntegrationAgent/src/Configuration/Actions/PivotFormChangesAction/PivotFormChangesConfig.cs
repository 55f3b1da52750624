namespace Dorvetra.IntegrationAgent.Configuration.Actions.PivotFormChangesAction
{
    /// <summary>
    /// Optional JSON settings from the pivotformchanges element text.
    /// </summary>
    public class PivotFormChangesConfig
    {
    }
}
