/*
 * Describes one configured action: an ordered, XML-serializable item with an Id that can hold
 * nested actions and produces a runnable instance per task run.
 */
namespace Dorvetra.IntegrationAgent.Extensibility
{
    public interface IAction : IOrderedConfigItem, System.Xml.Serialization.IXmlSerializable
    {
        #region Properties

        OrderedConfigCollection<IAction> Actions { get; }

        #endregion

        #region Methods

        IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData);

        #endregion
    }
}
