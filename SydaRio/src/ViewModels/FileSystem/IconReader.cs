/*
 * Gets small shell icons as WPF bitmaps. GetFileIcon(FileObject) asks the shell for a real item's
 * own icon, by its item id when a local object carries one and otherwise by its path. The
 * parameterless GetFileIcon and GetFolderIcon return generic file and folder icons, built once and
 * then shared. ToBitmapSource turns each shell icon handle into a bitmap and releases the handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SydaRio.ViewModels.FileSystem
{
	/// <summary>
	/// Small shell icons for the file trees: a local item's own icon, and the generic file and
	/// folder icons for controller items.
	/// </summary>
	public static class IconReader
	{
		private const uint SHGFI_ICON = 0x100;
		private const uint SHGFI_SMALLICON = 0x1;
		private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
		private const uint SHGFI_PIDL = 0x8;
		private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
		private const uint FILE_ATTRIBUTE_NORMAL = 0x80;

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct SHFILEINFO
		{
			public IntPtr hIcon;
			public int iIcon;
			public uint dwAttributes;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string szDisplayName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
			public string szTypeName;
		}

		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr SHGetFileInfo(IntPtr pidl, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

		[DllImport("user32.dll")]
		private static extern bool DestroyIcon(IntPtr hIcon);

		/// <summary>
		/// Created on first request and kept for the process; they are frozen, so any thread may
		/// use them.
		/// </summary>
		private static ImageSource _fileIcon;
		private static ImageSource _folderIcon;

		/// <summary>
		/// The icon of a local file or folder; a shell folder is looked up by its item id.
		/// </summary>
		public static BitmapSource GetFileIcon(FileObject file)
		{
			var info = new SHFILEINFO();
			var local = file as LocalFileObject;
			// A non-zero Pidl takes precedence, so shell items without a usable path still get
			// their icon; every other object, including non-local ones, goes by Path.Path.
			if (local != null && local.Pidl != IntPtr.Zero)
				SHGetFileInfo(local.Pidl, 0, ref info, (uint)Marshal.SizeOf(info), SHGFI_PIDL | SHGFI_ICON | SHGFI_SMALLICON);
			else
				SHGetFileInfo(file.Path.Path, 0, ref info, (uint)Marshal.SizeOf(info), SHGFI_ICON | SHGFI_SMALLICON);
			return ToBitmapSource(info.hIcon);
		}

		public static ImageSource GetFileIcon()
		{
			return _fileIcon ?? (_fileIcon = GetGenericIcon("file", FILE_ATTRIBUTE_NORMAL));
		}

		public static ImageSource GetFolderIcon()
		{
			return _folderIcon ?? (_folderIcon = GetGenericIcon("folder", FILE_ATTRIBUTE_DIRECTORY));
		}

		private static BitmapSource GetGenericIcon(string name, uint attributes)
		{
			var info = new SHFILEINFO();
			// With SHGFI_USEFILEATTRIBUTES the shell goes by the name and the attribute passed in,
			// not by a real item, so "file" and "folder" need not exist on disk.
			SHGetFileInfo(name, attributes, ref info, (uint)Marshal.SizeOf(info), SHGFI_USEFILEATTRIBUTES | SHGFI_ICON | SHGFI_SMALLICON);
			var icon = ToBitmapSource(info.hIcon);
			// Freezing makes the cached bitmap read-only and shareable across threads.
			icon.Freeze();
			return icon;
		}

		private static BitmapSource ToBitmapSource(IntPtr hIcon)
		{
			// When the shell returned no icon, a 1x1 fully transparent pixel (four zero bytes,
			// stride 4) stands in, so callers never get null.
			if (hIcon == IntPtr.Zero)
				return BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[4], 4);
			try
			{
				return Imaging.CreateBitmapSourceFromHIcon(hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
			}
			finally
			{
				// The shell hands the icon handle to the caller, so it is destroyed here whether
				// the conversion succeeds or throws.
				DestroyIcon(hIcon);
			}
		}
	}
}
