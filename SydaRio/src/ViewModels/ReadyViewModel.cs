/*
 * Builds the summary page the wizard shows before it runs the chosen action. It reads the
 * selections stored in Workflow.Data and turns them into an ordered list of ReadyEntry lines:
 * headings, plain values, and warnings flagged as important. Init clears both lists and rebuilds
 * them through ShowSelectedAction, which switches on MainWorkflow and calls the Show* and
 * PrintOption helpers. Every helper appends through CreateReadyEntry, so the order of the calls is
 * the order of the lines. For application installs with configured licences it also fills
 * ContinueOptions; the user then picks one through Select, and when that list stays empty Init
 * adds the Next button instead.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SydaRio.ConfigurationFile;
using SydaRio.ConfigurationFile.LicensesSection;
using SydaRio.Workflow;
using SydaRio.Communication;
using static SydaRio.Communication.WBCComm;
using SydaRio.Drm;
using SydaRio.ViewModels.FileSystem;
using Oblerio.DRM.Client.Contract.LicenseManagement;
using SydaRio.Properties;
using static SydaRio.Properties.Resources;

namespace SydaRio.ViewModels
{
    public class ReadyViewModel : SydaRioPageViewModel
    {
        /// <summary>
        /// Init clears this one instance instead of replacing it, so anything holding a reference
        /// to it sees the rebuilt entries.
        /// </summary>
        private ObservableCollection<ReadyEntry> _readyEntries = new ObservableCollection<ReadyEntry>();
        /// <summary>
        /// Files for downloading/uploading.
        /// </summary>
        public ObservableCollection<ReadyEntry> ReadyEntries
        {
            get => _readyEntries;
            // Assigning the instance already held does nothing; the setter raises no notification
            // of its own.
            set
            {
                if (_readyEntries != value)
                {
                    _readyEntries = value;
                }
            }
        }

        /// <summary>
        /// Options to select how to continue.
        /// </summary>
        public ObservableCollection<ContinueOption> ContinueOptions { get; private set; }

        /// <summary>
        /// The list starts empty, and only the InstallApplication branch of ShowSelectedAction adds
        /// to it.
        /// </summary>
        public ReadyViewModel()
        {
            ContinueOptions = new ObservableCollection<ContinueOption>();
        }

        public override string MainTitle => Resources.Wizard_MainTitle_Ready;

        public override void Init(SydaRio.Workflow.Step<SydaRio.Workflow.SydaRioStep> step)
        {
            base.Init(step); // Sets the Pagetitle

            // When offline, Init returns right after the base call, so lines and options from an
            // earlier visit stay as they were and no Next button is added.
            if (!this.IsOnline)
            {
                return;
            }

            // Both lists must be cleared first because ShowSelectedAction only appends; without
            // this, each visit to the page would repeat every line.
            _readyEntries.Clear();
            ContinueOptions.Clear();
            ShowSelectedAction();

            // Next is offered only when there are no continue options; otherwise the user
            // continues by choosing an option, which goes through Select.
            if (ContinueOptions.Count == 0)
            {
                AddButton(PageButtons.Next);
            }
        }

        /// <summary>
        /// Tell the workflow about the selected option.
        /// </summary>
        /// <param name="continueOption"></param>
        public virtual void Select(ContinueOption continueOption)
        {
            // The index (0 or 1, from the ContinueOption constants) is stored before GoNext, so it
            // is already set when the workflow moves on.
            Workflow.Data.SelectedContinueOption = continueOption.Index;
            Workflow.GoNext();
        }

        /// <summary>
        /// Appends one line at the end of the list; isTitle marks a heading and isImportant marks a
        /// warning.
        /// </summary>
        public void CreateReadyEntry(string text, bool isTitle, bool isImportant = false)
        {
            ReadyEntry readyEntry = new ReadyEntry(text, isTitle)
            {
                IsImportant = isImportant
            };

            _readyEntries.Add(readyEntry);
        }
        
        public void ShowSelectedAction()
        {
            // True when at least one controller's communication settings ask for port
            // authentication to be disabled automatically; a null Controllers list gives false.
            var someControllerRequiresPortAuthenticationAutomatically = Workflow.Data.Controllers?.Any(x => x.Communication.AutomaticallyDisablePortAuthentication) ?? false;
            // Controllers without Information or Identification are skipped, and a null list
            // becomes an empty one, so every Any check below returns false in that case.
            var identifications = Workflow.Data.Controllers?
                .Where(x => x.Information != null && x.Information.Identification != null)
                .Select(x => x.Information.Identification)
                .ToList()
                ?? new List<WbcControllerIdentification>();
            var containsControllerWithPfc = identifications.Any(i => i.BaseSeries == BaseSeries.Pfc);
            // Codesys2Active only counts on controllers of the PFC base series.
            var containsControllerWithCodesys2Active = identifications.Any(i => i.BaseSeries == BaseSeries.Pfc && i.RuntimeSupport.HasFlag(RuntimeSupport.Codesys2Active));
            var containsControllerWithNoPfc = identifications.Any(i => i.BaseSeries != BaseSeries.Pfc);
            // Firmware counts as old when the controller restores IP settings through
            // RestoreCfgFile; only the Backup case uses this.
            var containsOldFirmware = identifications.Any(i => i.RestoreIpSettingsMode == RestoreIpSettingsMode.RestoreCfgFile);

            // Each of these flags is true only when its list exists and holds at least one
            // selected command.
            var hasCommandsBeforeUpload = Workflow.Data.CommandsBeforeUpload != null && Workflow.Data.CommandsBeforeUpload.Count > 0
                && Workflow.Data.CommandsBeforeUpload.Any(x => x.IsCommandSelected);
            var hasCommandsAfterUpload = Workflow.Data.CommandsAfterUpload != null && Workflow.Data.CommandsAfterUpload.Count > 0
                && Workflow.Data.CommandsAfterUpload.Any(x => x.IsCommandSelected);
            var hasCommands = Workflow.Data.Commands != null && Workflow.Data.Commands.Count > 0
                && Workflow.Data.Commands.Any(x => x.IsCommandSelected);
            // The UploadFiles case may overwrite this combined flag before it is used.
            var hasCommandsBeforeOrAfterUpload = hasCommandsBeforeUpload || hasCommandsAfterUpload;

            // Each workflow has its own case. A value with no case adds no lines, and Init then
            // shows only the Next button.
            switch (Workflow.Data.MainWorkflow)
            {
                case MainWorkflow.UploadFiles:
                    CreateReadyEntry(ReadyViewModel_EntryText_SelectedAction_FileUpload, true);

                    // Upload files
                    bool hasUploadFiles = Workflow.Data.SelectedUploadFiles != null && Workflow.Data.SelectedUploadFiles.Count > 0;
                    // Backup / restore
                    bool hasBackupAndRestoreFiles = !Workflow.Data.InstallIpk && Workflow.Data.BackupAndRestoreFiles != null && Workflow.Data.BackupAndRestoreFiles.Count > 0;
                    // With nothing to upload or restore, only the plain Commands list runs, so the
                    // warning uses that list instead. Example: no files, no selected before/after
                    // commands and one selected entry in Commands gives true.
                    if (!hasUploadFiles && !hasBackupAndRestoreFiles)
                    {
                        hasCommandsBeforeOrAfterUpload = hasCommands;
                    }

                    if (hasCommandsBeforeOrAfterUpload)
                    {
                        // The warning needs both an automatic port-authentication controller and
                        // either a controller outside the PFC series or a PFC with Codesys2
                        // active.
                        if (someControllerRequiresPortAuthenticationAutomatically)
                            if (containsControllerWithNoPfc || containsControllerWithCodesys2Active)
                                CreateReadyEntry(ReadyViewModel_EntryText_PlcPortAuthenticationAuto, true, true);
                    }

                    if (Workflow.Data.Controllers != null && Workflow.Data.Controllers.Count > 0)
                    {
                        CreateReadyEntry(ReadyViewModel_EntryText_Controllers, true);
                        ShowSelectedControllers(Workflow.Data.Controllers);
                    }

                    if (Workflow.Data.SelectedUploadFiles != null && Workflow.Data.SelectedUploadFiles.Count > 0)
                    {
                        CreateReadyEntry(ReadyViewModel_EntryText_Files, true);
                        // A non-empty ZipEntries list is shown in place of SelectedUploadFiles.
                        if (Workflow.Data.ZipEntries != null && Workflow.Data.ZipEntries.Count > 0)
                        {
                            ShowSelectedFiles(Workflow.Data.ZipEntries);
                        }
                        else
                        {
                            ShowSelectedFiles(Workflow.Data.SelectedUploadFiles);
                        }

                        // When installing an IPK, a single note replaces the target directory, and
                        // the backup/restore section below is also hidden.
                        if (Workflow.Data.InstallIpk)
                        {
                            CreateReadyEntry(ReadyViewModel_EntryText_IpkWillBeInstalled, true);
                        }
                        else
                        {
                            CreateReadyEntry(ReadyViewModel_EntryText_TargetDirectory, true);
                            ShowSelectedTargetDirectory(Workflow.Data.SelectedTargetDirectory);
                        }
                    }

                    if (Workflow.Data.BackupAndRestoreFiles != null && Workflow.Data.BackupAndRestoreFiles.Count > 0 && !Workflow.Data.InstallIpk)
                    {
                        CreateReadyEntry(ReadyViewModel_EntryText_BackupRestore, true);
                        ShowSelectedFiles(Workflow.Data.BackupAndRestoreFiles);
                    }

                    // The before/after command sections appear only together with files; without
                    // files, the plain Commands list is shown if any of its commands are selected.
                    if (hasUploadFiles || hasBackupAndRestoreFiles)
                    {
                        if (hasCommandsBeforeUpload)
                        {
                            CreateReadyEntry(ReadyViewModel_EntryText_CommandsBeforeUpload, true);
                            ShowSelectedCommandsBeforeUpload();
                        }

                        if (hasCommandsAfterUpload)
                        {
                            CreateReadyEntry(ReadyViewModel_EntryText_CommandsAfterUpload, true);
                            ShowSelectedCommandsAfterUpload();
                        }
                    }
                    else if (hasCommands)
                    {
                        CreateReadyEntry(ReadyViewModel_EntryText_Commands, true);
                        ShowSelectedCommands();
                    }
                    break;

                case MainWorkflow.DownloadFiles:
                    CreateReadyEntry(ReadyViewModel_EntryText_SelectedAction_FileDownload, true);
                    CreateReadyEntry(ReadyViewModel_EntryText_Controllers, true);
                    ShowSelectedControllers(Workflow.Data.Controllers);
                    CreateReadyEntry(ReadyViewModel_EntryText_Files, true);
                    // Entries whose path is "..." are left out. Unlike the upload case, this case
                    // needs Controllers and SelectedDownloadFiles to be non-null.
                    ShowSelectedFiles(Workflow.Data.SelectedDownloadFiles.Where(x => x.Path.Path != "...").ToList());
                    CreateReadyEntry(ReadyViewModel_EntryText_FilesIncludeContents, true);
                    CreateReadyEntry(ReadyViewModel_EntryText_TargetDirectory, true);
                    ShowSelectedTargetDirectory(Workflow.Data.SelectedLocalTargetDirectory);
                    break;

                case MainWorkflow.Backup:
                    CreateReadyEntry(ReadyViewModel_EntryText_SelectedAction_Backup, true);
                    // The port-authentication warning needs a full backup (internal data) and a
                    // controller outside the PFC series. The runtime-restart warning below needs a
                    // full backup and either a PFC controller or old firmware.
                    if (someControllerRequiresPortAuthenticationAutomatically && Workflow.Data.BackupIncludesInternalData && containsControllerWithNoPfc)
                    {
                        CreateReadyEntry(ReadyViewModel_EntryText_PlcPortAuthenticationAuto, true, true);
                    }
                    if (Workflow.Data.BackupIncludesInternalData && (containsControllerWithPfc || containsOldFirmware))
                    {
                        CreateReadyEntry(ReadyViewModel_EntryText_FullBackupRestartsPfcRuntime, true, true);
                    }
                    CreateReadyEntry(ReadyViewModel_EntryText_Controllers, true);
                    ShowSelectedControllers(Workflow.Data.Controllers);
                    CreateReadyEntry(ReadyViewModel_EntryText_TargetDirectory, true);
                    ShowSelectedTargetDirectory(Workflow.Data.SelectedBackupFile);
                    CreateReadyEntry(ReadyViewModel_EntryText_SelectedOptions, true);
                    PrintOption(Resources.SelectControllerViewModel_FullBackup_Caption, Workflow.Data.BackupIncludesInternalData);
                    break;

                case MainWorkflow.Restore:
                    CreateReadyEntry(ReadyViewModel_EntryText_SelectedAction_Restore, true);
                    if (someControllerRequiresPortAuthenticationAutomatically)
                    {
                        // The warning shows when selected commands meet a non-PFC controller or a
                        // PFC with Codesys2 active, or when a full restore meets a non-PFC
                        // controller.
                        if ((hasCommandsBeforeOrAfterUpload && (containsControllerWithNoPfc || containsControllerWithCodesys2Active))
                            || (Workflow.Data.BackupIncludesInternalData && containsControllerWithNoPfc))
                        {
                            CreateReadyEntry(ReadyViewModel_EntryText_PlcPortAuthenticationAuto, true, true);
                        }
                    }

                    CreateReadyEntry(ReadyViewModel_EntryText_Controllers, true);
                    ShowSelectedControllers(Workflow.Data.Controllers);
                    CreateReadyEntry(ReadyViewModel_EntryText_SelectedRestoreFile, true);
                    // The restore file path appears as a plain value line under its heading.
                    CreateReadyEntry(Workflow.Data.SelectedRestoreFile, false);
                    if (hasCommandsBeforeUpload)
                    {
                        CreateReadyEntry(ReadyViewModel_EntryText_CommandsBeforeUpload, true);
                        ShowSelectedCommandsBeforeUpload();
                    }
                    if (hasCommandsAfterUpload)
                    {
                        CreateReadyEntry(ReadyViewModel_EntryText_CommandsAfterUpload, true);
                        ShowSelectedCommandsAfterUpload();
                    }
                    CreateReadyEntry(ReadyViewModel_EntryText_SelectedOptions, true);
                    PrintOption(Resources.SelectControllerViewModel_FullRestore_Caption, Workflow.Data.BackupIncludesInternalData);
                    PrintOption(Resources.SelectControllerViewModel_KeepIpSettings_Caption, Workflow.Data.RestoreKeepsIpSettings);
                    break;

                case MainWorkflow.Clone:
                    CreateReadyEntry(ReadyViewModel_EntryText_SelectedAction_Clone, true);
                    CreateReadyEntry(ReadyViewModel_EntryText_SelectedSourceControllerClone, true);
                    // The source is formatted from Type and DisplayAddress, so
                    // SourceControllerForClone must be set for this workflow.
                    CreateReadyEntry(string.Format(ReadyViewModel_EntryText_Controller, Workflow.Data.SourceControllerForClone.Type, Workflow.Data.SourceControllerForClone.DisplayAddress), false);
                    CreateReadyEntry(ReadyViewModel_EntryText_SelectedTargetControllersClone, true);
                    // The first element of Controllers is not listed as a target; see
                    // ShowSelectedTargetControllersForClone.
                    ShowSelectedTargetControllersForClone(Workflow.Data.Controllers);
                    break;

                case MainWorkflow.Update:
                    CreateReadyEntry(ReadyViewModel_EntryText_SelectedAction_UpdateFirmware, true);
                    CreateReadyEntry(ReadyViewModel_EntryText_SelectedFirmwareFile, true);
                    // The firmware file is read from SelectedRestoreFile.
                    CreateReadyEntry(Workflow.Data.SelectedRestoreFile, false);
                    CreateReadyEntry(ReadyViewModel_EntryText_UpdateNote, true, true);
                    // Exactly one of the two important warnings is added, depending on whether the
                    // application is kept.
                    if (Workflow.Data.UpdateKeepsApplication)
                    {
                        CreateReadyEntry(Resources.SelectController_KeepApplication_WarnText, false, true);
                    }
                    else
                    {
                        CreateReadyEntry(ReadyViewModel_EntryText_UpdateCodesysApplicationDeleted, false, true);
                    }
                    CreateReadyEntry(ReadyViewModel_EntryText_Controllers, true);
                    ShowSelectedControllers(Workflow.Data.Controllers);
                    break;

                case MainWorkflow.SynchronizeLicenses:
                    CreateReadyEntry(ReadyViewModel_EntryText_SelectedAction_SynchronizeLicenses, true);
                    CreateReadyEntry(ReadyViewModel_EntryText_Controllers, true);
                    ShowSelectedControllers(Workflow.Data.Controllers);

                    // Positive counts are licences to add and negative counts are licences to
                    // remove; a zero count appears in neither list. Example: counts 2, -1 and 0
                    // give one line under each heading, showing 2 and -1.
                    var licenses = Workflow.Data.Configuration.LicensesSection.GetLicenses().ToList();
                    var toBeAddedLicenses = licenses.Where(x => x.Count > 0).ToList();
                    var toBeRemoveLicenses = licenses.Where(x => x.Count < 0).ToList();

                    if (toBeAddedLicenses.Count > 0)
                    {
                        CreateReadyEntry(AddLicensesViewModel_AddingLicenses, true);
                        foreach (var entry in toBeAddedLicenses)
                        {
                            // Each line reads "number (name): count"; when the article is unknown,
                            // ArticleName returns the number itself.
                            CreateReadyEntry($"{entry.ArticleNumber} ({ArticleName(entry.ArticleNumber)}): {entry.Count}", false);
                        }
                    }
                    if (toBeRemoveLicenses.Count > 0)
                    {
                        CreateReadyEntry(ReadyViewModel_EntryText_RemovingLicenses, true);
                        foreach (var entry in toBeRemoveLicenses)
                        {
                            CreateReadyEntry($"{entry.ArticleNumber} ({ArticleName(entry.ArticleNumber)}): {entry.Count}", false);
                        }
                    }

                    // Lines are grouped by LicenseArticle so each article gets one heading,
                    // followed by one line per controller, ordered by controller address.
                    if (Workflow.Data.LicenseKeySelection.IsSelectLicenseKeysEnabled && Workflow.Data.LicenseKeySelection.Entries.Count > 0)
                    {
                        // collect group of license *Articles* to de-duplicate them
                        var licenseArticleGroups = Workflow.Data.LicenseKeySelection.Entries.GroupBy(e => e.LicenseArticle);
                        foreach (var group in licenseArticleGroups)
                        {
                            CreateReadyEntry(string.Format(ReadyViewModel_EntryText_SelectedLicenseKeys, $"{group.Key} ({ArticleName(group.Key)})"), true);

                            // create one line per controller
                            foreach (var entry in group.OrderBy(e => e.Controller))
                            {
                                // If no controller has that address, FirstOrDefault returns null
                                // and string.Format puts empty text in that place.
                                var controller = Workflow.Data.Controllers.FirstOrDefault(x => x.Address == entry.Controller);
                                // The controller object itself is the format argument, and the key
                                // is shortened by ShortenLicenseKey.
                                CreateReadyEntry($"{string.Format(ReadyViewModel_EntryText_Controller, controller)}: {entry.SelectedKey.ShortenLicenseKey()}", false);
                            }
                        }
                    }


                    // With no configured licences at all, the ReadingLicenses heading takes the
                    // place of the storage location. Flash maps to the device text; any other
                    // target maps to the SD card text.
                    if (licenses.Count == 0)
                    {
                        CreateReadyEntry(ReadyViewModel_EntryText_ReadingLicenses, true);
                    }
                    else
                    {
                        CreateReadyEntry(ReadyViewModel_EntryText_LicenseStorageLocation, true);
                        CreateReadyEntry(Workflow.Data.Configuration.LicensesSection.Target == LicenseTarget.Flash ? Resources.SelectLicensesViewModel_Location_Device : Resources.SelectLicensesViewModel_Location_SdCard, false);
                    }

                    // The usage-list choice is shown as a heading that reads either yes or no.
                    CreateReadyEntry(Workflow.Data.IsCreateUsageListEnabled ? ReadyViewModel_EntryText_CreateUsageListYes : ReadyViewModel_EntryText_CreateUsageListNo, true);
                    break;

                case MainWorkflow.InstallApplication:
                    // Unlike the synchronize case, which looks only at Count, a non-zero Points
                    // value also counts here. Example: Count 0 and Points 5 still add both
                    // options.
                    bool isLicensed = Workflow.Data.Configuration.LicensesSection.GetLicenses().Any(x => x.Count != 0 || x.Points != 0);
                    if (isLicensed)
                    {
                        // The options are added in the order of their index constants, licences
                        // first.
                        ContinueOptions.Add(new ContinueOption (ContinueOption.SynchronizeLicenses, Resources.ReadyViewModel_ContinueOption_InstallApplicationWithLicenses_Title, Resources.ReadyViewModel_ContinueOption_InstallApplicationWithLicenses_Description));
                        ContinueOptions.Add(new ContinueOption (ContinueOption.ApplicationOnly, Resources.ReadyViewModel_ContinueOption_InstallApplicationOnly_Title, Resources.ReadyViewModel_ContinueOption_InstallApplicationOnly_Description));
                    }

                    CreateReadyEntry(ReadyViewModel_EntryText_SelectedAction_InstallApplication, true);
                    CreateReadyEntry(ReadyViewModel_EntryText_Controllers, true);
                    ShowSelectedControllers(Workflow.Data.Controllers);
                    CreateReadyEntry(ReadyViewModel_EntryText_SelectedApplicationFile, true);
                    // The application file shown is the loaded configuration file path.
                    CreateReadyEntry(Workflow.LoadedConfigurationFilePath, false);
                    break;
            }
        }

        /// <summary>
        /// Adds one value line made of the caption and the yes or no resource text for the flag.
        /// </summary>
        private void PrintOption(string caption, bool value)
        {
            // Trim removes dots and colons only at the ends, so a caption such as "Keep IP
            // settings:" loses its colon before ": " and the value are added.
            CreateReadyEntry($"{caption.Trim('.', ':')}: {(value ? ReadyViewModel_EntryText_OptionValue_BoolTrue : ReadyViewModel_EntryText_OptionValue_BoolFalse)}", false);
        }

        private string ArticleName(string articleNumber)
        {
            // When the DRM lookup finds no article, the number is used as the name, so the line
            // reads "number (number)".
            var article = Workflow.Drm.FindArticle(articleNumber);
            return article != null
                ? article.ArticleDescription
                : articleNumber;
        }

        /// <summary>
        /// Skip(1) drops the first controller. Example: three controllers give two target lines,
        /// and an empty list gives none.
        /// </summary>
        private void ShowSelectedTargetControllersForClone(List<Controller> list)
        {
            foreach (Controller controller in list.Skip(1))
            {
                CreateReadyEntry(string.Format(ReadyViewModel_EntryText_Controller, controller.Type, controller.DisplayAddress), false);
            }
        }

        /// <summary>
        /// The whole controller is the only format argument, while the clone helper passes Type and
        /// DisplayAddress instead.
        /// </summary>
        public void ShowSelectedControllers(List<Controller> list)
        {
            foreach (Controller controller in list)
            {
                CreateReadyEntry(string.Format(ReadyViewModel_EntryText_Controller, controller), false);
            }
        }

        /// <summary>
        /// One value line per file, showing its path.
        /// </summary>
        private void ShowSelectedFiles(List<FileObject> files)
        {
            foreach (FileObject file in files)
            {
                CreateReadyEntry(file.Path.Path, false);
            }
        }

        /// <summary>
        /// The directory, or backup file path, becomes a single value line.
        /// </summary>
        private void ShowSelectedTargetDirectory(string directory)
        {
            CreateReadyEntry(directory, false);
        }

        /// <summary>
        /// Lists only the selected commands, in list order. It is called only after
        /// hasCommandsBeforeUpload confirmed that the list is non-null.
        /// </summary>
        private void ShowSelectedCommandsBeforeUpload()
        {
            foreach (CommandEntry commandEntry in Workflow.Data.CommandsBeforeUpload)
            {
                if (commandEntry.IsCommandSelected)
                {
                    CreateReadyEntry(commandEntry.Text, false);
                }
            }
        }

        /// <summary>
        /// Same as the before-upload helper, for the after-upload list; it is called only when
        /// hasCommandsAfterUpload is true.
        /// </summary>
        private void ShowSelectedCommandsAfterUpload()
        {
            foreach (CommandEntry commandEntry in Workflow.Data.CommandsAfterUpload)
            {
                if (commandEntry.IsCommandSelected)
                {
                    CreateReadyEntry(commandEntry.Text, false);
                }
            }
        }

        /// <summary>
        /// Same as the before-upload helper, for the plain Commands list; it is called only when
        /// hasCommands is true.
        /// </summary>
        private void ShowSelectedCommands()
        {
            foreach (CommandEntry commandEntry in Workflow.Data.Commands)
            {
                if (commandEntry.IsCommandSelected)
                {
                    CreateReadyEntry(commandEntry.Text, false);
                }
            }
        }
    }
}
