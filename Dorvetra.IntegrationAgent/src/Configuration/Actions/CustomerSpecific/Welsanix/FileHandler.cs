/*
 * Writes the archive model to an XML file in the per-run folder, zips that folder and moves the
 * zip into storage. Steps run in a fixed order: serialize, write, lowercase the tags, zip, move. A
 * failure before the move returns Success false. A failed move still returns Success true, with a
 * text saying where the files remain.
 */
using System.IO;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using Dorvetra.IntegrationAgent.Extensibility;
using Ionic.Zip;

namespace Dorvetra.IntegrationAgent.Configuration.Actions.CustomerSpecific.Welsanix
{
	public class FileHandler
	{
		string _containingDirectory { get; set; }
		string _storageDirectory { get; set; }
		string _containingZipPath { get; set; }
		string _guid { get; set; }

		public FileHandler(string containingDirectory, string storageDirectory, string containingZipPath, string folderIdentifier)
		{
			_containingDirectory = containingDirectory;
			_storageDirectory = storageDirectory;
			_containingZipPath = containingZipPath;
			_guid = folderIdentifier;
		}

		public ActionResult HandleFileOperations(string personalNumber, Personalarkiv personalarkiv, string dataId)
		{
			var filename = dataId == "attest" ? $"{personalNumber}_attest@{_guid}.zip" : $"{personalNumber}@{_guid}.zip";
			var xmlFilename = dataId == "attest" ? $"{personalNumber}_attest.xml" : $"{personalNumber}.xml";

			try
			{
				var serializedXml = SerializeXml(personalarkiv);
				var xmlFilePath = Path.Combine(_containingZipPath, xmlFilename);
				WriteXmlToFile(xmlFilePath, serializedXml);
				SetTagsToLowerCase(xmlFilePath);
				ZipContainingFolder(filename);
			}
			catch (System.Exception e)
			{
				return new ActionResult()
				{
					Success = false,
					ResultText = $"Failed to create zipped archive for {personalNumber}. {e.Message}",
					Data = null,
				};
			}
			try
			{
				var resultText = TryMoveFileToStorage(filename);
				return new ActionResult()
				{
					Success = true,
					ResultText = resultText,
					Data = null,
				};
			}
			catch (System.Exception e)
			{
				return new ActionResult()
				{
					Success = true,
					ResultText = $"Failed to move zip {filename}. Files can be found at PATH: {_containingZipPath}.\n{e.Message}",
					Data = null,
				};
			}
		}

		/// <summary>
		/// Loads the written file, renames the root and nested elements to their lowercased local
		/// names without namespace, and saves over the same path.
		/// </summary>
		private void SetTagsToLowerCase(string filePath)
		{
			var document = XDocument.Load(filePath);

			document.Root.Name = document.Root.Name.LocalName.ToLower();
			foreach (var element in document.Descendants().Elements())
			{
				element.Name = element.Name.LocalName.ToLower();
			}
			
			document.Save(filePath);
		}

		private string SerializeXml(Personalarkiv personalarkiv)
		{
			string xmlString;
			using (var memoryStream = new MemoryStream())
			using (var streamWriter = new StreamWriter(memoryStream, Encoding.UTF8))
			{
				var xmlSerializer = new XmlSerializer(typeof(Personalarkiv));
				xmlSerializer.Serialize(streamWriter, personalarkiv);
				xmlString = Encoding.UTF8.GetString(memoryStream.ToArray());
			}

			return xmlString;
		}

		private void WriteXmlToFile(string filePath, string xmlData)
		{
			File.WriteAllText(filePath, xmlData);
		}

		/// <summary>
		/// The zip name is relative, so the process-wide current directory is switched to the
		/// containing directory. This puts the zip where TryMoveFileToStorage expects it, and the
		/// old directory is restored afterwards.
		/// </summary>
		private void ZipContainingFolder(string fileName)
		{
			var currentDirectory = Directory.GetCurrentDirectory();
			Directory.SetCurrentDirectory(_containingDirectory);

			using (var zip = new ZipFile(fileName))
			{
				zip.AddDirectory(_containingZipPath);
				zip.Save();
			}

			Directory.SetCurrentDirectory(currentDirectory);
		}

		/// <summary>
		/// File.Move throws if the destination already exists, which sends HandleFileOperations to
		/// its second catch.
		/// </summary>
		private string TryMoveFileToStorage(string fileName)
		{
			var sourcePath = Path.Combine(_containingDirectory, fileName);
			var destinationPath = Path.Combine(_storageDirectory, fileName);

			File.Move(sourcePath, destinationPath);
			
			return $"Zip-file(s) stored at PATH: {_storageDirectory}";
		}
	}
}
