/*
 * A configured task that is ordered and XML-serializable. It holds a keyed list of actions, named
 * handlers, logging flags and a trigger name. GetInstance binds it to a configuration for one run.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;

namespace Dorvetra.IntegrationAgent.Extensibility
{
    public interface ITask : IOrderedConfigItem, System.Xml.Serialization.IXmlSerializable
    {
        #region Properties

        /// <summary>
        /// Keyed by each action's Id; the list keeps the order in which actions were added.
        /// </summary>
        OrderedConfigCollection<IAction> Actions { get; set; }
        Dictionary<String, IAction> Handlers { get; set; }
        Boolean IgnoreLogOnZeroRows { get; set; }
        Boolean Log { get; set; }
        String Trigger { get; set; }

        #endregion

        #region Methods

        ITaskInstance GetInstance(IConfigSettings configSettings);
        /// <summary>
        /// These three members are also declared by IXmlSerializable, so one implementation serves
        /// both interfaces.
        /// </summary>
        XmlSchema GetSchema();
        void ReadXml(XmlReader reader);
        void WriteXml(XmlWriter writer);

        #endregion
    }
}
