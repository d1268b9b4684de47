/*
 * Declares the routed UI commands for project handling in this importer. Each command uses the
 * same string for its text and name and is owned by this type. ScanImport03NotificationController
 * maps CommandAction values to these commands and registers class bindings for them. Because the
 * fields are static, every binding and caller shares one instance per command.
 */
using System.Windows.Input;

namespace SylaNex.Trios
{
    public class ScanImport03Commands
    {
        public static RoutedUICommand OpenDentalProject = new RoutedUICommand("OpenProjectTrios", "OpenProjectTrios", typeof(ScanImport03Commands));
        public static RoutedUICommand RemoveProject = new RoutedUICommand("RemoveProjectTrios", "RemoveProjectTrios", typeof(ScanImport03Commands));
        public static RoutedUICommand OverrideProject = new RoutedUICommand("OverrideProjectTrios", "OverrideProjectTrios", typeof(ScanImport03Commands));
        public static RoutedUICommand KeepProject = new RoutedUICommand("KeepProjectTrios", "KeepProjectTrios", typeof(ScanImport03Commands));
        /// <summary>
        /// Its text and name are EnrichPracticeDataTrios, which differ from the field name.
        /// </summary>
        public static RoutedUICommand ResolveConflict = new RoutedUICommand("EnrichPracticeDataTrios", "EnrichPracticeDataTrios", typeof(ScanImport03Commands));
        public static RoutedUICommand OpenDentalProjectInExplorer = new RoutedUICommand("OpenInExplorerTrios", "OpenInExplorerTrios", typeof(ScanImport03Commands));
        /// <summary>
        /// This is the only command whose name does not end in Trios.
        /// </summary>
        public static RoutedUICommand OpenOriginProjectInExplorer = new RoutedUICommand("OpenInExplorerSourceDir", "OpenInExplorerSourceDir", typeof(ScanImport03Commands));
        public static RoutedUICommand ShowChanges = new RoutedUICommand("ShowChangesTrios", "ShowChangesTrios", typeof(ScanImport03Commands));


    }
}
