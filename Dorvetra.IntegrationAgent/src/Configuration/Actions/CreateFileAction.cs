/*
 * Configures and runs an action that writes the data table of an earlier action's result to a
 * file. ReadXml fills the settings from the attributes of a createfile element. GetInstance then
 * pairs those settings with the config settings and task data in an ActionInstance. Run checks
 * that queryid and filename are set and builds the target path from DirectoryPath or the
 * application path. It looks up the result stored under QueryId in the task data and writes its
 * table as XML, CSV or JSON, keeping the success result for the Result property.
 */
using Dorvetra.IntegrationAgent.Extensibility;
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using CsvHelper;
using Newtonsoft.Json;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    [XmlRoot("createfile")]
    public class CreateFileAction : IAction, IXmlSerializable
    {
        /// <summary>
        /// ReadXml picks a member with the Enum.TryParse overload that takes no ignoreCase flag, so
        /// it is case sensitive: "CSV" selects CSV while "csv" falls back to XML.
        /// </summary>
        public enum FileFormat
        {
            XML,
            CSV,
            JSON,
        }

        #region Properties

        public string Id
        {
            get;
            set;
        }

        public int Order
        {
            get;
            set;
        }

        public bool Enabled
        {
            get;
            set;
        }

        public OrderedConfigCollection<IAction> Actions
        {
            get;
            set;
        }

        public string QueryId
        {
            get;
            set;
        }

        public string FileName
        {
            get;
            set;
        }

        public string DirectoryPath
        {
            get;
            set;
        }

        public FileFormat Format
        {
            get;
            set;
        }

        #endregion Properties

        #region IAction Members

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }

        #endregion IAction Members

        #region IXmlSerializable Members

        /// <summary>
        /// Reads only attributes, also from an empty element such as &lt;createfile .../&gt;.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            // MoveToContent skips whitespace, comments and processing instructions to reach the
            // element. Any other element name leaves every property at its default, with Enabled
            // false and Format XML, the enum's first member.
            if (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName.ToLower() == "createfile")
            {
                Id = reader.GetAttribute("id");

                // An absent or empty enabled attribute means enabled. A present one must be an XML
                // boolean such as true, false, 1 or 0, or XmlConvert throws a FormatException.
                if (!String.IsNullOrEmpty(reader["enabled"]))
                {
                    Enabled = XmlConvert.ToBoolean(reader.GetAttribute("enabled"));
                }
                else
                {
                    Enabled = true;
                }

                // Absent attributes leave QueryId, FileName and DirectoryPath unchanged, which is
                // null on a new object. Run rejects a missing queryid or filename before touching
                // any file.
                if (!String.IsNullOrEmpty(reader["queryid"]))
                {
                    QueryId = reader.GetAttribute("queryid");
                }

                if (!String.IsNullOrEmpty(reader["filename"]))
                {
                    FileName = reader.GetAttribute("filename");
                }

                if (!String.IsNullOrEmpty(reader["directorypath"]))
                {
                    DirectoryPath = reader.GetAttribute("directorypath");
                }

                if (!String.IsNullOrEmpty(reader["format"]))
                {
                    // Enum.TryParse also accepts numeric text, so "1" selects CSV. Text that does
                    // not parse falls back to XML, as does an absent attribute below.
                    if (Enum.TryParse(reader.GetAttribute("format"), out FileFormat fileFormat))
                    {
                        Format = fileFormat;
                    }
                    else
                    {
                        Format = FileFormat.XML;
                    }
                }
                else
                {
                    Format = FileFormat.XML;
                }
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            // Instances are only ever built from XML; writing one back throws.
            throw new NotSupportedException();
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        #endregion IXmlSerializable Members

        #region ActionInstance - Inner Class

        /// <summary>
        /// One execution of a configured CreateFileAction, bound to the config settings and task
        /// data given to GetInstance.
        /// </summary>
        public class ActionInstance : IActionInstance
        {
            #region Fields

            private IConfigSettings _config;
            private ITaskData _taskData;
            private CreateFileAction _action;
            /// <summary>
            /// Stays null until Run completes a write; the validation failures return their result
            /// without storing it here.
            /// </summary>
            private IActionResult _result;

            #endregion Fields

            #region Constructors

            public ActionInstance(IConfigSettings config, ITaskData taskData, CreateFileAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            #endregion Constructors

            #region IActionInstance Members

            public IActionResult Run()
            {
                if (string.IsNullOrEmpty(_action.QueryId))
                {
                    return new ActionResult { Success = false, ResultText = "The CreateFile action requires a queryid", Data = null };
                }
                if (string.IsNullOrEmpty(_action.FileName))
                {
                    return new ActionResult { Success = false, ResultText = "The CreateFile action requires a filename", Data = null };
                }
                string filePath;
                // Path.Combine returns FileName alone when it is rooted, so an absolute filename
                // ignores both directories. For example, DirectoryPath C:\out with FileName a.csv
                // gives C:\out\a.csv.
                if (!string.IsNullOrEmpty(_action.DirectoryPath))
                {
                    filePath = System.IO.Path.Combine(_action.DirectoryPath, _action.FileName);
                }
                else
                {
                    filePath = System.IO.Path.Combine(_config.ApplicationPath, _action.FileName);
                }
                // QueryId must name an earlier action whose stored result carries a DataTable in
                // Data; the table's rows are written in their current order.
                DataTable result = _taskData.ActionResults[_action.QueryId].Data;
                switch (_action.Format)
                {
                    case FileFormat.XML:
                        // DataTable.WriteXml with only a path writes the rows without the inline
                        // schema, replacing any existing file.
                        result.WriteXml(filePath);
                        break;
                    case FileFormat.CSV:
                        // A header row of column names, then one record per row.
                        using (var writer = new StreamWriter(filePath, false, Encoding.UTF8))
                        using (var csvWriter = new CsvWriter(writer, CultureInfo.CurrentCulture))
                        {
                            foreach (DataColumn column in result.Columns)
                                csvWriter.WriteField(column.ColumnName);
                            csvWriter.NextRecord();
                            foreach (DataRow row in result.Rows)
                            {
                                // ItemArray yields values in column order, so each record lines up
                                // with the header fields written above.
                                foreach (var value in row.ItemArray)
                                    csvWriter.WriteField(value);
                                csvWriter.NextRecord();
                            }
                        }
                        break;
                    case FileFormat.JSON:
                        // An array with one object per row, keyed by column name.
                        File.WriteAllText(filePath, JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.Indented));
                        break;
                }

                // Success is reported once the write returns. An exception from the lookup or from
                // any writer propagates out of Run instead.
                _result = new ActionResult { Success = true, ResultText = "File created successfully.", Data = null };

                return _result;
            }

            /// <summary>
            /// Null before Run and after a validation failure; otherwise the success result of the
            /// last Run.
            /// </summary>
            public IActionResult Result
            {
                get
                {
                    return _result;
                }
            }

            #endregion IActionInstance Members
        }

        #endregion ActionInstance - Inner Class
    }
}
