/*
 * Links add-in windows to the Revit main window: it builds handle wrappers usable as WinForms
 * owners, sets WPF window owners before showing, and raises a window to the front from any thread.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.UI;
using WinForms = System.Windows.Forms;

namespace BeldeVel.UI
{
    public static class RevitWindowHelper
    {
        public static RevitWindowHandle GetRevitWindow(UIApplication uiapp)
        {
            // A null application gives a wrapper around a zero handle.
            return new RevitWindowHandle(uiapp?.MainWindowHandle ?? IntPtr.Zero);
        }

        public static RevitWindowHandle GetRevitWindow(ExternalCommandData commandData)
        {
            return GetRevitWindow(commandData?.Application);
        }

        public static RevitWindowHandle GetRevitWindow()
        {
            // Uses the current process's main window instead of the Revit API handle.
            return new RevitWindowHandle(Process.GetCurrentProcess().MainWindowHandle);
        }

        public static void SetOwner(Window window, UIApplication uiapp)
        {
            if (window == null || uiapp == null)
            {
                return;
            }

            /*
             * Si la ventana ya está visible, cambiar Owner (WindowInteropHandle) puede provocar crash
             * nativo en Revit 2026 (ExecutionEngineException). Solo vincular antes de Show/ShowDialog.
             */
            if (window.IsVisible)
            {
                return;
            }

            // A zero handle means no owner is set and the window keeps its own startup location.
            IntPtr ownerHandle = uiapp.MainWindowHandle;
            if (ownerHandle == IntPtr.Zero)
            {
                return;
            }

            new WindowInteropHelper(window).Owner = ownerHandle;
            // Only the default Manual placement is switched to centring on Revit; an explicit
            // choice is kept.
            if (window.WindowStartupLocation == WindowStartupLocation.Manual)
            {
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
        }

        public static void BringToFront(Window window)
        {
            if (window == null)
            {
                return;
            }

            Action bring = () =>
            {
                if (window.WindowState == WindowState.Minimized)
                {
                    window.WindowState = WindowState.Normal;
                }

                // Setting Topmost and clearing it right after lifts the window above others
                // without keeping it pinned.
                window.Topmost = true;
                window.Activate();
                window.Topmost = false;
                window.Focus();
            };

            if (window.Dispatcher.CheckAccess())
            {
                bring();
                return;
            }

            // Invoke blocks the calling thread until the UI thread has run the action.
            window.Dispatcher.Invoke(bring);
        }

        public sealed class RevitWindowHandle : WinForms.IWin32Window
        {
            public RevitWindowHandle(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }

            /// <summary>
            /// A null wrapper converts to a zero handle instead of throwing.
            /// </summary>
            public static implicit operator IntPtr(RevitWindowHandle windowHandle)
            {
                return windowHandle?.Handle ?? IntPtr.Zero;
            }
        }
    }
}
