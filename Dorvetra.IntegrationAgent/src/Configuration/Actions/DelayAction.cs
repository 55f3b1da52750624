/*
 * Reads a "delay" configuration element, whose instance blocks the calling thread for the
 * configured number of seconds and then reports success. Nothing is read from or added to the task
 * data.
 */
using Dorvetra.IntegrationAgent.Extensibility;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    [XmlRoot("delay")]
    public class DelayAction : IAction
    {
        public string Id { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; }
        public OrderedConfigCollection<IAction> Actions { get; set; }
        public int DelayTimeSeconds { get; set; }

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }

        public void ReadXml(XmlReader reader)
        {
            // For a differently named element nothing is read, so Enabled stays false and the
            // delay stays 0.
            if (reader.MoveToContent() == XmlNodeType.Element && 
                reader.LocalName.ToLower() == "delay")
            {
                Id = reader.GetAttribute("id");
                Enabled = reader.GetAttributeValue("enabled", true);
                // A missing or empty attribute gives 0, so the run returns at once.
                DelayTimeSeconds = reader.GetAttributeValue("delaytimeseconds", 0);
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            throw new System.NotImplementedException();
        }
        
        public XmlSchema GetSchema()
        {
            return null;
        }

        public class ActionInstance : IActionInstance
        {
            private IConfigSettings _config;
            private ITaskData _taskData;
            private DelayAction _action;

            public ActionInstance(IConfigSettings config, ITaskData taskData, DelayAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            public IActionResult Run()
            {
                // The seconds are converted to milliseconds, so delaytimeseconds="5" sleeps 5000
                // ms. A negative value multiplies to a negative timeout, which Thread.Sleep
                // rejects unless the product is exactly -1.
                Thread.Sleep(_action.DelayTimeSeconds * 1000);
                return new ActionResult
                {
                    Success = true
                };
            }

            /// <summary>
            /// Run's result is returned to the caller but not stored, so this property always
            /// returns null.
            /// </summary>
            public IActionResult Result
            {
                get { return null; }
            }
        }
    }
}
