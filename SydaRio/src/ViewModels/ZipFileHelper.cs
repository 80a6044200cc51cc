using System;
using System.Collections.Generic;
using System.IO;
using Ionic.Zip;

namespace SydaRio.ViewModels
{
	/// <summary>
	/// Reads backup archives and zips chosen for upload: their comment, and their entries
	/// extracted into temporary files.
	/// </summary>
	public static class ZipFileHelper
	{
		public static string ExtractComment(string zipPath)
		{
			using (var zip = ZipFile.Read(zipPath))
			{
				return zip.Comment;
			}
		}

		/// <summary>
		/// Entry name (with '/', and the drive placeholders of a backup as A: and S:) to the
		/// temporary file it was extracted to; a folder entry has an empty value. The filter, when given, picks the entry names to extract. The caller
		/// deletes the files.
		/// </summary>
		public static Dictionary<string, string> ExtractZipFile(string zipPath, Func<string, bool> filter = null)
		{
			using (var zip = ZipFile.Read(zipPath))
			{
				return Extract(zip, filter);
			}
		}

		public static Dictionary<string, string> ExtractZipFile(Stream stream, Func<string, bool> filter = null)
		{
			using (var zip = ZipFile.Read(stream))
			{
				return Extract(zip, filter);
			}
		}

		private static Dictionary<string, string> Extract(ZipFile zip, Func<string, bool> filter)
		{
			var files = new Dictionary<string, string>();
			foreach (ZipEntry entry in zip)
			{
				var name = (entry.IsDirectory ? entry.FileName.TrimEnd('/') : entry.FileName).Replace("{$DriveA}", "A:").Replace("{$DriveS}", "S:");
				if (filter != null && !filter(name))
					continue;

				if (entry.IsDirectory)
				{
					files[name] = "";
					continue;
				}

				var tempPath = Path.GetTempFileName();
				using (var stream = File.Create(tempPath))
				{
					entry.Extract(stream);
				}
				files[name] = tempPath;
			}
			return files;
		}
	}
}
