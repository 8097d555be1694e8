/*
 * Shows or hides the minimize and maximize boxes of a WPF window: it reads the native window style
 * with GetWindowLong, sets or clears the two style bits and writes the style back with
 * SetWindowLong.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace FunctionBlockDesigner
{
    public class Win32
    {
        public const int MaximizeBox = 0x00010000; //Maximize Box ON 
        public const int MinimizeBox = 0x00020000;  // Minimize Box ON
        /// <summary>
        /// Index that GetWindowLong and SetWindowLong use for the window style.
        /// </summary>
        public const int WindowStyle = -16;


        [DllImport("user32.dll")]
        internal static extern int GetWindowLong(IntPtr hWnd, int index);

        [DllImport("user32.dll")]
        internal static extern int SetWindowLong(
            IntPtr hWnd, int index, int newLong);

        public static void UpdateMinimizeMaximizeBoxes(Window window, bool bShowMinimizeBox, bool bShowMaximizeBox)
        {
            IntPtr windowHandle = new WindowInteropHelper(window).Handle;
            // The handle stays zero until the native window exists; in that case nothing changes.
            if (windowHandle != IntPtr.Zero)
            {
                int style = GetWindowLong(windowHandle, WindowStyle);
                // Each box is shown or removed according to its bool argument.
                style = bShowMaximizeBox ? style | MaximizeBox : style & ~MaximizeBox;
                style = bShowMinimizeBox ? style | MinimizeBox : style & ~MinimizeBox;
                SetWindowLong(windowHandle, WindowStyle, style);
            }
        }
    }
}
