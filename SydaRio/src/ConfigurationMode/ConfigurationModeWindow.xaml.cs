using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using SydaRio.ViewModels;
using SydaRio.Workflow;

namespace SydaRio.ConfigurationMode
{
    /// <summary>
    /// The wizard offline (started with /config): each page writes its choices into the loaded
    /// configuration instead of working on controllers, entries can be locked, and the
    /// configuration is saved as a file.
    /// </summary>
    public partial class ConfigurationModeWindow : Window
    {
        public ConfigurationModeWindow()
        {
            SydaRioPageViewModel.IsOffline = true;

            InitializeComponent();

            // Keeps the frame's journal empty, so going back happens only through the workflow.
            mainFrame.Navigated += (s, e) => mainFrame.NavigationService.RemoveBackEntry();

            // The first argument naming an existing file is the configuration to edit.
            string path = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault(a => File.Exists(a));
            if (string.IsNullOrEmpty(path))
            {
                DialogService.Instance.GetSelectedConfigurationFilePath(true, out path);
            }
            Load(path);
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            DialogService.Instance = new DialogService(this.Dispatcher);
        }

        private SydaRioWorkflow Workflow { get; set; }

        private string FilePath { get; set; }

        /// <summary>
        /// A new workflow on the configuration at path; without one, on an empty configuration.
        /// </summary>
        private void Load(string path)
        {
            if (this.Workflow != null)
            {
                this.Workflow.PropertyChanged -= this.Workflow_PropertyChanged;
            }

            this.Workflow = new SydaRioWorkflow() { Dispatcher = this.Dispatcher };
            this.Workflow.StartedFromConfigurationFile = this.Workflow.ReloadPackage(path) && !string.IsNullOrEmpty(path);
            // A packed configuration (zip) is saved as a plain configuration file elsewhere.
            this.FilePath = this.Workflow.StartedFromConfigurationFile && !this.Workflow.Data.Package.IsZip ? path : null;
            filePathTextBlock.Text = this.FilePath ?? "";
            this.Workflow.Init();

            this.DataContext = this.Workflow;
            this.Workflow.PropertyChanged += this.Workflow_PropertyChanged;
            this.Workflow.Begin();
        }

        private void Workflow_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentPage")
            {
                mainFrame.NavigationService.Content = this.Workflow.CurrentPage;
                configurationEntriesListBox.ItemsSource = (this.Workflow.CurrentModel as SydaRioPageViewModel)?.GetConfigurationEntries().ToList();
            }
        }

        private void backButton_Click(object sender, RoutedEventArgs e)
        {
            this.Workflow.GoBack();
        }

        private void nextButton_Click(object sender, RoutedEventArgs e)
        {
            this.Workflow.GoNext();
        }

        private void mainMenuButton_Click(object sender, RoutedEventArgs e)
        {
            this.Workflow.CurrentModel.CommitSelections();
            this.Workflow.Begin();
        }

        private void openButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Configuration files (*.cfg;*.wupload;*.appload)|*.cfg;*.wupload;*.appload|All files (*.*)|*.*"
            };
            if (dialog.ShowDialog(this) == true)
            {
                Load(dialog.FileName);
            }
        }

        private void saveButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.FilePath == null)
            {
                saveAsButton_Click(sender, e);
                return;
            }
            Save(this.FilePath);
        }

        private void saveAsButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Filter = "Configuration files (*.cfg)|*.cfg|All files (*.*)|*.*",
                DefaultExt = ".cfg"
            };
            if (dialog.ShowDialog(this) == true)
            {
                Save(dialog.FileName);
                this.FilePath = dialog.FileName;
                filePathTextBlock.Text = this.FilePath;
            }
        }

        /// <summary>
        /// The open page writes its choices first, so they are part of the saved file.
        /// </summary>
        private void Save(string path)
        {
            try
            {
                this.Workflow.CurrentModel.CommitSelections();
                this.Workflow.Data.Configuration.Save(path);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, App.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
