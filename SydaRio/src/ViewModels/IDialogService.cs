/*
 * Defines match, discovery, controller-selection, log and page-button values. It also declares the
 * dialog contract for login and host-key prompts, picking a configuration file, and WPF message
 * boxes.
 */
using SydaRio.Data;
using SydaRio.ViewModels.Dialogs;
using System.Windows;

namespace SydaRio.ViewModels
{
	using System;

	using SydaRio.Communication;

	public enum MatchStatus
	{
		Match,
		NoMatch,
		NotSupported
	}

	public enum ControllerFoundBy
	{
		Manual,
		BootP,
		Filter
	}

	/// <summary>
	/// There is no Clone member, so from Update on the values are one lower than MainWorkflow's:
	/// Update is 4 here and 5 there, and a numeric cast between the two enums picks the wrong
	/// member.
	/// </summary>
	public enum SelectControllerMode
	{
		Upload,
		Download,
		Backup,
		Restore,
		Update,
		SynchronizeLicenses,
		InstallApplication
	}

	public enum LogEntryStatus
	{
		Info,
		/// <summary>
		/// A step still running, like Active.
		/// </summary>
		Other,
		Active,
		Success,
		Warning,
		Error
	}

	/// <summary>
	/// Bits combine: Error | Completion is 0x03, and None (0) means no bit is set.
	/// </summary>
	[Flags]
	public enum LogEntryType
	{
		None = 0,
		Error = 0x01,
		Completion = 0x02,
		Other = 0x04
	}
	
	[Flags]
	public enum PageButtons
	{
		None = 0x00,
		Back = 0x01,
		Next = 0x02,
		Cancel = 0x04,
		Finish = 0x08,
		BackToMainMenu = 0x10,
		/// <summary>
		/// All is 0x01|0x02|0x04|0x08|0x10 = 0x1F, so a new button must also be added here to be
		/// included.
		/// </summary>
		All = Back | Next | Cancel | Finish | BackToMainMenu
	}

	public interface IDialogService
	{
		Credentials QueryLogin(LoginType type, string controllerString, SecurityManager securityManager);
		bool RememberLogin { get; }
		AcceptHostKeyChoice QueryAcceptHostKey(string address, SecurityManager manager);
		AcceptHostKeyChoice QueryChangeHostKey(string[] addresses);
		AcceptHostKeyChoice QueryRemainingHostKeys(string[] addresses);

		bool GetSelectedConfigurationFilePath(bool silentIfNoFiles, out string path);

		MessageBoxResult ShowMessage(string text, string caption = null, MessageBoxButton buttons = MessageBoxButton.OK,
			MessageBoxImage icon = MessageBoxImage.Information);
		
	}
}
