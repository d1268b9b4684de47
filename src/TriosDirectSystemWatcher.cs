/*
 * Watches the base folder for "*.3oxz" files, with pulse and full-scan periods from the
 * ScanImport03 settings. It treats a file as ready only when it opens as a zip archive and none of
 * its entries is encrypted.
 */
using DentalConfig;
using SylaNex.Import.Common;
using SylaNex.Import.Common.Forwarder;
using solverenScanManager;
using log4net;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace SylaNex.Trios
{
    public class TriosDirectSystemWatcher : AProjectFileWatcher<ProjectArrivedEventArgs>
    {
        internal TriosDirectSystemWatcher(string baseWatchDir, ILog logger)
            : base("ScanImport03", baseWatchDir, "*.3oxz", false, Config.ApplicationSettings.ScanImport03PulseIntervallSeconds,
                Config.ApplicationSettings.ScanImport03FullScanPeriodSeconds, logger)
        {
        }

        /// <summary>
        /// False for an empty name, a missing file or encrypted entries. Any exception while
        /// opening, such as a file still being written or one that is not a zip, is logged at debug
        /// level and also gives false. The using block closes the archive before the result is
        /// returned.
        /// </summary>
        protected override bool IsFileReadyToImport(string filename)
        {
            Logger.DebugFormat("Verifying file to be an archive {0}", filename);
            if (string.IsNullOrEmpty(filename) || !File.Exists(filename))
            {
                return false;
            }
            try
            {
                using (ZipArchive triosArchive = ZipFile.OpenRead(filename))
                {
                    if (triosArchive.Entries.Any(entry => entry.IsEncrypted))
                    {
                        Logger.DebugFormat("file {0} is an archive={1}; but contains encrypted files which is not supported.", filename, true);
                        return false;
                    }
                    Logger.DebugFormat("file {0} is an archive=true", filename);

                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.DebugFormat("file {0} is an archive=false; error = {1}", filename, ex);
            }
            return false;
        }
    }
}
