/*
 * Watcher for the other import mode, sharing the ScanImport03 name and the pulse and full-scan
 * settings. Its file filter comes from configuration and it passes true as the base's fourth
 * argument. It adds no readiness check of its own.
 */
using DentalConfig;
using SylaNex.Session;
using SylaNex.DentalObjects;
using SylaNex.Import.Common;
using log4net;

namespace SylaNex.Trios
{
    public class TriosSystemWatcher : AProjectFileWatcher<ProjectArrivedEventArgs>
    {
        #region constructor

        internal TriosSystemWatcher(string baseWatchDir, ILog logger)
            : base("ScanImport03",
                   baseWatchDir,
                   Config.ApplicationSettings.ScanImport03WatchFilter,
                   true,
                   Config.ApplicationSettings.ScanImport03PulseIntervallSeconds,
                   Config.ApplicationSettings.ScanImport03FullScanPeriodSeconds,
                   logger)
        {
            
        }

        #endregion

    }
}
