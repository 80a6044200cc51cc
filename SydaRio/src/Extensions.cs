/*
 * Provides small helpers: appending a sequence to an observable collection, saving settings unless
 * the process was started with /logtemp, and extending a WPF window's glass frame into its client
 * area. The glass helper checks composition, makes the backgrounds transparent, scales the margins
 * to device pixels and reports success as a boolean.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Linq.Expressions;
using SydaRio.Properties;

namespace SydaRio
{
    public static class Extensions
    {
        public static void AddRange<T>(this ObservableCollection<T> self, IEnumerable<T> range) {
            // Items are added one at a time, so each addition raises its own change notification.
            foreach (var item in range) self.Add(item);
        }

        internal static void SaveUnlessLogTemp(this Settings self) {
            // The match is exact and case-sensitive, so "/LogTemp" still saves.
            if (!Environment.GetCommandLineArgs().Contains("/logtemp")) self.Save();
        }
    }

    public class GlassHelper
    {
        [DllImport("dwmapi.dll", EntryPoint = "DwmExtendFrameIntoClientArea", PreserveSig = false)]
        static extern void DwmExtendFrameIntoClientArea(IntPtr hwnd, ref MARGINS margins);

        [DllImport("dwmapi.dll", EntryPoint = "DwmIsCompositionEnabled", PreserveSig = false)]
        static extern bool DwmIsCompositionEnabled();

        public static bool ExtendGlassFrame(Window window, Thickness margin)
        {
            try
            {
                if (!DwmIsCompositionEnabled())
                    return false;

                IntPtr mainWindowPtr = new WindowInteropHelper(window).Handle;

                // The handle is zero until the window has a native handle; the catch below turns
                // this exception into false.
                if (mainWindowPtr == IntPtr.Zero)
                    throw new InvalidOperationException("The Window must be shown before extending glass.");

                window.Background = Brushes.Transparent;
                HwndSource.FromHwnd(mainWindowPtr).CompositionTarget.BackgroundColor = Colors.Transparent;

                using (var graphics = System.Drawing.Graphics.FromHwnd(mainWindowPtr))
                {
                    float dpiX = graphics.DpiX;
                    float dpiY = graphics.DpiY;

                    // Margins are in 96-DPI units; at 144 DPI, a left margin of 10 becomes 15
                    // pixels.
                    margin = new Thickness(margin.Left * (dpiX / 96), margin.Top * (dpiY / 96), margin.Right * (dpiX / 96), margin.Bottom * (dpiY / 96));

                    var margins = new MARGINS(margin);
                    DwmExtendFrameIntoClientArea(mainWindowPtr, ref margins);
                }

                return true;
            }
            catch (Exception)
            {
                // Any failure, including the exception thrown above, returns false.
                return false;
            }
        }
    }
}
