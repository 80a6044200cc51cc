/*
 * Restores a controller from a zip backup. It checks that the selected restore file exists and is
 * a zip, runs the before-upload commands, then extracts and uploads the archive entries. After
 * that it runs either the PFC restore or the internal-data restore, and finally the after-upload
 * commands. Progress moves through fixed checkpoints, and two event handlers fill in the ranges
 * during the file upload and the PFC restore. The finally block always reenables port
 * authentication and tops up the WaitDelay calls to DelayCount.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Ionic.Zip;
using SydaRio.Communication;
using SydaRio.Data;

namespace SydaRio.ViewModels.Sequences
{
  internal class RestoreControllerSequence : ControllerSequence
  {

#region Constant

    /// <summary>
    /// Minimum number of WaitDelay calls per run; the finally block adds calls from the reached
    /// delayCount up to this value.
    /// </summary>
    public const int DelayCount = 3;

#endregion

#region Fields

    /// <summary>
    /// Set by UploadBackupFile just before the upload and read by Controller_ProgressChanged to
    /// turn finished files into progress.
    /// </summary>
    private int _fileCount;
    private int _filesDone;

#endregion

#region Constructors

        public RestoreControllerSequence(LogViewModel model, Controller controller)
            : base(model, controller, false)
    {
    }

#endregion

#region Public Methods

    /// <summary>
    /// Executes the restore sequence.
    /// </summary>
    protected override bool DoExecute()
    {
      // Used both as a counter and as the index passed to WaitDelay; if the run stops after one
      // delay, the finally block calls WaitDelay(1) and WaitDelay(2).
      var delayCount = 0;

      try
      {
        // Simple serial controllers are not restored; the finally block still runs before false is
        // returned.
        if (Controller.IsSimpleSerial)
          return false;

        Model.CheckCancel();

        var hasPlcAccess = Data.Commands.Any() 
            || Data.CommandsBeforeUpload.Any() 
            || Data.CommandsAfterUpload.Any();

        // && binds tighter than ||, so authentication is disabled when any commands exist, or for
        // a non-PFC controller whose backup includes internal data.
        if (hasPlcAccess || Controller.Information.BaseSeries != BaseSeries.Pfc && Data.BackupIncludesInternalData)
          DisablePortAuthentication();

        var files = new List<string>();
        Progress = 0;

        // A null using resource is allowed, so no PLC scope is opened when no commands are
        // configured.
        using (hasPlcAccess ? Controller.Communication.UsePlc() : null)
        {
          if (string.IsNullOrEmpty(Data.SelectedRestoreFile) || !File.Exists(Data.SelectedRestoreFile) && !Directory.Exists(Data.SelectedRestoreFile))
            throw new ControllerCommunicationException(string.Format(Properties.Resources.LogViewModel_EntryText_NoRestoreFile, Data.SelectedRestoreFile));

          if (!ZipFile.IsZipFile(Data.SelectedRestoreFile))
            throw new ControllerCommunicationException(string.Format(Properties.Resources.LogViewModel_EntryText_InvalidFormatRestoreFile, Data.SelectedRestoreFile));

          Progress = 2;
          CreateLogEntry(LogEntryStatus.Info, Properties.Resources.LogViewModel_EntryText_StartRestore);
          Model.CheckCancel();

          // Execute commands preary before the restoration/upload
          ExecuteCommands(Data.CommandsBeforeUpload, Properties.Resources.LogViewModel_EntryText_SendCommandsBeforeUpload);

          WaitDelay(delayCount++);
          Progress = 7;

          // Change directory to PLC if EnterPlcConfigurationMode is in the CommandsAfterUpload
          if (Data.CommandsAfterUpload.Any(x => x.Command == PlcHandlerNet.PlcCommand.EnterPlcConfigurationMode))
            ExecuteInitCommand();

          Progress = 10;
          // Fills files with the remote paths of the uploaded entries, which InitPfcRestore
          // receives later.
          UploadBackupFile(files);
          Model.CheckCancel();

          WaitDelay(delayCount++);
        }

        if (Controller.Information.BaseSeries == BaseSeries.Pfc)
        {
          Progress = 20;
          CreateLogEntry(LogEntryStatus.Info, Properties.Resources.LogViewModel_EntryText_RestoringPfc);
          // The handler is attached only while InitPfcRestore runs and is detached in finally,
          // even when that call throws.
          Controller.BackupRestoreProgressChanged += Controller_BackupRestoreProgressChanged;
          try
          {
            // A false result is only logged, so the after-upload commands still run and the method
            // still returns true.
            if (!Controller.InitPfcRestore(Data.BackupIncludesInternalData, Data.CommandsAfterUpload.Any(), files, CancellationToken))
              CreateLogEntry(LogEntryStatus.Error, Properties.Resources.LogViewModel_EntryText_RestoringPfcFailed);
          }
          finally
          {
            Controller.BackupRestoreProgressChanged -= Controller_BackupRestoreProgressChanged;
          }
        }
        else
        {
          if (Data.BackupIncludesInternalData)
          {
            using (hasPlcAccess ? Controller.Communication.UsePlc() : null)
            {
              if (Controller.InitInternalDataRestore(false))
                CreateLogEntry(LogEntryStatus.Info, Properties.Resources.LogViewModel_EntryText_RestoreSuccess);
              else
                CreateLogEntry(LogEntryStatus.Error, Properties.Resources.LogViewModel_EntryText_RestoreFailure);
              Progress = 90;
            }
          }
        }

        using (hasPlcAccess ? Controller.Communication.UsePlc() : null)
        {
          ExecuteCommands(Data.CommandsAfterUpload, Properties.Resources.LogViewModel_EntryText_SendCommandsAfterUpload);
        }

        Progress = 100;
        Model.CheckCancel();
      }
      catch (OperationCanceledException)
      {
        // A cancellation returns false without adding a log entry.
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

        // Do at minimum 3 WaitDelay calls at the end
        for (var i = delayCount; i < DelayCount; i++)
          WaitDelay(i);

        ShowHyperlinkToWebPage();
      }
      return true;
    }

#endregion

#region Auxiliary methods

    private void Controller_BackupRestoreProgressChanged(object sender, BackupRestoreProgressChangedEventArgs e)
    {
      // Maps 0–100 onto 20–90; for example, 50 gives 20 + 50 * 70 / 100 = 55.
      Progress = 20 + e.Progress * 70 / 100;
    }

    protected override Dictionary<string, string> GetDefaultFiles()
    {
      return GetDefaultFilesFromZip(Data.SelectedRestoreFile);
    }

    private void UploadBackupFile(List<string> files)
    {
      Model.CheckCancel();

      if (!Controller.IsSimpleSerial)
      {
        // Keys are the remote entry paths and values are the local extracted files; both the IP
        // rewrite and the added cfg entry rely on this layout.
        Dictionary<string, string> dictionary = ZipFileHelper.ExtractZipFile(Data.SelectedRestoreFile);
        files?.AddRange(dictionary.Select(x => x.Key));
        if (Data.RestoreKeepsIpSettings)
        {
          if (Controller.Information.RestoreIpSettingsMode == RestoreIpSettingsMode.FromPlc && Controller.Communication.Type == ControllerConnectionType.Ethernet)
          {
            var isPfc = Controller.Information.BaseSeries == BaseSeries.Pfc;
            // If no entry matches, FirstOrDefault returns a default pair with a null Value, so the
            // check below skips the rewrite.
            var settingsFile = isPfc ? dictionary.FirstOrDefault(x => x.Key.EndsWith("tmp/firmware_backup_settings")) : dictionary.FirstOrDefault(x => _settingsFileRegex.Match(x.Key).Success);
            if (!string.IsNullOrEmpty(settingsFile.Value))
              SettingsManipulator.ReplaceIpSettingsInFile(settingsFile.Value, isPfc, Controller.Information);
          }
          else if (Controller.Information.RestoreIpSettingsMode == RestoreIpSettingsMode.RestoreCfgFile)
          {
            // Builds a new cfg file from the controller information and adds it to the upload as
            // restore.cfg on drive S or A; Add throws if the archive already holds that path.
            var cfgFilePath = Path.GetTempFileName();
            SettingsManipulator.CreateIpSettingsCfgFile(cfgFilePath, Controller.Information);
            var targetDrive = Controller.Information.BackupLocation == BackupLocation.DriveS ? "S" : "A";
            var pathOnController = string.Format("{0}:/backup/restore.cfg", targetDrive);
            dictionary.Add(pathOnController, cfgFilePath);
            files?.Add(pathOnController);
          }
        }

        // Includes the added restore.cfg, so the progress handler counts it like any other file.
        _fileCount = dictionary.Count;
        _filesDone = 0;

        Controller.ProgressChanged += Controller_ProgressChanged;
        try
        {
          Controller.UploadBackupFiles(dictionary, true, CancellationToken);
        }
        finally
        {
          Controller.ProgressChanged -= Controller_ProgressChanged;
        }
      }
    }

    private void Controller_ProgressChanged(object sender, ProgressChangedEventArgs e)
    {
      if (e.FileStatus == null)
        return;

      if (e.FileStatus.Status == FileStatus.UploadWasSuccessful || e.FileStatus.Status == FileStatus.UploadFailed)
      {
        _filesDone++;

        // Covers 10–20 for PFC, where the PFC restore continues from 20, and 10–90 otherwise; for
        // example, 3 of 4 files done on non-PFC gives 10 + 3 * 80 / 4 = 70.
        Progress = 10 + _filesDone * (Controller.Information.BaseSeries == BaseSeries.Pfc ? 10 : 80) / _fileCount;
      }
    }

    /// <summary>
    /// Matches settings/750-NNN.xml under an A: or S: drive prefix or a {$DriveA}/{$DriveS}
    /// placeholder, with either slash style.
    /// </summary>
    private static readonly Regex _settingsFileRegex = new Regex(@"(({\$Drive[AS]})|([AS]:))[/\\]settings[/\\]750-[0-9][0-9][0-9].xml");

#endregion
  }
}
