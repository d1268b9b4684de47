/*
 * Connects the shared routed commands for this importer to actions on the base controller's active
 * project. The indexer translates a CommandAction into one of the static commands. The constructor
 * registers a class-level binding for each command on Control, so a command raised from any
 * Control reaches the handlers of this instance. The handlers delegate to base-class operations or
 * remove the active project from Projects. Every CanExecute handler returns true, so the commands
 * are never disabled.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SylaNex.Import.Common;

namespace SylaNex.Trios
{
    /// <summary>
    /// Supplies the importer's display name and id to the base controller.
    /// </summary>
    public class ScanImport03NotificationController : AImportNotificationController
    {
        public override string ScanImportName
        {
            get { return "Trios"; }
        }



        protected override string GetImporterId()
        {
            return "ScanImport03";
        }

        /// <summary>
        /// Maps each handled action to its command. Any action not listed leaves command at null,
        /// and null is returned.
        /// </summary>
        protected override ICommand this[CommandAction action]
        {
            get
            {
                ICommand command = null;
                switch (action)
                {
                    case CommandAction.LoadProject:
                        command = ScanImport03Commands.OpenDentalProject;
                        break;
                    case CommandAction.OpenDentalProjectInExplorer:
                        command = ScanImport03Commands.OpenDentalProjectInExplorer;
                        break;
                    case CommandAction.OpenOriginProjectInExplorer:
                        command = ScanImport03Commands.OpenOriginProjectInExplorer;
                        break;
                    case CommandAction.OverrideProject:
                        command = ScanImport03Commands.OverrideProject;
                        break;
                    case CommandAction.RemoveProject:
                        command = ScanImport03Commands.RemoveProject;
                        break;
                    case CommandAction.KeepProject:
                        command = ScanImport03Commands.KeepProject;
                        break;
                    case CommandAction.ResolveConflict:
                        command = ScanImport03Commands.ResolveConflict;
                        break;
                    case CommandAction.ShowChanges:
                        command = ScanImport03Commands.ShowChanges;
                        break;
                }

                return command;
            }
        }

        /// <summary>
        /// Class bindings are attached to the Control type instead of one element, so they apply
        /// throughout the application. Each binding's delegates capture this controller instance.
        /// </summary>
        public ScanImport03NotificationController()
        {
            CommandManager.RegisterClassCommandBinding(typeof(System.Windows.Controls.Control),
                new CommandBinding(ScanImport03Commands.OpenDentalProject, ExecuteLoadTreatment,
                    CanExecuteLoadTreatment));

            CommandManager.RegisterClassCommandBinding(typeof(System.Windows.Controls.Control),
                new CommandBinding(ScanImport03Commands.RemoveProject, ExecuteRemoveTreatment,
                    CanExecuteRemoveTreatment));

            CommandManager.RegisterClassCommandBinding(typeof(System.Windows.Controls.Control),
                new CommandBinding(ScanImport03Commands.OverrideProject, ExecuteOverrideTreatment,
                    CanExecuteOverrideTreatment));

            CommandManager.RegisterClassCommandBinding(typeof(System.Windows.Controls.Control),
                new CommandBinding(ScanImport03Commands.KeepProject, ExecuteKeepTreatment,
                    CanExecuteKeepTreatment));

            CommandManager.RegisterClassCommandBinding(typeof(System.Windows.Controls.Control),
                new CommandBinding(ScanImport03Commands.ResolveConflict, ExecuteResolveConflict,
                    CanExecuteResolveConflict));

            CommandManager.RegisterClassCommandBinding(typeof(System.Windows.Controls.Control),
                new CommandBinding(ScanImport03Commands.OpenDentalProjectInExplorer, ExecuteOpenInExplorer,
                    CanExecuteOpenInExplorer));

            CommandManager.RegisterClassCommandBinding(typeof(System.Windows.Controls.Control),
                new CommandBinding(ScanImport03Commands.OpenOriginProjectInExplorer, ExecuteOpenInExplorerSourceDir,
                    CanExecuteOpenInExplorerSourceDir));

            CommandManager.RegisterClassCommandBinding(typeof(System.Windows.Controls.Control),
                new CommandBinding(ScanImport03Commands.ShowChanges, ExecuteShowChanges,
                    CanExecuteShowChanges));
        }

        #region "Command Callbacks"
        /// <summary>
        /// Loading is delegated entirely to the base class.
        /// </summary>
        private void ExecuteLoadTreatment(object sender, ExecutedRoutedEventArgs e)
        {
            this.LoadActiveProject();
        }

        /// <summary>
        /// Always enabled; the handler itself relies on the base class to deal with there being no
        /// active project.
        /// </summary>
        private void CanExecuteLoadTreatment(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Does nothing when no project is active; otherwise it drops the project from the list.
        /// </summary>
        private void ExecuteRemoveTreatment(object sender, ExecutedRoutedEventArgs e)
        {
            var treatment = this.ActiveProject;
            if (treatment == null) return;

            this.Projects.Remove(treatment);
        }

        private void CanExecuteRemoveTreatment(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// The conflict action runs while the project is still in Projects, and only after that is
        /// the project removed. If the action throws, the project stays in the list.
        /// </summary>
        private void ExecuteOverrideTreatment(object sender, ExecutedRoutedEventArgs e)
        {
            var treatment = this.ActiveProject;
            if (treatment == null) return;

            if (treatment.ConflictResolveAction != null)
            {
                treatment.ConflictResolveAction();
            }
            this.Projects.Remove(treatment);
        }

        private void CanExecuteOverrideTreatment(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Keep has the same effect here as Remove: the project only leaves the pending list.
        /// </summary>
        private void ExecuteKeepTreatment(object sender, ExecutedRoutedEventArgs e)
        {
            var treatment = this.ActiveProject;
            if (treatment == null) return;

            this.Projects.Remove(treatment);
        }

        private void CanExecuteKeepTreatment(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Resolving the conflict is handled by the base class.
        /// </summary>
        private void ExecuteResolveConflict(object sender, ExecutedRoutedEventArgs e)
        {
            this.ResolveConflictActiveProject();
        }

        private void CanExecuteResolveConflict(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Opens the dental project location through the base class.
        /// </summary>
        private void ExecuteOpenInExplorer(object sender, ExecutedRoutedEventArgs e)
        {
            this.OpenDentalProjectInExporer();
        }

        private void CanExecuteOpenInExplorer(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Opens the source project directory through the base class.
        /// </summary>
        private void ExecuteOpenInExplorerSourceDir(object sender, ExecutedRoutedEventArgs e)
        {
            this.OpenSourceProjectInExporer();
        }

        private void CanExecuteOpenInExplorerSourceDir(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }


        /// <summary>
        /// Shows the changes by opening a folder and selecting items, through the base class.
        /// </summary>
        private void ExecuteShowChanges(object sender, ExecutedRoutedEventArgs e)
        {
            this.OpenFolderInExplorerAndSelectItems();
        }

        private void CanExecuteShowChanges(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
        #endregion
    }
}
