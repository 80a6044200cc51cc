/*
 * Shows the shell's file-open dialog in pick-folders mode and returns the chosen folder's
 * file-system path. ShowDialog keeps the dialog's existing options and adds folder picking and
 * file-system-only. If DirectoryPath is set and parses as a shell item, the dialog opens there. On
 * confirmation the chosen path is written back to DirectoryPath. A cancel returns false without
 * touching it, and any other failed result is thrown as an exception. The COM dialog is released
 * on every path out.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace SydaRio.ViewModels
{
	/// <summary>
	/// The shell's folder picker (the file-open dialog in pick-folders mode).
	/// </summary>
	public class FolderBrowser2
	{
		private const uint FOS_PICKFOLDERS = 0x20;
		private const uint FOS_FORCEFILESYSTEM = 0x40;
		private const uint SIGDN_FILESYSPATH = 0x80058000;
		/// <summary>
		/// The HRESULT that Show returns when the user cancels, which is an expected outcome and
		/// not an error.
		/// </summary>
		private const int ERROR_CANCELLED = unchecked((int)0x800704C7);

		public string DirectoryPath { get; set; }

		/// <summary>
		/// True when a folder was chosen; DirectoryPath then holds it. The owner may be null.
		/// </summary>
		public bool ShowDialog(Window owner)
		{
			var dialog = (IFileOpenDialog)new FileOpenDialog();
			try
			{
				uint options;
				dialog.GetOptions(out options);
				// OR-ing onto the current options keeps the dialog's defaults instead of replacing
				// them.
				dialog.SetOptions(options | FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM);

				if (!string.IsNullOrEmpty(DirectoryPath))
				{
					IShellItem folder;
					Guid shellItemId = typeof(IShellItem).GUID;
					// 0 is S_OK; a path that does not parse is ignored and the dialog opens at its
					// own default folder.
					if (SHCreateItemFromParsingName(DirectoryPath, IntPtr.Zero, ref shellItemId, out folder) == 0)
						dialog.SetFolder(folder);
				}

				// A zero handle shows the dialog without an owner window.
				var hwnd = owner != null ? new WindowInteropHelper(owner).Handle : IntPtr.Zero;
				int hr = dialog.Show(hwnd);
				if (hr == ERROR_CANCELLED)
					return false;
				// Show is PreserveSig, so failures other than cancel must be turned into
				// exceptions here.
				Marshal.ThrowExceptionForHR(hr);

				IShellItem result;
				dialog.GetResult(out result);
				string path;
				// FOS_FORCEFILESYSTEM limits picks to file-system items, so asking for a
				// file-system path is expected to succeed.
				result.GetDisplayName(SIGDN_FILESYSPATH, out path);
				DirectoryPath = path;
				return true;
			}
			finally
			{
				// Releases the dialog even when an exception left the method early.
				Marshal.ReleaseComObject(dialog);
			}
		}

		[DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
		private static extern int SHCreateItemFromParsingName(string pszPath, IntPtr pbc, ref Guid riid, out IShellItem ppv);

		[ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
		private class FileOpenDialog
		{
		}

		/// <summary>
		/// COM calls these methods by position, so their order must match the native interface
		/// exactly, starting with the inherited Show; reordering or removing one calls the wrong
		/// native method.
		/// </summary>
		[ComImport, Guid("42f85136-db7e-439c-85f1-e4075d135fc8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IFileOpenDialog
		{
			[PreserveSig] int Show(IntPtr parent);
			void SetFileTypes(uint cFileTypes, IntPtr rgFilterSpec);
			void SetFileTypeIndex(uint iFileType);
			void GetFileTypeIndex(out uint piFileType);
			void Advise(IntPtr pfde, out uint pdwCookie);
			void Unadvise(uint dwCookie);
			void SetOptions(uint fos);
			void GetOptions(out uint pfos);
			void SetDefaultFolder(IShellItem psi);
			void SetFolder(IShellItem psi);
			void GetFolder(out IShellItem ppsi);
			void GetCurrentSelection(out IShellItem ppsi);
			void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);
			void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string pszName);
			void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
			void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);
			void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
			void GetResult(out IShellItem ppsi);
		}

		/// <summary>
		/// Only the leading methods are declared, in native order; GetDisplayName must stay third.
		/// </summary>
		[ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IShellItem
		{
			void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
			void GetParent(out IShellItem ppsi);
			void GetDisplayName(uint sigdnName, [MarshalAs(UnmanagedType.LPWStr)] out string ppszName);
			void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
			void Compare(IShellItem psi, uint hint, out int piOrder);
		}
	}
}
