/*
 * Builds the wizard's step graph as a flat tree: the main-workflow step is the root, and every
 * other page-and-model pair hangs directly below it. The page type is shared by many steps; the
 * view model and its mode argument make each step differ, so the same controller page picks backup
 * sources or restore targets. The order in which pages follow each other comes from each model's
 * preset NextStep, not from Next. Each run of Init builds new pages and models and replaces
 * FirstStep.
 */
using System.Windows.Controls;
using SydaRio.Pages;
using SydaRio.ViewModels;

namespace SydaRio.Workflow
{
	public partial class SydaRioWorkflow
	{
		/// <summary>
		/// Builds every step with its page and model, each model's next step preset where the
		/// model doesn't choose it. Every step hangs below the first, so GetStep finds it. Runs
		/// again for each loaded configuration.
		/// </summary>
		public void Init()
		{
			// Made without Add, so this step has no preset next step. It must be assigned before
			// the first Add, which appends to FirstStep.Next.
			FirstStep = new Step(SydaRioStep.SelectMainWorkflow, new SelectWorkflowPage(), new SelectWorkflowViewModel());

			Add(SydaRioStep.SelectSourceControllersForDownload, new SelectControllerPage(), new SelectControllerViewModel(SelectControllerMode.Download, true), SydaRioStep.SelectDownloadFiles);
			Add(SydaRioStep.SelectSourceControllersForBackup, new SelectControllerPage(), new SelectControllerViewModel(SelectControllerMode.Backup, true), SydaRioStep.SelectBackupFile);
			// The clone source uses backup mode with true, like the other source steps. The clone
			// targets below use restore mode and go straight to Ready, skipping the restore-file
			// and command pages.
			Add(SydaRioStep.SelectSourceControllerForClone, new SelectControllerPage(), new SelectControllerViewModel(SelectControllerMode.Backup, true), SydaRioStep.SelectTargetControllersForClone);
			Add(SydaRioStep.SelectTargetControllersForUpload, new SelectControllerPage(), new SelectControllerViewModel(SelectControllerMode.Upload, false), SydaRioStep.SelectUploadFiles);
			Add(SydaRioStep.SelectTargetControllersForRestore, new SelectControllerPage(), new SelectControllerViewModel(SelectControllerMode.Restore, false), SydaRioStep.SelectRestoreFile);
			Add(SydaRioStep.SelectTargetControllersForClone, new SelectControllerPage(), new SelectControllerViewModel(SelectControllerMode.Restore, false), SydaRioStep.Ready);
			Add(SydaRioStep.SelectTargetControllersForUpdate, new SelectControllerPage(), new SelectControllerViewModel(SelectControllerMode.Update, false), SydaRioStep.SelectUpdateFile);
			Add(SydaRioStep.SelectControllersForLicenseSynchronization, new SelectControllerPage(), new SelectControllerViewModel(SelectControllerMode.SynchronizeLicenses, false), SydaRioStep.SelectLicenses);
			Add(SydaRioStep.SelectControllersForInstallApplication, new SelectControllerPage(), new SelectControllerViewModel(SelectControllerMode.InstallApplication, false), SydaRioStep.Ready);

			// Traced upload chain: SelectTargetControllersForUpload, SelectUploadFiles,
			// SelectTargetControllerDirectory, BackupRestore, SelectCommandsForUpload, Ready,
			// Execution.
			Add(SydaRioStep.SelectUploadFiles, new SelectFilePage(), new SelectUploadFilesViewModel(), SydaRioStep.SelectTargetControllerDirectory);
			Add(SydaRioStep.SelectDownloadFiles, new SelectFilePage(), new SelectDownloadFilesViewModel(), SydaRioStep.SelectTargetLocalDirectory);
			Add(SydaRioStep.SelectTargetControllerDirectory, new SelectFilePage(), new SelectTargetDirectoryViewModel(), SydaRioStep.BackupRestore);
			Add(SydaRioStep.SelectTargetLocalDirectory, new SelectFilePage(), new SelectLocalTargetDirectoryViewModel(), SydaRioStep.Ready);
			Add(SydaRioStep.SelectCommandsForUpload, new SelectCommandPage(), new SelectCommandForUploadViewModel(), SydaRioStep.Ready);
			Add(SydaRioStep.SelectCommands, new SelectCommandPage(), new SelectFromAllCommandsViewModel(), SydaRioStep.Ready);
			// A separate instance of the same model type as SelectCommandsForUpload, reached after
			// SelectRestoreFile.
			Add(SydaRioStep.SelectCommandsForRestore, new SelectCommandPage(), new SelectCommandForUploadViewModel(), SydaRioStep.Ready);
			Add(SydaRioStep.SelectBackupFile, new SelectFilePage(), new SelectBackupLocalTargetDirectoryViewModel(), SydaRioStep.Ready);
			Add(SydaRioStep.SelectRestoreFile, new SelectFilePage(), new SelectRestoreFileViewModel(), SydaRioStep.SelectCommandsForRestore);
			Add(SydaRioStep.SelectUpdateFile, new SelectFilePage(), new SelectUpdateFileViewModel(), SydaRioStep.Ready);
			// Here the file comes before the controllers, unlike the other workflows, which pick
			// controllers first.
			Add(SydaRioStep.SelectApplicationFile, new SelectFilePage(), new SelectApplicationFileViewModel(), SydaRioStep.SelectControllersForInstallApplication);
			Add(SydaRioStep.SelectLicenses, new SelectLicensesPage(), new SelectLicensesViewModel(Drm), SydaRioStep.Ready);
			Add(SydaRioStep.SelectLicenseKeys, new SelectLicenseKeysPage(), new SelectLicenseKeysViewModel(Drm), SydaRioStep.Ready);
			Add(SydaRioStep.BackupRestore, new SelectFilePage(), new BackupAndRestoreViewModel(), SydaRioStep.SelectCommandsForUpload);
			Add(SydaRioStep.Ready, new ReadyPage(), new ReadyViewModel(), SydaRioStep.Execution);
			// Execution names itself as next step, so no preset leads past the execution page.
			Add(SydaRioStep.Execution, new ExecutionPage(), new LogViewModel(Drm), SydaRioStep.Execution);

			// Returns to the root's type; this is the only Add result that is kept.
			ManageLicensesStep = Add(SydaRioStep.ManageLicenses, new ManageLicensesPage(), new ManageLicensesViewModel(Drm), SydaRioStep.SelectMainWorkflow);
		}

		private Step Add(SydaRioStep type, Page page, SydaRioPageViewModel model, SydaRioStep nextStep)
		{
			model.NextStep = nextStep;
			var step = new Step(type, page, model);
			// Every step sits one level below the root, so FindStep checks them in the order
			// added. If a type were added twice, the earlier step would be the one found.
			FirstStep.Next.Add(step);
			return step;
		}
	}
}
