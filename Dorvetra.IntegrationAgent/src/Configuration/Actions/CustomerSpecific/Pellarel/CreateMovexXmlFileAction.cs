/*
 * Builds one XML report file per task run from a fixed envelope template and writes it to disk.
 * ReadXml fills the action's string settings from the attributes of a createmovexxmlfile element,
 * and GetInstance pairs those settings with the running task's data in an ActionInstance. Run
 * builds the body: each setting is resolved through VariableHelper.ProcessVariables against
 * earlier action results, XML-escaped and put in place of a $Name$ placeholder. It then saves the
 * text under OutputPath, named after the resolved InstanceId. Any exception while building or
 * saving becomes a failed result, and a clean pass becomes a success result. The two Plocklista
 * classes map order header and row fields to same-named XML elements for XmlSerializer.
 */
using System;
using System.IO;
using System.Text;

using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;
using System.Xml.Serialization;
using System.Xml;

namespace Dorvetra.IntegrationAgent.Configuration.Actions.CustomerSpecific.Pellarel
{
    /// <summary>
    /// Order header fields are all kept as strings, so XmlSerializer reads and writes them as
    /// element text with no parsing or format checks.
    /// </summary>
    [Serializable]
    public class Plocklista_Header
    {
            [XmlElement(ElementName = "OrderNumber")]
            public string OrderNumber { get; set; }
            [XmlElement(ElementName = "CustOrdNumber")]
            public string CustOrdNumber { get; set; }
            [XmlElement(ElementName = "CustomerNumber")]
            public string CustomerNumber { get; set; }
            [XmlElement(ElementName = "CustomerName")]
            public string CustomerName { get; set; }
            [XmlElement(ElementName = "CAddressLine1")]
            public string CAddressLine1 { get; set; }
            [XmlElement(ElementName = "CAddressLine2")]
            public string CAddressLine2 { get; set; }
            [XmlElement(ElementName = "CAddressLine3")]
            public string CAddressLine3 { get; set; }
            [XmlElement(ElementName = "CAddressLine4")]
            public string CAddressLine4 { get; set; }
            [XmlElement(ElementName = "CPhoneNo")]
            public string CPhoneNo { get; set; }
            [XmlElement(ElementName = "Tour")]
            public string Tour { get; set; }
            [XmlElement(ElementName = "LCustomerName")]
            public string LCustomerName { get; set; }
            [XmlElement(ElementName = "LAddressLine1")]
            public string LAddressLine1 { get; set; }
            [XmlElement(ElementName = "LAddressLine2")]
            public string LAddressLine2 { get; set; }
            [XmlElement(ElementName = "LAddressLine3")]
            public string LAddressLine3 { get; set; }
            [XmlElement(ElementName = "LAddressLine4")]
            public string LAddressLine4 { get; set; }
            [XmlElement(ElementName = "ZipCode")]
            public string ZipCode { get; set; }
            [XmlElement(ElementName = "City")]
            public string City { get; set; }
            [XmlElement(ElementName = "CountryCode")]
            public string CountryCode { get; set; }
            [XmlElement(ElementName = "WarehouseLocation")]
            public string WarehouseLocation { get; set; }
            [XmlElement(ElementName = "PhoneNo")]
            public string PhoneNo { get; set; }
            [XmlElement(ElementName = "FaxNo")]
            public string FaxNo { get; set; }
            [XmlElement(ElementName = "Region")]
            public string Region { get; set; }
            [XmlElement(ElementName = "District")]
            public string District { get; set; }
            [XmlElement(ElementName = "DeliveryTerms")]
            public string DeliveryTerms { get; set; }
            [XmlElement(ElementName = "DeliveryMethod")]
            public string DeliveryMethod { get; set; }
            [XmlElement(ElementName = "OurReference")]
            public string OurReference { get; set; }
            [XmlElement(ElementName = "YourReference")]
            public string YourReference { get; set; }
            [XmlElement(ElementName = "OrderType")]
            public string OrderType { get; set; }
            [XmlElement(ElementName = "ProjectNo")]
            public string ProjectNo { get; set; }
            [XmlElement(ElementName = "FraktPlac1")]
            public string FraktPlac1 { get; set; }
            [XmlElement(ElementName = "FraktPlac2")]
            public string FraktPlac2 { get; set; }
            [XmlElement(ElementName = "FraktNamn")]
            public string FraktNamn { get; set; }
            [XmlElement(ElementName = "FraktTel")]
            public string FraktTel { get; set; }
            [XmlElement(ElementName = "FraktLevDat")]
            public string FraktLevDat { get; set; }
            [XmlElement(ElementName = "Constant")]
            public string Constant { get; set; }

