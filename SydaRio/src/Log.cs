/*
 * Keeps recent log entries in memory, newest first, and writes every entry to one text file per
 * day, exposing both to WPF binding. The static constructor sets the base file name, creates the
 * single instance, loads the newest daily file, and only then wraps the list in a filtered view
 * and sets the filter, because the FilterType setter writes to that view. AddEntry writes to disk
 * through the replaceable WriteEntryToLogFile delegate, updates the list under a shared lock, and
 * raises change notifications on the instance. Daily file names follow "BaseFileName
 * yyyy-MM-dd.txt", which GetLogDates parses back into dates.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using SydaRio.ViewModels;
using System.Threading;
using System.Windows.Data;
using System.Globalization;

namespace SydaRio
{
	//******************************************************************************
	// Log
	//******************************************************************************
	public class Log : INotifyPropertyChanged
	{
		#region Singleton
		private static Log _instance;
		#endregion

		#region Recent
		private static ObservableCollection<LogEntry> _recentEntries;
		/// <summary>
		/// Cap on the in-memory list; once it is reached, the oldest entry at the end is dropped
		/// before a new one is inserted at the front.
		/// </summary>
		private const int MaxRecentEntries = 10000;
		/// <summary>
		/// Guards changes to the recent list so that AddEntry, ClearRecent and LoadRecent do not
		/// interleave.
		/// </summary>
		private static Object _lock = new Object();
		#endregion

		#region Constructor / Destructor
		static Log()
		{
			BaseFileName = "SydaRio-Log";
			_instance = new Log();
			_recentEntries = new ObservableCollection<LogEntry>();
			LoadRecent();

			FilteredEntries = CollectionViewSource.GetDefaultView(RecentEntries);
			FilterType = LogEntryType.Error | LogEntryType.Completion;
			WriteEntryToLogFile = WriteEntryToLogFileDefault;
		}
		#endregion

		#region Public Properties
		public static Log Instance
		{
			get { return _instance; }
		}
		public static ObservableCollection<LogEntry> RecentEntries
		{
			get { return _recentEntries; }
		}
		/// <summary>
		/// Saves visible log entries to file
		/// </summary>
		/// <param name="filename">File name to save in</param>
		/// <param name="where">Determines wether an entry is saved</param>
		/// <returns>Number of saved entries</returns>
		public static int SaveEntries(String filename, Func<LogEntry, bool> where)
		{
			// The view lists newest first, so reversing writes oldest first, matching the order of
			// the daily files; the count is taken after the predicate is applied.
			List<LogEntry> entries = FilteredEntries.OfType<LogEntry>().Where(where).Reverse().ToList();
			File.WriteAllLines(filename, entries.Select(x => x.ToString()).ToArray());
			return entries.Count;
		}
		public static void ClearRecent()
		{
			lock (_lock)
			{
				RecentEntries.Clear();
			}
			_instance.OnPropertyChanged("WorstRecentStatus");
		}
		public LogEntryStatus WorstRecentStatus
		{
			get
			{
				if (RecentEntries.Count == 0)
					return LogEntryStatus.Info;
				// With no entries the result is Info; otherwise the highest status value according
				// to the enum's ordering.
				return RecentEntries.Max(x => x.Status);
			}
		}
		static String _logFilesFolderPath;
		public String LogFilesFolderPath
		{
			get
			{
				// The /logtemp argument overrides everything; otherwise a folder that was set wins
				// over the default under common application data.
				return Environment.GetCommandLineArgs().Contains("/logtemp") ? Path.GetTempPath() : (String.IsNullOrEmpty(_logFilesFolderPath) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OBLERIO Software\\SydaRio\\") : _logFilesFolderPath);
			}
			set
			{
				if (_logFilesFolderPath != value)
				{
					_logFilesFolderPath = value;
					try
					{
						// Errors creating the folder are ignored; the recent list is then reloaded
						// from the new folder.
						Directory.CreateDirectory(_logFilesFolderPath);
					}
					catch
					{
					}
					OnPropertyChanged("LogFilesFolderPath");
					LoadRecent();
				}
			}
		}
		public static String UserLicenseUsageReportDirectory { get; private set; }
		public static String UserLicenseUsageReportFileName { get; private set; }

		/// <summary>
		/// An existing directory is stored as the directory; otherwise, if the parent exists, the
		/// path is stored as a file name; in every other case, including exceptions, nothing
		/// changes.
		/// </summary>
		public static void SetUserLicenseUsageReportPath(String path)
		{
			if (!String.IsNullOrEmpty(path))
			{
				try
				{
					if (Directory.Exists(path))
					{
						UserLicenseUsageReportDirectory = path;
					}
					else if (Directory.Exists(Path.GetDirectoryName(path)))
					{
						UserLicenseUsageReportFileName = path;
					}
				}
				catch { }
			}
		}

		public static ICollectionView FilteredEntries { get; private set; }
		static LogEntryType _logEntryType;
		public static LogEntryType FilterType
		{
			get { return _logEntryType; }
			set
			{
				if (_logEntryType != value)
				{
					_logEntryType = value;
					// None shows every entry; otherwise an entry passes if its Type shares any
					// single flag with the filter. For example, a filter of Error|Completion shows
					// a Completion entry but hides one that has only Other.
					FilteredEntries.Filter = (entry) => value == LogEntryType.None || Enum.GetValues(typeof(LogEntryType)).OfType<LogEntryType>().Where(x => x != LogEntryType.None && value.HasFlag(x)).Any(x => (entry as LogEntry).Type.HasFlag(x));
				}
			}
		}
		#endregion

		#region Public Methods
		public static void AddEntry(LogEntry entry)
		{
			lock (_lock)
			{
				// Writing inside the lock keeps the order of lines in the files the same as the
				// order in the list.
				WriteEntryToLogFile(entry);
				if (_recentEntries.Count >= MaxRecentEntries)
				{
					_recentEntries.RemoveAt(_recentEntries.Count - 1);
				}
				_recentEntries.Insert(0, entry);
			}
			_instance.OnPropertyChanged("WorstRecentStatus");
			// The first entry of a new day updates LastLogDate and refreshes the properties bound
			// to it.
			if (Instance.LastLogDate.Date != DateTime.Now.Date)
			{
				Instance.LastLogDate = DateTime.Now.Date;
				_instance.OnPropertyChanged("LastLogDateString");
				_instance.OnPropertyChanged("HasRecentLogDate");
				_instance.OnPropertyChanged("HasNoRecentLogDate");
			}
		}

		public static Action<LogEntry> WriteEntryToLogFile { get; set; }

		static void SafeAppendLogEntry(String file, LogEntry entry)
		{
			// Up to 20 attempts 10 ms apart (about 200 ms) when the file is busy. If every attempt
			// fails, the entry is skipped for that file; exceptions other than IOException
			// propagate.
			for (int i = 0; i < 20; i++)
			{
				try
				{
					using (StreamWriter sw = File.AppendText(file)) sw.WriteLine(entry);
					break;
				}
				catch (IOException)
				{
					Thread.Sleep(10);
				}
			}
		}

		static void WriteEntryToLogFileDefault(LogEntry entry)
		{
			// Files registered through AddLogFile receive every entry in addition to today's dated
			// file.
			foreach (String fileName in _logFiles)
			{
				SafeAppendLogEntry(fileName, entry);
			}
			SafeAppendLogEntry(GetFilePath(DateTime.Now), entry);
		}

		static readonly List<String> _logFiles = new List<String>();
		public static void AddLogFile(String path)
		{
			_logFiles.Add(path);
		}

		public Boolean ShowErrorEntries
		{
			get { return FilterType.HasFlag(LogEntryType.Error); }
			set { FilterType = value ? FilterType | LogEntryType.Error : FilterType & ~LogEntryType.Error; }
		}
		public Boolean ShowCompletionEntries
		{
			get { return FilterType.HasFlag(LogEntryType.Completion); }
			set { FilterType = value ? FilterType | LogEntryType.Completion : FilterType & ~LogEntryType.Completion; }
		}
		public Boolean ShowOtherEntries
		{
			get { return FilterType.HasFlag(LogEntryType.Other); }
			set { FilterType = value ? FilterType | LogEntryType.Other : FilterType & ~LogEntryType.Other; }
		}
		static IEnumerable<String> GetLogFileNames()
		{
			try
			{
				// Because the date part is yyyy-MM-dd, sorting names in descending order puts the
				// newest day first; a folder that cannot be read yields no names.
				return Directory.GetFiles(Instance.LogFilesFolderPath, BaseFileName + " *.txt", SearchOption.TopDirectoryOnly).OrderByDescending(s => s);
			}
			catch
			{
				return Enumerable.Empty<String>();
			}
		}
		static void LoadRecent()
		{
			lock (_lock)
			{
				_recentEntries.Clear();
				// Only the newest daily file feeds the recent list.
				foreach (String filename in GetLogFileNames().Take(1))
				{
					_recentEntries.AddRange(Load(filename));
				}
			}
			_instance.OnPropertyChanged("RecentEntries");
			// Recent date is date of newest log file
			Instance.LastLogDate = GetLogDates().FirstOrDefault();
			_instance.OnPropertyChanged("LastLogDateString");
			_instance.OnPropertyChanged("HasRecentLogDate");
			_instance.OnPropertyChanged("HasNoRecentLogDate");
		}
		// True if there are one or more recent log entries
		public Boolean HasRecentLogDate { get { return LastLogDate != DateTime.MinValue; } }
		// True if there are no recent log entries
		public Boolean HasNoRecentLogDate { get { return !HasRecentLogDate; } }
		// Recent date of any log entry
		public DateTime LastLogDate { get; private set; }
		// Recent date of any log entry as a string
		public String LastLogDateString
		{
			// "d" gives the short date pattern of the current culture.
			get { return LastLogDate.ToString("d"); }
		}

		public static IEnumerable<LogEntry> Load(DateTime date)
		{
			return Load(GetFilePath(date));
		}

		public static IEnumerable<DateTime> GetLogDates()
		{
			return GetLogFileNames()
				.Select(x => Path.GetFileNameWithoutExtension(x))
				.Select(x => x.Substring(BaseFileName.Length + 1, x.Length - BaseFileName.Length - 1)).Select(x => new
				{
					Valid = DateTime.TryParseExact(x, "yyyy-MM-dd", CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.None, out DateTime date),
					DateTime = date
				}).Where(x => x.Valid).Select(x => x.DateTime);
		}

		private static IEnumerable<LogEntry> Load(String path)
		{
			try
			{
				// Blank lines and lines that FromString turns into null are skipped, and the
				// result is reversed to newest first; any failure to read the file yields an empty
				// list.
				return File.ReadAllLines(path).Where(x => !String.IsNullOrWhiteSpace(x)).Select(x => LogEntry.FromString(x)).Where(x => x != null).Reverse();
			}
			catch
			{
				return new List<LogEntry>();
			}
		}
		static String BaseFileName { get; set; }

		static String GetFilePath(DateTime date)
		{
			// The invariant culture keeps the date digits in the form that GetLogDates parses.
			return Path.Combine(Instance.LogFilesFolderPath, BaseFileName + " " + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture.DateTimeFormat) + ".txt");
		}

		public static Boolean DeleteFile(DateTime date)
		{
			try
			{
				// File.Delete does not throw for a missing file, so true is returned even if no
				// file existed for that date.
				File.Delete(GetFilePath(date));
				return true;
			}
			catch
			{
				return false;
			}
		}
		#endregion

		#region INotifyPropertyChanged
		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(String propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
		#endregion
	}
}
