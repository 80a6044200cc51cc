using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using IComDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace SydaRio.ViewModels.FileSystem
{
    static class Shell32
    {
        [DllImport("shell32.dll")]
        public static extern int SHGetDesktopFolder(out IShellFolder ppshf);

        [DllImport("shell32.dll", SetLastError = true)]
        public static extern int SHGetFolderLocation(IntPtr hwndOwner, CSIDL nFolder, IntPtr hToken, uint reserved,
                        out IntPtr ppidl);

        /// <summary>
        /// Returns an HRESULT in an IntPtr; the resulting pidl is allocated by the shell and must
        /// be freed by the caller.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern IntPtr SHGetKnownFolderIDList(
            [MarshalAs(UnmanagedType.LPStruct)] Guid rfid, KNOWN_FOLDER_FLAG dwFlags, IntPtr hToken, out IntPtr pidl);
        public enum CSIDL : uint
        {
            CSIDL_DRIVES = 0x0011,
        }

        public class Guid_IShellFolder
        {
            public static Guid IID_IShellFolder = new Guid("{000214E6-0000-0000-C000-000000000046}");
        }

        public enum ESFGAO : uint
        {
            SFGAO_CANCOPY = 0x1,
            SFGAO_CANMOVE = 0x2,
            SFGAO_CANLINK = 0x4,
            SFGAO_LINK = 0x00010000,
            SFGAO_SHARE = 0x00020000,
            SFGAO_READONLY = 0x00040000,
            SFGAO_HIDDEN = 0x00080000,
            SFGAO_FOLDER = 0x20000000,
            SFGAO_FILESYSTEM = 0x40000000,
            SFGAO_HASSUBFOLDER = 0x80000000,
        }

        public enum ESHCONTF
        {
            SHCONTF_FOLDERS = 32,
            SHCONTF_NONFOLDERS = 64,
            SHCONTF_INCLUDEHIDDEN = 128,
            SHCONTF_INIT_ON_FIRST_NEXT = 256,
            SHCONTF_NETPRINTERSRCH = 512,
            SHCONTF_SHAREABLE = 1024,
            SHCONTF_STORAGE = 2048
        }

        public enum ESHGDN
        {
            SHGDN_NORMAL = 0x00,
            SHGDN_INFOLDER = 0x01,
            SHGDN_FOREDITING = 0x1000,
            SHGDN_FORADDRESSBAR = 0x4000,
            SHGDN_FORPARSING = 0x8000
        }

        /// <summary>
        /// Member order must match the COM vtable order exactly; reordering breaks every call.
        /// </summary>
        [ComImport]
        [Guid("000214F2-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IEnumIDList
        {
            /// <summary>
            /// PreserveSig keeps the HRESULT as a return value, since Next signals the end of
            /// enumeration with a non-error code rather than an exception.
            /// </summary>
            [PreserveSig]
            uint Next(uint celt, out IntPtr rgelt, out IntPtr pceltFetched);
            [PreserveSig]
            uint Skip(uint celt);
            [PreserveSig]
            uint Reset();
            [PreserveSig]
            uint Clone(out IEnumIDList ppenum);
        }

        /// <summary>
        /// Methods without PreserveSig throw a COMException on a failing HRESULT.
        /// </summary>
        [ComImport]
        [Guid("000214E6-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IShellFolder
        {
            void ParseDisplayName(IntPtr hwnd, IntPtr pbc, string pszDisplayName, uint pchEaten, out IntPtr ppidl, uint pdwAttributes);
            void EnumObjects(IntPtr hwnd, ESHCONTF grfFlags, [MarshalAs(UnmanagedType.Interface)] out IEnumIDList enumidlist);
            void BindToObject(IntPtr pidl, IntPtr pbc, [In] ref Guid riid, out IShellFolder ppv);
            void BindToStorage(IntPtr pidl, IntPtr pbc, [In] ref Guid riid, out IntPtr ppv);
            /// <summary>
            /// CompareIDs returns its result in the HRESULT, so the raw value must be kept.
            /// </summary>
            [PreserveSig]
            int CompareIDs(int lParam, IntPtr pidl1, IntPtr pidl2);
            void CreateViewObject(IntPtr hwndOwner, [In] ref Guid riid, out IntPtr ppv);
            /// <summary>
            /// rgfInOut is both input and output: set the attributes to query, and only those come
            /// back.
            /// </summary>
            void GetAttributesOf(uint cidl, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IntPtr[] apidl, ref ESFGAO rgfInOut);
            void GetUIObjectOf(IntPtr hwndOwner, uint cidl, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] IntPtr[] apidl,
                [In] ref Guid riid, uint rgfReserved, out IntPtr ppv);
            void GetDisplayNameOf(IntPtr pidl, ESHGDN uFlags, out STRRET pName);
            void SetNameOf(IntPtr hwnd, IntPtr pidl, string pszName, ESHCONTF uFlags, out IntPtr ppidlOut);
        }

        public static class KNOWNFOLDERID
        {
            public static readonly Guid FOLDERID_Links = new Guid("bfb9d5e0-c6a9-404c-b2b2-ae6db6af4968");
            public static readonly Guid FOLDERID_Pictures = new Guid("33E28130-4E1E-4676-835A-98395C3BC3BB");
            public static readonly Guid FOLDERID_Music = new Guid("4BD8D571-6D19-48D3-BE97-422220080E43");
            public static readonly Guid FOLDERID_Downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
            public static readonly Guid FOLDERID_Documents = new Guid("FDD39AD0-238F-46AF-ADB4-6C85480369C7");
            public static readonly Guid FOLDERID_Desktop = new Guid("B4BFCC3A-DB2C-424C-B029-7FE99A87C641");
            public static readonly Guid FOLDERID_Videos = new Guid("18989B1D-99B5-455B-841C-AB7C74E4DDFC");

            /// <summary>
            /// The known folders shown as top-level roots in the file browser.
            /// </summary>
            public static readonly Guid[] ExpectedRoots = new Guid[] {
                FOLDERID_Downloads,
                FOLDERID_Pictures,
                FOLDERID_Music,
                FOLDERID_Desktop,
                FOLDERID_Documents,
                FOLDERID_Videos
            };
        }
        /// <summary>
        /// These values are combined as bit flags when passed to SHGetKnownFolderIDList.
        /// </summary>
        [Flags]
        public enum KNOWN_FOLDER_FLAG : uint
        {
            None = 0x0,
            KF_FLAG_SIMPLE_IDLIST = 0x00000100, // Make a simple IDList not including parents.
            KF_FLAG_NOT_PARENT_RELATIVE = 0x00000200, // The folder cannot be treated as though it exists under another known folder. E.g. cannot make a FOLDERID_Desktop\FOLDERID_Profile KF_FLAG_CREATE | KF_FLAG_DONT_VERIFY // re-create profile from within things get bad if its made parent relative, which has to be undone on flush.
            KF_FLAG_DEFAULT_PATH = 0x00000400, // When fetching folder's db path do not use redirect settings
            KF_FLAG_INIT = 0x00000800, // When setting folder's db path do not write data to disk
            KF_FLAG_NO_ALIAS = 0x00001000, // Do not return an alias. (Client apps should always pass this)
            KF_FLAG_DONT_UNEXPAND = 0x00002000, // Don't unexpand when returning string (if client doesn't KF_FLAG_NO_ALIAS) or doing SetPath (this is NOT recommended in general).
            KF_FLAG_DONT_VERIFY = 0x00004000, // don't check for file existence
            KF_FLAG_CREATE = 0x00008000, // create directory if it doesn't exist
                                         // The rest of the definitions are reserved for internal use only.
            KF_FLAG_NO_APPCONTAINER_REDIRECTION = 0x00010000, // This flag overrides the redirection behavior for apps running in App Container. 
                                                              // When this flag is passed, SHGetKnownFolderPath will return the path as if the application is not 
                                                              // running in an AppContainer. When combined with KF_FLAG_CREATE, if the application is not allowed
                                                              // write access to the falsified path then access is denied. Only use this flag when the application
                                                              // intends to share data with a non-AppContainer application. 
            KF_FLAG_ALIAS_ONLY = 0x80000000, // Gets only the shortcut-part of KnownFolder's IDList
        }

        /// <summary>
        /// Layout must match the native STRRET; uType selects which union member in data is valid.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct STRRET
        {
            public uint uType; // One of the STRRET_* values
            public STRRETinternal data;
        }

        /// <summary>
        /// Sized to hold the inline character buffer of the native union, 260 wide characters.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 520)] // MAX_PATH * 2
        public struct STRRETinternal
        {
            [FieldOffset(0)]// Must be freed by caller of GetDisplayNameOf
            public IntPtr pOleStr;
            [FieldOffset(0)]// Buffer to fill in
            public IntPtr pStr;
            [FieldOffset(0)]// Offset into SHITEMID
            public uint uOffset;
        }

        /// <summary>
        /// Returns a newly allocated pidl joining both; the inputs are left unchanged and stay
        /// owned by the caller.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern IntPtr ILCombine(IntPtr pidl1_ABSOLUTE, IntPtr pidl2_RELATIVE);
    }
}
