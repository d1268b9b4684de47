// A plain stand-in of the host program's import notification list (the WPF side of
// SylaNex.Import.Common), not the host itself: only the members that the plug-in calls. Its
// actions log what the host would do.
using System.Collections.ObjectModel;
using System.Windows.Input;
using log4net;

namespace SylaNex.Import.Common
{
    public enum CommandAction
    {
        LoadProject,
        OpenDentalProjectInExplorer,
        OpenOriginProjectInExplorer,
        OverrideProject,
        RemoveProject,
        KeepProject,
        ResolveConflict,
        ShowChanges
    }

    /// <summary>
    /// One entry of the import list.
    /// </summary>
    public class ImportProject
    {
        public Action ConflictResolveAction { get; set; }
    }

    public abstract class AImportNotificationController
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(AImportNotificationController));

        public abstract string ScanImportName { get; }

        protected abstract string GetImporterId();

        protected abstract ICommand this[CommandAction action] { get; }

        public ObservableCollection<ImportProject> Projects { get; } = new ObservableCollection<ImportProject>();

        public ImportProject ActiveProject { get; set; }

        protected void LoadActiveProject()
        {
            Logger.InfoFormat("{0}: load the active project", GetImporterId());
        }

        protected void ResolveConflictActiveProject()
        {
            Logger.InfoFormat("{0}: resolve the conflict of the active project", GetImporterId());
        }

        protected void OpenDentalProjectInExporer()
        {
            Logger.InfoFormat("{0}: open the dental project folder of the active project", GetImporterId());
        }

        protected void OpenSourceProjectInExporer()
        {
            Logger.InfoFormat("{0}: open the source folder of the active project", GetImporterId());
        }

        protected void OpenFolderInExplorerAndSelectItems()
        {
            Logger.InfoFormat("{0}: show the changed files of the active project", GetImporterId());
        }
    }
}
