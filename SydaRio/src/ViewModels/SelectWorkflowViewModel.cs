/*
 * Wizard page where the user picks which main task to run. The constructor builds the fixed list
 * of choices, and Select records the chosen workflow in the shared Workflow.Data, maps it to the
 * first step of that task and moves the wizard on. FinishInit can make that choice without the
 * user, from the configuration or from automatic mode. ManageLicenses leaves the normal flow for a
 * separate step. WorkflowTask is the small value object behind each list entry.
 */
using System.Collections.Generic;
using SydaRio.Dialogs;
using SydaRio.Workflow;
using SydaRio.Properties;
using SydaRio.Communication;

namespace SydaRio.ViewModels
{
    public class SelectWorkflowViewModel : SydaRioPageViewModel
    {
        private bool _alreadyInitialized;

        public SelectWorkflowViewModel()
        {
            RemoveButton(PageButtons.Cancel);
            AddButton(PageButtons.Finish);
            // Seven entries, each pairing a MainWorkflow value with its title and description
            // resources; Clone has no entry.
            Tasks = new List<WorkflowTask>
                    {
                        new WorkflowTask(MainWorkflow.UploadFiles, Resources.Workflow_UploadFiles_Title,
                                         Resources.Workflow_UploadFiles_Text),
                        new WorkflowTask(MainWorkflow.DownloadFiles, Resources.Workflow_DownloadFiles_Title,
                                         Resources.Workflow_DownloadFiles_Text),
                        new WorkflowTask(MainWorkflow.Backup, Resources.Workflow_Backup_Title,
                                         Resources.Workflow_Backup_Text),
                        new WorkflowTask(MainWorkflow.Restore, Resources.Workflow_Restore_Title,
                                         Resources.Workflow_Restore_Text),
                        new WorkflowTask(MainWorkflow.Update, Resources.Workflow_Update_Title,
                                         Resources.Workflow_Update_Text),
                        new WorkflowTask(MainWorkflow.InstallApplication, Resources.Workflow_InstallApplication_Title,
                                         Resources.Workflow_InstallApplication_Text),
                        new WorkflowTask(MainWorkflow.SynchronizeLicenses,
                                         Resources.Workflow_SynchronizeLicenses_Title,
                                         Resources.Workflow_SynchronizeLicenses_Text),
                    };
        }

        /// <summary>
        /// Filled once in the constructor; the private setter keeps other classes from replacing
        /// the list.
        /// </summary>
        public List<WorkflowTask> Tasks { get; private set; }

        public void Select(MainWorkflow workflow)
        {
            // Stored before GoNext so the following steps can read which workflow is running.
            Workflow.Data.MainWorkflow = workflow;

            switch (workflow)
            {
                case MainWorkflow.UploadFiles:
                    NextStep = SydaRioStep.SelectTargetControllersForUpload;
                    break;

                case MainWorkflow.DownloadFiles:
                    NextStep = SydaRioStep.SelectSourceControllersForDownload;
                    break;

                case MainWorkflow.Backup:
                    NextStep = SydaRioStep.SelectSourceControllersForBackup;
                    break;

                case MainWorkflow.Restore:
                    NextStep = SydaRioStep.SelectTargetControllersForRestore;
                    break;

                // Clone is not in Tasks, so only a configured workflow can reach this branch.
                case MainWorkflow.Clone:
                    NextStep = SydaRioStep.SelectSourceControllerForClone;
                    break;

                case MainWorkflow.Update:
                    NextStep = SydaRioStep.SelectTargetControllersForUpdate;
                    break;

                case MainWorkflow.SynchronizeLicenses:
                    NextStep = SydaRioStep.SelectControllersForLicenseSynchronization;
                    break;

                case MainWorkflow.InstallApplication:
                    NextStep = SydaRioStep.SelectApplicationFile;
                    break;
            }

            // A value with no case leaves NextStep unchanged, and the wizard still moves on.
            Workflow.GoNext();
        }

        public override void FinishInit()
        {
            base.FinishInit();

            // Automatic selection from the configuration runs only on the first visit, so
            // returning to this page allows a manual choice.
            if (_alreadyInitialized)
                Workflow.Data.Configuration.CommonSection.Workflow = null;

            // Example: first visit with Restore configured calls Select(Restore), so NextStep
            // becomes SelectTargetControllersForRestore and GoNext runs. On a later visit the
            // configured value has already been set to null, so only automatic mode selects
            // anything, and it picks UploadFiles.
            if (Workflow.Data.Configuration.CommonSection.Workflow != null)
                Select(Workflow.Data.Configuration.CommonSection.Workflow.Value);
            else if (Workflow.Data.RunAutomatically)
                Select(MainWorkflow.UploadFiles);

            // When running automatically, the wizard jumps straight to Execution after selecting a
            // workflow, UploadFiles if none is configured.
            if (Workflow.Data.RunAutomatically)
                Workflow.GoToStep(Workflow.GetStep(SydaRioStep.Execution));

            // Set after the selection so that the first call still uses the configured workflow.
            _alreadyInitialized = true;
        }

        /// <summary>
        /// Jumps straight to the license step without changing Workflow.Data.MainWorkflow or
        /// NextStep.
        /// </summary>
        public void ManageLicenses()
        {
            Workflow.GoToStep(Workflow.ManageLicensesStep);
        }
    }

    /// <summary>
    /// A workflow choice as shown in the list; ToString returns the title for display.
    /// </summary>
    public class WorkflowTask
    {
        /// <summary>
        /// The text argument becomes Text, which ToString returns.
        /// </summary>
        public WorkflowTask(MainWorkflow workflow, string text, string description)
        {
            Workflow = workflow;
            Text = text;
            Description = description;
        }

        public MainWorkflow Workflow { get; private set; }
        public string Text { get; private set; }
        public string Description { get; private set; }

        public override string ToString()
        {
            return Text;
        }
    }
}
