using System;
using System.ComponentModel;
using System.Globalization;

namespace SydaRio.ViewModels
{
	/// <summary>
	/// One log line. ToString gives the line as the log file holds it and FromString reads it back:
	/// "yyyy-MM-dd HH:mm:ss&lt;TAB&gt;Status&lt;TAB&gt;Type&lt;TAB&gt;Text", with line breaks in Text
	/// written as \n.
	/// </summary>
	public class LogEntry : INotifyPropertyChanged
	{
		private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

		private LogEntryType? _type;
		private bool _showRunIndicator;
		private bool _isSelected;

		public LogEntry()
		{
			Time = DateTime.Now;
		}

		public DateTime Time { get; set; }

		public string Text { get; set; }

		public LogEntryStatus Status { get; set; }

		/// <summary>
		/// Unless set, an error entry is of type Error and every other entry of type Other.
		/// </summary>
		public LogEntryType Type
		{
			get { return _type ?? (Status == LogEntryStatus.Error ? LogEntryType.Error : LogEntryType.Other); }
			set { _type = value; }
		}

		/// <summary>
		/// The controller of a "[controller] text" entry, or null.
		/// </summary>
		public string ControllerKey
		{
			get
			{
				if (Text == null || !Text.StartsWith("["))
					return null;
				var end = Text.IndexOf("] ", StringComparison.Ordinal);
				return end > 0 ? Text.Substring(1, end - 1) : null;
			}
		}

		public bool ShowRunIndicator
		{
			get { return _showRunIndicator; }
			set
			{
				if (_showRunIndicator != value)
				{
					_showRunIndicator = value;
					OnPropertyChanged("ShowRunIndicator");
				}
			}
		}

		public string LinkText { get; set; }

		public string LinkUri { get; set; }

		public bool IsSelected
		{
			get { return _isSelected; }
			set
			{
				if (_isSelected != value)
				{
					_isSelected = value;
					OnPropertyChanged("IsSelected");
				}
			}
		}

		public override string ToString()
		{
			var text = (Text ?? "").Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n");
			return string.Join("\t", Time.ToString(TimeFormat, CultureInfo.InvariantCulture), Status, Type.ToString().Replace(" ", ""), text);
		}

		/// <summary>
		/// Reads a line written by ToString; null if it is not one.
		/// </summary>
		public static LogEntry FromString(string line)
		{
			var parts = line.Split(new[] { '\t' }, 4);
			if (parts.Length != 4
				|| !DateTime.TryParseExact(parts[0], TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime time)
				|| !Enum.TryParse(parts[1], out LogEntryStatus status)
				|| !Enum.TryParse(parts[2], out LogEntryType type))
				return null;
			return new LogEntry { Time = time, Status = status, Type = type, Text = Unescape(parts[3]) };
		}

		private static string Unescape(string text)
		{
			var result = new System.Text.StringBuilder(text.Length);
			for (int i = 0; i < text.Length; i++)
			{
				if (text[i] == '\\' && i + 1 < text.Length)
				{
					i++;
					result.Append(text[i] == 'n' ? '\n' : text[i] == 'r' ? '\r' : text[i]);
				}
				else
				{
					result.Append(text[i]);
				}
			}
			return result.ToString();
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
