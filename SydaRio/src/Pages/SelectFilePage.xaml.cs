/*
 * Links a directory tree and a list of a directory's contents to a SelectFileViewModel, handling
 * folder create, rename and delete and keeping selected items scrolled into view. The _renaming
 * field holds the item being edited and stops keyboard and mouse handlers from acting during an
 * edit. To find a FileObject's tree node, the code walks its parent chain and then matches each
 * level from the root downward. When the DataContext changes, the PropertyChanged subscription
 * moves to the new view model, and scroll work is queued on the page dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SydaRio.ViewModels.FileSystem;
using SydaRio.Communication;
using SydaRio.ViewModels;
using ListBox = System.Windows.Controls.ListBox;

namespace SydaRio.Pages
{
    public partial class SelectFilePage
    {
        public SelectFilePage()
        {
            InitializeComponent();
            // Hands the page's UI dispatcher to FileSystemModel.
            FileSystemModel.Dispatcher = Dispatcher;
        }

        private void ComboBox_KeyDown(object sender, KeyEventArgs e)
        {
            var viewModel = DataContext as SelectFileViewModel;
            if (e.Key.Equals(Key.Return))
            {
                viewModel.ApplyCombobox();
                // After the combo box text is applied, the node of the first selected item is
                // brought into view if a container for it exists.
                var container = GetContainerForItem(viewModel.Model.SelectedItems.FirstOrDefault());
                container?.BringIntoView();
            }
        }

        /// <summary>
        /// Pushes the item and its ancestors on a stack, then pops them root-first and matches each
        /// one among the containers of the level above. Returns the deepest node it found: if a
        /// level's container isn't generated, its ancestor is returned, and null if even the root
        /// isn't found. E.g. for root R, folder a and file b, the pops give R, a, b; if b has no
        /// container yet, a's node is returned.
        /// </summary>
        private TreeViewItem GetContainerForItem(FileObject item)
        {
            if (item == null) return null;
            var itemStack = new Stack<FileObject>();
            while (item != null)
            {
                itemStack.Push(item);
                item = item.Parent;
            }
            item = itemStack.Pop();
            var viewModel = DataContext as SelectFileViewModel;
            var parent = GetChildItem(fileSystemTreeView.ItemContainerGenerator, viewModel.RootItems.Count, item);
            if (parent != null) {
                while(item != null && itemStack.Count > 0) {
                    var child = GetChildItem(parent.ItemContainerGenerator, parent.Items.Count, item = itemStack.Pop());
                    if (child == null) break;
                    parent = child;
                }
            }
            return parent;
        }

        private TreeViewItem GetChildItem(ItemContainerGenerator parent, int count, FileObject file)
        {
            // ContainerFromIndex returns null for items without a generated container, such as
            // children of a collapsed node, and OfType drops those; matching uses File == file.
            return Enumerable.Range(0, count).Select(i => parent.ContainerFromIndex(i))
                .OfType<TreeViewItem>().Where(tvi => (tvi.DataContext as FileSystemTreeViewItem).File == file).FirstOrDefault();
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as SelectFileViewModel).RefreshFileView();
        }

        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as SelectFileViewModel).Skip();
        }

        private void CancelBackgroundButton_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as SelectFileViewModel).CancelBackgroundAction();
        }

        private void fileSystemTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            (DataContext as SelectFileViewModel).SelectedDirectory = e.NewValue as FileSystemTreeViewItem;
        }

        private void CreateFolder_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as SelectFileViewModel;
            if (viewModel.CanCreateFolder)
            {
                var folderItem = viewModel.CreateFolder();
                if (folderItem != null)
                {
                    // The list's current selection is scrolled into view before the new folder
                    // goes into rename mode.
                    fileSystemListView.ScrollIntoView(fileSystemListView.SelectedItem);
                    folderItem.StartRenaming();
                    // Recorded so that Enter, Escape or focus loss can end the edit.
                    _renaming = folderItem;
                }
            }
        }

        /// <summary>
        /// Item whose name is being edited, or null. While set, it blocks F2, list Delete and
        /// Enter, tree double clicks and Space toggling.
        /// </summary>
        FileSystemTreeViewItem _renaming;

        private void RenameFolder_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as SelectFileViewModel;
            if (_renaming == null && viewModel.CanRenameFolder)
            {
                // The clicked menu item's DataContext is the folder to rename.
                var folder = (sender as MenuItem).DataContext as FileSystemTreeViewItem;
                folder.StartRenaming();
                _renaming = folder;
            }
        }

        private void DeleteFolder_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as SelectFileViewModel;
            if (viewModel.CanDeleteFolder)
            {
                viewModel.DeleteFolder();
            }
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (_renaming != null)
            {
                if (e.Key == Key.Enter || e.Key == Key.Return)
                {
                    (sender as TextBox).GetBindingExpression(TextBox.TextProperty).UpdateSource();
                    e.Handled = true;
                    // Cleared here so the LostFocus that follows finds no rename and doesn't
                    // cancel the name that was just committed.
                    _renaming = null;
                }
                else if (e.Key == Key.Escape)
                {
                    // Escape drops the edit without writing the text back.
                    _renaming.CancelRenaming();
                    _renaming = null;
                }
            }
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Losing focus while still renaming cancels the edit; after Enter, _renaming is
            // already null, so the committed name stays.
            if (_renaming != null)
            {
                _renaming.CancelRenaming();
                _renaming = null;
            }
        }

        private void editingTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).SelectAll();
        }

        private void ListView_KeyDown(object sender, KeyEventArgs e)
        {
            var viewModel = DataContext as SelectFileViewModel;
            // Each key is checked in its own if; F2 and Delete act only on a selected entry and
            // only when no rename is in progress.
            if (e.Key == Key.F2 && _renaming == null && viewModel.CanRenameFolder && viewModel.SelectedContentItem != null)
            {
                viewModel.SelectedContentItem.StartRenaming();
                _renaming = viewModel.SelectedContentItem;
            }
            if (e.Key == Key.Delete && _renaming == null && viewModel.CanDeleteFolder && viewModel.SelectedContentItem != null)
            {
                viewModel.DeleteFolder();
            }
            // Enter on a directory entry expands the current tree directory and marks the entry
            // selected; a null IsDirectory counts as not a directory.
            if (_renaming == null && (e.Key == Key.Return || e.Key == Key.Enter))
            {
                if ((viewModel.SelectedContentItem != null) && (viewModel.SelectedContentItem.File != null))
                {
                    if (viewModel.SelectedContentItem.File.IsDirectory ?? false)
                    {
                        viewModel.SelectedDirectory.IsExpanded = true;
                        viewModel.SelectedContentItem.IsSelected = true;
                    }
                }
            }
        }

        private void TreeItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var viewModel = DataContext as SelectFileViewModel;
            if (_renaming == null && e.ChangedButton == MouseButton.Left)
            {
                var folder = (sender as FrameworkElement).DataContext as FileSystemTreeViewItem;
                // A null IsDirectory is treated as a file, so the double click is ignored.
                if (folder.File.IsDirectory ?? false)
                {
                    viewModel.SelectedDirectory.IsExpanded = true;
                    folder.IsSelected = true;
                }
            }
        }

        private void ListView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var viewModel = DataContext as SelectFileViewModel;
            // In the preview phase, Space toggles the selection flag of each entry highlighted in
            // the list of the current directory. Handled stops the list's own Space handling.
            if (e.Key == Key.Space && viewModel.SelectedDirectory != null && _renaming == null)
            {
                foreach (var selectedFile in viewModel.SelectedDirectory.Children.Where(x => x.IsSelectedInList))
                {
                    selectedFile.File.IsSelected = !selectedFile.File.IsSelected;
                }
                e.Handled = true;
            }
        }

        private void RemoveSelection_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as SelectFileViewModel).RemoveSelection();
        }

        private void Page_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The old view model is unsubscribed first, so a replaced model no longer drives
            // scrolling on this page.
            if (e.OldValue != e.NewValue)
            {
                if (e.OldValue is SelectFileViewModel)
                {
                    (e.OldValue as SelectFileViewModel).PropertyChanged -= viewModel_PropertyChanged;
                }
                if (e.NewValue is SelectFileViewModel)
                {
                    (e.NewValue as SelectFileViewModel).PropertyChanged += viewModel_PropertyChanged;
                    // Forces a layout pass so the list's items exist before ScrollIntoView looks
                    // for the selected entry.
                    fileSystemListView.UpdateLayout();
                    var viewModel = DataContext as SelectFileViewModel;
                    if (viewModel.SelectedContentItem != null) fileSystemListView.ScrollIntoView(viewModel.SelectedContentItem);
                }
            }
        }

        void viewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Queued on the page dispatcher, so it runs on the UI thread after the current work,
            // whichever thread raised the event.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var viewModel = DataContext as SelectFileViewModel;
                // Property names are compared as literal strings.
                if ((e.PropertyName == "SelectedContentItem") && (viewModel.SelectedContentItem != null))
                {
                    fileSystemListView.ScrollIntoView(viewModel.SelectedContentItem);
                }
                if ((e.PropertyName == "SelectedDirectory") && (viewModel.SelectedDirectory != null))
                {
                    var container = GetContainerForItem(viewModel.SelectedDirectory.File);
                    container?.BringIntoView();
                }
            }));
        }
    }
}