        /// <summary>
        /// Composite lookup key, for example OrderNumber "100" and CustomerNumber "C7" give
        /// "100|C7"; a null part concatenates as empty, giving "|C7".
        /// </summary>
        public string Key { get { return OrderNumber + "|" + CustomerNumber; } }
    }

    /// <summary>
    /// One order line; quantity and price stay as raw strings, so any numeric conversion is left to
    /// whoever reads them.
    /// </summary>
    [Serializable]
    public class Plocklista_Row
    {
            [XmlElement(ElementName = "ItemNumber")]
            public string ItemNumber { get; set; }
            [XmlElement(ElementName = "OrderQuantity")]
            public string OrderQuantity { get; set; }
            [XmlElement(ElementName = "SalesPrice")]
            public string SalesPrice { get; set; }
        
    }

    /// <summary>
    /// The XmlRoot name matches the element that ReadXml accepts, although ReadXml compares it
    /// without regard to case.
    /// </summary>
    [XmlRoot("createmovexxmlfile")]
    public class CreateMovexXmlFileAction : IAction, IOrderedConfigItem, IXmlSerializable
    {
        public string Id { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; }
        public OrderedConfigCollection<IAction> Actions { get; set; }

        /// <summary>
        /// Each of these settings may hold variables that are resolved against the task's earlier
        /// action results when Run executes, not when the configuration is loaded.
        /// </summary>
        public string InstanceId { get; set; }
        public string OrderNr { get; set; }
        public string JobNr { get; set; }
        public string ErrorCause { get; set; }
        public string Status { get; set; }
        public string ActualStart { get; set; }
        public string Finish { get; set; }
        public string ActionCode { get; set; }
        public string ActionText { get; set; }
        public string Technician { get; set; }
        public string FunctionArea { get; set; }
        /// <summary>
        /// Folder for the output file; it is used as given and is not passed through variable
        /// processing, unlike InstanceId.
        /// </summary>
        public string OutputPath { get; set; }


        /// <summary>
        /// Each call creates a separate instance holding its own task data and result, while the
        /// action's settings are shared by reference.
        /// </summary>
        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }

        /// <summary>
        /// Per-run worker: Run fills _result, and Result exposes it afterwards.
        /// </summary>
        public class ActionInstance : IActionInstance
        {
            private IConfigSettings _config;
            private ITaskData _taskData;
            private CreateMovexXmlFileAction _action;
            /// <summary>
            /// Stays null until SetActionResult runs, so Run can tell whether the catch block
            /// already recorded a failure.
            /// </summary>
            private IActionResult _result;

            public ActionInstance(IConfigSettings config, ITaskData taskData, CreateMovexXmlFileAction action)
            {
                _config = config;
                _taskData = taskData;
                _action = action;
            }

            public IActionResult Run()
            {
                // Content is built fully before anything is written, so a failure during
                // substitution leaves no file behind.
                try
                {
                    string xmlContent = GetXmlContent();
                    saveFile(xmlContent);
                }
                catch (Exception ex)
                {
                    // Reports the inner exception when there is one, otherwise the exception
                    // itself; interpolation uses its ToString, so the text includes type, message
                    // and stack trace.
                    SetActionResult($"Error in task \"{_action.Id}\" when trying to create Movex xml file. Error: {ex.InnerException ?? ex}");
                }
                // Only a run that reached this point without an exception still has a null result,
                // so success is recorded only then.
                if (_result == null)
                {
                    SetActionResult($"The Movex xml file with task id \"{_action.Id}\" was created successfully", true);
                }
                return _result;
            }

