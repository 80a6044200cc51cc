/*
 * Works out a controller's free and total disk space in bytes. It tries three routes in order.
 * Devices with extended fds and no port authentication report the free size through the "fds" PLC
 * browser command. SSH-capable devices run `df -kP`. Everything else reads the diskinfo.ssi web
 * page, logging in through the login handler, and picks table cells by position. A value of -1
 * means unknown throughout: the string properties show it as the unknown resource text, and
 * HasEnoughDiskSpace counts it as enough. GetBytes turns the various size texts into bytes.
 * RemoteDeviceDirEntry is a plain name, time stamp and directory-flag record.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using SydaRio.Communication.Ftp;
using SydaRio.Data;

namespace SydaRio.Communication
{
    public class DiskSpace
    {
        /// <summary>
        /// Shared result for devices whose size can't be read, with both values at -1.
        /// </summary>
        private static readonly DiskSpace Unknown = new DiskSpace(-1, -1);

        /// <summary>
        /// Binary multipliers keyed by lowercase unit letter; GetBytes lowercases before the
        /// lookup, so "KB" and "kB" both give 1024.
        /// </summary>
        private static readonly Dictionary<string, long> _multiplierTable = new Dictionary<string, long>
        {
            { "k", 1024 },
            { "m", 1048576 },
            { "g", 1073741824 },
        };

        /// <summary>
        /// Matches a number, one space, an optional k/m/g prefix and "B" or "Bytes": "512 kB" gives
        /// group 1 "512" and group 2 "k". GetDiskSpace reuses the text to build a pattern for one
        /// drive.
        /// </summary>
        private static readonly string _sizeRegexText = @"([0-9]+) (?:([kmgKMG])?B(?:ytes)?)";
        private static readonly Regex _sizeRegex = new Regex(_sizeRegexText);

        /// <summary>
        /// Captions looked up in the header row of `df -kP` output; the figures under both are
        /// 1024-byte blocks.
        /// </summary>
        private static readonly string _dfBlockCountCaption = "1024-blocks";
        private static readonly string _dfAvailableCaption = "Available";

        /// <summary>
        /// Set only by the controller constructor and null in instances built from raw values such
        /// as Unknown, so only the web route uses it.
        /// </summary>
        private readonly Controller _controller;

        public enum DiskSpaceOptions
        {
            FreeDiskSpace,
            TotalDiskSpace
        }
        /// <summary>
        /// Takes byte counts directly; -1 for either value means unknown.
        /// </summary>
        private DiskSpace(long freeDiskSpace, long totalDiskSpace)
        {
            FreeDiskSpace = freeDiskSpace;
            TotalDiskSpace = totalDiskSpace;
        }

        /// <summary>
        /// Used only by the web route; QueryDiskSpaceWbm fills in the values afterwards and leaves
        /// -1 for any cell it can't find.
        /// </summary>
        private DiskSpace(Controller controller)
        {
            _controller = controller;
            this.LoginHandler = controller.Communication.CommunicationSettings.LoginHandler;
            // Unknown until the device's page gives the value.
            FreeDiskSpace = -1;
            TotalDiskSpace = -1;
        }

        private ILoginHandler LoginHandler { get; set; }

        // ++++ Free disk space information +++++++++++++++++++++++++++++++++++++++++++++++++++
        public long FreeDiskSpace { get; private set; }

        public long TotalDiskSpace { get; private set; }

        public string FreeDiskSpaceString
        {
            get
            {
                if (FreeDiskSpace < 0)
                {
                    return Properties.Resources.UnknownValue;
                }

                return $"{FreeDiskSpace} Bytes";
            }
        }

        public string TotalDiskSpaceString
        {
            get
            {
                if (TotalDiskSpace < 0)
                {
                    return Properties.Resources.UnknownValue;
                }

                return $"{TotalDiskSpace} Bytes";
            }
        }

        /// <summary>
        /// Returns Unknown for simple serial devices and for devices without a connection once the
        /// other routes fail. The option only selects the fds route; the SSH and web routes fill
        /// both values. If the web route fails, DiskSpaceRequestException propagates to the caller.
        /// </summary>
        public static DiskSpace GetDiskSpace(Controller controller, string drive, DiskSpace.DiskSpaceOptions option)
        {
            // Simple Ethernet Device, e.g. 750-841
            if (controller.IsSimpleSerial)
            {
                return Unknown;
            }

            // Device with extended fds, but without RBAC -> SSH might be disabled,
            // but we still need the size of the usb stick
            if (controller.Information.SupportsExtendedFds && controller.Information.PlcPortAuthenticationState != PlcPortAuthenticationState.Enabled 
                && option == DiskSpace.DiskSpaceOptions.FreeDiskSpace)
            {
                var result = controller.Communication.ExecutePlcBrowserCommand("fds");
                // Splitting on both CR and LF and dropping empty entries handles "\r\n" line
                // endings without producing blank lines.
                var lines = string.IsNullOrEmpty(result) ? new string[0] : result.Split(new char[]{ '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                // The pattern anchors the size behind the first character of the drive, so drive
                // must not be empty here. For "A:/" the line "A: 2048 kB" matches. The whole
                // match, letter included, goes to GetBytes, whose unanchored regex finds "2048 kB"
                // and returns 2048 * 1024 = 2097152.
                var regex = new Regex($"^{drive[0]}: {_sizeRegexText}$");
                var prunedResults = from x in lines
                                    let match = regex.Match(x)
                                    where match.Success
                                    select match;

                var sizeMatch = prunedResults.FirstOrDefault();
                if (sizeMatch == null)
                {
                    return Unknown;
                }

                // fds only reports one size, so the total stays unknown.
                return new DiskSpace(GetBytes(sizeMatch.Value, false), -1);
            }

            // Device that supports SSH, e.g. 750-8212
            if (controller.Information.SupportsSecureShell)
            {
                // SD-card drives map to /media/sd and all others to /home. LANG=C keeps the
                // English captions that the header lookup needs, -k gives 1024-byte blocks, and -P
                // keeps each filesystem on one line.
                var path = (drive.StartsWith("S:") || drive.StartsWith("/media/sd")) ? "/media/sd" : "/home";
                var result = controller.Communication.ExecuteSecureShellCommand($"LANG=C df -kP {path}");
                if (!string.IsNullOrEmpty(result))
                {
                    var lines = result.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    // Exactly one header line and one data line are expected; any other shape
                    // falls through to the web route instead of returning.
                    if (lines.Length == 2)
                    {
                        var split = (from x in lines select x.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToList();
                        var headers = split[0].ToList();
                        var values = split[1].ToList();

                        var indexKB = headers.IndexOf(_dfBlockCountCaption);
                        var indexAvailable = headers.IndexOf(_dfAvailableCaption);
                        // Example: the headers "Filesystem 1024-blocks Used Available ..." with
                        // the values "/dev/x 15000 3000 12000" give a total of 15000 * 1024 =
                        // 15360000 bytes and a free size of 12000 * 1024 = 12288000 bytes. A
                        // failed parse also falls through.
                        if (indexKB >= 0 && indexAvailable >= 0
                            && long.TryParse(values[indexKB], out var totalSizeKB) && long.TryParse(values[indexAvailable], out var freeSpaceKB))
                        {
                            return new DiskSpace(freeSpaceKB * 1024, totalSizeKB * 1024);
                        }
                    }
                }
            }

            // Also reached when SSH output couldn't be parsed; without a connection the web
            // request is not attempted.
            if (controller.ConnectionType == ControllerConnectionType.None)
            {
                return Unknown;
            }

            // Device with SD Card support
            var diskSpace = new DiskSpace(controller);
            diskSpace.QueryDiskSpaceWbm(drive);
            return diskSpace;
        }


        /// <summary>
        /// Loops for as long as the login handler supplies credentials. On success it marks the
        /// credentials known good, sets whichever values it finds and returns. On 401 or 403 it
        /// drops the stored credentials and asks again. No credentials, any other error, or a page
        /// with neither cell ends in DiskSpaceRequestException.
        /// </summary>
        private void QueryDiskSpaceWbm(string drive)
        {
            var credentials = LoginHandler.GetCredentials(CredentialType.Standard, _controller.Address, LoginType.Wbm);
            while (credentials != null)
            {
                try
                {
                    // Pages are served under "webserv" in the old restore-IP-settings mode and
                    // under "wbm" otherwise.
                    var folder = _controller.Information.RestoreIpSettingsMode == RestoreIpSettingsMode.Old ? "webserv" : "wbm";
                    var url = $"http://{_controller.Address}/{folder}/cplcfg/diskinfo.ssi";

                    var httpRequest = (HttpWebRequest)WebRequest.Create(url);
                    httpRequest.Timeout = 3000;
                    httpRequest.Method = "GET";
                    httpRequest.MediaType = "HTTP/1.1";
                    httpRequest.ContentType = "text/xml";
                    httpRequest.Credentials = new NetworkCredential(credentials.User, credentials.Password);
                    var httpResponse = (HttpWebResponse)httpRequest.GetResponse();
                    var streamReader = new StreamReader(httpResponse.GetResponseStream(), Encoding.UTF8);
                    var responseReadToEnd = streamReader.ReadToEnd();
                    streamReader.Close();

                    LoginHandler.SetKnownGood(CredentialType.Standard, _controller.Address, credentials);
                    var document = new HtmlAgilityPack.HtmlDocument();
                    document.LoadHtml(responseReadToEnd);

                    // Flattens every table cell into its text and absolute XPath so cells can be
                    // picked by position below. The query is lazy and is re-run by each
                    // FirstOrDefault. A page without tables makes SelectNodes return null, which
                    // throws here and ends in the catch-all branch.
                    var cells = from table in document.DocumentNode.SelectNodes("//table").Cast<HtmlAgilityPack.HtmlNode>()
                             from row in table.SelectNodes("tr").Cast<HtmlAgilityPack.HtmlNode>()
                             from cell in row.SelectNodes("th|td").Cast<HtmlAgilityPack.HtmlNode>()
                             select new
                             {
                                 CellText = cell.InnerText,
                                 CellPath = cell.XPath
                             };

                    var nrowFree = 0;
                    var ncolFree = 0;
                    var nrowTotal = 0;
                    var ncolTotal = 0;

                    // The second header cell of the first row. Newer layouts put "Total" there,
                    // and if it also contains "kB", the cells hold bare numbers of kB that
                    // GetBytes multiplies by 1024.
                    var header = cells.FirstOrDefault(x => x.CellPath == "/html[1]/body[1]/div[3]/table[1]/tr[1]/th[2]");
                    var hasHeaders = header != null && header.CellText != null && header.CellText.Contains("Total");
                    var isHeaderInKB = hasHeaders && header.CellText.Contains("kB");


                    // root or /tmp/plc -> handle as root
                    if (drive.Equals("/") && !hasHeaders)
                    {
                        nrowFree = 2;
                        ncolFree = 2;
                        nrowTotal = 1;
                        ncolTotal = 2;
                    }
                    // A:/ = /media/sda
                    else if (drive.StartsWith("A:") || drive.Equals("/") && hasHeaders)
                    {
                        nrowFree = 2;
                        ncolFree = 4;
                        nrowTotal = 2;
                        ncolTotal = 2;
                    }
                    else if (drive.StartsWith("S:"))
                    {
                        nrowFree = 3;
                        ncolFree = 4;
                        nrowTotal = 3;
                        ncolTotal = 2;
                    }

                    // A drive matching no branch keeps row and column 0, and tr[0] never matches,
                    // so both cells are null and the loop ends in the exception.
                    var free = cells.FirstOrDefault(x => x.CellPath == $"/html[1]/body[1]/div[3]/table[1]/tr[{nrowFree}]/td[{ncolFree}]");
                    var total = cells.FirstOrDefault(x => x.CellPath == $"/html[1]/body[1]/div[3]/table[1]/tr[{nrowTotal}]/td[{ncolTotal}]");

                    if (free != null)
                    {
                        FreeDiskSpace = GetBytes(free.CellText, isHeaderInKB);
                    }

                    if (total != null)
                    {
                        TotalDiskSpace = GetBytes(total.CellText, isHeaderInKB);
                    }

                    // Only finding neither cell counts as failure; a single cell is enough to
                    // return, leaving the other value at -1.
                    if (free == null && total == null) break;
                    return;
                }
                catch (WebException webEx)
                {
                    if (webEx.Status == WebExceptionStatus.ProtocolError)
                    {
                        // Rejected credentials are invalidated and unmarked as known good before
                        // the handler is asked again; the loop retries only when it gets new
                        // credentials.
                        if (((HttpWebResponse)webEx.Response).StatusCode == HttpStatusCode.Forbidden || ((HttpWebResponse)webEx.Response).StatusCode == HttpStatusCode.Unauthorized)
                        {
                            LoginHandler.Invalidate(CredentialType.Standard);
                            LoginHandler.SetKnownGood(CredentialType.Standard, _controller.Address, null);
                            credentials = LoginHandler.GetCredentials(CredentialType.Standard, _controller.Address, LoginType.Wbm);
                            // don't crash continue with login dialog
                            if (credentials != null) continue;
                        }
                    }
                    // unknown web exception
                    break;
                }
                catch (Exception)
                {
                    // unknown exception
                    break;
                }
            }

            // even after tries the connection isn't established, so throw an exception
            throw new DiskSpaceRequestException("Error: Cannot determine the amount of disk space.");
        }

        /// <summary>
        /// An unknown value (-1) always passes. Example: with 1000 bytes free, 1000 bytes of files
        /// pass and 1001 fail.
        /// </summary>
        public bool HasEnoughDiskSpace(DiskSpaceOptions option, long sizeOfSelectedFiles)
        {
            if (option == DiskSpaceOptions.FreeDiskSpace)
            {
                return FreeDiskSpace < 0 || (FreeDiskSpace >= sizeOfSelectedFiles);
            }

            return TotalDiskSpace < 0 || (TotalDiskSpace >= sizeOfSelectedFiles);
        }

        /// <summary>
        /// With the unit in the header, the text is a bare number of kB: "2048" gives 2097152.
        /// Otherwise the regex is used, and a missing unit means bytes: "300 Bytes" gives 300, and
        /// "2 MB" gives 2 * 1048576 = 2097152. Text that won't parse, including numbers too large
        /// for long, gives -1.
        /// </summary>
        private static long GetBytes(string text, bool unitInHeader)
        {
            if (unitInHeader)
            {
                if (!long.TryParse(text, out var value))
                {
                    return -1;
                }

                return 1024 * value;
            }
            else
            {
                var match = _sizeRegex.Match(text);
                if (!match.Success)
                {
                    return -1;
                }

                if (!long.TryParse(match.Groups[1].Value, out var valueBytes))
                {
                    return -1;
                }

                if (!match.Groups[2].Success || !_multiplierTable.TryGetValue(match.Groups[2].Value.ToLower(), out var multiplier))
                {
                    multiplier = 1;
                }

                return multiplier * valueBytes;
            }
        }

    }

    public class DiskSpaceRequestException : Exception
    {
        public DiskSpaceRequestException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Single File Directory item for device directory.
    /// Either a file or a directory.
    /// </summary>
    /// <remarks>
    /// Contains the name in the enclosing directory and a time stamp.
    /// </remarks>
    public class RemoteDeviceDirEntry
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public RemoteDeviceDirEntry(string name, DateTime dt)
        {
            Name = name;
            TimeStamp = dt;
        }

        /// <summary>
        /// "DIR " is padded to four characters like "FILE", so names line up in listings.
        /// </summary>
        public override string ToString() => $"<{(IsDirectory ? "DIR " : "FILE")}> {Name} {TimeStamp}";

        /// <summary>
        /// the name of the file or folder
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// timestamp of folder or file
        /// </summary>
        public DateTime TimeStamp { get; private set; }

        /// <summary>
        /// if true, this entry is a subfolder, otherwise it is not
        /// </summary>
        public bool IsDirectory { get; set; }
    }  // --- class RemoteDeviceDirEntry --------------------------------------------------
}
