/*
 * Gives callers paths for generated files, and records only those put in the temp folder so
 * Cleanup can delete them later. Each temp path gets its own new GUID-named folder under the
 * system temp path, and the shared list of recorded paths is locked both when adding and during
 * cleanup.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Dorvetra.IntegrationAgent
{
    /// <summary>
    /// Hands out file paths for generated files; those placed in the temp folder are deleted, with
    /// their folder, by Cleanup when the task's actions have run. Files in a given output folder
    /// are kept.
    /// </summary>
    public class TempFileManager
    {
        public static TempFileManager Instance { get; } = new TempFileManager();

        private readonly List<string> _tempFiles = new List<string>();

        public string GetTempFilePath(string extension, string outputFolder)
        {
            return GetPath(Guid.NewGuid().ToString("N") + extension, outputFolder);
        }

        public string GetTempFilePathWithCustomName(string fileName, string outputFolder)
        {
            // Only the file-name part is kept, so "out/a.csv" becomes "a.csv" inside the chosen
            // folder.
            return GetPath(Path.GetFileName(fileName), outputFolder);
        }

        public void Cleanup()
        {
            lock (_tempFiles)
            {
                foreach (var file in _tempFiles)
                {
                    try
                    {
                        File.Delete(file);
                        // The non-recursive delete works because each temp folder holds only this
                        // file; any failure is ignored, and the entry is still cleared.
                        Directory.Delete(Path.GetDirectoryName(file));
                    }
                    catch (Exception)
                    {
                    }
                }
                _tempFiles.Clear();
            }
        }

        private string GetPath(string fileName, string outputFolder)
        {
            if (!string.IsNullOrEmpty(outputFolder))
            {
                Directory.CreateDirectory(outputFolder);
                return Path.Combine(outputFolder, fileName);
            }

            // A fresh folder per file lets two files with the same custom name exist side by side.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, fileName);
            lock (_tempFiles)
            {
                _tempFiles.Add(path);
            }
            return path;
        }
    }
}
