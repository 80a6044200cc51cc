/*
 * Holds a configuration as a list of sections and reads and writes its text form. CreateSection
 * makes each section on first request, so its class follows its name. Load walks the lines,
 * switches the current section at each header and hands each name=value line to that section's
 * SetEntry. The typed section properties and Save go through the same list, and every access to it
 * is under a lock on it. Asking for a section adds it even when it is empty, but Save skips
 * sections without entries, so reading properties doesn't change the saved text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SydaRio.ConfigurationFile
{
    /// <summary>
    /// A configuration file: named sections ("[Common]") of named entries ("ErrorSkip=1"). A '!'
    /// before an entry's name locks it ("!TargetDirectory=/home/"). Lines starting with ';' or
    /// '#' are comments. A section that is read but missing from the file is empty.
    /// </summary>
    public class File
    {
        /// <summary>
        /// Matches a whole section name such as "CommandSet3" or "controller12" without case: group
        /// 1 is the kind, group 2 the digits.
        /// </summary>
        private static readonly Regex _numberedSectionName = new Regex(@"^(CommandSet|Controller)(\d+)$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Sections in the order they were first asked for or read. Names are unique without case,
        /// since GetSection looks a name up before adding it. The list is also the lock object for
        /// every access to it.
        /// </summary>
        private readonly List<Section> _sections = new List<Section>();

        /// <summary>
        /// Each getter returns the one section of that name and creates an empty one on first use.
        /// The type argument must be the class CreateSection makes for that name, or the cast in
        /// GetSection throws.
        /// </summary>
        public CommonSection CommonSection { get { return GetSection<CommonSection>("Common"); } }
        public BackupRestoreSection BackupRestoreSection { get { return GetSection<BackupRestoreSection>("BackupRestore"); } }
        public AddressAssignmentSection BootPSection { get { return GetSection<AddressAssignmentSection>("BootP"); } }
        public AddressAssignmentSection DhcpSection { get { return GetSection<AddressAssignmentSection>("Dhcp"); } }
        public ControllersSection ControllersSection { get { return GetSection<ControllersSection>("Controllers"); } }
        public DownloadSection DownloadSection { get { return GetSection<DownloadSection>("Download"); } }
        public FtpSection FtpSection { get { return GetSection<FtpSection>("Ftp"); } }
        public InstallApplicationSection InstallApplicationSection { get { return GetSection<InstallApplicationSection>("InstallApplication"); } }
        public LicenseSection LicensesSection { get { return GetSection<LicenseSection>("Licenses"); } }
        public LimitationsSection LimitationsSection { get { return GetSection<LimitationsSection>("Limitations"); } }
        public OemSection OemSection { get { return GetSection<OemSection>("Oem"); } }
        public TimingsSection TimingsSection { get { return GetSection<TimingsSection>("Timings"); } }
        public UploadSection UploadSection { get { return GetSection<UploadSection>("Upload"); } }

        public InstallationFilesSection ExecuteScriptBeforeFirmwareUpdateSection { get { return GetSection<InstallationFilesSection>("ExecuteScriptBeforeFirmwareUpdate"); } }
        public InstallationFilesSection ExecuteScriptBeforeSettingsSection { get { return GetSection<InstallationFilesSection>("ExecuteScriptBeforeSettings"); } }
        public InstallationFilesSection ExecuteScriptBeforeApplicationSection { get { return GetSection<InstallationFilesSection>("ExecuteScriptBeforeApplication"); } }
        public InstallationFilesSection ExecuteScriptAfterApplicationSection { get { return GetSection<InstallationFilesSection>("ExecuteScriptAfterApplication"); } }
        public InstallationFilesSection ExecuteScriptAfterUploadSection { get { return GetSection<InstallationFilesSection>("ExecuteScriptAfterUpload"); } }
        public InstallationFilesSection ExecuteScriptAtEndSection { get { return GetSection<InstallationFilesSection>("ExecuteScriptAtEnd"); } }
        public InstallationFilesSection InstallIpkBeforeFirmwareUpdateSection { get { return GetSection<InstallationFilesSection>("InstallIpkBeforeFirmwareUpdate"); } }
        public InstallationFilesSection InstallIpkBeforeSettingsSection { get { return GetSection<InstallationFilesSection>("InstallIpkBeforeSettings"); } }
        public InstallationFilesSection InstallIpkBeforeApplicationSection { get { return GetSection<InstallationFilesSection>("InstallIpkBeforeApplication"); } }
        public InstallationFilesSection InstallIpkAfterApplicationSection { get { return GetSection<InstallationFilesSection>("InstallIpkAfterApplication"); } }
        public InstallationFilesSection InstallIpkAfterUploadSection { get { return GetSection<InstallationFilesSection>("InstallIpkAfterUpload"); } }
        public InstallationFilesSection InstallIpkAtEndSection { get { return GetSection<InstallationFilesSection>("InstallIpkAtEnd"); } }

        public IEnumerable<CommandSetSection> GetCommandSetSections()
        {
            // Sorted by the number in the section name, so [CommandSet2] comes before
            // [CommandSet10] whatever their order in the file. The list is copied so callers can
            // enumerate it while other threads add sections.
            lock (_sections)
                return _sections.OfType<CommandSetSection>().OrderBy(x => x.Number).ToList();
        }

        /// <summary>
        /// In the order the sections were first read or asked for, unlike GetCommandSetSections,
        /// which sorts.
        /// </summary>
        public IEnumerable<ControllerLoginSection> GetControllerLoginSections()
        {
            lock (_sections)
                return _sections.OfType<ControllerLoginSection>().ToList();
        }

        /// <summary>
        /// True when the application needs a firmware version and the package brings no firmware
        /// update to reach it, so the controller must already have it.
        /// </summary>
        public bool RequiresFirmwareOnDevice
        {
            get
            {
                // Example: RequiredFirmwareIndex 5 with an empty or whitespace FirmwareUpdateFile
                // gives true. The same index with a firmware update file named gives false, as
                // does index 0 with no RequiredFirmwareVersion.
                return (InstallApplicationSection.RequiredFirmwareIndex != 0 || !string.IsNullOrEmpty(InstallApplicationSection.RequiredFirmwareVersion))
                    && string.IsNullOrWhiteSpace(CommonSection.FirmwareUpdateFile);
            }
        }

        /// <summary>
        /// Reads a configuration; null when the text is not one (a line outside a section, or a
        /// line that is neither a section, an entry nor a comment, or no section at all).
        /// </summary>
        public static File Load(TextReader reader)
        {
            var file = new File();
            Section section = null;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // Trimming first lets headers, comments and entries be indented. Blank lines and
                // ';' or '#' comments are skipped before any section is needed, so they may come
                // before the first header.
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                    continue;

                // Length > 2 keeps "[]" out: it is then not a header, has no '=' and makes the
                // whole load fail. A header naming a section seen before reopens that section, so
                // their entries merge.
                if (line.StartsWith("[") && line.EndsWith("]") && line.Length > 2)
                {
                    section = file.GetSection<Section>(line.Substring(1, line.Length - 2).Trim());
                    continue;
                }

                var separator = line.IndexOf('=');
                // An entry before the first header, a line with no '=' and one starting with '='
                // (separator 0) are all invalid, and the whole text is then rejected rather than
                // partly read.
                if (section == null || separator <= 0)
                    return null;

                var name = line.Substring(0, separator).Trim();
                // The '!' lock marker sits on the name side: "! Name = x" becomes the locked entry
                // "Name" with value "x", and a name of just "!" is rejected below.
                var isLocked = name.StartsWith("!");
                if (isLocked)
                    name = name.Substring(1).Trim();
                if (name.Length == 0)
                    return null;

                // Only the first '=' splits the line, so a value may itself hold '='. A repeated
                // name replaces the earlier value but keeps the lock the first occurrence had.
                section.SetEntry(name, line.Substring(separator + 1).Trim(), isLocked);
            }
            // A text with only comments or blank lines has no section and counts as not a
            // configuration.
            return section != null ? file : null;
        }

        public void Save(string path)
        {
            // Overwrites the file (append false) and writes UTF-8 without a byte order mark.
            using (var writer = new StreamWriter(path, false, new UTF8Encoding(false)))
                Save(writer);
        }

        public void Save(TextWriter writer)
        {
            List<Section> sections;
            // Copies the list under the lock and writes outside it, so a slow writer doesn't block
            // other threads; Section.Entries copies the entries likewise.
            lock (_sections)
                sections = _sections.ToList();

            // Sections with no entries are left out, including those created only by reading a
            // property. Each written section ends with a blank line.
            foreach (var section in sections.Where(x => x.Entries.Any()))
            {
                writer.WriteLine("[{0}]", section.Name);
                foreach (var entry in section.Entries)
                {
                    // Only UserLockEntry carries a lock, and a locked one gets its '!' prefix
                    // back, so Load reads the saved text back with the same locks.
                    var userLockEntry = entry as UserLockEntry;
                    writer.WriteLine("{0}{1}={2}", userLockEntry != null && userLockEntry.IsLocked ? "!" : "", entry.Name, entry.Value);
                }
                writer.WriteLine();
            }
        }

        private T GetSection<T>(string name) where T : Section
        {
            lock (_sections)
            {
                // Names match without case, so "[COMMON]" in a file and the CommonSection property
                // share one section, which keeps the spelling it was first created with.
                var section = _sections.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                if (section == null)
                {
                    section = CreateSection(name);
                    _sections.Add(section);
                }
                // The cast throws InvalidCastException when the stored section is not a T; Load
                // asks for plain Section, which every section is.
                return (T)section;
            }
        }

        private static Section CreateSection(string name)
        {
            // Fixed names are checked first, then the ExecuteScript and InstallIpk prefixes, then
            // the numbered pattern. Anything else becomes a plain Section, so unknown sections are
            // still kept and saved.
            switch (name.ToLowerInvariant())
            {
                case "common": return new CommonSection();
                case "backuprestore": return new BackupRestoreSection();
                case "bootp": return new AddressAssignmentSection("BootP");
                case "dhcp": return new AddressAssignmentSection("Dhcp");
                case "controllers": return new ControllersSection();
                case "download": return new DownloadSection();
                case "ftp": return new FtpSection();
                case "installapplication": return new InstallApplicationSection();
                case "licenses": return new LicenseSection();
                case "limitations": return new LimitationsSection();
                case "oem": return new OemSection();
                case "timings": return new TimingsSection();
                case "upload": return new UploadSection();
            }

            // Any name with these prefixes qualifies, such as "InstallIpkAtEnd", and keeps its
            // spelling as written.
            if (name.StartsWith("ExecuteScript", StringComparison.OrdinalIgnoreCase) || name.StartsWith("InstallIpk", StringComparison.OrdinalIgnoreCase))
                return new InstallationFilesSection(name);

            var match = _numberedSectionName.Match(name);
            if (match.Success)
            {
                // The digits are parsed into an int, so a number too large for int makes int.Parse
                // throw OverflowException.
                var number = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                // The name is rebuilt from the parsed number in canonical case: "commandset07"
                // becomes "CommandSet7" with number 7, and Save writes it that way.
                if (match.Groups[1].Value.Equals("CommandSet", StringComparison.OrdinalIgnoreCase))
                    return new CommandSetSection("CommandSet" + number, number);
                return new ControllerLoginSection("Controller" + number);
            }

            return new Section(name);
        }
    }
}
