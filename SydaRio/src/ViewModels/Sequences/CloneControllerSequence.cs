using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SydaRio.Communication;
using SydaRio.Properties;
using SydaRio.ViewModels.FileSystem;

namespace SydaRio.ViewModels.Sequences
{
	/// <summary>
	/// Clones the first controller of the list onto the others. The source's sequence runs first
	/// and backs it up into a temporary zip (its FilePath, which LogViewModel deletes at the end);
	/// each target is then restored from that zip as in a restore, keeping its own IP settings.
	/// </summary>
	internal class CloneControllerSequence : RestoreControllerSequence
	{
		public CloneControllerSequence(LogViewModel model, Controller controller)
			: base(model, controller)
		{
		}

		protected override bool DoExecute()
		{
			if (!ReferenceEquals(Controller, Data.SourceControllerForClone))
			{
				Data.SelectedRestoreFile = Data.SourceControllerForClone.FilePath;
				Data.RestoreKeepsIpSettings = true;
				return base.DoExecute();
			}

			try
			{
				CreateSourceBackup();
				Progress = 100;
			}
			catch (OperationCanceledException)
			{
				return false;
			}
			catch (Exception ex)
			{
				CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error, string.Format(Resources.LogViewModel_EntryText_Exception, ex.Message.Trim()));
				return false;
			}
			finally
			{
				ShowHyperlinkToWebPage();
			}
			return true;
		}

		/// <summary>
		/// A PFC is backed up by its firmware-backup tool and the files it leaves in /tmp; other
		/// controllers by their files (A: on controllers with drives), after their internal data
		/// backup when that is included.
		/// </summary>
		private void CreateSourceBackup()
		{
			CreateLogEntry(LogEntryStatus.Info, Resources.LogViewModel_EntryText_StartBackup);
			List<FileObject> roots;
			if (Controller.Information.BaseSeries == BaseSeries.Pfc)
			{
				CreateLogEntry(LogEntryStatus.Info, Resources.LogViewModel_EntryText_CreatingPfcBackup);
				if (!Controller.InitPfcBackup(Data.BackupIncludesInternalData, true, CancellationToken))
					throw new ControllerCommunicationException(Resources.LogViewModel_EntryText_CreatingPfcBackupFailed);

				var tmpDirectory = ControllerFileSystemModel.CreateRoot("/tmp") as ControllerFileObject;
				var remoteFiles = new List<string> { "firmware_backup_settings", "firmware_backup_codesys.tgz", "firmware_backup_rootfs.tgz" };
				if (Data.BackupIncludesInternalData && Controller.Information.BackupRestoreSupport == BackupRestoreSupport.FullSupport)
					remoteFiles.Add("firmware_backup_retain");
				roots = remoteFiles.Select(x => (FileObject)new ControllerFileObject(tmpDirectory, x, null, null, false)).ToList();
			}
			else
			{
				if (Data.BackupIncludesInternalData)
				{
					if (!Controller.InitInternalDataBackup(false))
						throw new ControllerCommunicationException(Resources.LogViewModel_EntryText_BackupFailed);
					while (!Controller.CheckBackupFinished())
					{
						Thread.Sleep(1000);
						Model.CheckCancel();
					}
				}
				roots = new List<FileObject> { ControllerFileSystemModel.CreateRoot(Controller.HasDrives ? "A:" : "/") };
			}

			Model.CheckCancel();
			Progress = 50;
			CreateLogEntry(LogEntryStatus.Info, Resources.LogViewModel_EntryText_GetAllFiles);
			// No target directory: the zip goes to the temp folder and FilePath names it.
			Controller.DownloadFiles(roots, true, true, true, "", Data.BackupIncludesInternalData, CancellationToken);
			CreateLogEntry(LogEntryStatus.Success, Resources.LogViewModel_EntryText_BackupSuccess);
		}
	}
}