            private string GetXmlContent()
            {
                // The start and finish settings are each split into a date and a time before
                // substitution.
                string actualStartDate;
                string jobStart;
                // If the resolved value is null, the IndexOf call in GetDateParts throws, and Run
                // reports that as a failure.
                GetDateParts(VariableHelper.ProcessVariables(_taskData.ActionResults, _action.ActualStart), out actualStartDate, out jobStart);
                
                string dateFinish;
                string jobEnd;
                GetDateParts(VariableHelper.ProcessVariables(_taskData.ActionResults, _action.Finish), out dateFinish, out jobEnd);

                // Values are escaped before insertion so characters such as < or & cannot break
                // the document. Dashes and colons are then stripped, so "2016-09-27 14:26:11"
                // becomes ActualStartDate "20160927" and JobStart "142611".
                return GetXmlTemplate()
                    .Replace("$OrderNr$", XmlText(VariableHelper.ProcessVariables(_taskData.ActionResults, _action.OrderNr)))
                    .Replace("$JobNr$", XmlText(VariableHelper.ProcessVariables(_taskData.ActionResults, _action.JobNr)))
                    .Replace("$ErrorCause$", XmlText(VariableHelper.ProcessVariables(_taskData.ActionResults, _action.ErrorCause)))
                    .Replace("$Status$", XmlText(VariableHelper.ProcessVariables(_taskData.ActionResults, _action.Status)))
                    .Replace("$ActualStartDate$", XmlText(actualStartDate.Replace("-", "")))
                    .Replace("$JobStart$", XmlText(jobStart.Replace(":", "")))
                    .Replace("$DateFinish$", XmlText(dateFinish.Replace("-", "")))
                    .Replace("$JobEnd$", XmlText(jobEnd.Replace(":", "")))
                    .Replace("$ActionCode$", XmlText(VariableHelper.ProcessVariables(_taskData.ActionResults, _action.ActionCode)))
                    .Replace("$ActionText$", XmlText(VariableHelper.ProcessVariables(_taskData.ActionResults, _action.ActionText)))
                    .Replace("$Technician$", XmlText(VariableHelper.ProcessVariables(_taskData.ActionResults, _action.Technician)))
                    .Replace("$FunctionArea$", XmlText(VariableHelper.ProcessVariables(_taskData.ActionResults, _action.FunctionArea)));
            }

            /// <summary>
            /// SecurityElement.Escape replaces &lt;, &gt;, ", ' and &amp; with entities and returns
            /// null for null; string.Replace with a null new value removes the placeholder, leaving
            /// an empty element.
            /// </summary>
            private static string XmlText(string value)
            {
                return System.Security.SecurityElement.Escape(value);
            }

            /// <summary>
            /// Splits on the first space only. With no space the whole text is the date and the
            /// time is empty. Text like "2016-09-27  14:26" with two spaces yields an empty time,
            /// because Split gives an empty second entry.
            /// </summary>
            private static void GetDateParts(string dateAndTime, out string datePart, out string timePart)
            {
                if (dateAndTime.IndexOf(' ') < 0)
                {
                    datePart = dateAndTime;
                    timePart = string.Empty;
                }
                else
                {
                    datePart = dateAndTime.Split(" ".ToCharArray())[0];
                    timePart = dateAndTime.Split(" ".ToCharArray())[1];
                }
            }

