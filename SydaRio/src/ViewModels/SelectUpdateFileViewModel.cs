/*
 * Lets the user pick a .wup firmware package and checks it against every controller in the
 * workflow. The base class copies each new model path into SelectedFilePath, which
 * OnCheckSelectedFile opens as a FirmwareUpdateFile. It then parses each controller's software and
 * hardware version and asks the package whether the update is allowed. The results become
 * StatusLines. The chosen file is read from and written to the common section's FirmwareUpdateFile
 * entry, and the path history is loaded from and saved to the SelectedRestoreFilesHistory setting.
 * Online, Accept records the path as the workflow's restore file and moves to Ready.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using SydaRio.ViewModels.FileSystem;
using SydaRio.FirmwareUpdate;
using SydaRio.Properties;
using SydaRio.Workflow;
using Extensions = SydaRio.Extensions;
using System.Windows;

namespace SydaRio.ViewModels {
    /// <summary>
    /// Firmware update file picker. Each connected controller is validated against the chosen .wup
    /// package.
    /// </summary>
    public class SelectUpdateFileViewModel : SelectSingleFileViewModel {
        /// <summary>
        /// Three one- or two-digit parts separated by dots. The optional "(NN)" suffix is captured
        /// as the firmware index.
        /// </summary>
        private static Regex versionRegex = new Regex(@"([0-9][0-9]?\.[0-9][0-9]?\.[0-9][0-9]?)(?:\(([0-9][0-9])\))?");

        public override string MainTitle {
            get { return Resources.Wizard_MainTitle_SelectUpdateFile; }
        }

        public override IEnumerable<ConfigurationData> GetConfigurationEntries() {
            yield return new ConfigurationData(Workflow.Data.Configuration.CommonSection.GetEntry("FirmwareUpdateFile"));
        }

        protected override FileSystemModel CreateFileSystemModel() {
            return new LocalFileSystemModel(".wup");
        }

        /// <summary>
        /// The file list is shown only online, while the page is still locked, and only when a file
        /// is configured.
        /// </summary>
        public override bool IsFileListVisible {
            get {
                return !IsUnlocked && !SydaRioPageViewModel.IsOffline && !string.IsNullOrEmpty(ConfiguredFilePath);
            }
        }

        protected override void LoadHistoryItems() {
            // A settings file without saved history yields null here, so an empty collection is
            // created before the loop reads it.
            if(Properties.Settings.Default.SelectedRestoreFilesHistory == null) {
                Properties.Settings.Default.SelectedRestoreFilesHistory = new System.Collections.Specialized.StringCollection();
            }

            foreach(string item in Properties.Settings.Default.SelectedRestoreFilesHistory.OfType<string>()) {
                try {
                    // Add failures are swallowed so one bad entry does not stop loading the rest.
                    HistoryItems.Add(item);
                }
                catch(Exception) {
                }
            }
        }

        protected override string ConfiguredFilePath {
            get {
                return Workflow.Data.Configuration.CommonSection.FirmwareUpdateFile;
            }
            set {
                Workflow.Data.Configuration.CommonSection.FirmwareUpdateFile = value;
            }
        }


        /// <summary>
        /// An empty path leaves any earlier SelectedRestoreFile in place. The base call still sets
        /// NextStep to Ready.
        /// </summary>
        protected override void UpdateWorkflow(string path) {
            if(!string.IsNullOrEmpty(path)) {
                Workflow.Data.SelectedRestoreFile = path;
            }
            base.UpdateWorkflow(path);
        }

        protected override void SaveHistoryItems() {
            // The history is trimmed to its allowed size first. Then it is filtered through
            // RemoveEmptyEntries, and the persisted collection is replaced as a whole.
            CorrectNumberOfHistoryEntries(HistoryItems);

            Properties.Settings.Default.SelectedRestoreFilesHistory.Clear();
            Properties.Settings.Default.SelectedRestoreFilesHistory.AddRange(RemoveEmptyEntries(HistoryItems).ToArray());

            Properties.Settings.Default.SaveUnlessLogTemp();
        }

        private static bool TryParseVersion(string s, out Version version, out int firmwareIndex) {
            // The pattern is not anchored, so the first match anywhere in the string counts. For
            // example, "V1.2.3(04) beta" gives version 1.2.3 and index 4, and "1.2.3" alone gives
            // index 0.
            var match = versionRegex.Match(s);
            if(!match.Success) {
                // On failure both out values still get defaults, as the language requires.
                version = new Version();
                firmwareIndex = 0;
                return false;
            }

            // The pattern matches only dot-separated groups, so Version.Parse gets a valid version.
            version = Version.Parse(match.Groups[1].Value);

            // A missing or unparsable index yields 0, while the version itself still counts as
            // parsed.
            if(!match.Groups[2].Success || !Int32.TryParse(match.Groups[2].Value, out firmwareIndex)) {
                firmwareIndex = 0;
            }
            return true;
        }

        protected override bool OnCheckSelectedFile() {
            try {
                // If the package cannot be opened or read, the catch reports an invalid file.
                // Per-controller mismatches only add warnings and still return true.
                using(var updatePackage = new FirmwareUpdateFile(SelectedFilePath)) {
                    var controllerStatus = new List<SelectFileStatusLine>();
                    foreach(var controller in Workflow.Data.Controllers) {
                        if(controller.Information != null && controller.Information.Identification != null) {
                            Version version;
                            int firmwareIndex;

                            // Both versions must parse before AllowsUpdate is asked. The hardware
                            // version must be a plain integer, and a failure of either parse
                            // produces the cannot-verify warning.
                            if(TryParseVersion(controller.Information.Identification.SoftwareVersion, out version, out firmwareIndex) && Int32.TryParse(controller.Information.Identification.HardwareVersion, out int hardwareIndex)) {
                                if(updatePackage.AllowsUpdate(controller.Information.Identification.OrderNumber, version, hardwareIndex)) {
                                    controllerStatus.Add(new SelectFileStatusLine(String.Format(Resources.SelectUpdateFileViewModel_ControllerCanUpdate, controller.Address), false));
                                }
                                else {
                                    controllerStatus.Add(new SelectFileStatusLine(String.Format(Resources.SelectUpdateFileViewModel_ControllerCannotUpdate, controller.Address), true));
                                }
                            }
                            else {
                                controllerStatus.Add(new SelectFileStatusLine(String.Format(Resources.SelectUpdateFileViewModel_CannotVerifyVersionOrHardwareIndex, controller.Address, controller.Information.Identification.SoftwareVersion, controller.Information.Identification.HardwareVersion), true));
                            }
                        }
                        else {
                            // Controllers without identification data cannot be checked, so each
                            // one adds a warning line instead.
                            controllerStatus.Add(new SelectFileStatusLine(String.Format(Resources.SelectUpdateFileViewModel_CannotVerifyController, controller.Address), true));
                        }
                    }

                    // The valid-file line always comes first. Warnings follow ahead of the success
                    // lines, because true sorts above false in descending order. OrderByDescending
                    // is stable, so controllers keep their original order within each group.
                    StatusLines = (new[] { 
                                       new SelectFileStatusLine(String.Format(Resources.SelectUpdateFileViewModel_ValidUpdateFileSelected, updatePackage.SoftwareRevision, updatePackage.SoftwareReleaseIndex), false),
                                   }).Concat(controllerStatus.OrderByDescending(l => l.IsWarning)).ToList();
                    return true;
                }
            }
            catch {
                // Only StatusText is set here. Returning false leaves _checkedFileOk false in the
                // base class, which keeps Next unavailable.
                StatusText = Resources.SelectUpdateFileViewModel_NoValidUpdateFileSelected;
                return false;
            }
        }
    }
}
