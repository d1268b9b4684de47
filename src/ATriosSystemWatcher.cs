/*
 * Watches a directory, and optionally its subdirectories, for newly created entries matching a
 * filter, and passes each new path to a subclass on the WPF application's dispatcher thread.
 * Subclasses supply EnqueueProject and the import method, call Watch to start, and can raise
 * TriosProjectArrived through OnTriosProjectArrived.
 */
using DentalConfig.Utils.FileUtil;
using System;
using System.Windows;
using System.Windows.Threading;
using System.IO;
using System.Threading;

namespace SylaNex.Trios
{
    public class TriosProjectArrivedEventArgs : EventArgs 
    {
        public readonly string ProjectFileName;

        public TriosProjectArrivedEventArgs(string projectFileName)
        {
            ProjectFileName = projectFileName;
        }
    }

    public abstract class ATriosSystemWatcher
    {
        #region events
        
        public event EventHandler<TriosProjectArrivedEventArgs> TriosProjectArrived;

        protected virtual void OnTriosProjectArrived(string triosProjectFileName)
        {
            // Copying to a local means a subscriber removed between the null check and the call
            // cannot cause a null invocation.
            EventHandler<TriosProjectArrivedEventArgs> handler = TriosProjectArrived;
            if (handler != null)
            {
                handler(this, new TriosProjectArrivedEventArgs(triosProjectFileName));
            }
        }

        #endregion

        #region protected members

        protected string _baseWatchDir;
        protected string _watchFilter;
        protected bool _watchSubdirs;
        /// <summary>
        /// Stays null until Watch runs, so later Watch calls do nothing.
        /// </summary>
        FileSystemWatcher _filewatcher = null;

        // called when _filewatcher detects new files
        protected abstract void EnqueueProject(string fileName);

        #endregion

        #region ctor

        /// <summary>
        /// Only stores settings; nothing is watched until Watch is called.
        /// </summary>
        internal ATriosSystemWatcher(string baseWatchDir, string watchFilter, bool watchSubdirs)
        {
            _baseWatchDir = baseWatchDir;
            _watchFilter = watchFilter;
            _watchSubdirs = watchSubdirs;
        }

        protected void Watch()
        {
            if (_filewatcher == null)
            {
                // The cleaned path is written back, so subclasses see the same directory the
                // watcher uses.
                _baseWatchDir = FileIOLongPath.RemoveUNCMarker(_baseWatchDir);
                _filewatcher = new FileSystemWatcher(_baseWatchDir, _watchFilter);
                _filewatcher.Created += new FileSystemEventHandler(OnFileInObservedDirectoryCreated);
                _filewatcher.IncludeSubdirectories = _watchSubdirs;
                // Set last, after the handler and subdirectory option are in place.
                _filewatcher.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// called when _filewatcher detects new dir on shared scanner
        /// </summary>
        void OnFileInObservedDirectoryCreated(object sender, FileSystemEventArgs e)
        {            
            Thread.Sleep(1); // to let the 3Shape app close the CGF
            // BeginInvoke queues the call and returns without waiting; it needs
            // Application.Current to be non-null.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(()=> { EnqueueProject(e.FullPath); }));
        }
        #endregion
        
        public abstract void ImportDentalProjectsFromDentalShare();

    } // class ATriosSystemWatcher
}
