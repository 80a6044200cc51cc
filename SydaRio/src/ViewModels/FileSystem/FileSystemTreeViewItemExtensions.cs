/*
 * Searches several root tree items in order and returns the first non-null result of each root's
 * own FindItemForPath. It returns null when nothing matches or the sequence is empty.
 */
using System.Collections.Generic;

namespace SydaRio.ViewModels.FileSystem
{
    public static class FileSystemTreeViewItemExtensions
    {
        public static FileSystemTreeViewItem FindItemForPath(this IEnumerable<FileSystemTreeViewItem> rootItems, string path)
        {
            foreach (FileSystemTreeViewItem child in rootItems)
            {
                FileSystemTreeViewItem foundItem = child.FindItemForPath(path);
                if (foundItem != null)
                {
                    return foundItem;
                }
            }
            return null;
        }
    }
}
