/*
 * The eight main workflows, numbered 0 to 7 in declaration order.
 */
namespace SydaRio.Workflow
{
	public enum MainWorkflow
	{
		UploadFiles,
		DownloadFiles,
		Backup,
		Restore,
		Clone,
		Update,
        SynchronizeLicenses,
        InstallApplication,
    }
}
