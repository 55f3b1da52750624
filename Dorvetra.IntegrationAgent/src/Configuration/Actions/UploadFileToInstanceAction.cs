/*
 * Configures an upload-to-instance step. ReadXml takes the settings from the root element's
 * attributes, and requires queryid and instanceid to be present and non-empty. GetInstance later
 * looks up the named query result, expands variables in InstanceId against the task's action
 * results, and passes the API connection, a FileInfoProvider, the result's table, the resolved
 * instance id and the API URL to UploadFileToInstanceActionInstance.
 */
using System;
using System.Xml;
using Dorvetra.IntegrationAgent.Configuration.Exceptions;
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
	[System.Xml.Serialization.XmlRoot("uploadfiletoinstance")]
	public class UploadFileToInstanceAction : IAction
	{
		public const string XML_NODE_NAME = "uploadfiletoinstance";

		public OrderedConfigCollection<IAction> Actions { get; set; }

		public string Id { get; set; }
		public Int32 Order { get; set; }
		public bool Enabled { get; set; }
		public string QueryId { get; set; }
		public string InstanceId { get; set; }

		public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
		{
			var api = configSettings.GetAPIConnection(true);
			// A missing query result is logged and thrown rather than giving the instance an empty
			// table.
			if (!taskData.ActionResults.ContainsKey(QueryId))
			{
				LogHelper.Log("uploadfiletoinstance - Could not find the result from the action "+QueryId);
				throw new MissingActionResultException("uploadfiletoinstance - Could not find the result from the action "+QueryId);
			}
			var dataTable = taskData.ActionResults[QueryId].Data;
			var dorvetra_url = configSettings.ApiUrl;
			var instanceId = VariableHelper.ProcessVariables(taskData.ActionResults, InstanceId);
			return new UploadFileToInstanceActionInstance(api, new FileInfoProvider(), dataTable, instanceId, dorvetra_url);
		}

		public System.Xml.Schema.XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(XmlReader reader)
		{
			// Only attributes are read and the reader is never advanced, so it stays on this
			// element.
			if (reader.MoveToContent() != XmlNodeType.Element || reader.LocalName.ToLower() != UploadFileToInstanceAction.XML_NODE_NAME)
				return;

			Id = reader.GetAttribute("id");
			Enabled = reader.GetAttributeValue("enabled", true);
			// queryid is checked first, so when both attributes are missing the error names
			// queryid.
			QueryId = MandatoryField(reader, "queryid");
			InstanceId = MandatoryField(reader, "instanceid");
		}

		private string MandatoryField(XmlReader reader, string fieldName)
		{
			// An attribute that is present but empty counts as missing.
			if (string.IsNullOrEmpty(reader[fieldName]))
			{
				LogHelper.Log("uploadfiletoinstance - Missing attribute " + fieldName);
                throw new MissingActionAttributeException("uploadfiletoinstance - Missing attribute " + fieldName);
			}
			return reader.GetAttribute(fieldName);
		}

		public void WriteXml(XmlWriter writer)
		{
			throw new NotImplementedException();
		}

	}
}
