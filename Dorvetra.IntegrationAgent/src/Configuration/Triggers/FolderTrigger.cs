/*
 * Watches one folder and fires with the full path of a created or changed file, and of a deleted
 * one unless ignore_delete is set. A created or changed path waits up to about five seconds for
 * the file to be openable. After firing it is remembered with its time, and later events for it
 * within delay_ms are ignored. Start, Pause, Continue and Stop only set the active flag: the
 * watcher raises events from Initialize on, and Fire drops any that arrive while the trigger is
 * inactive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Dorvetra.IntegrationAgent.Extensibility;



namespace Dorvetra.IntegrationAgent.Configuration.Triggers
{
    public class FolderTrigger : ITriggerInstance
    {
        /// <summary>
        /// The default debounce window is 20000 ms (20 seconds), used when delay_ms is not given.
        /// </summary>
        const int MAX_MILLISECONDS = 20000;

        private FileSystemWatcher _Watcher;
        private string _configId;
        private string _triggerId;

        string _folderPath;
        int _delay_ms;
        bool _ignoreDelete;
        bool _isActive;
        Dictionary<string, DateTime> _fileChanges;      // file path -> time recorded



        public void Initialize(string configId, string triggerId, IDictionary<string, string> settings,
                               IConfigSettings config)
        {
            this._configId = configId;
            this._triggerId = triggerId;
            
            this._fileChanges = new Dictionary<string, DateTime>();

            // With no folder setting the path is empty, and the FileSystemWatcher constructor then
            // throws ArgumentException.
            this._folderPath = settings.ContainsKey("folder") ? settings["folder"] : "";
            // int.Parse throws on a non-numeric delay_ms.
            this._delay_ms = settings.ContainsKey("delay_ms") ? int.Parse(settings["delay_ms"]) : MAX_MILLISECONDS;
            // Only "true", in any letter case, turns deletion events off.
            this._ignoreDelete = settings.ContainsKey("ignore_delete") ? (settings["ignore_delete"].ToLower() == "true") : false;
            this._Watcher = new FileSystemWatcher(this._folderPath) { EnableRaisingEvents = true };
            this._Watcher.Changed += new FileSystemEventHandler(Watcher_Changed);
            this._Watcher.Created += new FileSystemEventHandler(Watcher_Changed);
            // Deletions fire at once, with no debounce and no lock check.
            if (!_ignoreDelete) this._Watcher.Deleted += new FileSystemEventHandler(Watcher_Deleted);
            this._isActive = false;
        }


        public bool IsActive { get { return this._isActive; } }


        public event EventHandler<TriggerEventArgs> Fired;
        
        
        public bool Start()
        {
            this._isActive = true;
            return this._isActive;
        }
        
        
        public void Pause()
        {
            this._isActive = false;
        }
        
        
        public void Continue()
        {
            this._isActive = true;
        }


        /// <summary>
        /// Returns false while inactive or when no handler is attached. Handlers run synchronously
        /// on the caller's thread, which here is the watcher's event thread.
        /// </summary>
        public bool Fire(IDictionary<string, string> data)
        {
            if (IsActive && Fired != null)
            {
                var eventArgs = new TriggerEventArgs()
                {
                    ConfigId = this._configId,
                    TriggerId = this._triggerId,
                    Data = data
                };
                Fired(this, eventArgs);
                return true;
            }
            else return false;
        }


        public void Stop()
        {
            this._isActive = false;
        }

        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            // Expiring old entries first lets a path fire again once its window has passed. For
            // example, with delay_ms 20000, a change at 0 s fires, a change at 5 s is ignored, and
            // a change at 25 s fires again.
            ClearOldFileChanges();
            if (_fileChanges.ContainsKey(e.FullPath)) return;

            // Up to 50 tries with 100 ms sleeps, so this blocks the watcher's callback for about 5
            // seconds at most.
            for (int i = 0; i < 50; i++)
            {
                //If not blocked by system attempting to write reapeatedly to the file such as a  file download, fire the trigger.
                if (IsFileLocked(e.FullPath) == false)
                {
                    _fileChanges.Add(e.FullPath, DateTime.Now);
                    break;
                }
                else Thread.Sleep(100);
            }

            var dataRows = new Dictionary<string, string>
                {
                    { "File", e.FullPath }
                };

            // Fires even if the file stayed locked through every try. In that case nothing was
            // recorded, so the next event for the same path is not suppressed.
            Fire(dataRows);
        }

        private void ClearOldFileChanges()
        {
            var deletes = new List<string>();
            // Keys to remove are collected first because a Dictionary cannot be changed while its
            // keys are being enumerated.
            foreach (var key in _fileChanges.Keys)
            {
                if ((DateTime.Now - _fileChanges[key]).TotalMilliseconds > _delay_ms)
                    deletes.Add(key);
            }

            foreach (var key in deletes)
            {
                _fileChanges.Remove(key);

            }
        }

        private void Watcher_Deleted(object sender, FileSystemEventArgs e)
        {
            var dataRows = new Dictionary<string, string>
                {
                    { "File", e.FullPath }
                };

            Fire(dataRows);
        }

        private bool IsFileLocked(string filePath)
        {
            try
            {
                // Opening with FileMode.Open asks for read and write access. Any exception, such
                // as a read-only file, denied access or a file already removed, therefore counts
                // as locked.
                using (FileStream fs = new FileStream(filePath, FileMode.Open)) { }//If file can not open catch exception
            }
            catch
            {
                return true;
            }

            return false;
        }

    }
}
