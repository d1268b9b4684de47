/*
 * Hands out one watcher per import mode and directory through a singleton. Each request checks
 * that the path is rooted and that the mode is a single flag value, then creates the directory if
 * it is missing. Under a lock it returns the cached watcher or builds a new one, so repeated calls
 * for the same mode and directory, ignoring case, share one instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DentalConfig;
using SylaNex.Session;
using SylaNex.DentalObjects;
using SylaNex.Import.Common;
using log4net;

namespace SylaNex.Trios
{
    public class TriosSystemWatcherFactory
    {

        #region public methods

        public AProjectFileWatcher<ProjectArrivedEventArgs> GetTriosSystemWatcher(string watchDir, ScanImport03ImportMode importMode, ILog logger = null)
        {
            // check given prameters for consistency
            #region input value validation

            if (!Path.IsPathRooted(watchDir))
            {
                // Relative paths are rejected before any other check.
                throw new ArgumentException("WatchDirNotRooted");
            }

            // Rejects zero and combined flags; for example 3 fails because 3 & 2 is 2. A single
            // flag other than the two handled below still reaches the default case.
            if (!this.IsPowerOfTwo((ulong)importMode))
            {
                throw new ArgumentException("ImportModeNotSupported:" + importMode);
            }

            if (!Directory.Exists(watchDir))
            {
                try
                {
                    // This runs outside the lock; CreateDirectory does not fail when the directory
                    // already exists.
                    Directory.CreateDirectory(watchDir);
                }
                catch (Exception e)
                {
                    // Only the message text of the original exception is kept, not the exception
                    // itself.
                    throw new Exception(Config.Translation.StringFormat(
                        "ScanImport03.DirectoryCreationFailed", 
                        watchDir,
                        DentalConfig.Utils.ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e)));
                }
            }
            #endregion

            // if not logger is defined, use default logger
            if (logger == null)
            {
                logger = LogManager.GetLogger("ScanImport03");
            }

            // Lowercasing makes paths that differ only in case map to one key, and the watcher
            // receives the lowercased path.
            watchDir = watchDir.ToLowerInvariant();
            string key = importMode + "#" + watchDir;

            // lock object to ensure thread safety when creating the scanner
            lock (this._object)
            {
                // check cache for existing watcher
                if (!_watcherCache.ContainsKey(key))
                {
                    // create instance
                    AProjectFileWatcher<ProjectArrivedEventArgs> w = null;
                    // A watcher is created only once per key, so the logger passed on later calls
                    // is ignored for an existing watcher.
                    switch (importMode)
                    {
                        case ScanImport03ImportMode.ImportMode_2:
                            // Trios Direct Mode
                            w = new TriosDirectSystemWatcher(watchDir, logger);
                            break;

                        case ScanImport03ImportMode.ImportMode_1:
                            // Scanns import
                            w = new TriosSystemWatcher(watchDir, logger);
                            break;
                        default:
                            throw new ArgumentException("ImportModeNotSupported:" + importMode);

                    }
                    logger.DebugFormat("created ScanImport03 watcher for {0}, {1}", watchDir, importMode);

                    // store in cache
                    _watcherCache.Add(key, w);
                }

                // return in cache
                return _watcherCache[key];
            }
        }

        #endregion

        #region private methods

        private bool IsPowerOfTwo(ulong x)
        {
            // x & (x - 1) clears the lowest set bit: 4 & 3 is 0, so 4 passes; 6 & 5 is 4, so 6
            // fails.
            return (x != 0) && ((x & (x - 1)) == 0);
        }

        #endregion


        #region singleton

        public static TriosSystemWatcherFactory Instance
        {
            get { return Nested.TheSingleton; }
        }

        /// <summary>
        /// No member removes entries, so watchers stay cached for the factory's lifetime.
        /// </summary>
        private Dictionary<string, AProjectFileWatcher<ProjectArrivedEventArgs>> _watcherCache =
            new Dictionary<string, AProjectFileWatcher<ProjectArrivedEventArgs>>();

        private object _object = new object();

        private class Nested
        {
            /// <summary>
            /// CLR type initialization creates this instance once, even with concurrent callers.
            /// </summary>
            internal static readonly TriosSystemWatcherFactory TheSingleton = new TriosSystemWatcherFactory();
        }

        /// <summary>
        /// A private constructor makes Instance the only way to obtain the factory.
        /// </summary>
        private TriosSystemWatcherFactory()
        {
        }

        #endregion
    }
}
