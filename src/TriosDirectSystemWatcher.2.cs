/*
 * Watches a directory for files matching "*.3oxz", using the ScanImport03 pulse and full-scan
 * intervals from configuration. It overrides the readiness check so that a file counts as ready
 * only when it exists and is a zip archive.
 */
using Ionic.Zip;
using DentalConfig;
using System.IO;
using SylaNex;
using SylaNex.DentalObjects;
using SylaNex.Session;
using SylaNex.Import.Common;
using log4net;

namespace SylaNex.Trios
{
    public class TriosDirectSystemWatcher : AProjectFileWatcher<ProjectArrivedEventArgs>
    {
        #region constructor

        internal TriosDirectSystemWatcher(string baseWatchDir, ILog logger)
            : base("ScanImport03",
                   baseWatchDir,
                   "*.3oxz",
                   false,
                   Config.ApplicationSettings.ScanImport03PulseIntervallSeconds,
                   Config.ApplicationSettings.ScanImport03FullScanPeriodSeconds,
                   logger)
        {
            
        }

        #endregion

        #region private methopds

        /// <summary>
        /// Gives false for an empty name, a file that no longer exists, or content that is not a
        /// zip archive.
        /// </summary>
        protected override bool IsFileReadyToImport(string filename)
        {
            Logger.DebugFormat("Verifying file to be an archive {0}", filename);

            if (string.IsNullOrEmpty(filename) || !System.IO.File.Exists(filename))
            {
                return false;
            }

            // Ionic.Zip checks the file content, not its extension.
            bool isFileReady = Ionic.Zip.ZipFile.IsZipFile(filename);

            Logger.DebugFormat("file {0} is an archive={1}", filename, isFileReady);

            return isFileReady;
        }

        #endregion

    }
}
