/*
 * Writes a named cache to an XML file in the application folder as one configured step.
 * DumpCacheAction holds the settings that ReadXml takes from a dumpcache element. GetInstance
 * pairs those settings with the run's config and task data in an ActionInstance, whose Run
 * performs the dump. The file is named after the action's Id in lower case, not after the cache
 * id. Run fails with the same message whether cacheid is empty or names no cache that CacheManager
 * returns.
 */
using Dorvetra.IntegrationAgent.Extensibility;
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    [XmlRoot("dumpcache")]
    public class DumpCacheAction : IAction
    {
        /// <summary>
        /// Executor for one run. It keeps the outcome in _result so Result can report it after Run.
        /// Result stays null before Run, and also when Run returns early because CacheId is empty.
        /// </summary>
        public class ActionInstance : IActionInstance
        {
            IConfigSettings _config;
            ITaskData _taskData;
            DumpCacheAction _action;
            IActionResult _result;

            public ActionInstance(IConfigSettings config, ITaskData taskData, DumpCacheAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            public IActionResult Run()
            {
                if (!string.IsNullOrEmpty(_action.CacheId))
                {
                    var cache = CacheManager.GetCache(_action.CacheId);
                    if (cache != null)
                    {
                        // Example: Id "Nightly" and ApplicationPath C:\agent give the target path
                        // C:\agent\nightly.xml.
                        cache.WriteXml(Path.Combine(_config.ApplicationPath, _action.Id.ToLower() + ".xml"));
                        _result = new ActionResult
                        {
                            Success = true,
                            ResultText = String.Format("Dumped cache \"{0}\" successfully.", _action.CacheId),
                            Data = null
                        };
                    }
                    else
                    {
                        _result = new ActionResult
                        {
                            Success = false,
                            ResultText = "The dumpcache action requires a valid cacheid",
                            Data = null
                        };
                    }
                    return _result;
                }
                else
                {
                    return new ActionResult
                    {
                        Success = false,
                        ResultText = "The dumpcache action requires a valid cacheid",
                        Data = null
                    };
                }
            }

            public IActionResult Result
            {
                get { return _result; }
            }
        }


        #region IAction Members

        public string Id { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; }

        public OrderedConfigCollection<IAction> Actions { get; set; }

        #endregion
        public string CacheId { get; set; }

        #region IAction Members

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }

        #endregion

        #region IXmlSerializable Members

        public void ReadXml(XmlReader reader)
        {
            // Only an element named dumpcache, in any letter case, is read. Any other element
            // leaves every property at its default, including Enabled false.
            if (reader.MoveToContent() == XmlNodeType.Element
                && reader.LocalName.ToLower() == "dumpcache")
            // Read the element and then move foward
            {

                Id = reader.GetAttribute("id");

                if (!string.IsNullOrEmpty(reader["enabled"]))
                {
                    // A present enabled attribute must be an XML boolean (true, false, 1 or 0), or
                    // XmlConvert throws. A missing or empty attribute enables the action.
                    Enabled = XmlConvert.ToBoolean(reader.GetAttribute("enabled"));
                }
                else
                {
                    Enabled = true;
                }

                if (!string.IsNullOrEmpty(reader["cacheid"]))
                {
                    CacheId = reader.GetAttribute("cacheid");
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