            /// <summary>
            /// Header values are fixed text written the same into every file; only the twelve
            /// $Name$ placeholders in Body change.
            /// </summary>
            private string GetXmlTemplate()
            {
                // Each body field sets xmlns to empty, which takes it out of the Envelope's
                // default namespace, so the fields are in no namespace.
                return
@"<?xml version=""1.0"" encoding=""utf-8""?>
 <Envelope xmlns=""http://www.intentia.com/MBM"" xmlns:env=""http://www.intentia.com/MBM_Envelope"" xmlns:xsi=""http://www.w3.org/2000/10/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2000/10/XMLSchema"" xsi:schemaLocation=""http://www.intentia.com/MS4FF.xsd"">
   <Header>
     <env:delivery>
       <env:to>
         <env:address>SO_Reports_SE</env:address>
       </env:to>
       <env:from>
         <env:address>DORVETRA</env:address>
       </env:from>
       <env:reliability>
         <env:sendReceiptTo />
         <env:receiptRequiredBy />
       </env:reliability>
     </env:delivery>
     <env:properties>
       <env:identity>af41aec1-cc9b-4507-a34b-560bcb9ebfef</env:identity>
       <env:sentAt>20160927142611</env:sentAt>
       <env:expiresAt />
       <env:topic>http://www.intentia.com/MBM/ </env:topic>
     </env:properties>
     <env:manifest>
       <env:reference uri=""#MS4FFMSG@V1"">
         <env:description>Movex update '3634496_501'</env:description>
       </env:reference>
     </env:manifest>
     <env:process>
       <env:type />
       <env:instance />
       <env:handle />
     </env:process>
	</Header>  <Body>
    <Assignment>
      <OrderNr xmlns="""">$OrderNr$</OrderNr>
      <JobNr xmlns="""">$JobNr$</JobNr>
      <ErrorCause xmlns="""">$ErrorCause$</ErrorCause>
      <Status xmlns="""">$Status$</Status>
      <ActualStartDate xmlns="""">$ActualStartDate$</ActualStartDate>
      <JobStart xmlns="""">$JobStart$</JobStart>
      <DateFinish xmlns="""">$DateFinish$</DateFinish>
      <JobEnd xmlns="""">$JobEnd$</JobEnd>
      <ActionCode xmlns="""">$ActionCode$</ActionCode>
      <ActionText xmlns="""">$ActionText$</ActionText>
      <Technician xmlns="""">$Technician$</Technician>
      <FunctionArea xmlns="""">$FunctionArea$</FunctionArea>
    </Assignment>
  </Body>
</Envelope>";
            }

            /// <summary>
            /// The file name is the resolved InstanceId plus ".xml", so two runs with the same
            /// resolved id write to the same path.
            /// </summary>
            private void saveFile(string xml)
            {
                string fileName = Path.Combine(this._action.OutputPath,
                    $"{VariableHelper.ProcessVariables(this._taskData.ActionResults, this._action.InstanceId)}.xml");
                // With append false an existing file is overwritten. StreamWriter with
                // Encoding.UTF8 writes a byte order mark first, and WriteLine adds a trailing line
                // break after the XML.
                using (var sw = new StreamWriter(fileName, append: false, encoding: Encoding.UTF8))
                {
                    sw.WriteLine(xml);
                    sw.Flush();
                }
            }
            /// <summary>
            /// Failure is the default, so error paths pass only the text; Data is always null for
            /// this action.
            /// </summary>
            private void SetActionResult(string resultText, bool success = false)
            {
                _result = new ActionResult
                {
                    Success = success,
                    ResultText = resultText,
                    Data = null,
                };
            }
            /// <summary>
            /// Null until Run has been called.
            /// </summary>
            public IActionResult Result { get { return _result; } }
        }



        /// <summary>
        /// Returns null, as IXmlSerializable expects when no schema is supplied.
        /// </summary>
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(System.Xml.XmlReader reader)
        {
            // Attributes are read only from an element whose name matches without regard to case.
            // In any other case every property keeps its default, including Enabled, which stays
            // false.
            if (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName.ToLower() == "createmovexxmlfile")
            {
                // Attribute names are matched in lower case, so the configuration must spell them
                // that way.
                Id = reader.GetAttributeValue<string>("id", null);
                Enabled = reader.GetAttributeValue<bool>("enabled", true);
                InstanceId = reader.GetAttributeValue<string>("instanceid", null);
                OrderNr = reader.GetAttributeValue<string>("ordernr", null);
                JobNr = reader.GetAttributeValue<string>("jobnr", null);
                ErrorCause = reader.GetAttributeValue<string>("errorcause", null);
                Status = reader.GetAttributeValue<string>("status", null);
                ActualStart = reader.GetAttributeValue<string>("actualstart", null);
                Finish = reader.GetAttributeValue<string>("finish", null);
                ActionCode = reader.GetAttributeValue<string>("actioncode", null);
                ActionText = reader.GetAttributeValue<string>("actiontext", null);
                Technician = reader.GetAttributeValue<string>("technician", null);
                FunctionArea = reader.GetAttributeValue<string>("functionarea", null);
                OutputPath = reader.GetAttributeValue<string>("outputpath", null);

                // Moves the reader past the start tag so the caller continues from the next node.
                reader.Read();
            }
        }

        public void WriteXml(XmlWriter xmlWriter)
        {
        }
    }
}
