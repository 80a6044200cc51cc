/*
 * Runs a firmware update on a controller that is connected by Ethernet and reports the Pfc base
 * series. It reads the update file from the data package and drives a FirmwareUpdateSequence
 * through three steps: prepare, download and update. Progress events from that sequence and the
 * controller's file-upload events are turned into Progress values and log entries. Numbered delays
 * are waited between steps, and the finally block waits any that remain up to DelayCount, so every
 * run, including a failed or cancelled one, waits the same set of delays.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

using Oblerio.FirmwareUpdate.Series750;
using Oblerio.FirmwareUpdate.Series750.Interfaces;

using SydaRio.Communication;
using SydaRio.Data;
using SydaRio.FirmwareUpdate;
using SydaRio.Properties;


namespace SydaRio.ViewModels.Sequences
{
	internal class UpdateControllerSequence : ControllerSequence
	{
		public const int DelayCount = 3; // number of additional delay queries in pre- and posttest


		#region Constructors
		public UpdateControllerSequence(LogViewModel model, Controller controller)
			: base(model, controller, false)
		{
		}
		#endregion

		#region Data Properties

		protected virtual string UpdateFileName
		{
			get { return Data.SelectedRestoreFile; }
		}

		public bool HasUpdateFile
		{
			// True only when a name is selected and the package contains it; otherwise DoExecute
			// throws, which is then logged by its generic catch.
			get { return !String.IsNullOrEmpty(UpdateFileName) && Data.Package.Contains(UpdateFileName); }
		}

		public bool SkipSshUnlock { get; set; } // for functional tests
		#endregion


		#region Sequence 
		protected override bool DoExecute()
		{
			int delayCount = 0;
			try
			{
				// An unsuitable controller returns false with no log entry, but the finally block
				// still waits all delays and shows the hyperlink.
				if (Controller.ConnectionType != ControllerConnectionType.Ethernet
					|| Controller.Information == null
					|| Controller.Information.BaseSeries != BaseSeries.Pfc)
				{
					return false;
				}

				Model.CheckCancel();
				if (!HasUpdateFile)
				{
					throw new ControllerCommunicationException(String.Format(Resources.LogViewModel_EntryText_NoValidUpdateFile, UpdateFileName));
				}
				FirmwareUpdateSequence sequence = new FirmwareUpdateSequence(new ControllerImpl(Controller, Data.CommunicationSettings.Security, Data.Configuration.TimingsSection.UploadRetries), Data.Configuration.GetUpdateTimings());
				sequence.Progress += update_Progress;

				// A null resource in using is allowed, so with SkipSshUnlock set nothing is
				// unlocked or disposed.
				using (SkipSshUnlock ? null : Controller.Communication.UnlockSshIfRequired(false, true))
				{
					using (Stream stream = Data.Package.GetFile(UpdateFileName))
					using (var file = new FirmwareUpdateFile(stream))
					{
						CreateLogEntry(LogEntryStatus.Info, Resources.LogViewModel_EntryText_StartingUpdate);
						Model.CheckCancel();
						CreateLogEntry(LogEntryStatus.Info, Resources.LogViewModel_EntryText_PreparingForUpdate);
						if (!sequence.PrepareUpdate(Data.UpdateKeepsApplication, CancellationToken, WaitCancellationToken))
						{
							throw new ControllerCommunicationException(Resources.LogViewModel_EntryText_UpdatePreparationFailed);
						}

						// Post-increment means this waits delay 0. If every step succeeds,
						// delayCount ends at 2 and finally waits only delay 2. If preparation
						// fails, it waits delays 0, 1 and 2.
						WaitDelay(delayCount++);
						Progress = 12;
						Model.CheckCancel();

						// Subscribed only around the download and removed in finally, so a failed
						// download leaves no handler attached.
						Controller.ProgressChanged += Controller_ProgressChanged;

						try
						{
							if (!sequence.DownloadFirmware(file, CancellationToken, WaitCancellationToken))
							{
								throw new ControllerCommunicationException(Resources.LogViewModel_EntryText_UploadingFirmwareFailed);
							}
						}
						finally
						{
							Controller.ProgressChanged -= Controller_ProgressChanged;
						}
					}

					Model.CheckCancel();

					WaitDelay(delayCount++);
					CreateLogEntry(LogEntryStatus.Info, Resources.LogViewModel_EntryText_UpdatingFirmware);
					// This failure is logged here and returns false instead of throwing, so it
					// does not also produce the generic exception entry.
					if (!sequence.Update(CancellationToken, WaitCancellationToken))
					{
						CreateLogEntry(LogEntryStatus.Error, Resources.LogViewModel_EntryText_UpdatingFirmwareFailed);
						return false;
					}

					Model.CheckCancel();
				}
				return true;
			}
			catch (OperationCanceledException)
			{
				return false;
			}
			catch (Exception ex)
			{
				CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error, String.Format(Resources.LogViewModel_EntryText_Exception, ex.Message.Trim()));
				return false;
			}
			finally
			{
				for (int i = delayCount; i < DelayCount; i++)
				{
					WaitDelay(i);
				}

				ShowHyperlinkToWebPage();
			}
		}
		#endregion

		protected override bool DelayCommands
		{
			get { return true; }
		}

		#region Private
		private void update_Progress(object sender, Oblerio.FirmwareUpdate.Series750.ProgressEventArgs e)
		{
			switch (e.InfoType)
			{
				case ProgressType.Info:
					// The UpdateComplete state is logged as a success and all other states as
					// info.
					Controller.CreateLogEntry(
						e.StateInfo.State == SequenceState.UpdateComplete ? LogEntryStatus.Success : LogEntryStatus.Info, e.StateInfo.ToPrettyString());
					if (e.StateInfo.HasPercentage)
					{
						Progress = e.StateInfo.Percentage;
					}
					break;
				case ProgressType.Error:
					Controller.CreateLogEntry(LogEntryStatus.Error, e.ErrorInfo.ToPrettyString());
					break;
				default:
					break;
			}
		}

		private void Controller_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			if (e.FileStatus != null && e.FileStatus.Status == FileStatus.UploadStarted)
			{
				// Fixed steps follow the 12 set after preparation: 14 when the upload starts, and
				// 18 when it ends, whether it succeeded or failed.
				Progress = 14;
			}
			else if (e.FileStatus != null)
			{
				if (e.FileStatus.Status == FileStatus.UploadWasSuccessful
					|| e.FileStatus.Status == FileStatus.UploadFailed)
				{
					Progress = 18;
				}
			}
		}

		#endregion
	}
}
