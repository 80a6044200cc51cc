/*
 * A wizard page for choosing a local application package (.appload or .cfg) to install. A selected
 * file is loaded and checked: it must load, its workflow must be InstallApplication, and every
 * known controller must meet the package's type limitations, with the result shown in StatusText.
 * On acceptance the package is reloaded into the workflow and the next step becomes controller
 * selection. Recently chosen files are kept as history in the user settings.
 */
using System.Linq;
using SydaRio.ConfigurationFile;
using SydaRio.ViewModels.FileSystem;
using SydaRio.Workflow;

namespace SydaRio.ViewModels
{
    public class SelectApplicationFileViewModel : SelectSingleFileViewModel
    {
        public override string MainTitle
        {
            get { return Properties.Resources.Wizard_MainTitle_SelectApplicationFile; }
        }

        /// <summary>
        /// The filter lists the accepted extensions separated by semicolons, so only packages and
        /// configuration files appear in the tree.
        /// </summary>
        protected override FileSystemModel CreateFileSystemModel()
        {
            return new LocalFileSystemModel(".appload;.cfg");
        }

        /// <summary>
        /// Settings may hold no history collection yet. Creating an empty one here matters because
        /// SaveHistoryItems calls Clear on it without a null check.
        /// </summary>
        protected override void LoadHistoryItems()
        {
            if (Properties.Settings.Default.SelectedApplicationFilesHistory == null)
            {
                Properties.Settings.Default.SelectedApplicationFilesHistory = new System.Collections.Specialized.StringCollection();
            }
            foreach (string item in Properties.Settings.Default.SelectedApplicationFilesHistory.OfType<string>())
            {
                HistoryItems.Add(item);
            }
        }

        protected override void SaveHistoryItems()
        {
            // The list is trimmed first, then the stored collection is replaced completely, and
            // blank entries are dropped so they never reach the settings.
            CorrectNumberOfHistoryEntries(HistoryItems);
            Properties.Settings.Default.SelectedApplicationFilesHistory.Clear();
            Properties.Settings.Default.SelectedApplicationFilesHistory.AddRange(RemoveEmptyEntries(HistoryItems).ToArray());
            Properties.Settings.Default.SaveUnlessLogTemp();
        }

      
        public override void FinishInit()
        {
            // A run started from a configuration file already has its package, so the page
            // advances at once and skips base initialisation; Accept likewise succeeds with no
            // selection in that case.
            if (Workflow.StartedFromConfigurationFile)
            {
               Workflow.GoNext();

                return;
            }
              base.FinishInit();
        }

        public override bool Accept()
        {
            return Workflow.StartedFromConfigurationFile || base.Accept();
        }

        /// <summary>
        /// Checks run in order, and the first failure sets StatusText and returns false: no path
        /// (text cleared), an unloadable file, a missing or non-InstallApplication workflow, then
        /// the first controller whose type fails the limitations. Any exception from loading or
        /// checking becomes the status text rather than propagating.
        /// </summary>
        protected override bool OnCheckSelectedFile()
        {
            if (string.IsNullOrEmpty(SelectedFilePath))
            {
                StatusText = "";
                return false;
            }
            try
            {
                var package = Package.Load(SelectedFilePath);

                if (package == null)
                {
                    StatusText = Properties.Resources.SelectApplicationFileViewModel_NotAValidPackage;
                    return false;
                }

                if (!package.Configuration.CommonSection.Workflow.HasValue ||
                    package.Configuration.CommonSection.Workflow.Value != MainWorkflow.InstallApplication)
                {
                    StatusText = Properties.Resources.SelectApplicationFileViewModel_InvalidWorkflow;
                    return false;
                }

                // With no controller list the type check is skipped and the package counts as
                // valid.
                if (Workflow.Data.Controllers != null)
                {
                    foreach (var controller in Workflow.Data.Controllers)
                    {
                        var limitations = new ControllerLimitations(package.Configuration.LimitationsSection, controller.Information);

                        if (!limitations.MatchesType())
                        {
                            StatusText = $"Controller {controller.Address} does not match the type requirement, because it is a {controller.Information.Identification.OrderNumber}.";
                            return false;
                        }
                    }
                }
                    StatusText = Properties.Resources.SelectApplicationFileViewModel_ValidPackage;
                

                
                return true;
            }
            catch (System.Exception ex)
            {
                StatusText = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// An empty path leaves the loaded package and credentials unchanged, but the next step is
        /// still set to controller selection.
        /// </summary>
        protected override void UpdateWorkflow(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                Workflow.ReloadPackage(path);
                Workflow.LoginHandler.InitDefaultCredentials(true);
            }
            
            NextStep = SydaRioStep.SelectControllersForInstallApplication;
        }
    }
}
