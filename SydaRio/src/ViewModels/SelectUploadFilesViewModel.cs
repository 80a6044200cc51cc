using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SydaRio.ConfigurationFile;
using SydaRio.Properties;
using SydaRio.ViewModels.FileSystem;
using SydaRio.Workflow;

namespace SydaRio.ViewModels
{
	/// <summary>
	/// Picks the local files and folders to upload; with none picked, the upload runs only its
	/// commands. Files named in the configuration lock the selection. Base of the pages that pick
	/// one local file (restore archive, firmware, application), which override the Do* members.
	/// </summary>
	public class SelectUploadFilesViewModel : SelectFileViewModel
	{
		public SelectUploadFilesViewModel()
		{
			DisplayDirectories = false;
		}

		public override string MainTitle => Resources.Wizard_MainTitle_SelectUploadFiles;

		public override bool IsMultiselect => true;

		public override bool CanSkip => true;

		public override bool IsFileListVisible => IsLockIconVisible;

		public override bool IsLockIconVisible => IsOnline && !IsUnlocked && Workflow.Data.Configuration.UploadSection.GetUploadFileNames().Any();

		public override string LockIconToolTipText => GetToolTipTextForLockIcon();

		public override string GetToolTipTextForLockIcon()
		{
			return Resources.SelectFileViewModel_IconToolTipTextIsLockedFiles;
		}

		public override IEnumerable<ConfigurationData> GetConfigurationEntries()
		{
			return Workflow.Data.Configuration.UploadSection.Entries.OfType<NumberedEntry>().Where(x => x.BaseName == "File").Select(x => new ConfigurationData(x));
		}

		public bool HasSelectedItem => FindSelectedItem(RootItems, true) != null;

		public override void Init(Step<SydaRioStep> step)
		{
			base.Init(step);
			Model = CreateFileSystemModel();
			DoInit();
			ReloadSelections();
			UpdateButtons();
		}

		protected virtual FileSystemModel CreateFileSystemModel()
		{
			return new LocalFileSystemModel();
		}

		protected virtual void DoInit()
		{
			CanSelect = !IsLockIconVisible;
			SelectedFiles.Clear();
			foreach (var file in GetConfiguredUploadFiles())
			{
				SelectedFiles.Add(file);
			}
		}

		public override void UpdateButtons()
		{
			base.UpdateButtons();
			if (IsOnline)
				DoUpdateButtons();
			else
				RemoveButton(PageButtons.All);
		}

		protected virtual void DoUpdateButtons()
		{
			SetButton(PageButtons.Next, IsLockIconVisible || (IsNothingBusy && Model.SelectedItems.Count > 0));
		}

		public override void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.item_PropertyChanged(sender, e);
			if (e.PropertyName == "IsSelected")
				UpdateButtons();
		}

		/// <summary>
		/// Reads the disk again; the selection starts anew.
		/// </summary>
		public override void RefreshFileView()
		{
			Model = CreateFileSystemModel();
			ReloadSelections();
			UpdateButtons();
		}

		public override void RemoveSelection()
		{
			Model.RemoveSelection();
			UpdateButtons();
		}

		protected override void ReloadSelections()
		{
			if (!IsLockIconVisible && IsOnline)
				ReloadSelectionsFromHistory();
		}

		/// <summary>
		/// Shows the newest path of the history other than "...".
		/// </summary>
		protected virtual void ReloadSelectionsFromHistory()
		{
			string historyItem = HistoryItems.FirstOrDefault(x => x != "...");
			if (historyItem != null)
			{
				Model.SelectedPath = historyItem;
				ApplyCombobox();
			}
		}

		/// <summary>
		/// The history of this page lives as long as the page.
		/// </summary>
		protected virtual void SaveHistoryItems()
		{
			CorrectNumberOfHistoryEntries(HistoryItems);
		}

		/// <summary>
		/// Takes the checked files (every file below a checked folder), or the configured ones
		/// while locked; a skipped page uploads nothing. A single zip is listed entry by entry.
		/// </summary>
		public override bool Accept()
		{
			if (IsOffline)
				return true;

			List<FileObject> roots = IsLockIconVisible ? GetConfiguredUploadFiles() : IsStepSelected ? Model.SelectedItems.ToList() : new List<FileObject>();
			foreach (var root in roots)
			{
				MoveToHistory(root.Path.Path);
			}
			SaveHistoryItems();

			var data = Workflow.Data;
			data.SelectedUploadFiles = roots.SelectMany(x => GetAllFilesRecursive(x)).Distinct().ToList();
			data.SizeOfSelectedUploadFiles = data.Package.GetFileSize(data.SelectedUploadFiles.Select(x => x.Path.Path).ToList());
			data.InstallIpk = data.CanInstallIpk;
			if (!data.InstallIpk)
				data.UpdateZipFileEntries();

			NextStep = SydaRioStep.SelectTargetControllerDirectory;
			return true;
		}

		private List<FileObject> GetConfiguredUploadFiles()
		{
			var package = Workflow.Data.Package;
			var files = package.Configuration.UploadSection.GetUploadFileNames()
				.Select(x => LocalFileSystemModel.CreateRoot(package.ContainsInZip(x) ? "" : System.IO.Path.GetDirectoryName(package.Path), x)).ToList();
			foreach (var file in files)
			{
				file.IsSelected = true;
			}
			return files;
		}

		/// <summary>
		/// The file itself, or every selected file below a folder (read from disk when its
		/// contents are not known yet).
		/// </summary>
		public static IEnumerable<FileObject> GetAllFilesRecursive(FileObject file)
		{
			if (!file.IsSelected)
				yield break;

			if (file.IsDirectory != true)
			{
				yield return file;
				yield break;
			}

			if (file.Children.Count == 0)
				file.ReadContents();

			foreach (var child in file.Children.ToList())
			{
				foreach (var subFile in GetAllFilesRecursive(child))
					yield return subFile;
			}
		}
	}
}
