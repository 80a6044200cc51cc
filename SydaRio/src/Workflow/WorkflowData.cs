/*
 * Holds the state of one workflow run: the loaded package and its configuration, the target
 * controllers, the selected upload, download, backup and restore files, and the license choices.
 * Many properties read and write straight through to sections of Package.Configuration, so Package
 * must be assigned before any of them is used. The command lists depend on MainWorkflow and
 * HasFilesForUpload, and each is filtered by the configuration's allowed command flags.
 * UpdateZipFileEntries opens a single selected upload file as a zip and records its entries.
 * GetDefaultFilesForSelectedUploadFiles and HasDefaultFiles then use those entries to check
 * whether the upload holds exactly one default .chk and one default .prg.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SydaRio.Communication;
using SydaRio.Communication.Ftp;
using SydaRio.ConfigurationFile;
using SydaRio.ViewModels;
using SydaRio.ViewModels.FileSystem;
using PlcHandlerNet;
using Ionic.Zip;
using System.IO;

namespace SydaRio.Workflow
{
    public class WorkflowData
    {
        /// <summary>
        /// Paths that count as default program files. They are compared case-insensitively after
        /// leading slashes are stripped, so "/PLC/default.prg" and "plc/DEFAULT.PRG" both match
        /// "PLC/default.prg".
        /// </summary>
        private readonly string[] _allowedDefaultPaths = new string[]
        {
            "A:/PLC/default.prg",
            "A:/PLC/default.chk",
            "PLC/default.prg",
            "PLC/default.chk",
            "default.chk",
            "default.prg"
        };

        /// <summary>
        /// Only the settings come in from outside. Package, Controllers and the selection lists
        /// stay null until callers set them, except ZipEntries, ExistingLicenseArticles and
        /// LicenseKeySelection, which start empty here.
        /// </summary>
        public WorkflowData(CommunicationSettings settings)
        {
            ExistingLicenseArticles = new Dictionary<string, int>();
            CommunicationSettings = settings;
            LicenseKeySelection = new LicenseKeySelection();
            ZipEntries = new List<FileObject>();
        }

        public Package Package { get; set; }
        /// <summary>
        /// Every configuration-backed property below reads through Package, so a null Package makes
        /// each of them throw.
        /// </summary>
        public ConfigurationFile.File Configuration { get { return Package.Configuration; } }

        public List<Controller> Controllers { get; set; }
        /// <summary>
        /// The first controller in the list is the clone source; this returns null when the list is
        /// null or empty.
        /// </summary>
        public Controller SourceControllerForClone
        {
            get
            {
                if (Controllers != null && Controllers.Count > 0)
                    return Controllers[0];
                else
                    return null;
            }
        }

        // uploading
        public List<FileObject> SelectedUploadFiles { get; set; }
        /// <summary>
        /// Filled by UpdateZipFileEntries with one entry per item in a single selected zip, using
        /// the name inside the archive and its uncompressed size.
        /// </summary>
        public List<FileObject> ZipEntries { get; set; }

        public List<string> DeleteBeforeUploadFiles { get; set; }

        // downloading, restoring, backup
        public List<FileObject> SelectedDownloadFiles { get; set; }
        public String SelectedRestoreFile { get; set; }
        public String SelectedBackupFile { get; set; }
        public bool BackupIncludesSdCard { get; set; }
        public int SelectedContinueOption { get; set; }

        /// <summary>
        /// The backup, restore, update and host options are not kept on this object but in the
        /// configuration's common section, so they travel with the package configuration.
        /// </summary>
        public bool BackupIncludesInternalData
        {
            get { return Configuration.CommonSection.BackupRestoreDeviceSettings; }
            set { Configuration.CommonSection.BackupRestoreDeviceSettings = value; }
        }
        public bool RestoreKeepsIpSettings
        {
            get { return Configuration.CommonSection.RestoreKeepsIpSettings; }
            set { Configuration.CommonSection.RestoreKeepsIpSettings = value; }
        }

        public bool UpdateKeepsApplication
        {
            get { return Configuration.CommonSection.UpdateKeepsApplication; }
            set { Configuration.CommonSection.UpdateKeepsApplication = value; }
        }
        public bool HostValidation
        {
            get { return Configuration.CommonSection.HostValidation; }
            set { Configuration.CommonSection.HostValidation = value; }
        }

        public long SizeOfSelectedUploadFiles { get; set; }

        public FtpSettings FtpSettings { get { return CommunicationSettings.FtpSettings; } }
        public CommunicationSettings CommunicationSettings { get; private set; }

        public string SelectedTargetDirectory
        {
            get { return Configuration.UploadSection.TargetDirectory; }
            set { Configuration.UploadSection.TargetDirectory = value; }
        }

        public string SelectedLocalTargetDirectory
        {
            get { return Configuration.DownloadSection.TargetDirectory; }
            set { Configuration.DownloadSection.TargetDirectory = value; }
        }
        public bool IsZipSelected
        {
            get { return Configuration.DownloadSection.IsZipFile; }
            set { Configuration.DownloadSection.IsZipFile = value; }
        }

        public List<FileObject> BackupAndRestoreFiles { get; set; }

        /// <summary>
        /// Before-upload commands are offered only when the upload or restore workflow has files.
        /// Each entry is kept only if its flag is set in CommandPrev, and is passed through Clone.
        /// </summary>
        public List<CommandEntry> CommandsBeforeUpload
        {
            get
            {
                if (HasFilesForUpload(MainWorkflow.UploadFiles) ||
                    HasFilesForUpload(MainWorkflow.Restore))
                {
                    return SelectCommandForUploadViewModel.CommandsBefore
                            .Where(x => Configuration.LimitationsSection.CommandPrev.HasFlag(x.Command))
                            .Select(x => x.Clone())
                            .ToList();
                }
                else
                    return new List<CommandEntry>();
            }
        }

        public List<CommandEntry> CommandsAfterUpload
        {
            get
            {
                // Unlike the before-upload list, InstallApplication also gets after-upload
                // commands even when no files are selected.
                if (HasFilesForUpload(MainWorkflow.UploadFiles) ||
                    HasFilesForUpload(MainWorkflow.Restore) ||
                    MainWorkflow == MainWorkflow.InstallApplication)
                {
                    return SelectCommandForUploadViewModel.CommandsAfter
                            .Where(x => Configuration.LimitationsSection.CommandPost.HasFlag(x.Command))
                            .Select(x => x.Clone())
                            .ToList();
                }
                else
                    return new List<CommandEntry>();
            }
        }

        public List<CommandEntry> Commands
        {
            get
            {
                // The union of the before and after flags, so any command allowed in either phase
                // is offered.
                var commands = Configuration.LimitationsSection.CommandPrev | Configuration.LimitationsSection.CommandPost;

                // This uses the UploadFiles case whatever the current MainWorkflow is, so any
                // selected upload or backup/restore files give an empty list.
                if (HasFilesForUpload(MainWorkflow.UploadFiles))
                {
                    return new List<CommandEntry>();
                }
                else
                {
                    return SelectFromAllCommandsViewModel.AllCommands
                        .Where(x => commands.HasFlag(x.Command))
                        .Select(x => x.Clone())
                        .ToList();
                }
            }
        }

        public MainWorkflow MainWorkflow
        {
            get
            {
                var wf = Configuration.CommonSection.Workflow;
                // When the configuration stores no workflow, the upload workflow is used.
                return wf.HasValue ? wf.Value : MainWorkflow.UploadFiles;
            }
            set
            {
                Configuration.CommonSection.Workflow = value;
            }
        }

        public bool RunAutomatically { get; set; }

        // calculate total zip Size
        public void UpdateZipFileEntries()
        {
            // A value of -1 means no zip was read. SizeOfSelectedUploadFiles is only overwritten
            // after a zip was actually read, so an empty zip sets it to 0 while a non-zip file
            // leaves it unchanged.
            long totalSize = -1;
            ZipEntries.Clear();

            if (SelectedUploadFiles == null || SelectedUploadFiles.Count == 0)
                return;

            // Only the first file's parent is checked. A single file whose parent directory is
            // also selected is treated as part of that directory, not as a standalone archive.
            bool isParentSelected = SelectedUploadFiles.FirstOrDefault().Parent != null && SelectedUploadFiles.FirstOrDefault().Parent.IsSelected;
            if (SelectedUploadFiles.Count == 1 && !isParentSelected)
            {
                try
                {
                    using (Stream stream = Package.GetFile(SelectedUploadFiles[0].Path.Path))
                    {
                        if (ZipFile.IsZipFile(stream, false))
                        {
                            // IsZipFile reads from the stream, so the position goes back to the
                            // start before ZipFile.Read parses the archive.
                            stream.Seek(0, SeekOrigin.Begin);
                            using (ZipFile zipfile = ZipFile.Read(stream))
                            {
                                totalSize = 0;
                                foreach (ZipEntry entry in zipfile)
                                {
                                    // The uncompressed sizes are summed. For example, entries of
                                    // 100 and 250 bytes give a total of 350.
                                    totalSize += entry.UncompressedSize;
                                    FileObject zipEntry = new LocalFileObject(entry.FileName, false)
                                    {
                                        Size = entry.UncompressedSize
                                    };

                                    ZipEntries.Add(zipEntry);
                                }
                            }
                        }
                    }

                    if (totalSize >= 0)
                    {
                        SizeOfSelectedUploadFiles = totalSize;
                    }
                }
                catch (Exception)
                {
                    // Any failure while opening or reading clears the list, so no partial entry
                    // list is kept and the size stays as it was.
                    ZipEntries.Clear();
                }
            }
        }

        public bool IsDefaultPath(FilePath path)
        {
            var trimmed = path.Path.TrimStart('/');
            return _allowedDefaultPaths.Any(x => trimmed.Equals(x, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerable<FileObject> GetDefaultFilesForSelectedUploadFiles(List<FileObject> files)
        {
            // The upload target directory is converted to its remote form, and each file's remote
            // path is resolved against it.
            var targetDirectory = new LocalFilePath(SelectedTargetDirectory).ToRemote().Path;

            // Matches are yielded lazily from three sources in turn: the selected files
            // themselves, the zip entries, and the files inside selected package directories.
            foreach (var file in files)
            {
                if (IsDefaultPath(file.GetRemotePath(targetDirectory)))
                    yield return file;
            }

            if (ZipEntries != null)
            {
                foreach (var file in ZipEntries.Where(x => IsDefaultPath(x.GetRemotePath(targetDirectory))))
                {
                    yield return file;
                }
            }


            var directories = files.Where(file => Package.IsDirectory(file.Path.Path));
            // Each sub path inside a selected directory becomes a LocalFileObject whose second
            // argument is that path made relative to the directory through SubtractRoot.
            var directoryFiles = directories.SelectMany(dir => Package.GetSubFilePaths(dir.Path.Path), (dir, sub) => new LocalFileObject(sub, dir.Path.CreateNew(sub).SubtractRoot(dir.Path).ToString(), false));

            foreach (var file in directoryFiles)
            {
                if (IsDefaultPath(file.GetRemotePath(targetDirectory)))
                    yield return file;
            }
        }

        public IEnumerable<FileObject> GetDefaultFilesFromExtractedBackupFile(IEnumerable<FileObject> files)
        {
            foreach (var file in files)
            {
                // Extracted backup entries are checked on their own path, without any target
                // directory.
                if (IsDefaultPath(file.Path))
                    yield return file;
            }
        }

        public bool HasDefaultFiles(List<FileObject> files)
        {
            if (files == null || files.Count == 0)
                return false;

            List<FileObject> allDefaultFilePaths;

            // A single file is first tried as an archive. If extraction throws, it is checked as
            // an ordinary upload selection instead.
            if (files.Count == 1)
            {
                try
                {
                    var allFilePaths = ExtractZipFile(files[0].Path.Path);

                    allDefaultFilePaths = GetDefaultFilesFromExtractedBackupFile(allFilePaths).ToList();
                }
                catch
                {
                    allDefaultFilePaths = GetDefaultFilesForSelectedUploadFiles(files).ToList();
                }
            }
            else
            {
                allDefaultFilePaths = GetDefaultFilesForSelectedUploadFiles(files).ToList();
            }

            if (allDefaultFilePaths != null)
            {
                // Exactly two matches are needed, one ending in chk and one in prg. For example,
                // default.prg with default.chk gives true, two .prg files give false, and three
                // matches give false.
                if (allDefaultFilePaths.Count == 2)
                {
                    return allDefaultFilePaths.Any(x => x.Path.Path.EndsWith("chk", StringComparison.OrdinalIgnoreCase))
                        && allDefaultFilePaths.Any(x => x.Path.Path.EndsWith("prg", StringComparison.OrdinalIgnoreCase));
                }
                return false;
            }

            return false;
        }

        public bool HasDefaultFiles(string filepath)
        {
            if (string.IsNullOrEmpty(filepath))
                return false;
            List<FileObject> files = new List<FileObject>();
            // The path is wrapped in a one-item list so the string overload shares the list logic,
            // including the attempt to read it as a zip.
            files.Add(new ControllerFileObject(null, filepath, null, null, null));
            return HasDefaultFiles(files);
        }

        private List<FileObject> ExtractZipFile(string zipFilePath)
        {
            // Only the keys of the helper's result are used, each taken as the path of one
            // extracted file.
            var extractedFilesPath = ZipFileHelper.ExtractZipFile(zipFilePath, null).Keys;

            var files = new List<FileObject>();
            foreach (var path in extractedFilesPath)
            {
                files.Add(new ControllerFileObject(null, path, null, null, false));
            }
            return files;
        }

        public bool HasFilesForUpload(MainWorkflow mainWorkflow)
        {
            switch (mainWorkflow)
            {
                case MainWorkflow.UploadFiles:
                    // In the upload workflow, backup/restore files count as files to upload just
                    // like selected upload files.
                    return(SelectedUploadFiles != null && SelectedUploadFiles.Count > 0)
                        || (BackupAndRestoreFiles != null && BackupAndRestoreFiles.Count > 0);
                case MainWorkflow.Restore:
                    // A restore only needs a non-empty file name; the file itself is not checked
                    // here.
                    return !string.IsNullOrEmpty(SelectedRestoreFile);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Created empty by the constructor and cannot be replaced from outside, so callers change
        /// its contents rather than the reference.
        /// </summary>
        public Dictionary<string, int> ExistingLicenseArticles { get; private set; }
        public bool IsCreateUsageListEnabled
        {
            get { return Configuration.LicensesSection.CreateUsageList; }
            set { Configuration.LicensesSection.CreateUsageList = value; }
        }
        public LicenseKeySelection LicenseKeySelection { get; }
       
        public bool InstallIpk { get; set; }
        public bool CanInstallIpk 
        { 
            get
            {
                // True only when there is at least one controller, every controller reports the
                // Pfc base series, and every selected upload file ends in .ipk, ignoring case.
                return Controllers != null && Controllers.Count > 0 &&
                       Controllers.All(x => x.Information != null && x.Information.BaseSeries == BaseSeries.Pfc) &&
                       SelectedUploadFiles.Count > 0 &&
                       SelectedUploadFiles.All(x => x.Name.EndsWith(".ipk", StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}
