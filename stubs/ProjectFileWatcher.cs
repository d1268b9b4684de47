// A plain stand-in of the host program's project file watcher (SylaNex.Import.Common.Forwarder),
// not the host itself: only the members that the plug-in calls.
using log4net;

namespace SylaNex.Import.Common.Forwarder
{
    /// <summary>
    /// Started, it looks in the watch folder (and its subfolders when asked) for files that match
    /// the filter, at once and then every pulse, and reports each file once, as soon as
    /// IsFileReadyToImport accepts it.
    /// </summary>
    public abstract class AProjectFileWatcher<T> where T : ProjectArrivedEventArgs, new()
    {
        private readonly string _watchDir;
        private readonly string _filter;
        private readonly bool _includeSubfolders;
        private readonly int _pulseSeconds;
        private readonly HashSet<string> _reported = new HashSet<string>();
        private readonly object _scanLock = new object();
        private Timer _timer;

        /// <summary>
        /// Every pulse scans the whole folder here, so the full scan period has nothing left to do.
        /// </summary>
        protected AProjectFileWatcher(string importerId, string watchDir, string filter, bool includeSubfolders, int pulseSeconds, int fullScanSeconds, ILog logger)
        {
            _watchDir = watchDir;
            _filter = filter;
            _includeSubfolders = includeSubfolders;
            _pulseSeconds = pulseSeconds;
            Logger = logger ?? LogManager.GetLogger(importerId);
        }

        protected ILog Logger { get; }

        public event EventHandler<T> ProjectArrived;

        public void Start()
        {
            _timer ??= new Timer(_ => Scan(), null, TimeSpan.Zero, TimeSpan.FromSeconds(_pulseSeconds));
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        protected virtual bool IsFileReadyToImport(string path)
        {
            return File.Exists(path);
        }

        private void Scan()
        {
            if (!Monitor.TryEnter(_scanLock))
            {
                return;
            }
            try
            {
                var option = _includeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                foreach (string path in Directory.EnumerateFiles(_watchDir, _filter, option))
                {
                    if (!_reported.Contains(path) && IsFileReadyToImport(path))
                    {
                        _reported.Add(path);
                        ProjectArrived?.Invoke(this, new T { ProjectFileName = path });
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("scanning " + _watchDir + " failed", e);
            }
            finally
            {
                Monitor.Exit(_scanLock);
            }
        }
    }
}
