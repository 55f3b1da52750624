/*
 * Reads XML files into a DataTable by selecting row elements with an XPath expression. Query takes
 * the XPath and an optional file path from its text. It loads the configured or given file and,
 * unless a path came with the query, every *.xml file in the configured folder. Each file goes
 * through GetDataTableFromUri, which can first apply an XSLT, and the tables are merged by
 * AppendDataTables. After all files are read, they are moved to movetopath when one is set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;
using System.Xml.XPath;
using Dorvetra.IntegrationAgent.Extensibility;

namespace Dorvetra.IntegrationAgent.Configuration.Adapters
{
    class XmlAdapter : IAdapter
    {
        #region Globals

        private IConfigSettings _config;
        private string _uri;
        private string _xslt;
        private string _folderPath;
        private string _moveToPath;
        private bool _trim;
        #endregion

        #region Implementation of IAdapter

        /// <summary>
        /// Every key is optional, and trim is on only for the text "true" in any case.
        /// </summary>
        public void Initialize(IConfigSettings config, IDictionary<string, string> settings)
        {
            _config = config;
            if (settings.ContainsKey("uri"))
                _uri = settings["uri"];
            if (settings.ContainsKey("xslt"))
                _xslt = settings["xslt"];
            if (settings.ContainsKey("folderpath"))
                _folderPath = settings["folderpath"];
            if (settings.ContainsKey("movetopath"))
                _moveToPath = settings["movetopath"];

            _trim = false;
            if (settings.ContainsKey("trim"))
                _trim = settings["trim"].ToLower() == "true";
        }

        public DataTable Query(string query, List<string> fields, object[] dbParameters)
        {
            DataTable newTable = null;
            List<FileInfo> loadedFiles = new List<FileInfo>();

            string urlCheck = !String.IsNullOrEmpty(_uri) ? _uri : String.Empty;
            string folderCheck = !String.IsNullOrEmpty(_folderPath) ? _folderPath : String.Empty;

            query = query ?? "";

            // The text before '|' is the XPath. Only with exactly two parts does the second
            // replace the configured uri and turn off the folder scan, so "//ns:row|in.xml" reads
            // just in.xml. A third part makes the whole override be ignored.
            string[] queryParts = query.Split("|".ToCharArray());
            string xpath = queryParts[0]; //xpath is always on first.

            if (queryParts.Length == 2)
            {
                urlCheck = queryParts[1];
                folderCheck = String.Empty; // override folder check
            }

            // The single file comes first and folder files are appended to its table, so all of
            // them must give the same column names.
            if (!String.IsNullOrEmpty(urlCheck))
            {
                newTable = GetDataTableFromUri(urlCheck, xpath, fields);
                // The path is listed for moving even when the file does not exist, and MoveFile
                // skips missing files.
                loadedFiles.Add(new FileInfo(urlCheck));
            }

            if (!String.IsNullOrEmpty(folderCheck))
            {
                if (Directory.Exists(folderCheck))
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(folderCheck);
                    foreach (FileInfo fileInfo in dirInfo.GetFiles("*.xml"))
                    {
                        var tempTable = GetDataTableFromUri(fileInfo.FullName, xpath, fields);
                        newTable = AppendDataTables(newTable, tempTable);
                        loadedFiles.Add(fileInfo);
                    }
                }
            }

            // Moving starts only after every file has been read, so an exception while reading or
            // merging leaves all files in place.
            if (!string.IsNullOrEmpty(_moveToPath))
            {
                foreach (var file in loadedFiles)
                {
                    MoveFile(file);
                }
            }

            // With no source, or only missing files, an empty table with no columns is returned.
            if (newTable == null)
            {
                newTable = new DataTable();
            }
            return newTable;
        }

        private DataTable GetDataTableFromUri(string uri, string query, List<string> fields)
        {
            if (!File.Exists(uri))
                return null;

            DataTable newTable = new DataTable();

            XElement doc;
            XmlNamespaceManager nsmgr;

            if (string.IsNullOrEmpty(_xslt))
            {
                using (XmlReader reader = XmlReader.Create(uri))
                {
                    doc = XElement.Load(reader);
                    nsmgr = new XmlNamespaceManager(reader.NameTable);
                }
            }
            else
            {
                // The transform writes to a uniquely named temporary file under the application
                // path. The writer is closed before the file is read back so the output is
                // complete, and the file is deleted after loading.
                var tempXsltFilename = Path.Combine(_config.ApplicationPath, Guid.NewGuid() + ".xml");
                
                using (XmlWriter writer = System.Xml.XmlWriter.Create(tempXsltFilename))
                {
                    XslCompiledTransform transform = new XslCompiledTransform();

                    transform.Load(_xslt);
                    transform.Transform(uri, writer);
                }


                using (XmlReader reader = XmlReader.Create(tempXsltFilename))
                {
                    doc = XElement.Load(reader);
                    nsmgr = new XmlNamespaceManager(reader.NameTable);
                }

                File.Delete(tempXsltFilename);
            }

            // The root's default namespace is bound to the prefix ns, so an XPath for a document
            // with a default namespace must name its elements as ns:name.
            XNamespace ns = doc.GetDefaultNamespace();
            nsmgr.AddNamespace("ns", ns.ToString());

            var rows = doc.XPathSelectElements(query, nsmgr);

            var attributesAsColumns = new List<string>();
            var columnsAsColumns = new List<string>();
            var valuesAsColumns = new List<string>();

            // A field "@id" becomes attribute column id, and "//Body" becomes column Body holding
            // the inner XML of the Body child, with all leading slashes trimmed. Any other name
            // reads the child element's text. A name that repeats after this stripping makes
            // Columns.Add throw DuplicateNameException.
            if (fields != null)
            {
                // In this case we make a guess (assume all fields that start with "@" are attributes and all other fields are columns)
                foreach (var field in fields)
                {
                    if (field.StartsWith("@"))
                    {
                        // Attributes
                        var fieldname = field.TrimStart("@".ToCharArray());
                        newTable.Columns.Add(fieldname);
                        attributesAsColumns.Add(fieldname);
                    }
                    else if (field.StartsWith("//"))
                    {
                        // Get as xml columns
                        var fieldname = field.TrimStart("/".ToCharArray());
                        newTable.Columns.Add(fieldname);
                        columnsAsColumns.Add(fieldname);
                    }
                    else
                    {
                        // Columns
                        newTable.Columns.Add(field);
                        valuesAsColumns.Add(field);
                    }
                }
            }
            else
            {
                // Without fields, the first selected element is the template: its attributes and
                // its children that have no child elements give the columns, by local name. Later
                // rows are read against those names only, and no selected element means a table
                // without columns.
                var firstRow = rows.FirstOrDefault();
                if (firstRow != null)
                {
                    // If no fields, take first row as column template
                    // Attributes
                    foreach (var attribute in firstRow.Attributes())
                    {
                        newTable.Columns.Add(attribute.Name.LocalName);
                        attributesAsColumns.Add(attribute.Name.LocalName);
                    }
                    // Columns
                    foreach (var column in firstRow.Elements().Where(e => (e.HasElements == false)))
                    {
                        newTable.Columns.Add(column.Name.LocalName);
                        valuesAsColumns.Add(column.Name.LocalName);
                    }
                }
            }

            foreach (var row in rows)
            {
                var newRow = newTable.NewRow();
                // Attributes
                foreach (var attributeColumn in attributesAsColumns)
                {
                    // A row that lacks an attribute used as a column leaves the cell DBNull.
                    if (_trim)
                    {
                        // Attributes are looked up by name with no namespace.
                        newRow[attributeColumn] = row.Attribute(attributeColumn)?.Value.Trim();
                    }
                    else
                    {
                        newRow[attributeColumn] = row.Attribute(attributeColumn)?.Value;
                    }

                }
                // Columns
                foreach (var columnsColumn in columnsAsColumns)
                {
                    // A row that lacks the element leaves the cell DBNull.
                    var element = row.Element(columnsColumn);
                    // Lookup is by name with no namespace, unlike the value columns below.
                    if (element == null)
                        continue;
                    var reader = element.CreateReader();
                    reader.MoveToContent(); // Position to root element

                    // ReadInnerXml returns the child markup, so <Body><b>x</b></Body> gives
                    // "<b>x</b>".
                    var content = reader.ReadInnerXml();

                    if (this._trim)
                    {
                        newRow[columnsColumn] = content.Trim();
                    }
                    else
                    {
                        newRow[columnsColumn] = content;
                    }
                }
                // Values
                foreach (var valuesColumn in valuesAsColumns)
                {
                    // The first lookup uses no namespace. When the element is missing, .Value
                    // throws and the catch retries with the default namespace ns. If that also
                    // fails, the cell keeps its DBNull.
                    try
                    {
                        if (_trim)
                        {
                            newRow[valuesColumn] = row.Element(valuesColumn).Value.Trim();
                        }
                        else
                        {
                            newRow[valuesColumn] = row.Element(valuesColumn).Value;
                        }

                    }
                    catch (Exception)
                    {
                        try
                        {
                            if (_trim)
                            {
                                newRow[valuesColumn] = row.Element(ns + valuesColumn).Value.Trim();
                            }
                            else
                            {
                                newRow[valuesColumn] = row.Element(ns + valuesColumn).Value;
                            }

                        }
                        catch (Exception) { }
                    }

                }

                newTable.Rows.Add(newRow);
            }

            return newTable;
        }

        private void MoveFile(FileInfo file)
        {
            // if movetopath is empty, exit.
            if (String.IsNullOrEmpty(_moveToPath))
                return;

            // A movetopath that is set but does not exist throws on the first file, so no file is
            // moved.
            if (!Directory.Exists(_moveToPath))
                throw new ArgumentException(String.Format("The movetopath \"{0}\" does not exists.", _moveToPath));

            if (!file.Exists)
                return;

            // On a name clash a timestamp is added before the extension, as data.xml becoming
            // data_<yyyy-MM-dd HH.mm.ss.fff>.xml. If that name is also taken, a new Guid is
            // appended after the timestamp.
            string destFileName = Path.Combine(_moveToPath, file.Name);
            if (File.Exists(destFileName))
            {
                string ext = Path.GetExtension(destFileName);
                string destFileNameNoExt = destFileName.Substring(0, destFileName.Length - ext.Length);

                destFileNameNoExt += "_" + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss.fff"); // add timestamp

                destFileName = destFileNameNoExt + ext;
                if (File.Exists(destFileName))
                {
                    // if it still exists after timestamping, add a Guid.
                    destFileName = destFileNameNoExt + "_" + Guid.NewGuid().ToString() + ext;
                }
            }

            file.MoveTo(destFileName);
        }

        /// <summary>
        /// Rows of dt2 are appended into dt1, which is changed and returned, and a null dt1 just
        /// yields dt2. Both tables must have the same column names, in any order, since values are
        /// copied by name. Otherwise an ArgumentException is thrown before any row is copied.
        /// </summary>
        private DataTable AppendDataTables(DataTable dt1, DataTable dt2)
        {
            if (dt1 == null)
                return dt2;

            foreach (DataColumn column in dt1.Columns)
            {
                if (!dt2.Columns.Contains(column.ColumnName))
                {
                    throw new ArgumentException(string.Format("The Xml file \"{0}\" is missing column \"{1}\".", dt2.TableName, column.ColumnName));
                }
            }

            foreach (DataColumn column in dt2.Columns)
            {
                if (!dt1.Columns.Contains(column.ColumnName))
                {
                    throw new ArgumentException(string.Format("The Xml file \"{0}\" is missing column \"{1}\".", dt1.TableName, column.ColumnName));
                }
            }

            foreach (DataRow row in dt2.Rows)
            {
                var newRow = dt1.NewRow();
                foreach (DataColumn col in dt2.Columns)
                {
                    newRow[col.ColumnName] = row[col.ColumnName];
                }

                dt1.Rows.Add(newRow);
            }

            return dt1;
        }

        #endregion

    }
}
