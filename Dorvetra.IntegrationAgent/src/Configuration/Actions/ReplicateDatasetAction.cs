/*
 * Replicates a query result into a remote dataset. ReadXml loads the settings, GetInstance wraps
 * them in an ActionInstance, and Run fetches the live dataset over the API and turns both it and
 * the named query result into key-to-values dictionaries. It compares the two into insert, update
 * and optional delete patch operations and sends them as PATCH batches of BatchSize. Each query
 * row starts with a key built from KeyColumn in one of three modes, followed by one value per
 * Columns template. Operations are produced lazily, so each batch is built and sent before the
 * next is computed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Dorvetra.IntegrationAgent.Configuration.Actions.Models;
using Dorvetra.IntegrationAgent.Extensibility;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
	[XmlRoot("replicatedataset")]
	public class ReplicateDatasetAction : IAction
	{
		public OrderedConfigCollection<IAction> Actions
		{
			get { throw new NotImplementedException(); }
		}

		public string Id { get; set; }
		public Int32 Order { get; set; }
		public bool Enabled { get; set; }

		public string QueryId { get; set; }
		public List<string> Columns { get; set; }
		public string KeyColumn { get; set; }
		public string DomainId { get; set; }
		public string ReferenceId { get; set; }

		public int BatchSize { get; set; }

		/// <summary>
		/// When true, rows that exist in the dataset but are missing from the query/source
		/// will be deleted in the target dataset.
		/// </summary>
		public bool DeleteRows { get; set; }

		public IActionInstance GetInstance(IConfigSettings configSettings, ITaskData taskData)
		{
			return new ActionInstance(configSettings, taskData, this);
		}

		public void ReadXml(XmlReader reader)
		{
			// Columns is created only when null, so reading into an instance that already holds
			// entries appends to them.
			if (Columns == null)
				Columns = new List<string>();

			// A different root leaves every setting at its default; Columns is still created, so
			// later code never sees it null.
			if (reader.MoveToContent() == XmlNodeType.Element &&
			    reader.LocalName.ToLower() == "replicatedataset")
			{
				Id = reader.GetAttribute("id");
				Enabled = reader.GetAttributeValue("enabled", true);
				QueryId = reader.GetAttributeValue<string>("queryid", null);
				KeyColumn = reader.GetAttributeValue<string>("keycolumn", null);
				DomainId = reader.GetAttributeValue<string>("domainid", null);
				ReferenceId = reader.GetAttributeValue<string>("referenceid", null);
				BatchSize = reader.GetAttributeValue("batchsize", 2000);
				DeleteRows = reader.GetAttributeValue("deleterows", false);

				// Zero or negative sizes are rejected here, before any column element is read.
				if (BatchSize < 1)
					throw new ArgumentException("Invalid batchsize");

				// Steps past the start tag so the loop below walks the child elements; it stops at
				// the first non-element content, normally the closing tag.
				reader.Read();

				while (reader.MoveToContent() == XmlNodeType.Element)
				{
					// Only non-empty column elements count, each holding a template for GetValue,
					// trimmed of surrounding whitespace; empty or other elements are skipped.
					if (!reader.IsEmptyElement && reader.LocalName.ToLower() == "column")
					{
						Columns.Add(reader.ReadElementContentAsString().Trim());
					}
					else
					{
						reader.Skip();
					}
				}
			}
		}

		public XmlSchema GetSchema()
		{
			return null;
		}

		public void WriteXml(XmlWriter writer)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Holds the settings, task data and action for one run; Result keeps the value last
		/// returned by Run.
		/// </summary>
		public class ActionInstance : IActionInstance
		{
			private readonly IConfigSettings _configSettings;
			private readonly ITaskData _taskData;
			private readonly ReplicateDatasetAction _action;

			public ActionInstance(IConfigSettings configSettings, ITaskData taskData, ReplicateDatasetAction action)
			{
				_configSettings = configSettings;
				_taskData = taskData;
				_action = action;
			}

			public IActionResult Result { get; private set; }

			public IActionResult Run()
			{
				// The same link serves the initial GET and every PATCH batch.
				var datasetLink = string.Format("/api/v1.0/domains/{0}/extendedvaluelists/{1}", _action.DomainId, _action.ReferenceId);
				var api = _configSettings.GetAPIConnection(true);
				var existingDataset = api.JsonRequest<DatasetModel>(datasetLink, "GET", _action.GetType());
				

				// A null response ends the run as failed before any query data is read.
				if (existingDataset == null)
				{
					Result = new ActionResult
					{
						Success = false,
						ResultText = "Connection error"
					};
					return Result;
				}

				// A blank or repeated key on either side throws here, before any operation is
				// sent.
				Dictionary<string, string[]> existingRows = ToDataDictionary(existingDataset.Data, "Live data");
				Dictionary<string, string[]> newRows = ToDataDictionary(GetQueryData(), "Query data");

				var totalOperations = 0;
				var insertCount = 0;
				var updateCount = 0;
				var deleteCount = 0;

				// BuildPatchOperations and BatchOperations are both iterators, so operations are
				// produced while batches are sent. Example: 4500 differences with BatchSize 2000
				// give PATCH calls of 2000, 2000 and 500 operations.
				foreach (var batch in BatchOperations(BuildPatchOperations(existingRows, newRows, _action.DeleteRows), _action.BatchSize))
				{
					foreach (PatchOperation op in batch)
					{
						totalOperations++;
						if (op.Opt == "insert")
							insertCount++;
						else if (op.Opt == "update")
							updateCount++;
						else if (op.Opt == "delete")
							deleteCount++;
					}

					// Counts are taken before the send, and earlier batches have already been sent
					// when a later one fails; only WebException becomes a failed result, other
					// exceptions propagate.
					try
					{
						api.JsonRequest(datasetLink, "PATCH", _action.GetType(), batch);
					}
					catch (WebException ex)
					{
						Result = new ActionResult {Success = false, ResultText = ex.Message};
						return Result;
					}
				}

				// Nothing differed, so no PATCH was sent and nothing is logged.
				if (totalOperations == 0)
				{
					Result = new ActionResult
					{
						Success = true,
						ResultText = "No changes found."
					};
					return Result;
				}

				_configSettings.Log(string.Format("Found {0} difference(s), batchsize {1}", totalOperations, _action.BatchSize));

				// The delete count is added only when deletion is enabled, since otherwise it is
				// always zero.
				var resultText = string.Format("inserts: {0}, updates: {1}", insertCount, updateCount);
				if (_action.DeleteRows)
					resultText += string.Format(", deletes: {0}", deleteCount);

				Result = new ActionResult
				{
					Success = true,
					ResultText = resultText
				};

				return Result;
			}

			/// <summary>
			/// Builds one string array per query row, key component first and then one value per
			/// Columns entry; ToDataDictionary relies on that order.
			/// </summary>
			private IEnumerable<string[]> GetQueryData()
			{
				// A missing query result fails the action, so no live row is deleted for want of
				// query data.
				if (!_taskData.ActionResults.ContainsKey(_action.QueryId))
					throw new InvalidOperationException("Query data not found: " + _action.QueryId);

				var result = _taskData.ActionResults[_action.QueryId];

				if (result == null)
					return null;

				return result.Data.Rows.Cast<DataRow>()

					.Select(row =>
					{
						var values = _action.Columns.Select(s =>
						{
							return GetValue(row, s);

						});
						string[] tmpKeyComponents = null;

						// KeyColumn picks the key mode, matched case-insensitively: a SHA-256 hash
						// wrapper, a character-replacing wrapper, or else a plain column name
						// whose value is used as it is.
						if (_action.KeyColumn.ToLower().StartsWith("$computesha256hash(") && _action.KeyColumn.ToLower().EndsWith(")$"))
						{
							tmpKeyComponents = ComputeSha256hash_case(row);
						}
						else if (_action.KeyColumn.ToLower().StartsWith("$replaceillegalcharacters(") && _action.KeyColumn.ToLower().EndsWith(")$"))
						{
							tmpKeyComponents = ReplaceIllegalCharacters(row);
						}
						else
						{
							tmpKeyComponents = new[] { row[_action.KeyColumn].ToString() };
						}

							return tmpKeyComponents.Concat(values).ToArray();
					})
					.ToArray();
			}

			/// <summary>
			/// Treats the column entry as a template and replaces each $ColumnName$ with that row's
			/// value. Example: with Name 'Oslo' and Code '03', '$Name$ ($Code$)' becomes 'Oslo
			/// (03)'; text without placeholders is returned unchanged as a constant.
			/// </summary>
			private string GetValue(DataRow row, string s)
			{
				foreach (DataColumn col in row.Table.Columns)
				{
					if (s.Contains("$" + col.ColumnName + "$"))
					{
						s = s.Replace("$" + col.ColumnName + "$", row[col.ColumnName].ToString());
					}
				}

				return s;
			}

			private string[] ComputeSha256hash_case(DataRow row)
			{

				var keyColumn = "$computesha256hash(";
				var keyColumn_end = ")$";

				// Cuts the prefix and suffix off the original KeyColumn. Example:
				// '$computesha256hash(Name)$' has length 25, so Substring(19, 4) yields 'Name',
				// keeping its original case.
				var innerText = _action.KeyColumn.Substring(keyColumn.Length, _action.KeyColumn.Length - (keyColumn.Length + keyColumn_end.Length));

				string colValue;
				// The $allcolumns$ form hashes every column of the row, not only the configured
				// Columns.
				if (innerText.ToLower() == "$allcolumns$")
				{
					colValue = GetAllColumnValues(row);
				}
				else
				{
					colValue = row[innerText].ToString();
				}

				var hashedValue = ComputeSha256Hash(colValue);

				return new[] { hashedValue };
			}

			private static string GetAllColumnValues(DataRow row)
			{
				var values = new List<string>();
				foreach (var item in row.ItemArray)
				{
					values.Add(item.ToString());
				}
				// Values are joined with '-', so items 'a' and 'b' give 'a-b' before hashing.
				return string.Join("-", values);
			}

			/// <summary>
			/// Returns the SHA-256 digest of the UTF-8 bytes as 64 lowercase hex characters, two
			/// per byte through 'x2'.
			/// </summary>
			private static string ComputeSha256Hash(string rawData)
			{
				using (var sha256Hash = System.Security.Cryptography.SHA256.Create())
				{ 
					var bytes = sha256Hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(rawData));

					var builder = new System.Text.StringBuilder();
					for (var i = 0; i < bytes.Length; i++)
					{
						builder.Append(bytes[i].ToString("x2"));
					}
					return builder.ToString();
				}
			}

			private string[] ReplaceIllegalCharacters(DataRow row)
			{
				var keyColumn = "$replaceillegalcharacters(";
				var keyColumn_end = ")$";
				var innerText = _action.KeyColumn.Substring(keyColumn.Length, _action.KeyColumn.Length - (keyColumn.Length + keyColumn_end.Length));
				var colValue = row[innerText].ToString();
				// Each character outside ASCII letters, digits and underscore becomes one
				// underscore, so 'A-1 b' becomes 'A_1_b'.
				var regexItem = new System.Text.RegularExpressions.Regex("[^a-zA-Z0-9_]");
				var replacedValue = regexItem.Replace(colValue, "_");

				return new[] { replacedValue };

			}

			/// <summary>
			/// The first array element becomes the key and the rest the value array; sourceName
			/// only labels the error messages.
			/// </summary>
			private static Dictionary<string, string[]> ToDataDictionary(IEnumerable<string[]> rows, string sourceName)
			{
				var result = new Dictionary<string, string[]>();

				foreach (var row in rows)
				{
					if (row == null || row.Length == 0 || string.IsNullOrWhiteSpace(row[0]))
						throw new InvalidOperationException(sourceName + " contains a row without a valid key.");

					var key = row[0];
					if (result.ContainsKey(key))
						throw new InvalidOperationException(sourceName + " contains duplicate key: " + key);
					result.Add(key, row.Skip(1).ToArray());
				}

				return result;
			}

			/// <summary>
			/// Yields inserts for keys found only in newRows and updates for keys in both whose
			/// values differ, then, when callDelete is set, deletes for keys found only in
			/// existingRows.
			/// </summary>
			private static IEnumerable<PatchOperation> BuildPatchOperations(
				IDictionary<string, string[]> existingRows,
				IDictionary<string, string[]> newRows,
				bool callDelete)
			{
				foreach (KeyValuePair<string, string[]> newRow in newRows)
				{
					var key = newRow.Key;
					var newValues = newRow.Value;
					string[] existingValues;

					if (!existingRows.TryGetValue(key, out existingValues))
					{
						yield return new PatchOperation {Opt = "insert", Path = "/data/" + key, Values = newValues};
						continue;
					}

					if (!AreEqual(existingValues, newValues))
					{
						yield return new PatchOperation {Opt = "update", Path = "/data/" + key, Values = newValues};
					}
				}

				if (callDelete)
				{
					// Delete operation using batch patch.
					foreach (KeyValuePair<string, string[]> existingRow in existingRows)
					{
						var key = existingRow.Key;
						if (newRows.ContainsKey(key))
							continue;

						// Use a delete operation - no need to send values.
						yield return new PatchOperation {Opt = "delete", Path = "/data/" + key, Values = null};
					}
				}
			}

			/// <summary>
			/// A null entry equals an empty string, comparison is ordinal and case-sensitive, and
			/// arrays of different length count as a change.
			/// </summary>
			private static bool AreEqual(string[] left, string[] right)
			{
				if (ReferenceEquals(left, right))
					return true;
				if (left == null || right == null)
					return false;
				if (left.Length != right.Length)
					return false;

				for (var i = 0; i < left.Length; i++)
				{
					var leftValue = left[i] ?? string.Empty;
					var rightValue = right[i] ?? string.Empty;
					if (!string.Equals(leftValue, rightValue, StringComparison.Ordinal))
						return false;
				}

				return true;
			}

			private static IEnumerable<List<PatchOperation>> BatchOperations(IEnumerable<PatchOperation> operations, int batchSize)
			{
				if (batchSize <= 0)
					throw new ArgumentOutOfRangeException("batchSize", "batchSize must be greater than 0.");

				// Each yielded batch is a fresh list, so a batch handed to the caller is not
				// changed afterwards; a trailing partial batch is yielded only if it is non-empty.
				var batch = new List<PatchOperation>(batchSize);
				foreach (PatchOperation operation in operations)
				{
					batch.Add(operation);
					if (batch.Count < batchSize)
						continue;

					yield return batch;
					batch = new List<PatchOperation>(batchSize);
				}

				if (batch.Count > 0)
					yield return batch;
			}
		}
	}
}
