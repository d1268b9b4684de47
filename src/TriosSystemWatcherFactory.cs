/*
 * Hands out one shared factory that builds watchers by import mode and caches them by mode plus
 * lowercased folder. Repeat requests for the same pair return the first instance.
 */
using DentalConfig;
using SylaNex.Import.Common;
using SylaNex.Import.Common.Forwarder;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;

namespace SylaNex.Trios
{
    public class TriosSystemWatcherFactory
    {
        #region Methods

        /// <summary>
        /// Checks in order: the path must be rooted, the mode must be a single flag, and the folder
        /// must exist or be creatable. A failed creation becomes an exception with a translated
        /// message that includes the inner messages.
        /// </summary>
        public AProjectFileWatcher<ProjectArrivedEventArgs> GetTriosSystemWatcher(string watchDir, ScanImport03ImportMode importMode, ILog logger = null)
        {
            if (!Path.IsPathRooted(watchDir))
            {
                throw new ArgumentException("WatchDirNotRooted");
            }

            if (!IsPowerOfTwo((ulong)importMode))
            {
                throw new ArgumentException("ImportModeNotSupported:" + importMode);
            }

            if (!Directory.Exists(watchDir))
            {
                try
                {
                    Directory.CreateDirectory(watchDir);
                }
                catch (Exception e)
                {
                    throw new Exception(ConfigBase.Translation.StringFormat("ScanImport03.DirectoryCreationFailed", watchDir, DentalConfig.Utils.ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e)));
                }
            }

            if (logger == null)
            {
                logger = LogManager.GetLogger("ScanImport03");
            }

            // Lowercasing makes "C:\Scans" and "c:\scans" share one watcher. The watcher itself is
            // built with the lowercased path, and the logger of a later caller is ignored.
            watchDir = watchDir.ToLowerInvariant();
            string key = importMode.ToString() + '#' + watchDir;
            // Creation happens inside the lock, so concurrent callers with the same key get the
            // same instance.
            lock (_watcherCacheLock)
            {
                if (!_watcherCache.ContainsKey(key))
                {
                    AProjectFileWatcher<ProjectArrivedEventArgs> systemWatcher = null;
                    // Single-flag modes other than these two pass the power-of-two check but are
                    // rejected here, before anything is cached.
                    if (importMode == ScanImport03ImportMode.ImportDocumentationFiles)
                    {
                        systemWatcher = new TriosDirectSystemWatcher(watchDir, logger);
                    }
                    else if (importMode == ScanImport03ImportMode.ImportDocumentationFilesInChunks)
                    {
                        systemWatcher = new TriosSystemWatcher(watchDir, logger);
                    }
                    else
                    {
                        throw new ArgumentException("ImportModeNotSupported:" + importMode);
                    }

                    logger.DebugFormat("created ScanImport03 watcher for {0}, {1}", watchDir, importMode);
                    _watcherCache.Add(key, systemWatcher);
                }

                return _watcherCache[key];
            }
        }
        #endregion

        #region Helper

        /// <summary>
        /// x &amp; (x - 1) clears the lowest set bit, so a zero result means exactly one bit was
        /// set: 4 &amp; 3 = 0 is accepted, 6 &amp; 5 = 4 is rejected, and 0 is excluded explicitly.
        /// </summary>
        private bool IsPowerOfTwo(ulong x)
        {
            return (x != 0) && ((x & (x - 1)) == 0);
        }


        #endregion
        #region Singleton

        public static TriosSystemWatcherFactory Instance
        {
            get
            {
                return Nested.TheSingleton;
            }
        }

        /// <summary>
        /// The empty static constructor stops the runtime from initialising the field early. The
        /// singleton is then created on first access to Instance, and type initialisation runs only
        /// once.
        /// </summary>
        class Nested
        {
            static Nested()
            {
            }

            internal static readonly TriosSystemWatcherFactory TheSingleton = new TriosSystemWatcherFactory();
        }

        private TriosSystemWatcherFactory()
        {
        }

        #endregion

        #region Fields

        /// <summary>
        /// Keyed by "mode#lowercased folder". Nothing here removes entries, so watchers live as
        /// long as the factory.
        /// </summary>
        Dictionary<string, AProjectFileWatcher<ProjectArrivedEventArgs>> _watcherCache = new Dictionary<string, AProjectFileWatcher<ProjectArrivedEventArgs>>();

        object _watcherCacheLock = new object();

        #endregion
    }
}
