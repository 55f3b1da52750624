/*
 * Adds an attachments column to the table of an earlier query. Every source row is copied into a
 * clone of that table, and the new column lists the files found in a folder under AttachmentPath
 * named by the row's FolderField value. ReadXml fills the settings from attributes only, and
 * ActionInstance.Run checks them before building the table and returning it as the result data.
 */
using Dorvetra.IntegrationAgent.Extensibility;
using System;
using System.Data;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    [XmlRootAttribute("attachmentquery")]
    public class AttachmentQueryAction : IAction
    {
        #region IAction Members

        public string Id { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; }
        public OrderedConfigCollection<IAction> Actions { get; set; }

        public string QueryId { get; set; }
        public string FolderField { get; set; }
        public string AttachmentPath { get; set; }

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }
        #endregion

        #region IXmlSerializable Members

        /// <summary>
        /// An attribute that is missing or empty leaves its property unchanged, except enabled,
        /// which then defaults to true; child elements are not read.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            if (reader.MoveToContent() == XmlNodeType.Element &&
                reader.LocalName.ToLower() == "attachmentquery")
            {
                Id = reader.GetAttribute("id");
                if (!String.IsNullOrEmpty(reader["enabled"]))
                {
                    // XmlConvert.ToBoolean accepts only true, false, 1 or 0, with surrounding
                    // whitespace allowed, and throws FormatException on any other value.
                    Enabled = XmlConvert.ToBoolean(reader.GetAttribute("enabled"));
                }
                else
                {
                    // Default is enabled
                    Enabled = true;
                }
                if (!String.IsNullOrEmpty(reader["queryid"]))
                {
                    QueryId = reader.GetAttribute("queryid");
                }
                if (!String.IsNullOrEmpty(reader["folderfield"]))
                {
                    FolderField = reader.GetAttribute("folderfield");
                }
                if (!String.IsNullOrEmpty(reader["attachmentpath"]))
                {
                    AttachmentPath = reader.GetAttribute("attachmentpath");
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

        #region ActionInstance

        public class ActionInstance : IActionInstance
        {
            private IConfigSettings _config;
            private ITaskData _taskData;
            private AttachmentQueryAction _action;
            private IActionResult _result;

            public ActionInstance(IConfigSettings config, ITaskData taskData, AttachmentQueryAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            /// <summary>
            /// Each missing setting returns a failed result at once. Those early results are not
            /// stored in _result, so Result stays null for them; only a successful run sets Result.
            /// </summary>
            public IActionResult Run()
            {
                if (String.IsNullOrEmpty(_action.Id))
                {
                    return new ActionResult
                    {
                        Success = false,
                        ResultText = $"Id is required in action"
                    };
                }

                if (String.IsNullOrEmpty(_action.QueryId))
                {
                    return new ActionResult
                    {
                        Success = false,
                        ResultText = $"QueryId is required in action"
                    };
                }

                if (String.IsNullOrEmpty(_action.FolderField))
                {
                    return new ActionResult
                    {
                        Success = false,
                        ResultText = $"FolderField is required in action"
                    };
                }

                if (String.IsNullOrEmpty(_action.AttachmentPath))
                {
                    return new ActionResult
                    {
                        Success = false,
                        ResultText = $"AttachmentPath is required in action"
                    };
                }

                // The column is rejected up front because adding a second column named attachments
                // to the clone would throw DuplicateNameException.
                if (_taskData.ActionResults[_action.QueryId].Data.Columns.Contains("attachments"))
                {
                    return new ActionResult
                    {
                        Success = false,
                        ResultText = $"Query in {_action.QueryId} can't have column attachments"
                    };
                }

                var dtOrigin = _taskData.ActionResults[_action.QueryId].Data;
                // Clone copies the columns and constraints but no rows, so the source query result
                // is left unchanged and keeps its original columns.
                var dtDestination = dtOrigin.Clone();

                dtDestination.Columns.Add("attachments");

                FillDataTable(dtOrigin, dtDestination, _action.AttachmentPath, _action.FolderField);

                _result = new ActionResult
                {
                    Success = true,
                    ResultText = $"Added column \"attachemnts\" from field \"{_action.FolderField}\" in query \"{_action.QueryId}\"",
                    Data = dtDestination
                };

                return _result;
            }

            /// <summary>
            /// Every source row produces exactly one destination row, in source order. Columns are
            /// matched by name, so every source value lands in the clone and attachments is the
            /// only column filled here. FolderField must name a column of the query, since each row
            /// is read by that name.
            /// </summary>
            private void FillDataTable(DataTable dtSource, DataTable dtDestination, string attachmentPath, string folderField)
            {
                foreach (DataRow dr in dtSource.Rows)
                {
                    // Add the row to the destination (only columns that exist in destination)
                    DataRow newDestinationRow = dtDestination.NewRow();

                    foreach (DataColumn drColumn in dtSource.Columns)
                    {
                        if (dtDestination.Columns.Contains(drColumn.ColumnName))
                        {
                            newDestinationRow[drColumn.ColumnName] = dr[drColumn.ColumnName];
                        }
                    }

                    // Get files for attachments column
                    var folderName = newDestinationRow[folderField].ToString();
                    // Path.Combine returns the folder value alone when it is a rooted path,
                    // ignoring attachmentPath; otherwise C:\att and 42 give C:\att\42.
                    var attachmentFolder = Path.Combine(attachmentPath, folderName);

                    // Rows without a folder name or whose folder does not exist keep attachments
                    // as DBNull; an existing empty folder gives an empty string.
                    if (!string.IsNullOrEmpty(folderName) && Directory.Exists(attachmentFolder))
                    {
                        var attachments = string.Empty;
                        // Only files directly in the folder are listed, not those in subfolders,
                        // each as the folder path plus the file name, in the order
                        // Directory.GetFiles returns them. After the trailing separator is
                        // removed, a folder holding a.pdf and b.txt gives
                        // C:\att\42\a.pdf;C:\att\42\b.txt.
                        foreach (var file in Directory.GetFiles(attachmentFolder))
                        {
                            attachments += file + ";";
                        }
                        if (attachments.Length > 0)
                        {
                            attachments = attachments.Substring(0, attachments.Length - 1);
                        }
                        newDestinationRow["attachments"] = attachments;
                    }

                    dtDestination.Rows.Add(newDestinationRow);
                }
            }

            /// <summary>
            /// Null until a run succeeds.
            /// </summary>
            public IActionResult Result => _result;
        }

        #endregion
    }
}
