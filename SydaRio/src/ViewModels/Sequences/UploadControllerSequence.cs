/*
 * Uploads files to a controller while keeping configured files. It backs up those files from the
 * controller, runs the before-upload commands, and uploads the selected package files, optionally
 * installing them as ipk packages from /tmp. It then uploads the backup extracted from
 * Controller.FilePath, runs the regular and after-upload commands, and deletes that file. When any
 * commands exist, one PLC scope covers the whole run. Progress moves through fixed points,
 * Controller_ProgressChanged fills the range from 30 during the upload, and ExecuteIpkInstallation
 * fills 55–80. Failures are logged and return false; the finally block reenables authentication,
 * sets progress to 100 and tops up the WaitDelay calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ionic.Zip;
using PlcHandlerNet;
using SydaRio.Communication;
using SydaRio.Data;
using SydaRio.ViewModels.FileSystem;

namespace SydaRio.ViewModels.Sequences
{
  internal class UploadControllerSequence : ControllerSequence
  {
    #region Constructors

    public UploadControllerSequence(LogViewModel model, Controller controller)
      : base(model, controller, false)
    {
    }

    #endregion Constructors

    #region Constant

    /// <summary>
    /// The finally block pads the WaitDelay calls up to this count, continuing from the delayCount
    /// the run reached.
    /// </summary>
    public const int DelayCount = 3;

    #endregion Constant

    #region Public Methods

    /// <summary>
    /// Executes the controller sequence.
    /// </summary>
    protected override bool DoExecute()
    {
      Progress = 0;
      var delayCount = 0;

      try
      {
        var hasPlcAccess = Data.Commands.Any()
            || Data.CommandsBeforeUpload.Any()
            || Data.CommandsAfterUpload.Any();

        // Only configured commands cause authentication to be disabled here;
        // ReenablePortAuthentication still runs in finally in every case.
        if (hasPlcAccess)
          DisablePortAuthentication();

        using (hasPlcAccess ? Controller.Communication.UsePlc() : null)
        {
          // ### Backup
          DownloadBackupFiles(Properties.Resources.LogViewModel_EntryText_CreateBackupFiles);
          Progress = 10;
          Model.CheckCancel();

          WaitDelay(delayCount++);
          Model.CheckCancel();

          // Execute commands prior to the upload
          ExecuteCommands(Data.CommandsBeforeUpload, Properties.Resources.LogViewModel_EntryText_SendCommandsBeforeUpload);

          WaitDelay(delayCount++);
          Progress = 20;

          // ### Upload
          if (Data.SelectedUploadFiles != null)
          {
            //Save finding CoDeSys state before execution of Commands
            if (Data.CommandsAfterUpload.Any(x => x.Command == PlcCommand.EnterPlcConfigurationMode))
            {
              ExecuteInitCommand();
              Progress = 25;
            }

            if (Data.InstallIpk)
            {
              // If installing ipks the files are copied to /tmp on the controller, so change the target directory to "/tmp" here.
              Data.SelectedTargetDirectory = "/tmp";
            }

            // false means every archive entry is uploaded, not only the default.prg/default.chk
            // entries.
            ExecuteFileUpload(Data.SelectedUploadFiles, false);

            if (Data.InstallIpk)
            {
              // After uploading the files install the ipk files, which were uploaded to /tmp, with the dedicated command.
              ExecuteIpkInstallation(Data.SelectedUploadFiles);
            }
          }

          // Also reached when no upload files were selected, skipping the upload range entirely.
          Progress = 80;

          // ### Restore
          UploadBackupFiles();
          Model.CheckCancel();

          WaitDelay(delayCount++);

          // Data.Commands runs only after the backup files are back on the controller, and the
          // after-upload commands run last.
          ExecuteCommands(Data.Commands, Properties.Resources.LogViewModel_EntryText_SendCommands);
          ExecuteCommands(Data.CommandsAfterUpload, Properties.Resources.LogViewModel_EntryText_SendCommandsAfterUpload);

          Progress = 90;

          // ### Cleanup
          if (File.Exists(Controller.FilePath))
            File.Delete(Controller.FilePath);

          Model.CheckCancel();
        }
      }
      catch (OperationCanceledException)
      {
        return false;
      }
      catch (Exception ex)
      {
        CreateLogEntry(LogEntryType.Error, LogEntryStatus.Error, string.Format(Properties.Resources.LogViewModel_EntryText_Exception, ex.Message.Trim()));
        return false;
      }
      finally
      {
        ReenablePortAuthentication();

        // Set in finally, so a failed or cancelled run also reports 100.
        Progress = 100;

        // Do at min 3 WaitDelay calls at the end
        for (var i = delayCount; i < DelayCount; i++)
          WaitDelay(i);

        ShowHyperlinkToWebPage();
      }
      return true;
    }

    /// <summary>
    /// Installs the files in list order and stops at the first failure with an
    /// ApplicationException, which DoExecute logs. Progress is computed before doneFiles is
    /// incremented, so 4 files give 55, 61, 67 and 73; the value 80 is set by DoExecute afterwards.
    /// An empty list runs no division.
    /// </summary>
    private void ExecuteIpkInstallation(List<FileObject> files)
    {
      var fileCount = files.Count;
      var doneFiles = 0;

      foreach (var file in files)
      {
        if (!Controller.InstallIpkFile(file.Name, Data.Configuration.TimingsSection.IpkInstallationTimeout))
        {
          throw new ApplicationException(Properties.Resources.LogViewModel_EntryText_InstallingIpkFilesFailed);
        }
        // Set progress from 55% to 80%
        Progress = 55 + ((doneFiles * 100) / fileCount) / 4;
        doneFiles++;
      }
    }

    /// <summary>
    /// Nothing happens when no backup files are configured, or when the controller has no drives
    /// and every path is on S:, in which case only an info entry is logged.
    /// </summary>
    public void DownloadBackupFiles(string entryText)
    {
      Model.CheckCancel();

      // Download backup files only when there is at least one file to download
      if (Data.BackupAndRestoreFiles != null && Data.BackupAndRestoreFiles.Any())
      {
        // Do no create a backup when there is no drive S available
        if (!Controller.HasDrives && Data.BackupAndRestoreFiles.All(x => x.Path.Path.StartsWith("S:") || x.Path.Path.StartsWith("/S:")))
        {
          CreateLogEntry(LogEntryStatus.Info, Properties.Resources.LogViewModel_EntryText_NoBackup);
          return;
        }
        CreateLogEntry(LogEntryStatus.Info, entryText);
        Controller.DownloadFiles(Data.BackupAndRestoreFiles, false, true, true, "", false, CancellationToken);
      }
    }

    /// <summary>
    /// Runs only over Ethernet and skips silently under the same no-drives rule as
    /// DownloadBackupFiles. It extracts the zip at Controller.FilePath and uploads its entries.
    /// </summary>
    private void UploadBackupFiles()
    {
      Model.CheckCancel();

      if (Controller.ConnectionType == ControllerConnectionType.Ethernet
        && Data.BackupAndRestoreFiles != null
        && Data.BackupAndRestoreFiles.Any())
      {
        if (!Controller.HasDrives
          && Data.BackupAndRestoreFiles.All(x => x.Path.Path.StartsWith("S:") || x.Path.Path.StartsWith("/S:")))
          return;

        CreateLogEntry(LogEntryStatus.Info, Properties.Resources.LogViewModel_EntryText_UploadingBackupFiles);
        Controller.UploadBackupFiles(ZipFileHelper.ExtractZipFile(Controller.FilePath), false, CancellationToken);
      }
    }

    /// <summary>
    /// With two or more zip entries, the first selected upload file is read as a zip and First()
    /// throws on an empty selection. Otherwise each default file is copied to a temp file, keyed by
    /// its renamed file name; ToDictionary throws on duplicate names.
    /// </summary>
    protected override Dictionary<string, string> GetDefaultFiles()
    {
      if (Model.Workflow.Data.ZipEntries != null && Model.Workflow.Data.ZipEntries.Count >= 2)
      {
        return GetDefaultFilesFromZip(this.Data.SelectedUploadFiles.First().Path.Path);
      }

      return Model.Workflow.Data.GetDefaultFilesForSelectedUploadFiles(this.Data.SelectedUploadFiles).ToDictionary(x => RenameDefaultFile(x.Path.GetFileName()), x =>
      {
        var temporarypathname = Path.GetTempFileName();
        File.Copy(x.Path.Path, temporarypathname, true);
        return temporarypathname;
      });
    }

    /// <summary>
    /// Each file name is appended to /PLC regardless of its original directory; two keys with the
    /// same file name make Add throw.
    /// </summary>
    protected override void UploadDefaultFiles(Dictionary<string, string> defaultFiles)
    {
      var uploadfiles = new Dictionary<string, string>();

      foreach (var file in defaultFiles)
        {
        uploadfiles.Add((new RemoteFilePath("/PLC")).Append(new RemoteFilePath(file.Key).GetFileName()).ToRemoteString(), file.Value);
        }

      this.Controller.UploadBackupFiles(uploadfiles, false, CancellationToken);
    }

    /// <summary>
    /// Case-insensitive match on default.prg or default.chk, but the directory must equal "/" or
    /// "/PLC" exactly; a name without a separator is treated as lying in the root.
    /// </summary>
    private bool IsDefaultFilePath(RemoteFilePath rfc)
    {
      var path = rfc.ContainsSeparator() ? rfc.GetDirectory() : new RemoteFilePath("/");
      path.EnsureSeparatorAtStart();

      return (rfc.GetFileName().Equals("default.prg", StringComparison.OrdinalIgnoreCase) || rfc.GetFileName().Equals("default.chk", StringComparison.OrdinalIgnoreCase))
         && (path.Path == "/" || path.Path.Equals("/PLC"));
    }

    /// <summary>
    /// A single non-folder file that is not an ipk install is first tried as a zip: its entries are
    /// uploaded and the method returns. If opening or inspecting the file fails, the error is
    /// swallowed and the file goes through the general UploadFiles path. Errors after extraction
    /// set extracted and are rethrown.
    /// </summary>
    public void ExecuteFileUpload(IEnumerable<FileObject> files, bool downloadOnlyDefaultFiles)
    {
      Model.CheckCancel();

      if (files != null && files.Any())
      {
        // A selected parent of the first file means a folder was chosen, which always takes the
        // general path.
        var isFolder = files.FirstOrDefault().Parent != null && files.FirstOrDefault().Parent.IsSelected;

        if (!Data.InstallIpk && files.Count() == 1 && !isFolder)
        {
          var extracted = false;
          try
          {
            using (Stream stream = Model.Workflow.Data.Package.GetFile(files.First().Path.Path))
            {
              if (ZipFile.IsZipFile(stream, false))
              {
                // IsZipFile reads from the stream, so it is rewound before extraction.
                stream.Seek(0, SeekOrigin.Begin);
                var zipEntries = ZipFileHelper.ExtractZipFile(stream).ToDictionary(x => new RemoteFilePath(x.Key), x => x.Value);
                try
                {
                  if (zipEntries.Count > 0)
                  {
                    CreateLogEntry(LogEntryStatus.Info, Properties.Resources.LogViewModel_EntryText_UploadingFiles);
                    var zipEntriesToUpload = downloadOnlyDefaultFiles ? zipEntries.Where(x => IsDefaultFilePath(x.Key)).ToDictionary(x => x.Key, x => x.Value) : zipEntries;
                    // Entries with an empty local path are directories; they are created after the
                    // data files have been uploaded.
                    var folders = zipEntriesToUpload.Where(x => string.IsNullOrEmpty(x.Value)).ToList();
                    var dataFiles = zipEntriesToUpload.Where(x => !string.IsNullOrEmpty(x.Value)).ToList();
                    if (dataFiles.Count > 0)
                    {
                      // Resets the counters that Controller_ProgressChanged uses to map finished
                      // files onto progress.
                      uploadFileCount = dataFiles.Count;
                      uploadedFileCount = 0;
                      Controller.ProgressChanged += Controller_ProgressChanged;
                      try
                      {
                        Controller.UploadFiles(dataFiles.Select(pair => new UploadFileData
                        {
                          File = new LocalFileObject(pair.Key.Path, pair.Key.WithoutDrive.Path, false),
                          Stream = System.IO.File.OpenRead(pair.Value)
                        }).ToList(), Data.SelectedTargetDirectory, CancellationToken);
                      }
                      finally
                      {
                        Controller.ProgressChanged -= Controller_ProgressChanged;
                      }
                    }

                    if (folders.Count > 0)
                    {
                      Controller.UploadFolders(folders.Select(x => new UploadFileData
                      {
                        File = new LocalFileObject(x.Key.Path, x.Key.WithoutDrive.Path, true),
                        Stream = null
                      }).ToList(), Data.SelectedTargetDirectory, CancellationToken);
                    }
                  }
                  // Skips the general upload even when the archive had no entries, so nothing is
                  // uploaded in that case.
                  return;
                }
                catch (Exception)
                {
                  // Marks the failure as happening after extraction, so the outer catch rethrows
                  // it instead of falling back.
                  extracted = true;
                  throw;
                }
                finally
                {
                  // Clean temp files
                  foreach (var file in zipEntries.Values)
                  {
                    try
                    {
                      // Folder entries have empty values, so File.Delete throws for them; errors
                      // are ignored so the remaining temp files are still removed.
                      System.IO.File.Delete(file);
                    }
                    catch
                    {
                    }
                  }
                }
              }
            }
          }
          catch (Exception)
          {
            if (extracted)
              throw;
          }
        }

        // Used for several files, folder selections, ipk installs, and single files that are not
        // zips.
        Controller.ProgressChanged += Controller_ProgressChanged;
        try
        {
          UploadFiles(files, Data.SelectedTargetDirectory);
        }
        finally
        {
          Controller.ProgressChanged -= Controller_ProgressChanged;
        }
      }
    }

    private void Controller_ProgressChanged(object sender, ProgressChangedEventArgs e)
    {
      // Factor 4 applies to ipk installs, so the upload ends at 55, where ExecuteIpkInstallation
      // takes over.
      var factor = Data.InstallIpk ? 4 : 2;

      if (e.FileStatus == null)
        return;

      if (e.FileStatus.Status == FileStatus.UploadWasSuccessful || e.FileStatus.Status == FileStatus.UploadFailed)
      {
        uploadedFileCount++;
        // With factor 2, 2 of 4 files done gives 30 + 200 / 4 / 2 = 55. When uploadedFileCount reaches uploadFileCount the
        // result is 80, or 55 with factor 4.
        Progress = 30 + uploadedFileCount * 100 / uploadFileCount / factor;
      }
    }

    #endregion Public Methods
  }
}
