/*
 * Steps are numbered by position, from SelectMainWorkflow (0, the default) to Execution (26), so
 * inserting a member renumbers every member after it.
 */
namespace SydaRio.Workflow
{
	public enum SydaRioStep
	{
		SelectMainWorkflow,
		SelectSourceControllersForDownload,
		SelectSourceControllersForBackup,
		SelectSourceControllerForClone,
		SelectTargetControllersForUpload,
		SelectTargetControllersForRestore,
		SelectTargetControllersForClone,
		SelectTargetControllersForUpdate,
		SelectControllersForLicenseSynchronization,
        SelectControllersForInstallApplication,
        SelectUploadFiles,
		SelectDownloadFiles,
		SelectTargetControllerDirectory,
		SelectTargetLocalDirectory,
		SelectCommandsForUpload,
		SelectCommands,
		SelectCommandsForRestore,
		SelectBackupFile,
		SelectRestoreFile,
		SelectUpdateFile,
        SelectApplicationFile,
        SelectLicenses,
		SelectLicenseKeys,
		ManageLicenses,
		BackupRestore,
		Ready,
		Execution
	}
}
