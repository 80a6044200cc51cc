/*
 * A one-way WPF value converter that turns a TreeViewItem into a left margin of Length times the
 * item's nesting depth. Depth is counted by walking up the visual tree through enclosing
 * TreeViewItems.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace SydaRio.ViewModels.FileSystem
{
    public class LeftMarginMultiplierConverter : IValueConverter
    {
        public double Length { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            TreeViewItem item = value as TreeViewItem;
            if (item == null)
            {
                // Any value that is not a TreeViewItem gets a zero margin.
                return new Thickness(0);
            }
            // Example: with Length 19, an item two levels below the top gets Thickness(38,0,0,0).
            return new Thickness(Length * GetDepth(item), 0, 0, 0);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        private static int GetDepth(TreeViewItem item)
        {
            TreeViewItem parent;
            // The loop body returns on its first pass, so it acts as an if. Depth is the recursive
            // count of TreeViewItem ancestors, which is 0 for top-level items.
            while ((parent = GetParent(item)) != null)
            {
                return GetDepth(parent) + 1;
            }
            return 0;
        }

        private static TreeViewItem GetParent(TreeViewItem item)
        {
            DependencyObject parent = VisualTreeHelper.GetParent(item);

            // Intermediate visuals are skipped. Reaching the TreeView yields null from the
            // as-cast, which ends the count at the top level.
            while (parent != null && !(parent is TreeViewItem || parent is TreeView))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            return parent as TreeViewItem;
        }
    }
}
