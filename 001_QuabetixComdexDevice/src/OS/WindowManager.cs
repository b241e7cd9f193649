using System;
using System.Runtime.InteropServices;

namespace Quabetix.Comdex.OS
{
    /// <summary>
    /// The Windows calls used to find and hide another program's window.
    /// </summary>
    public static class WindowManager
    {
        [DllImport("user32.dll")]
        public static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr handle, int command);
    }
}
