namespace SydaRio.ViewModels
{
	/// <summary>
	/// One line of the summary on the Ready page: a heading, a plain line or a warning.
	/// </summary>
	public class ReadyEntry
	{
		public ReadyEntry(string text, bool isTitle)
		{
			Text = text;
			IsTitle = isTitle;
		}

		public string Text { get; private set; }

		public bool IsTitle { get; private set; }

		public bool IsImportant { get; set; }
	}
}
