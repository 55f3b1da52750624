/*
 * Reports whether a path names an existing file through FileInfo.Exists, exposed behind a
 * one-method interface.
 */
using System.IO;

namespace Dorvetra.IntegrationAgent.Configuration.Actions
{
	public class FileInfoProvider : IFileInfoProvider
	{
		public bool ValidFilePath(string filePath)
		{
			return new FileInfo(filePath).Exists;
		}
	}

	public interface IFileInfoProvider
	{
		bool ValidFilePath(string filePath);
	}
}
