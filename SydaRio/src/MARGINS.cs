/*
 * Turns a WPF Thickness into four integer margins, laid out field by field for native interop.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace SydaRio
{
    /// <summary>
    /// The frame margins DwmExtendFrameIntoClientArea takes, in pixels.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MARGINS
    {
        /// <summary>
        /// Sequential layout keeps the native Win32 MARGINS order of left, right, top and bottom,
        /// so reordering these fields would pass the margins to the wrong sides.
        /// </summary>
        public int cxLeftWidth;
        public int cxRightWidth;
        public int cyTopHeight;
        public int cyBottomHeight;

        public MARGINS(Thickness t)
        {
            // The cast truncates toward zero, so a Left of 2.7 gives 2 and -1.5 gives -1.
            cxLeftWidth = (int)t.Left;
            cxRightWidth = (int)t.Right;
            cyTopHeight = (int)t.Top;
            cyBottomHeight = (int)t.Bottom;
        }
    }
}
