/*
 * Reads a "callws" configuration element into settings, and its nested ActionInstance performs one
 * web-service call per Run. A template XML file is filled with variables and expanded for its
 * repeating nodes, then sent over HTTP with the configured headers and an optional client
 * certificate. The XML response is queried with the configured XPaths into a one-row DataTable
 * named after the action Id. ReadXml must run before an instance runs, because it creates the
 * Headers, OutputParams and Namespaces collections that the instance reads. When an error occurs,
 * it is logged and the table is built from an empty response instead.
 */
using Dorvetra.IntegrationAgent.Extensibility;
using Dorvetra.IntegrationAgent.Helpers;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
    [XmlRoot("callws")]
    public class CallWSAction : IAction
    {
        public string Id { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; }
        public OrderedConfigCollection<IAction> Actions { get; set; }

        public string TemplateFilePath { get; set; }
        public string URL { get; set; }
        public string Method { get; set; }
        public string ContentType { get; set; }
        public string PfxFilePath { get; set; }
        public string PfxPassword { get; set; }
        public bool Debug { get; set; }
		/// <summary>
		/// Affects only Joined output params, reversing the order of the matched values before they
		/// are joined.
		/// </summary>
		public bool Reverse { get; set; }

        public Dictionary<string, string> Headers { get; set; }
        public List<OutputParam> OutputParams { get; set; }
        public Dictionary<string, string> Namespaces { get; set; }

        public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
        {
            return new ActionInstance(configSettings, taskData, this);
        }

        public void ReadXml(XmlReader reader)
        {
            // The element must be named "callws" in any letter case. Otherwise nothing is read:
            // Headers, OutputParams and Namespaces stay null and Enabled stays false.
            if (reader.MoveToContent() == XmlNodeType.Element && 
                reader.LocalName.ToLower() == "callws")
            {
                Id = reader.GetAttribute("id");
                // Missing or empty attributes fall back to these defaults: enabled true, method
                // POST, an XML UTF-8 content type, and debug and reverse false.
                Enabled = reader.GetAttributeValue("enabled", true);
                TemplateFilePath = reader.GetAttributeValue<string>("templatefilepath");
                URL = reader.GetAttributeValue<string>("url");
                Method = reader.GetAttributeValue("method", "POST");
                ContentType = reader.GetAttributeValue("contenttype", "application/xml; charset=utf-8");
                PfxFilePath = reader.GetAttributeValue<string>("pfxfilepath");
                PfxPassword = reader.GetAttributeValue<string>("pfxpassword");
                Debug = reader.GetAttributeValue("debug", false);
				Reverse = reader.GetAttributeValue("reverse", false);

                Headers = new Dictionary<string, string>();
                OutputParams = new List<OutputParam>();
                Namespaces = new Dictionary<string, string>();

				// Step past the start tag into the children. The loop stops at the first node that
				// is not an element, such as the closing tag; other or empty children are skipped.
				reader.Read(); 
				while (reader.MoveToContent() == XmlNodeType.Element)
				{
					if (!reader.IsEmptyElement && reader.LocalName.ToLower() == "header")
					{
						// The header text is trimmed, and a later header with the same name
						// replaces an earlier one.
						Headers[reader.GetAttribute("name")] = reader.ReadElementContentAsString().Trim();
					}
					else if (!reader.IsEmptyElement && reader.LocalName.ToLower() == "outputparam")
					{
						// The value is lower-cased so that, for example, "First" or "SPLIT" still
						// matches in GetOnMultiple.
						string multipleValue = reader.GetAttribute("multiple");
                        if(!string.IsNullOrEmpty(multipleValue))
                        {
                            multipleValue = multipleValue.ToLower();
                        }

						OutputParams.Add(new OutputParam
						{
							Param = reader.GetAttribute("name"),
							Multiple = GetOnMultiple(multipleValue),
							XPath = reader.ReadElementContentAsString().Trim()
						});
					}
					else if (!reader.IsEmptyElement && reader.LocalName.ToLower() == "namespace")
					{
						Namespaces[reader.GetAttribute("prefix")] = reader.ReadElementContentAsString().Trim();
					}
					else
					{
						reader.Skip();
					}
				}
			}
        }

        /// <summary>
        /// Maps an already lower-cased value to a Multiple. A null, empty or unrecognised value
        /// gives Joined.
        /// </summary>
        private Multiple GetOnMultiple(string value)
        {
            switch (value)
            {
                case "first":
                    return Multiple.First;
                
                case "split":
                    return Multiple.Split;
                
                default:
                    return Multiple.Joined;
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            throw new NotImplementedException();
        }
        
        public XmlSchema GetSchema()
        {
            return null;
        }

		/// <summary>
		/// Holds one run of the action. The configuration object is only read, and _result is
		/// filled by Run through SetActionResult.
		/// </summary>
		public class ActionInstance : IActionInstance
		{
			private IConfigSettings _config;
			private ITaskData _taskData;
			private CallWSAction _action;
			private IActionResult _result;

			private string _currentDir;

			public ActionInstance(IConfigSettings config, ITaskData taskData, CallWSAction action)
			{
				_config = config;
				_taskData = taskData;
				_action = action;
				// The directory is taken once, at construction, and debug files are written there.
				_currentDir = DirectoryHelper.GetCurrentDirectory();
			}

			/// <summary>
			/// The steps are ordered: build the body, send it, then parse the response. Each
			/// intermediate text is written as a debug file when Debug is on.
			/// </summary>
			public IActionResult Run()
			{
				try
				{
					var wsBody = GetWsBody();
					WriteDebug("CallWS_body.xml", wsBody);
					var response = MakeWebRequest(wsBody);
					WriteDebug("CallWS_response.xml", response);
					var dataTable = GetResponseData(response);

					SetActionResult("WS called successfully.", true, dataTable);
				}
				catch (Exception e)
				{
					LogHelper.Log($"Error in CallWS for task \"{_action.Id}\". Error: {e.Message}");

					// Parsing an empty response still yields a table. Joined params get columns
					// holding empty strings, so later actions find those columns.
					var dataTable = GetResponseData(string.Empty);
					SetActionResult($"Error in CallWS for task \"{_action.Id}\". Error: {e.Message}", true, dataTable);
				}

				return _result;
			}

			private void WriteDebug(string fileName, string fileContent)
			{
				if (_action.Debug)
				{
					// The file is opened in append mode, so each run adds to
					// "<Id>_CallWS_body.xml" or "<Id>_CallWS_response.xml" rather than replacing
					// it.
					using (var w = new StreamWriter(Path.Combine(_currentDir, _action.Id + "_" + fileName), true))
					{
						w.WriteLine(fileContent);
					}
				}
			}

			private string GetWsBody()
			{
				// Without a template the body is empty. For POST, PUT or DELETE it is still sent,
				// with a content length of 0.
				if (string.IsNullOrEmpty(_action.TemplateFilePath))
				{
					return string.Empty;
				}

				var doc = new XmlDocument();
				doc.Load(_action.TemplateFilePath);

				// Only the children of the root element are walked. They are copied to a list
				// first because LoopNode can remove nodes while the walk is going on.
				foreach (XmlNode node in doc.DocumentElement.ChildNodes.Cast<XmlNode>().ToList())
				{
					LoopNode(node);
				}

				return doc.OuterXml;
			}

			/// <summary>
			/// Walks the template. A "dorvetra_for" or "dorvetra_multi" node is removed, and clones
			/// of its first child are appended at the end of its parent. Every other leaf value
			/// gets variable substitution.
			/// </summary>
			private void LoopNode(XmlNode node)
			{
				if (node.HasChildNodes)
				{
					if (node.Name == "dorvetra_for")
					{
						var parent = node.ParentNode;
						parent.RemoveChild(node);

						// The from and to bounds are inclusive integers. With from="1" and to="3",
						// up to three clones are appended, with #n set to 1, 2 and 3.
						int from = int.Parse(node.Attributes.GetNamedItem("from").Value);
						int to = int.Parse(node.Attributes.GetNamedItem("to").Value);

						for (int n = from; n <= to; n++)
						{
							var clonedNode = node.FirstChild.Clone();

							// The expansion stops at the first index whose clone has no non-empty
							// leaf value. That clone is not appended, so the loop can end before
							// "to".
							if (!FillTemplate(clonedNode, n))
							{
								return;
							}

							parent.AppendChild(clonedNode);
						}
						return;
					}

					if (node.Name == "dorvetra_multi")
					{
						var parent = node.ParentNode;
						parent.RemoveChild(node);

						var attributeValue = VariableHelper.ProcessParameter(node.Attributes.GetNamedItem("values").Value, _config.Variables, _taskData.ActionResults);
						// Only the first character of the separator attribute is used.
						var separatorChar = node.Attributes.GetNamedItem("separator").Value.ToCharArray()[0];
						var list = attributeValue.Split(separatorChar);

						foreach (var item in list)
						{
							var clonedNode = node.FirstChild.Clone();
							// Variables are filled, then "#v" is replaced, only in the clone's first
							// child. With values "a; b" and separator ";", two clones get "a" and "b".
							clonedNode.FirstChild.Value = ParseValue(clonedNode.FirstChild.Value).Replace("#v", item.Trim());
							parent.AppendChild(clonedNode);
						}

						return;
					}

					// The children are listed first: a repeating node removes itself and appends filled
					// clones, which are not walked again.
					foreach (XmlNode childNode in node.ChildNodes.Cast<XmlNode>().ToList())
					{
						LoopNode(childNode);
					}
				}
				else
				{
					if (node.Value != null)
					{
						node.Value = ParseValue(node.Value);
					}
				}
			}

			/// <summary>
			/// Recursively replaces "#n" with the index in every leaf, and only then runs variable
			/// processing on it. Returns true if at least one leaf ends up non-empty, which the
			/// dorvetra_for loop uses as its continue signal.
			/// </summary>
			private bool FillTemplate(XmlNode node, int n)
			{
				var hasValue = false;

				if (node.HasChildNodes)
				{
					foreach (XmlNode childNode in node.ChildNodes)
					{
						hasValue |= FillTemplate(childNode, n);
					}
				}
				else
				{
					if (node.Value != null)
					{
						node.Value = node.Value.Replace("#n", n.ToString());
						var value = ParseValue(node.Value);
						hasValue = !string.IsNullOrEmpty(value);
						node.Value = value;
					}
				}

				return hasValue;
			}

			private string ParseValue(string value)
			{
				if (value == null) return value;

				return VariableHelper.ProcessParameter(value, _config.Variables, _taskData.ActionResults);
			}

			private string MakeWebRequest(string body)
			{
				// The URL also goes through variable processing, so it can be built from
				// configuration variables and earlier action results.
				var httpWebRequest = (HttpWebRequest)WebRequest.Create(VariableHelper.ProcessParameter(_action.URL, _config.Variables, _taskData.ActionResults));

				var clientCertificates = GetClientCertificates();
				if(clientCertificates != null)
				{
					httpWebRequest.ClientCertificates = clientCertificates;
				}
				
				httpWebRequest.Method = _action.Method;
				
				foreach (var headerkey in _action.Headers.Keys)
				{
					httpWebRequest.Headers.Add(headerkey, _action.Headers[headerkey]);
				}

                // A body is written only for these methods, and the comparison is case-sensitive.
                // A GET request, or a method given in lower case, sends no body and no content
                // type.
                if (httpWebRequest.Method == "POST" || httpWebRequest.Method == "PUT" || httpWebRequest.Method == "DELETE")
				{
					var reqBytes = Encoding.UTF8.GetBytes(body);

					httpWebRequest.ContentType = _action.ContentType;
					httpWebRequest.ContentLength = reqBytes.Length;

					using (var stream = httpWebRequest.GetRequestStream())
					{
						stream.Write(reqBytes, 0, reqBytes.Length);
					}
				}

				// The whole response is read as text and trimmed before it is parsed as XML.
				using (var stream = new StreamReader(((HttpWebResponse)httpWebRequest.GetResponse()).GetResponseStream()))
				{
					return stream.ReadToEnd().Trim();
				}
			}

			private X509CertificateCollection GetClientCertificates()
			{
				// A certificate is loaded only when both the PFX path and the password are set.
				// Otherwise the request goes without client certificates.
				if (string.IsNullOrEmpty(_action.PfxFilePath) || string.IsNullOrEmpty(_action.PfxPassword))
				{
					return null;
				}

				var certificateCollection = new X509Certificate2Collection();
				// MachineKeySet stores the private key in the machine key store, and PersistKeySet
				// keeps it there after the import.
				certificateCollection.Import(_action.PfxFilePath, _action.PfxPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);

				return certificateCollection;
			}

			private DataTable GetResponseData(string response)
			{
				// The table always has exactly one row, with one column per result key, in the
				// order GetResultData added them.
				var dataTable = new DataTable() { TableName = _action.Id };
				var results = GetResultData(response);

				foreach (var key in results.Keys)
				{
					dataTable.Columns.Add(key);
				}

				var row = dataTable.NewRow();

				foreach (var key in results.Keys)
				{
					row[key] = results[key];
				}

				dataTable.Rows.Add(row);

				return dataTable;
			}

			private Dictionary<string, string> GetResultData(string response)
			{
				var results = new Dictionary<string, string>();
				if (string.IsNullOrEmpty(response))
				{
					// An empty response is replaced with an empty element, so LoadXml succeeds and
					// every XPath simply matches nothing.
					response = "<node/>";
				}

				var doc = new XmlDocument();
				// With no resolver, external resources such as a DTD referenced by the response
				// are not fetched.
				doc.XmlResolver = null;
				doc.LoadXml(response);

				var namespaceManager = new XmlNamespaceManager(doc.NameTable);
				// The configured prefixes are registered so that the output XPaths can use
				// prefixed names.
				foreach (var prefix in _action.Namespaces.Keys)
				{
					namespaceManager.AddNamespace(prefix, _action.Namespaces[prefix]);
				}

				foreach (var paramOut in _action.OutputParams)
				{
					var xpathExpression = paramOut.XPath;
					if (paramOut.Multiple == Multiple.Joined)
					{
						var list = new List<string>();
						var nodes = doc.SelectNodes(xpathExpression, namespaceManager);
						foreach (XmlNode item in nodes)
						{
							list.Add(item.InnerText);
						}

						if(_action.Reverse)
						{
							list.Reverse();
						}

						// The values are joined with commas. With matches "a" and "b" the result
						// is "a,b", or "b,a" with Reverse, and no matches give an empty string.
						// Two output params with the same name make Add throw.
						results.Add(paramOut.Param, string.Join(",", list));
					}
					else if (paramOut.Multiple == Multiple.First)
					{  
						var nodes = doc.SelectNodes(xpathExpression, namespaceManager);
						// When nothing matches, no key is added, so the table has no column for
						// this param.
						if (nodes.Count > 0)
						{
							results.Add(paramOut.Param, nodes[0].InnerText);
						}
					}
					else if (paramOut.Multiple == Multiple.Split)
					{
						// Each match gets its own numbered key. For the param "id" with three
						// matches, the keys are id1, id2 and id3. No matches add no keys.
						int n = 1;
						var nodes = doc.SelectNodes(xpathExpression, namespaceManager);
						foreach (XmlNode item in nodes)
						{
							results.Add($"{paramOut.Param}{n++}", item.InnerText);
						}
					}
				}

				return results;
			}

			/// <summary>
			/// Replaces any earlier result. Success defaults to false and Data to null when they
			/// are not passed.
			/// </summary>
			private void SetActionResult(string resultText, bool success = false, DataTable data = null)
			{
				_result = new ActionResult
				{
					Success = success,
					ResultText = resultText,
					Data = data,
				};
			}

			/// <summary>
			/// Stays null until Run has completed once.
			/// </summary>
			public IActionResult Result
			{
				get { return _result; }
			}
		}
    }

    /// <summary>
    /// One output value: the result key, the XPath evaluated against the response, and how several
    /// matches are combined.
    /// </summary>
    public class OutputParam
    {
        public string Param { get; set; }
        public string XPath { get; set; }
        public Multiple Multiple { get; set; }
    }

    /// <summary>
    /// How several nodes matching an output XPath are returned.
    /// </summary>
    public enum Multiple
    {
        /// <summary>
        /// Joined is the default produced for a missing or unknown "multiple" attribute.
        /// </summary>
        Joined,
        First,
        Split
    }
}
