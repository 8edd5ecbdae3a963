/*
 * Raises Changed when one specific file is created, changed, deleted or renamed, or when its
 * parent folder is renamed to or from a name under which the file exists. Start builds two
 * FileSystemWatcher instances: one on the file's folder filtered to the file name, and one on the
 * grandparent folder that listens only for renames. Creating and disposing them happens under
 * syncRoot, and Start calls Stop first, so a repeated Start replaces the watchers instead of
 * adding more. Setup failures are logged, not thrown.
 */
using System;
using System.IO;

using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        /// <summary>
        /// Serializes Start, Stop and the change handler so an event never sees watchers halfway
        /// through being replaced.
        /// </summary>
        private readonly object syncRoot = new object();

        public event EventHandler Changed;

        private FileSystemWatcher watcherChanged;
        
        private FileSystemWatcher watcherRename;

        private readonly string path;

        private readonly string fileName;

        private readonly string parentDirectoryName;

        private readonly string parentParentDirectoryName;

        public CustomTitleFileWatcher(string path)
        {
            this.path = path;
            // The empty handler lets OnChanged invoke Changed without a null check when nobody has
            // subscribed.
            this.Changed = delegate { };
            this.parentDirectoryName = Path.GetDirectoryName(path);
            this.parentParentDirectoryName = Path.GetDirectoryName(parentDirectoryName);
            this.fileName = Path.GetFileName(path);
        }

        public void Start()
        {
            lock (syncRoot)
            {
                Stop();

                try
                {
                    watcherChanged = new FileSystemWatcher(this.parentDirectoryName, fileName);
                    watcherChanged.EnableRaisingEvents = true;
                    watcherChanged.Created += this.WatcherChanged_Changed;
                    watcherChanged.Renamed += this.WatcherChanged_Changed;
                    watcherChanged.Deleted += this.WatcherChanged_Changed;
                    watcherChanged.Changed += this.WatcherChanged_Changed;
                    // With subdirectories included, same-named files deeper down also raise
                    // events, and the handler's exact path comparison discards them.
                    watcherChanged.IncludeSubdirectories = true;

                    watcherRename = new FileSystemWatcher(this.parentParentDirectoryName);
                    watcherRename.EnableRaisingEvents = true;
                    watcherRename.Renamed += this.watcherRename_Renamed;
                    watcherRename.IncludeSubdirectories = true;
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
            }
        }

        public void Stop()
        {
            lock (syncRoot)
            {
                if (watcherChanged != null)
                {
                    watcherChanged.EnableRaisingEvents = false;
                    watcherChanged.Renamed -= this.WatcherChanged_Changed;
                    watcherChanged.Created -= this.WatcherChanged_Changed;
                    watcherChanged.Deleted -= this.WatcherChanged_Changed;
                    watcherChanged.Changed -= this.WatcherChanged_Changed;
                    watcherChanged.Dispose();
                    watcherChanged = null;
                }

                if (watcherRename != null)
                {
                    watcherRename.EnableRaisingEvents = false;
                    watcherRename.Renamed -= this.watcherRename_Renamed;
                    watcherRename.Dispose();
                    watcherRename = null;
                }
            }
        }

        private void WatcherChanged_Changed(object sender, FileSystemEventArgs e)
        {
            lock (syncRoot)
            {
                // The null check drops events that arrive after Stop has cleared the watcher. The
                // ordinal comparison is case-sensitive, so a path that differs only in letter case
                // does not match.
                if (watcherChanged != null && string.Compare(e.FullPath, path, StringComparison.Ordinal) == 0)
                {
                    this.OnChanged();
                }
            }
        }

        private void watcherRename_Renamed(object sender, RenamedEventArgs e)
        {
            // Fires when the parent folder is renamed from or to its expected name while the file
            // exists in the renamed folder, or when the file itself is renamed away. This handler
            // takes no lock.
            if (
                    (string.Compare(e.OldFullPath, parentDirectoryName, StringComparison.Ordinal) == 0 && File.Exists(Path.Combine(e.FullPath, fileName)))
                    ||
                    (string.Compare(e.FullPath, parentDirectoryName, StringComparison.Ordinal) == 0 && File.Exists(Path.Combine(e.FullPath, fileName)))
                    ||
                    (string.Compare(e.OldFullPath, path, StringComparison.Ordinal) == 0)
                )
            {
                this.OnChanged();
            }
        }

        private void OnChanged()
        {
            this.Changed(this, EventArgs.Empty);
        }
    }
}
