/*
 * Wraps Windows shell IShellFolder COM objects to expose the computer's folder tree, including
 * locations with no plain file system path. The static constructor builds a single Root bound to
 * the Drives folder (CSIDL_DRIVES) under the desktop. GetChildren enumerates subfolders, storing
 * each one's normal display name and its parsing name in AbsolutePath; for the root it also adds
 * known folders. Each child holds its bound COM folder, which Dispose releases, along with an
 * absolute pidl.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace SydaRio.ViewModels.FileSystem
{
    public class ShellFolder : IDisposable
    {
        readonly Shell32.IShellFolder _internal;
        IntPtr _pidl;

        /// <summary>
        /// Passing neither a parent nor a folder builds the root; otherwise the bound folder and
        /// absolute pidl are stored as given.
        /// </summary>
        ShellFolder(ShellFolder parent, Shell32.IShellFolder internalFolder, IntPtr pidl)
        {
            Parent = parent;
            _pidl = pidl;

            if (parent == null && internalFolder == null)
            {
                Shell32.SHGetDesktopFolder(out Shell32.IShellFolder desktop);
                // _pidl is overwritten with the Drives location, which is then bound, named and
                // kept as the root's pidl.
                Shell32.SHGetFolderLocation(IntPtr.Zero, Shell32.CSIDL.CSIDL_DRIVES, IntPtr.Zero, 0, out _pidl);

                desktop.BindToObject(_pidl, IntPtr.Zero, ref Shell32.Guid_IShellFolder.IID_IShellFolder, out _internal);
                desktop.GetDisplayNameOf(_pidl, Shell32.ESHGDN.SHGDN_NORMAL, out Shell32.STRRET strRet);
                DisplayName = Marshal.PtrToStringAuto(strRet.data.pStr);
                // The STRRET string is copied into a managed string before its COM buffer is
                // freed.
                Marshal.FreeCoTaskMem(strRet.data.pOleStr);

                // The desktop folder is needed only to reach the Drives folder and is released
                // once that folder is bound.
                Marshal.ReleaseComObject(desktop);
            }
            else
            {
                _internal = internalFolder;
                Parent = parent;
            }
        }

        public static ShellFolder Root { get; set; }

        static ShellFolder()
        {
            Root = new ShellFolder(null, null, IntPtr.Zero);
        }

        public IEnumerable<ShellFolder> GetChildren()
        {
            Shell32.IEnumIDList result;
            try
            {
                // Only folders are enumerated, and an exception from EnumObjects yields an empty
                // sequence.
                _internal.EnumObjects(IntPtr.Zero, Shell32.ESHCONTF.SHCONTF_FOLDERS, out result);
            }
            catch
            {
                return Enumerable.Empty<ShellFolder>();
            }
            if (result != null)
            {
                List<ShellFolder> returnedFolders = new List<ShellFolder>();
                while (true)
                {
                    result.Next(1, out IntPtr pidl, out IntPtr fetched);
                    // Next asks for one item at a time, and a fetched count of zero marks the end.
                    if (fetched == IntPtr.Zero)
                        break;
                    _internal.GetDisplayNameOf(pidl, Shell32.ESHGDN.SHGDN_NORMAL, out Shell32.STRRET strRet);
                    var displayName = Marshal.PtrToStringAuto(strRet.data.pStr);
                    Marshal.FreeCoTaskMem(strRet.data.pOleStr);
                    // The parsing name becomes AbsolutePath; for file system folders this is the
                    // directory path that LocalFileObject checks with Directory.Exists.
                    _internal.GetDisplayNameOf(pidl, Shell32.ESHGDN.SHGDN_FORPARSING, out strRet);
                    var absFolder = Marshal.PtrToStringAuto(strRet.data.pStr);
                    Marshal.FreeCoTaskMem(strRet.data.pOleStr);

                    _internal.BindToObject(pidl, IntPtr.Zero, ref Shell32.Guid_IShellFolder.IID_IShellFolder, out Shell32.IShellFolder subfolder);
                    // ILCombine joins this folder's pidl with the item's relative pidl, giving the
                    // child an absolute pidl.
                    returnedFolders.Add(new ShellFolder(this, subfolder, Shell32.ILCombine(_pidl, pidl))
                    {
                        DisplayName = displayName,
                        AbsolutePath = absFolder
                    });
                    // ILCombine made a copy, so the relative pidl from the enumerator is freed.
                    Marshal.FreeCoTaskMem(pidl);
                }
                Marshal.ReleaseComObject(result);
                if (Parent == null) //only add known folders if this is the root folder
                {
                    //add all the known folders
                    var knownFolders = Shell32.KNOWNFOLDERID.ExpectedRoots.Select(guid =>
                    {
                        var ret = Shell32.SHGetKnownFolderIDList(guid, Shell32.KNOWN_FOLDER_FLAG.None, IntPtr.Zero, out IntPtr pidl);
                        // A zero return code means success; failed lookups map to IntPtr.Zero and
                        // are filtered out.
                        return (ret == IntPtr.Zero ? pidl : IntPtr.Zero);
                    })
                    .Where(x => x != IntPtr.Zero)
                    .ToList();

                    //first add the shortcuts, because later we need an absolute path for comparing and if we bind first it is broken now
                    var sortLater = new List<ShellFolder>();
                    Shell32.SHGetDesktopFolder(out Shell32.IShellFolder desktop);

                    foreach (var pidl in knownFolders)
                    {
                        desktop.GetDisplayNameOf(pidl, Shell32.ESHGDN.SHGDN_FORPARSING, out Shell32.STRRET strRet);
                        var absFolder = Marshal.PtrToStringAuto(strRet.data.pStr);
                        Marshal.FreeCoTaskMem(strRet.data.pOleStr);

                        // A known folder whose parsing path already appears among the enumerated
                        // children is skipped, so it is not listed twice; the comparison is exact.
                        if (!returnedFolders.Any(r => r.AbsolutePath == absFolder))
                        {
                            desktop.BindToObject(pidl, IntPtr.Zero, ref Shell32.Guid_IShellFolder.IID_IShellFolder, out Shell32.IShellFolder folder);

                            desktop.GetDisplayNameOf(pidl, Shell32.ESHGDN.SHGDN_NORMAL, out strRet);
                            var displayName = Marshal.PtrToStringAuto(strRet.data.pStr);
                            Marshal.FreeCoTaskMem(strRet.data.pOleStr);

                            sortLater.Add(new ShellFolder(this, folder, pidl)
                            {
                                DisplayName = displayName,
                                AbsolutePath = absFolder
                            });
                        }
                    }
                    Marshal.ReleaseComObject(desktop);

                    // Descending order, with each folder inserted at index 0, puts the known
                    // folders in ascending order ahead of the enumerated ones: C, B, A inserted in
                    // turn give A, B, C.
                    foreach (var r in sortLater.OrderByDescending(x => x.DisplayName))
                    {
                        returnedFolders.Insert(0, r);
                    }
                }
                return returnedFolders;
            }
            else
            {
                return Enumerable.Empty<ShellFolder>();
            }
        }

        /// <summary>
        /// LocalFileObject.Pidl hands this value out; for the root it comes from
        /// SHGetFolderLocation.
        /// </summary>
        internal IntPtr Pidl
        {
            get { return _pidl; }
        }

        public string DisplayName { get; private set; }

        public string AbsolutePath { get; private set; }

        /// <summary>
        /// Used only to tell the root apart in GetChildren.
        /// </summary>
        ShellFolder Parent { get; set; }

        public void Dispose()
        {
            // Only the bound COM folder is released here.
            if (_internal != null)
                Marshal.ReleaseComObject(_internal);
        }
    }
}
