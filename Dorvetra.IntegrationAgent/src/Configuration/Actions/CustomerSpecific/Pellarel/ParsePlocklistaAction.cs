/*
 * Turns one picklist XML file into a single-row DataTable and archives the file. Run resolves the
 * configured path with variables, deserializes the file into Plocklista_Order and flattens its
 * header and up to fifteen rows into one table row. It then moves the file to the success or error
 * folder and returns the table in the result. Whenever Run returns, Success is true; a parse
 * failure shows only in the result text, in log.txt and in which folder the file lands, and a
 * missing file yields an empty table.
 */
using Dorvetra.IntegrationAgent.Extensibility;
using System;
using System.Xml;

// Dorvetra
using Dorvetra.IntegrationAgent.Helpers;

// System
using System.Data;
using System.IO;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace Dorvetra.IntegrationAgent.Configuration.Actions.CustomerSpecific.Pellarel
{
    /// <summary>
    /// The root name equals the element name ReadXml checks in lowercase; any other element leaves
    /// the action at its defaults, with Enabled false.
    /// </summary>
    [XmlRoot("parseplocklista")]
    public class ParsePlocklistaAction : IAction
    {
        /// <summary>
        /// Id for this action config, must be unique for task.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// The order of which to run actions, low to high.
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// Indicates if action should be run.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Collection of actions to run after this.
        /// </summary>
        public OrderedConfigCollection<IAction> Actions { get; set; }

        /// <summary>
        /// Path to file. Can contain variables.
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// Path where to move the file when done. Can contain variables.
        /// </summary>
        public string Movetopath { get; set; }

        /// <summary>
        /// Path where to move the file when unable to parse. Can contain variables.
        /// </summary>
        public string MovetopathOnError { get; set; }

        /// <summary>
        /// Method to implement from IAction interface. Returns instance of class to be used when running.
        /// </summary>
        /// <param name="configSettings">Config settings sent down to action.</param>
        /// <param name="taskData">TaskData, mostly action results from other tasks.</param>
        /// <returns>Instance of action to be used when running.</returns>
        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }

        public void ReadXml(XmlReader reader)
        {
            // Attributes are read only on a matching element; Order and Actions are not set here,
            // and reader.Read moves past the start tag.
            if (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName.ToLower() == "parseplocklista")
            {
                Id = reader.GetAttributeValue<string>("id");
                Enabled = reader.GetAttributeValue<bool>("enabled", true);
                // The path comes from the attribute named file.
                FilePath = reader.GetAttributeValue<string>("file");
                Movetopath = reader.GetAttributeValue<string>("movetopath");
                MovetopathOnError = reader.GetAttributeValue<string>("movetopathonerror");
                reader.Read();
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            throw new NotSupportedException();
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Local class that do the actual work.
        /// </summary>
        public class ActionInstance : IActionInstance
        {
            private IConfigSettings _config;
            private ITaskData _taskData;
            private ParsePlocklistaAction _action;
            private IActionResult _result;

            public ActionInstance(IConfigSettings config, ITaskData taskData, ParsePlocklistaAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            /// <summary>
            /// The table is created before the try so a result table exists even when parsing
            /// fails, and the file is moved only after deserialization has closed it.
            /// </summary>
            public IActionResult Run()
            {
                // Create resulting datatable
                DataTable dt = CreateEmptyDataTable();

                string filePath = string.Empty;
                bool onError = false;
                try
                {
                    // When this throws, filePath stays empty and MoveFile later does nothing.
                    filePath = VariableHelper.ProcessParameter(this._action.FilePath, _config.Variables, _taskData.ActionResults);
                    // A missing file is not an error: the table stays empty, MoveFile skips it,
                    // and the text still says the file was parsed successfully.
                    if (File.Exists(filePath))
                    {
                        Plocklista_Order plocklista = DeserializeFileToObject<Plocklista_Order>(filePath);
                        FillDataTable(plocklista, dt);
                    }
                }
                catch (Exception exc)
                {
                    // Any exception above, from path resolution, deserialization or a null or
                    // short field in FillDataTable, sends the file to MovetopathOnError.
                    onError = true;
                    this.Log("Error in task \"" + this._action.Id + "\" when trying to parse file \"" + filePath + "\". Error: " + exc.Message);
                }

                // Move file to archive folder
                MoveFile(filePath, onError ? this._action.MovetopathOnError : this._action.Movetopath);

                // Save the action result
                var resText = onError ? $"Error in file \"{filePath}\". File could not be parsed." : $"The file \"{filePath}\" was parsed successfully";
                // Success is true for both outcomes; on error the table holds no row, since
                // FillDataTable adds its row only at the end. An exception from the MoveFile call
                // above is not caught and leaves Run without setting a result.
                SetActionResult(resText, true, dt);

                return _result;
            }

            /// <summary>
            /// Each name added this way creates a string column. The names must match those
            /// FillDataTable writes, including ItemNumber1 to SalesPrice15, which it builds from
            /// the row index. The table is named after the action Id.
            /// </summary>
            private DataTable CreateEmptyDataTable()
            {
                DataTable dt = new DataTable()
                {
                    TableName = _action.Id,
                    Columns =
                        {
                            "Key",
                            "DeliveryDate", "OrderNumber", "CustOrdNumber",
                            "CustomerNumber", "CustomerName", "CAddressLine1", "CAddressLine2", "CAddressLine3", "CAddressLine4", "CPhoneNo",
                            "Tour", "LCustomerName", "LAddressLine1", "LAddressLine2", "LAddressLine3", "LAddressLine4", "ZipCode", "City",
                            "CountryCode", "WarehouseLocation", "PhoneNo", "FaxNo", "Region", "District", "DeliveryTerms", "DeliveryMethod",
                            "OurReference", "YourReference", "OrderType", "ProjectNo", "FraktPlac1", "FraktPlac2", "FraktNamn", "FraktTel",
                            "FraktLevDat", "Constant",
                            "ItemNumber1", "OrderQuantity1", "SalesPrice1",
                            "ItemNumber2", "OrderQuantity2", "SalesPrice2",
                            "ItemNumber3", "OrderQuantity3", "SalesPrice3",
                            "ItemNumber4", "OrderQuantity4", "SalesPrice4",
                            "ItemNumber5", "OrderQuantity5", "SalesPrice5",
                            "ItemNumber6", "OrderQuantity6", "SalesPrice6",
                            "ItemNumber7", "OrderQuantity7", "SalesPrice7",
                            "ItemNumber8", "OrderQuantity8", "SalesPrice8",
                            "ItemNumber9", "OrderQuantity9", "SalesPrice9",
                            "ItemNumber10", "OrderQuantity10", "SalesPrice10",
                            "ItemNumber11", "OrderQuantity11", "SalesPrice11",
                            "ItemNumber12", "OrderQuantity12", "SalesPrice12",
                            "ItemNumber13", "OrderQuantity13", "SalesPrice13",
                            "ItemNumber14", "OrderQuantity14", "SalesPrice14",
                            "ItemNumber15", "OrderQuantity15", "SalesPrice15"
                        }
                };
                return dt;
            }

            /// <summary>
            /// XmlSerializer needs a root Order element with no namespace, and another root throws
            /// InvalidOperationException. The using block closes the file before Run moves it.
            /// </summary>
            private static T DeserializeFileToObject<T>(string filePath)
            {
                var deserializer = new XmlSerializer(typeof(T));
                using (XmlReader reader = XmlReader.Create(filePath))
                    return (T)deserializer.Deserialize(reader);
            }

            /// <summary>
            /// Builds one row in which each header value is trimmed and each single quote doubled,
            /// so "A'B " becomes "A''B". Key joins order number and customer number with a bar, for
            /// example "1001|C42". A null header field throws NullReferenceException before the row
            /// is added, and Run handles it as a parse error.
            /// </summary>
            private void FillDataTable(Plocklista_Order plocklista, DataTable dt)
            {
                DataRow dr = dt.NewRow();
                dr["Key"] = plocklista.Header.OrderNumber.Trim().Replace("'", "''") + "|" + plocklista.Header.CustomerNumber.Trim().Replace("'", "''");
                // The first ten characters of the envelope's DateTime attribute.
                dr["DeliveryDate"] = plocklista.Envelope.Date.Trim().Replace("'", "''");
                dr["OrderNumber"] = plocklista.Header.OrderNumber.Trim().Replace("'", "''");
                dr["CustOrdNumber"] = plocklista.Header.CustOrdNumber.Trim().Replace("'", "''");
                dr["CustomerNumber"] = plocklista.Header.CustomerNumber.Trim().Replace("'", "''");
                dr["CustomerName"] = plocklista.Header.CustomerName.Trim().Replace("'", "''");
                dr["CAddressLine1"] = plocklista.Header.CAddressLine1.Trim().Replace("'", "''");
                dr["CAddressLine2"] = plocklista.Header.CAddressLine2.Trim().Replace("'", "''");
                dr["CAddressLine3"] = plocklista.Header.CAddressLine3.Trim().Replace("'", "''");
                dr["CAddressLine4"] = plocklista.Header.CAddressLine4.Trim().Replace("'", "''");
                dr["CPhoneNo"] = plocklista.Header.CPhoneNo.Trim().Replace("'", "''");
                dr["Tour"] = plocklista.Header.Tour.Trim().Replace("'", "''");
                dr["LCustomerName"] = plocklista.Header.LCustomerName.Trim().Replace("'", "''");
                dr["LAddressLine1"] = plocklista.Header.LAddressLine1.Trim().Replace("'", "''");
                dr["LAddressLine2"] = plocklista.Header.LAddressLine2.Trim().Replace("'", "''");
                dr["LAddressLine3"] = plocklista.Header.LAddressLine3.Trim().Replace("'", "''");
                dr["LAddressLine4"] = plocklista.Header.LAddressLine4.Trim().Replace("'", "''");
                dr["ZipCode"] = plocklista.Header.ZipCode.Trim().Replace("'", "''");
                dr["City"] = plocklista.Header.City.Trim().Replace("'", "''");
                dr["CountryCode"] = plocklista.Header.CountryCode.Trim().Replace("'", "''");
                dr["WarehouseLocation"] = plocklista.Header.WarehouseLocation.Trim().Replace("'", "''");
                dr["PhoneNo"] = plocklista.Header.PhoneNo.Trim().Replace("'", "''");
                dr["FaxNo"] = plocklista.Header.FaxNo.Trim().Replace("'", "''");
                dr["Region"] = plocklista.Header.Region.Trim().Replace("'", "''");
                dr["District"] = plocklista.Header.District.Trim().Replace("'", "''");
                dr["DeliveryTerms"] = plocklista.Header.DeliveryTerms.Trim().Replace("'", "''");
                dr["DeliveryMethod"] = plocklista.Header.DeliveryMethod.Trim().Replace("'", "''");
                dr["OurReference"] = plocklista.Header.OurReference.Trim().Replace("'", "''");
                dr["YourReference"] = plocklista.Header.YourReference.Trim().Replace("'", "''");
                dr["OrderType"] = plocklista.Header.OrderType.Trim().Replace("'", "''");
                dr["ProjectNo"] = plocklista.Header.ProjectNo.Trim().Replace("'", "''");
                dr["FraktPlac1"] = plocklista.Header.FraktPlac1.Trim().Replace("'", "''");
                dr["FraktPlac2"] = plocklista.Header.FraktPlac2.Trim().Replace("'", "''");
                dr["FraktNamn"] = plocklista.Header.FraktNamn.Trim().Replace("'", "''");
                dr["FraktTel"] = plocklista.Header.FraktTel.Trim().Replace("'", "''");
                dr["FraktLevDat"] = plocklista.Header.FraktLevDat.Trim().Replace("'", "''");
                dr["Constant"] = plocklista.Header.Constant.Trim().Replace("'", "''");

                // i counts every row, but only rows 1 to 15 are written: a sixteenth row and later
                // ones are dropped, and with fewer rows the unused item columns stay DBNull.
                int i = 1;
                foreach (Plocklista_Row row in plocklista.Rows)
                {
                    if (i < 16)
                    {
                        dr[string.Format("ItemNumber{0}", i)] = row.ItemNumber.Trim().Replace("'", "''");
                        dr[string.Format("OrderQuantity{0}", i)] = row.OrderQuantity.Trim().Replace("'", "''");
                        dr[string.Format("SalesPrice{0}", i)] = row.SalesPrice.Trim().Replace("'", "''");
                    }
                    i += 1;
                }
                dt.Rows.Add(dr);
            }

            /// <summary>
            /// Does nothing when destPath is empty or the file does not exist. An existing file with
            /// the same name gets a timestamp suffix, for example "a_2024-01-31 12.00.00.000.xml". If
            /// that name is also taken, a GUID is appended as well.
            /// </summary>
            private void MoveFile(string filePath, string destPath)
            {
                // An empty destPath, as left by a failed path resolution, skips the move.
                if (!string.IsNullOrEmpty(destPath) && File.Exists(filePath))
                {
                    if (!Directory.Exists(destPath))
                    {
                        // Thrown outside the try in Run, so it escapes Run.
                        throw new ArgumentException(string.Format("The movetopath \"{0}\" does not exists.", destPath));
                    }

                    // Check if target file already exists. Move the old one if so.
                    FileInfo fi = new FileInfo(filePath);
                    string destinationFile = Path.Combine(destPath, fi.Name);
                    // The file already in destPath stays in place; the incoming file is the one
                    // that gets the stamped name.
                    if (File.Exists(destinationFile))
                    {
                        // Add datetimestamp to existing file
                        string previousFileExtension = Path.GetExtension(destinationFile);
                        // Strips the extension, so for a.xml the stamp goes between a and .xml,
                        // and a name without an extension gets the stamp at the end.
                        string previousFileWithDateTimeStamp = destinationFile.Substring(0, destinationFile.Length - previousFileExtension.Length);
                        previousFileWithDateTimeStamp = previousFileWithDateTimeStamp + "_" + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss.fff");
                        destinationFile = previousFileWithDateTimeStamp + previousFileExtension;

                        // In the rare case that the old file also already exists, add a new guid to the name
                        if (File.Exists(destinationFile))
                        {
                            previousFileWithDateTimeStamp = previousFileWithDateTimeStamp + "_" + Guid.NewGuid().ToString();
                            destinationFile = previousFileWithDateTimeStamp + previousFileExtension;
                        }
                    }

                    // MoveTo throws IOException when the target exists; the renaming above picks a
                    // name that did not exist when it was checked.
                    fi.MoveTo(destinationFile);
                }
            }

            /// <summary>
            /// Data carries the parsed table to the caller through Result.
            /// </summary>
            private void SetActionResult(string resultText, bool success = false, DataTable data = null)
            {
                this._result = new ActionResult()
                {
                    Success = success,
                    ResultText = resultText,
                    Data = data
                };
            }

            private void Log(string text)
            {
                var dtText = string.Format("[{0:yyyy'-'MM'-'dd' 'HH':'mm':'ss}] {1}", DateTime.Now, text);
                // The file is created if missing and appended to, and it is opened and closed for
                // each line.
                using (StreamWriter w = new StreamWriter(Path.Combine(_config.ApplicationPath, "log.txt"), true))
                {
                    w.WriteLine(dtText);
                    w.Flush();
                }
            }

            /// <summary>
            /// Returns the results from the action.
            /// May only be accessed after calling the GetInstance() method in the parent class.
            /// </summary>
            public IActionResult Result { get { return _result; } }
        }
    }
}
