using System.Collections.Generic;

namespace SydaRio.ViewModels.Dialogs
{
	/// <summary>
	/// The controllers listed by the incompatible-controllers dialog: those that don't match a
	/// backup's target system, or those that could not be reached.
	/// </summary>
	public class IncompatibleControllersViewModel
	{
		public enum Mode
		{
			DisplayIncompatibleControllers,
			DisplayControllersWithNoConnection
		}

		public IncompatibleControllersViewModel(Mode mode, List<string> controllers, string targetSystemText)
		{
			DisplayMode = mode;
			Controllers = controllers;
			TargetSystemText = targetSystemText;
		}

		public Mode DisplayMode { get; private set; }

		/// <summary>
		/// One line per controller.
		/// </summary>
		public List<string> Controllers { get; private set; }

		/// <summary>
		/// The target system the backup was made for; empty for unreachable controllers.
		/// </summary>
		public string TargetSystemText { get; private set; }

		public bool IsTargetSystemVisible => DisplayMode == Mode.DisplayIncompatibleControllers;
	}
}
