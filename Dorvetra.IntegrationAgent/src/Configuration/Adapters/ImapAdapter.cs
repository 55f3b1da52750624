/*
 * Reads unseen, undeleted mail from an IMAP server into a DataTable, one row per message.
 * Initialize takes host, credentials, port and the secure flag from the settings. Query parses
 * filter and move options from the query expression and opens an ImapClient. For each matching
 * message it fills sender, subject and body, optionally the sender name and a list of saved
 * attachment paths, then moves the message if asked and marks it as seen. Attachments are written
 * to a folder named after the message Uid in the current directory, with file names shortened and
 * numbered to fit path limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorvetra.IntegrationAgent.Extensibility;
using System.Data;
using AE.Net.Mail;
using System.IO;
using Dorvetra.IntegrationAgent.Helpers;

namespace Dorvetra.IntegrationAgent.Configuration.Adapters
{
    class ImapAdapter : IAdapter
    {
        private string host;
        private string username;
        private string password;
        private int port;
        private bool secure;
        /// <summary>
        /// Limits on folder and full file path length, checked before attachments are written.
        /// </summary>
        private const int MAX_FOLDER_PATH_LENGTH = 248;
        private const int MAX_FILE_PATH_LENGTH = 260;
        private IConfigSettings _configSettings;
        public void Initialize(IConfigSettings config, IDictionary<string, string> settings)
        {
            // Keys are read with the indexer, so a missing host, username, password, port or
            // secure setting throws KeyNotFoundException, and port must parse as an integer.
            host = settings["host"];
            username = settings["username"];
            password = settings["password"];
            port = int.Parse(settings["port"]);
            // Only the exact text "true" turns on a secure connection; "True" or "1" do not.
            secure = settings["secure"] == "true" ? true : false;
            if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(username))
            {
                throw new ArgumentException("Configuration 'host' or 'username' cannot be empty");
            }
            _configSettings = config;
        }

        public DataTable Query(string queryExpression, List<string> fields, object[] dbParameters)
        {
            DataTable dt = new DataTable();
            // The caller's list is changed in place: sender, subject and body are appended when
            // absent.
            if (fields == null)
            {
                fields = new List<string>();
            }
            if (!fields.Contains("sender"))
            {
                fields.Add("sender");
            }
            if (!fields.Contains("subject"))
            {
                fields.Add("subject");
            }
            if (!fields.Contains("body"))
            {
                fields.Add("body");
            }

            // "attachments" and "sendername" are optional columns; any other requested name
            // becomes a column that stays empty.
            bool retrieveAttachments = fields.Contains("attachments");
            bool retrieveSenderName = fields.Contains("sendername");
            string filterFrom = "";
            string movetofolder = "";
            // Pairs are matched by substring, as in "filterfrom=billing,movetofolder=Done". The
            // value is the text between the first and second '='.
            if (!string.IsNullOrEmpty(queryExpression))
            {
                foreach (string namevaluepair in queryExpression.Split(','))
                {
                    if (namevaluepair.Contains("filterfrom"))
                    {
                        filterFrom = namevaluepair.Split('=')[1];
                    }
                    else if (namevaluepair.Contains("movetofolder"))
                    {
                        movetofolder = namevaluepair.Split('=')[1];
                    }
                }
            }
            using (ImapClient ic = new ImapClient(host, username, password, AuthMethods.Login, port, secure))
            {

                MailMessage[] msgs;
                if (string.IsNullOrEmpty(filterFrom))
                {
                    // Only messages without the Seen flag are fetched; the loop below sets that
                    // flag on each processed message.
                    msgs = ic.SearchMessages(SearchCondition.Undeleted()
                                        .And(SearchCondition.Unseen()))
                                        .Select(m => m.Value).ToArray();
                }
                else
                {
                    msgs = ic.SearchMessages(SearchCondition.Undeleted()
                                        .And(SearchCondition.From(filterFrom))
                                        .And(SearchCondition.Unseen()))
                                        .Select(m => m.Value).ToArray();
                }

                foreach (string field in fields)
                {
                    dt.Columns.Add(field);
                }
                foreach (MailMessage msg in msgs)
                {

                    var newRow = dt.NewRow();
                    newRow["subject"] = msg.Subject;
                    newRow["sender"] = msg.From.Address;
                    if (retrieveSenderName)
                    {
                        newRow["sendername"] = msg.From.DisplayName;
                    }
                    // Only a content type of exactly "text/html" is converted to plain text; other
                    // bodies are copied unchanged.
                    if (msg.ContentType == "text/html")
                    {
                        HtmlToText convertor = new HtmlToText();
                        newRow["body"] = convertor.ConvertHtml(msg.Body);
                    }
                    else
                    {
                        newRow["body"] = msg.Body;
                    }

                    // A failure while saving attachments is logged and leaves the column empty;
                    // the message row is still added.
                    if (retrieveAttachments && msg.Attachments.Any())
                    {
                        try
                        {
                            newRow["attachments"] = GetAttachmentPaths(msg);
                        }
                        catch (Exception ex)
                        {
                            _configSettings.Log($"Error when getting attachements. Exception.Message: {ex.Message}");
                        }
                    }
                    dt.Rows.Add(newRow);
                    // The message is moved before its Seen flag is set.
                    if (!string.IsNullOrEmpty(movetofolder))
                    {
                        ic.MoveMessage(msg.Uid, movetofolder);
                    }
                    if (!msg.Flags.HasFlag(Flags.Seen))
                    {
                        ic.SetFlags(Flags.Seen, msg);
                    }
                }
            }
            return dt;
        }
        /// <summary>
        /// Returns the saved paths joined by ";". An attachment that fails to save is logged and
        /// left out, and a folder path that is too long throws to the caller, which logs it.
        /// </summary>
        private string GetAttachmentPaths(MailMessage msg)
        {
            string allowedDirectoryName = GetAllowedDirectoryName(msg);
            CreateDirectory(allowedDirectoryName);
            List<string> paths = new List<string>();
            foreach (Attachment attachment in msg.Attachments)
            {
                string tempFilePath = string.Empty;
                try
                {
                    tempFilePath = GetUniqueFilePathName(allowedDirectoryName, attachment.Filename);
                    attachment.Save(tempFilePath);
                    paths.Add(tempFilePath);
                }
                catch(Exception ex)
                {
                    _configSettings.Log($"Could not save attachement '{tempFilePath}'. Exception.Message: {ex.Message}");
                }
            }
            return String.Join(";", paths);
        }
        private string GetAllowedDirectoryName(MailMessage msg)
        {
            // The folder is the current directory plus the message Uid; a path longer than 248
            // characters throws an ApplicationException.
            string tempFolder = Environment.CurrentDirectory + "\\" + msg.Uid;
            if (_configSettings.Debug)
            {
                _configSettings.Log($"Tempfolder for attachements: {tempFolder}");
            }
            if (tempFolder.Length > MAX_FOLDER_PATH_LENGTH)
            {
                throw new ApplicationException(string.Format("Tempfolder for attachements '{0}' is longer then the allowed max length '{1}'.", tempFolder, MAX_FOLDER_PATH_LENGTH));
            }
            return tempFolder;
        }
        private static void CreateDirectory(string tempFolder)
        {
            DirectoryInfo dir = new DirectoryInfo(tempFolder);
            // DirectoryInfo.Create does nothing when the folder already exists, so a repeated Uid
            // reuses it.
            dir.Create();
        }
        private string GetUniqueFilePathName(string tempFolder, string fileName)
        {
            if (_configSettings.Debug)
            {
                _configSettings.Log($"attachment.Filename: {fileName}");
            }
            // After tabs are removed, "report.pdf", "report_1.pdf", "report_2.pdf" and so on are
            // tried in turn until one does not exist.
            fileName = fileName.Replace("\t", "");
            FileInfo tempFile = GetAllowedFileName(tempFolder, fileName, "");
            int index = 1;
            while (tempFile.Exists)
            {
                tempFile = GetAllowedFileName(tempFolder, fileName, String.Format("_{0}", index));
                index++;
            }
            if (_configSettings.Debug)
            {
                _configSettings.Log($"Temporary file path for attachment from mail: {tempFile.FullName}");
            }

            return tempFile.FullName;
        }
        private FileInfo GetAllowedFileName(string tempFolder, string fileName, string postFileName)
        {
            // FileInfo is used only to split the name from the extension, and Name keeps just the
            // last path segment of the attachment name.
            FileInfo tempFile = new FileInfo(fileName);
            string preFileName = tempFile.Name.Substring(0, tempFile.Name.Length - tempFile.Extension.Length);
            // If the combined path is 265 characters and the suffix is "_1", the overflow is 265 +
            // 2 - 260 = 7, so the last 7 characters of the base name are cut. The extension is
            // kept, and the separator from Path.Combine matches the "\\" added below.
            if (Path.Combine(tempFolder, fileName).Length + postFileName.Length > MAX_FILE_PATH_LENGTH)
            {
                preFileName = preFileName.Substring(0, preFileName.Length - ((Path.Combine(tempFolder, fileName).Length + postFileName.Length) - MAX_FILE_PATH_LENGTH));
                fileName = preFileName + postFileName + tempFile.Extension;
            }
            else
            {
                fileName = preFileName + postFileName + tempFile.Extension;
            }
            return new FileInfo(tempFolder + "\\" + fileName);
        }

    }
}
