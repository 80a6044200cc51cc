/*
 * Hosts the wizard-style main window that drives a SydaRioWorkflow. The constructor reads switches
 * for hiding the window, an extra log file and a license usage report path, registers the
 * instance, and calls Start. Start loads a configuration file and begins the workflow.
 * ReloadWorkflow binds the window to the workflow and shows its CurrentPage in the frame, while
 * the button handlers pass navigation, cancel and finish on to the workflow. A log panel offers
 * copying, saving, clearing and folder selection. It keeps its list at the top unless the user has
 * scrolled away.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SydaRio.Dialogs;
using SydaRio.Remoting;
using SydaRio.ViewModels;
using SydaRio.Workflow;

namespace SydaRio
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // /hidden hides the window before it is built; the workflow still starts.
            if (Environment.GetCommandLineArgs().Contains("/hidden")) this.Visibility = System.Windows.Visibility.Hidden;

            this.InitializeComponent();

            // The list box's own ScrollViewer is found by walking its template; if none is found,
            // auto-scroll is simply not wired up.
            ScrollViewer scrollViewer = GetDescendantByType(logListBox, typeof(ScrollViewer)) as ScrollViewer;
            if (scrollViewer != null)
            {
                scrollViewer.ScrollChanged += this.ScrollViewer_ScrollChanged;
            }

            // Registration is undone on process exit by the handler below.
            InstanceManager.Register();
            AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;

            // For example, /extralog="C:\x.log" yields C:\x.log: the prefix is cut and surrounding
            // quotes trimmed. The path then goes to both the log and the instance manager.
            string extraLogParameter = Environment.GetCommandLineArgs().FirstOrDefault(x => x.StartsWith(ExtraLogParameter));
            if (extraLogParameter != null)
            {
                extraLogParameter = extraLogParameter.Substring(ExtraLogParameter.Length).Trim('"');
                Log.AddLogFile(extraLogParameter);
                InstanceManager.Instance.LogFilePath = extraLogParameter;
            }

            // Parsed like the extra log switch: the prefix is removed and quotes are trimmed.
            string userLicenseUsageReportPathParameter = Environment.GetCommandLineArgs().FirstOrDefault(x => x.StartsWith(UserLicenseUsageReportPathParameter));
            if (userLicenseUsageReportPathParameter != null)
            {
                userLicenseUsageReportPathParameter = userLicenseUsageReportPathParameter.Substring(UserLicenseUsageReportPathParameter.Length).Trim('"');
                Log.SetUserLicenseUsageReportPath(userLicenseUsageReportPathParameter);
            }

            this.CopyEntriesCommand = new MyCopyEntriesCommand();

            this.Start();
        }

        private void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            InstanceManager.Unregister();
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            // OnInitialized runs inside InitializeComponent, so the dialog service exists before
            // the constructor's call to Start, which may show a file dialog.
            DialogService.Instance = new DialogService(this.Dispatcher);
        }

        /// <summary>
        /// An existing workflow that does not run automatically is begun again as it is. Otherwise
        /// a fresh workflow is loaded from the first argument naming an existing file, or from a
        /// file the user picks.
        /// </summary>
        public void Start()
        {
            if (this.Workflow != null && !this.Workflow.Data.RunAutomatically)
            {
                this.Workflow.Begin();

                return;
            }

            // Makes sure the per-user application data folder exists before a workflow is created.
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBLERIO Software\\SydaRio"));

            this.Workflow = new SydaRioWorkflow() { Dispatcher = this.Dispatcher };

            // Skip(1) drops the executable path; switches such as /hidden are passed over because
            // they are not existing files.
            string path = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault(a => File.Exists(a));
            if (string.IsNullOrEmpty(path) && !DialogService.Instance.GetSelectedConfigurationFilePath(true, out path))
            {
                // Deferred: Start also runs from the constructor, where a window can't close yet.
                this.Dispatcher.BeginInvoke(new Action(this.Close));
                return;
            }
            ReloadWorkflow(path);
        }
        private void ReloadWorkflow(string path)
        {
            // StartedFromConfigurationFile needs both a successful reload and a non-empty path.
            this.Workflow.StartedFromConfigurationFile = this.Workflow.ReloadPackage(path) && !string.IsNullOrEmpty(path);
            this.Workflow.Init();

            this.DataContext = this.Workflow;
            // A workflow loaded again is subscribed once, as is the frame.
            this.Workflow.PropertyChanged -= this.Workflow_PropertyChanged;
            this.Workflow.PropertyChanged += this.Workflow_PropertyChanged;
            mainFrame.Navigated -= this.MainFrame_Navigated;
            mainFrame.Navigated += this.MainFrame_Navigated;

            // Begin runs last, after the handlers are attached, so its first CurrentPage change
            // already reaches the frame.
            this.Workflow.LoginHandler.InitDefaultCredentials();
            this.Workflow.Begin();
        }

        private void MainFrame_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            // Removing the back entry after each navigation keeps the frame's history empty; going
            // back is left to the workflow's GoBack.
            mainFrame.NavigationService.RemoveBackEntry();
        }

        private void Workflow_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A replaced workflow no longer drives the frame.
            if (e.PropertyName == "CurrentPage" && sender == this.Workflow)
            {
                mainFrame.NavigationService.Content = this.Workflow.CurrentPage;
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // Extends the glass frame down from the top by the header row's current height.
            GlassHelper.ExtendGlassFrame(this, new Thickness(0, headerRow.ActualHeight, 0, 0));
        }

        internal SydaRioWorkflow Workflow { get; set; }

        public PageViewModel<SydaRioStep> PageViewModel;

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Workflow.Cancel();
        }

        private void nextButton_Click(object sender, RoutedEventArgs e)
        {
            this.Workflow.GoNext();
        }

        private void finishButton_Click(object sender, RoutedEventArgs e)
        {
            this.Workflow.Finish();
            // Closing still raises Window_Closing, which checks the current page before the window
            // goes.
            this.Close();
        }

        private void backButton_Click(object sender, RoutedEventArgs e)
        {
            this.Workflow.GoBack();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // With no current page, the close always goes ahead. A page that allows neither cancel
            // nor finish blocks it; otherwise the page prepares and known hosts are saved first.
            if (this.Workflow.CurrentModel != null)
            {
                if (!this.Workflow.CurrentModel.CanCancel && !this.Workflow.CurrentModel.CanFinish)
                {
                    e.Cancel = true;
                }
                else
                {
                    this.Workflow.CurrentModel.PrepareClosing();
                    Workflow.Data.CommunicationSettings.Security.SaveKnownHosts();
                }
            }
        }

        private void UnlockButton_Click(object sender, RoutedEventArgs e)
        {
            // Unlock acts only when either Ctrl key is held during the click.
            bool isCtrlDown = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            if (isCtrlDown)
            {
                (this.Workflow.CurrentModel as SydaRioPageViewModel).Unlock();
            }
        }

        private void backToMainMenuButton_Click(object sender, RoutedEventArgs e)
        {
            // A fresh start follows only a cancel that the workflow accepted.
            if (this.Workflow.Cancel())
            {
                this.Start();
            }
        }

        private void loadConfigurationFileButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens when the dialog is dismissed.
            if (DialogService.Instance.GetSelectedConfigurationFilePath(false, out string path))
            {
                if (path == null)
                {
                    // This means that StartedFromConfigurationFile is set to true,
                    // but no configurationfile will be opened, so we need a new workflow
                    Workflow = new SydaRioWorkflow { Dispatcher = this.Dispatcher };
                }
                this.ReloadWorkflow(path);
            }
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The log folder is opened through the shell; any failure is shown in an error box
                // instead of being thrown.
                Process.Start(new ProcessStartInfo(Log.Instance.LogFilesFolderPath)
                {
                    UseShellExecute = true,
                    Verb = "open"
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), App.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void copyLogLink_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetDataObject(Log.Instance.LogFilesFolderPath);
        }

        private void copyLogEntries_Click(object sender, RoutedEventArgs e)
        {
            CopyLogEntries();
        }

        private static void CopyLogEntries()
        {
            // Only entries that pass the current filter and are selected are joined, one per line
            // using each entry's ToString. With none selected, the clipboard is left unchanged.
            var logText = string.Join(Environment.NewLine, Log.FilteredEntries.OfType<LogEntry>().Where(x => x.IsSelected));

            if (!string.IsNullOrEmpty(logText))
            {
                Clipboard.SetDataObject(logText);
            }
        }

        private void removeLogEntriesButton_Click(object sender, RoutedEventArgs e)
        {
            Log.ClearRecent();
        }

        private void saveLogEntriesButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save log entries",
                Filter = "Log files (*.log)|*.log|All files (*.*)|*.*"
            };

            // ShowDialog returns bool?, so a cancelled or closed dialog fails this test.
            if (saveFileDialog.ShowDialog(this) == true)
            {
                // When SaveEntries reports zero saved, because nothing is selected, the same file
                // is written again with every entry.
                if (Log.SaveEntries(saveFileDialog.FileName, x => x.IsSelected) == 0)
                {
                    Log.SaveEntries(saveFileDialog.FileName, x => true);
                }
            }
        }

        private void logEntriesListBox_KeyUp(object sender, KeyEventArgs e)
        {
            // Ctrl+C on the list box copies the selected entries, like the copy button.
            if (e.Key == Key.C && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                copyLogEntries_Click(sender, e);
            }
        }

        /// <summary>
        /// Prefixes matched with StartsWith against each command-line argument.
        /// </summary>
        private static readonly string ExtraLogParameter = "/extralog=";
        private static readonly string UserLicenseUsageReportPathParameter = "/licensereport=";

        /// <summary>
        /// Always executable, so CanExecuteChanged never needs raising; the empty default handler
        /// keeps the event non-null.
        /// </summary>
        private class MyCopyEntriesCommand : ICommand
        {
            public bool CanExecute(object parameter)
            {
                return true;
            }

            public event EventHandler CanExecuteChanged = (a, b) => { };

            public void Execute(object parameter)
            {
                MainWindow.CopyLogEntries();
            }
        }

        public ICommand CopyEntriesCommand { get; set; }

        /// <summary>
        /// While true, the view is left where it is as entries arrive. While false, the offset is
        /// moved by the growth, so the entries being read stay in place.
        /// </summary>
        private bool _autoScroll = true;

        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.Source is ScrollViewer sc)
            {
                if (e.ExtentHeightChange == 0)
                {   // Content unchanged : user scroll event
                    if (sc.VerticalOffset == 0)
                    {
                        // Set auto scroll mode
                        _autoScroll = true;
                    }
                    else if (sc.VerticalOffset > 0)
                    {
                        // Unset auto scroll mode
                        _autoScroll = false;
                    }
                }

                // For example, at offset 120, 30 pixels of new content move the offset to 150, so
                // the visible entries do not shift.
                if (sc != null && !_autoScroll && e.ExtentHeightChange != 0)
                {
                    sc.ScrollToVerticalOffset(sc.VerticalOffset + e.ExtentHeightChange);
                }
            }
        }

        /// <summary>
        /// Depth-first search that returns the first element of exactly the given type, excluding
        /// subclasses. Templates are applied on the way down so template children exist even before
        /// the window is shown.
        /// </summary>
        public static Visual GetDescendantByType(Visual element, Type type)
        {
            if (element == null) return null;
            if (element.GetType() == type) return element;
            Visual foundElement = null;
            if (element is FrameworkElement)
            {
                (element as FrameworkElement).ApplyTemplate();
            }
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                Visual visual = VisualTreeHelper.GetChild(element, i) as Visual;
                foundElement = GetDescendantByType(visual, type);
                if (foundElement != null)
                    break;
            }
            return foundElement;
        }

        private void configureLogDirectory_Click(object sender, RoutedEventArgs e)
        {
            // The browser opens at the current log folder; the new folder takes effect only when
            // the dialog returns true.
            var folderBrowser2 = new FolderBrowser2();
            folderBrowser2.DirectoryPath = Log.Instance.LogFilesFolderPath;
            if (folderBrowser2.ShowDialog(null))
            {
                Log.Instance.LogFilesFolderPath = folderBrowser2.DirectoryPath;
            }
        }
    }
}
