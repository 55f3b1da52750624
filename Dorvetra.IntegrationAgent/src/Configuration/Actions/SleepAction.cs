/*
 * Pauses the current thread for a configured number of milliseconds as one configured step.
 * ReadXml reads the timeout attribute of a sleep element. Run blocks with Thread.Sleep and then
 * reports success.
 */
using Dorvetra.IntegrationAgent.Extensibility;
using System;
using System.Xml;
using System.Xml.Serialization;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    [XmlRoot("sleep")]
    public class SleepAction : IAction
    {
        public class ActionInstance : IActionInstance
        {
            IConfigSettings _config;
            ITaskData _taskData;
            SleepAction _action;

            public ActionInstance(IConfigSettings config, ITaskData taskData, SleepAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            public IActionResult Run()
            {
                // Blocks the calling thread for the whole timeout. 0 gives up the rest of the time
                // slice, -1 blocks indefinitely, and any other negative value throws.
                System.Threading.Thread.Sleep(_action.MillisecondsTimeout);
                // Only Success is set; ResultText and Data keep their defaults.
                return new ActionResult
                {
                    Success = true
                };
            }

            /// <summary>
            /// Always null; the outcome is returned only from Run.
            /// </summary>
            public IActionResult Result
            {
                get { return null; }
            }
        }


        #region IAction Members

        public string Id { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; }

        public OrderedConfigCollection<IAction> Actions { get; set; }

        #endregion

        public int MillisecondsTimeout { get; set; }

        #region IAction Members

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }

        #endregion

        #region IXmlSerializable Members

        public void ReadXml(XmlReader reader)
        {
            if (reader.MoveToContent() == XmlNodeType.Element
                && reader.LocalName.ToLower() == "sleep")
            {
                // timeout is required: int.Parse throws if it is missing or not a number. Id is
                // not read from the element, so it stays unset.
                MillisecondsTimeout = int.Parse(reader.GetAttribute("timeout"));
                if (!string.IsNullOrEmpty(reader["enabled"]))
                {
                    Enabled = XmlConvert.ToBoolean(reader.GetAttribute("enabled"));
                }
                else
                {
                    Enabled = true;
                }
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            throw new NotImplementedException();
        }

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        #endregion
    }
}
