// A plain stand-in of the host program's configuration utilities (DentalConfig.Utils), not the
// host itself: only the members that the plug-in calls.
using System.Text;
using log4net;

namespace DentalConfig.Utils
{
    /// <summary>
    /// The host's settings; the host (here: the example or a test) sets them.
    /// </summary>
    public class ApplicationSettingsProviderBase
    {
        public string ConfigDir { get; set; } = AppContext.BaseDirectory;
        public string ScanImport03WatchFilter { get; set; } = "*.3ox";
        public int ScanImport03PulseIntervallSeconds { get; set; } = 1;
        public int ScanImport03FullScanPeriodSeconds { get; set; } = 60;
        public bool ScanImport03Fallback2dcm { get; set; }
        public string ScanImport03ThreeShapeConfigurationFile { get; set; }
        public bool ScanImport03ForceUseDefaultMaterialFilter { get; set; }
        public bool ScanImport03ApplyExtractArchiveIfRXFileAvailable { get; set; }
        public string ScanImport03ScanDataTransformationMatrix { get; set; }
        public bool ScanImport03For3OXZSearch3OXInsideSubfolders { get; set; }
        public bool ScanImport03For3OXZAcceptFirst3OX { get; set; }
    }

    public class ExceptionHelper
    {
        public static string GetExceptionMessageIncludingInnerExceptions(Exception e)
        {
            var messages = new List<string>();
            for (var current = e; current != null; current = current.InnerException)
            {
                messages.Add(current.Message);
            }
            return string.Join(" -> ", messages);
        }
    }

    /// <summary>
    /// Collects the lines of one import; AppendLineAndSave also writes them to import.log in the
    /// directory it was made for.
    /// </summary>
    public class Customlogger
    {
        private readonly string _dir;
        private readonly StringBuilder _lines = new StringBuilder();

        public Customlogger(string dir)
        {
            _dir = dir;
        }

        /// <summary>
        /// Formats only when arguments are given, so raw text may hold braces.
        /// </summary>
        public void AppendLine(string format, params object[] args)
        {
            _lines.AppendLine(args == null || args.Length == 0 ? format : string.Format(format, args));
        }

        public void AppendLineAndSave(string format, params object[] args)
        {
            AppendLine(format, args);
            Save(Path.Combine(_dir, "import.log"));
        }

        public void Save(string path)
        {
            File.WriteAllText(path, _lines.ToString());
        }
    }

    public class DelegateHelper
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(DelegateHelper));

        /// <summary>
        /// Runs the action until it succeeds, at most the given number of tries with the delay
        /// between them; after the last failure it logs and gives up.
        /// </summary>
        public static void ExecuteActionUntilCompleteOrTriesExceeded(Action action, string description, int tries, int delayMilliseconds)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception e)
                {
                    if (attempt >= tries)
                    {
                        Logger.Error("giving up to " + description + " after " + attempt + " tries", e);
                        return;
                    }
                }
                Thread.Sleep(delayMilliseconds);
            }
        }
    }
}

namespace DentalConfig.Utils.FileUtil
{
    public class FileIOLongPath
    {
        /// <summary>
        /// Drops a leading long-path marker.
        /// </summary>
        public static string RemoveUNCMarker(string path)
        {
            return path != null && path.StartsWith(@"\\?\") ? path.Substring(4) : path;
        }
    }
}
