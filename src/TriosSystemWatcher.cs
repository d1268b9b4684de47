/*
 * Watches with the Trios import id, the configured watch filter and the shared ScanImport03 timing
 * settings. It adds no behaviour to the base watcher.
 */
using DentalConfig;
using SylaNex.DentalObjects;
using SylaNex.Import.Common;
using SylaNex.Import.Common.Forwarder;
using log4net;
using System.IO.Compression;

namespace SylaNex.Trios
{
    public class TriosSystemWatcher : AProjectFileWatcher<ProjectArrivedEventArgs>
    {
        internal TriosSystemWatcher(string baseWatchDir, ILog logger)
            : base(ImportHelper.TRIOS_ID, baseWatchDir, Config.ApplicationSettings.ScanImport03WatchFilter, true, Config.ApplicationSettings.ScanImport03PulseIntervallSeconds,
                Config.ApplicationSettings.ScanImport03FullScanPeriodSeconds, logger)
        {
        }
    }
}
