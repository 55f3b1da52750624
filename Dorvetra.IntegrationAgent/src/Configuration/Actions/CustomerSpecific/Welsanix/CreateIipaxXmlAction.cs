/*
 * Runs a configured action that turns the first result row of an earlier action into a zipped
 * archive package. ReadXml fills the settings from element attributes, and GetInstance wraps them
 * in an ActionInstance. Run maps the row to a column-to-value dictionary and picks the personal
 * number and document kind. It creates a fresh working folder, then has PersonalarkivHandler
 * download the files and build the Personalarkiv model. FileHandler then writes that model as XML,
 * zips the folder and moves the zip into StorageDirectory. Checks and setup failures return the
 * initial result, with Success false and an explanatory text.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Dorvetra.IntegrationAgent.Extensibility;

namespace Dorvetra.IntegrationAgent.Configuration.Actions.CustomerSpecific.Welsanix
{
	[XmlRoot("createiipaxxmlaction")]
	public class CreateIipaxXmlAction : IAction, IOrderedConfigItem, IXmlSerializable
	{
		public string Id { get; set; }
		public int Order { get; set; }
		public bool Enabled { get; set; }
		public OrderedConfigCollection<IAction> Actions { get; set; }

		public string Message { get; set; }
		public string ContainingDirectory { get; set; }
		public string StorageDirectory { get; set; }
		public bool GetOnlyFirstFile { get; set; }

		public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
		{
			return new ActionInstance(configSettings, taskData, this);
		}

		public XmlSchema GetSchema()
		{
			return null;
		}

		/// <summary>
		/// Only the attributes are read.
		/// </summary>
		public void ReadXml(XmlReader reader)
		{
			// The element name is matched case-insensitively. Order and Actions are not set by
			// this method.
			if (reader.MoveToContent() == XmlNodeType.Element
			    && reader.LocalName.ToLower() == "createiipaxxmlaction")
			{
				Id = reader.GetAttributeValue<string>("id");
				Message = reader.GetAttributeValue<string>("message");
				Enabled = reader.GetAttributeValue<bool>("enabled");
				ContainingDirectory = reader.GetAttributeValue<string>("containingdirectory");
				StorageDirectory = reader.GetAttributeValue<string>("storagedirectory");
				GetOnlyFirstFile = reader.GetAttributeValue<bool>("getonlyfirstfile");
			}
		}

		public void WriteXml(XmlWriter writer)
		{
		}

		/// <summary>
		/// Holds the state of one run. _containingZipPath is only set by SetDirectories, so the
		/// handlers must be created after that call.
		/// </summary>
		public class ActionInstance : IActionInstance
		{
			private IConfigSettings _config;
			private ITaskData _taskData;
			private CreateIipaxXmlAction _action;
			private IActionResult _result;
			private IApiConnection apiConnection;

			private string _containingZipPath;
			private FileHandler _fileHandler;
			private ApiCall _apiCall;
			private PersonalarkivHandler _personalarkivHandler;

			public ActionInstance(IConfigSettings config, ITaskData taskData, CreateIipaxXmlAction action)
			{
				_config = config;
				_taskData = taskData;
				_action = action;
				apiConnection = _config.GetAPIConnection(true);
				_apiCall = new ApiCall(apiConnection, _action.GetType(), _config.ApiUrl);
				// Every early return in Run hands back this object with Success still false.
				_result = new ActionResult {Success = false, Data = null};
			}

			public IActionResult Result => _result;
			
			public IActionResult Run()
			{
				if (string.IsNullOrEmpty(_action.StorageDirectory))
				{
					_result.ResultText = "storageDirectory property is not set. Set absolute path to final storage and try again.";
					return _result;
				}
				if (string.IsNullOrEmpty(_action.ContainingDirectory))
				{
					_result.ResultText = "containingDirectory property is not set. Set absolute path to store temporary files and try again.";
					return _result;
				}
				
				var messageAction = _action.Message;
				// Message names the earlier action whose data feeds this one, and only the first
				// row of that data is used.
				var messageData = _taskData.ActionResults[messageAction].Data.Rows[0].ItemArray;
				var dataColumns = _taskData.ActionResults[messageAction].Data.Columns;
				
				var rowData = GetRowData(messageData);
				var columnNames = GetColumnNames(dataColumns);
				// DBNull cells become empty strings through ToString, which is why later checks
				// test with IsNullOrEmpty.
				var data = GetDataAsCollection(rowData, columnNames);
				// A missing "instanceId" column yields a default pair, so instanceId is null.
				var instanceId = data.Where(kvp => kvp.Key == "instanceId").FirstOrDefault().Value;
				var (personalNumber, dataId) = GetInitialRequiredData(data);

				if (string.IsNullOrEmpty(personalNumber))
				{
					_result.ResultText = "PersonalNumber not found, cannot create iipax-document";
					return _result;
				}

				try
				{
					var folderIdentifier = SetDirectories(personalNumber);
					_fileHandler = new FileHandler(_action.ContainingDirectory, _action.StorageDirectory, _containingZipPath, folderIdentifier);
					_personalarkivHandler = new PersonalarkivHandler(_apiCall, _containingZipPath, dataId, _action.GetOnlyFirstFile);
				}
				catch (System.Exception e)
				{
					_result.ResultText = $"Failed to set directories for personnr: {personalNumber} and instanceId {instanceId}. {e.Message}";
					return _result;
				}
				
				try
				{
					var personalarkiv = _personalarkivHandler.FillTemplate(data, personalNumber);
					// FileHandler's result replaces the initial one, so its Success flag is what
					// gets reported.
					_result = _fileHandler.HandleFileOperations(personalNumber, personalarkiv, dataId);
					return _result;
				}
				catch (System.Exception e)
				{
					_result.ResultText = $"Failed to populate Xml with data for {personalNumber} and instanceId {instanceId}. {e.Message}";
					return _result;
				}
			}

			/// <summary>
			/// personnummerAvtal wins whenever it is non-empty and selects "signeradeDokument".
			/// Otherwise personnummerAttest is used with "attest". dataId steers both the folder
			/// lookup in ApiCall and the "_attest" file names in FileHandler.
			/// </summary>
			private (string personalNumber, string dataId) GetInitialRequiredData(System.Collections.Generic.Dictionary<string, string> data)
			{
				var personalNumberAvtal = data.Where(kvp => kvp.Key == "personnummerAvtal").FirstOrDefault().Value;
				var personalNumberAttest = data.Where(kvp => kvp.Key == "personnummerAttest").FirstOrDefault().Value;

				var personalNumber = "";
				var dataId = "";

				if (string.IsNullOrEmpty(personalNumberAvtal))
				{
					personalNumber = personalNumberAttest;
					dataId = "attest";
				}
				else
				{
					personalNumber = personalNumberAvtal;
					dataId = "signeradeDokument";
				}

				return (personalNumber, dataId);
			}

			private System.Collections.Generic.List<string> GetRowData(object[] messageData)
			{
				var rowData = new System.Collections.Generic.List<string>();
				foreach (var rowItem in messageData)
				{
					rowData.Add(rowItem.ToString());
				}
				return rowData;
			}

			private System.Collections.Generic.List<string> GetColumnNames(System.Data.DataColumnCollection dataColumns)
			{
				var columnNames = new System.Collections.Generic.List<string>();
				foreach (var column in dataColumns)
				{
					columnNames.Add(column.ToString());
				}
				return columnNames;
			}

			/// <summary>
			/// Pairs by position: column i gets value i.
			/// </summary>
			private System.Collections.Generic.Dictionary<string, string> GetDataAsCollection(System.Collections.Generic.List<string> rowData, System.Collections.Generic.List<string> columnNames)
			{
				var data = new System.Collections.Generic.Dictionary<string, string>();
				for (var i = 0; i < rowData.Count; i++)
				{
					data.Add(columnNames[i], rowData[i]);
				}
				return data;
			}

			/// <summary>
			/// Creates "&lt;personalNumber&gt;@&lt;guid&gt;" under ContainingDirectory as the
			/// folder that will be zipped, and makes sure both base directories exist. The guid is
			/// returned so the zip name matches the folder.
			/// </summary>
			private string SetDirectories(string personalNumber)
			{
				Directory.CreateDirectory(_action.ContainingDirectory);

				var guid = Guid.NewGuid().ToString();
				var folderName = $"{personalNumber}@{guid}";
				_containingZipPath = Path.Combine(_action.ContainingDirectory, folderName);
				Directory.CreateDirectory(_containingZipPath);
				Directory.CreateDirectory(_action.StorageDirectory);

				return guid;
			}
		}
	}
}
