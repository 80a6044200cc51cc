using System.Collections.Generic;

namespace SydaRio.ViewModels.Dialogs
{
	/// <summary>
	/// The configuration files offered at start, the one chosen, and whether to use it or start
	/// without a configuration file.
	/// </summary>
	public class SelectConfigurationFileDialogViewModel
	{
		public List<string> FileNames { get; set; }

		public string SelectedFileName { get; set; }

		public bool UseSelectedFile { get; set; }
	}
}
