/*
 * Win32 imports for getting the console window handle of the current process and for checking
 * whether a window is visible.
 */
using System;
using System.Runtime.InteropServices;

namespace Platform.EntityFramework.Implementation
{
    internal static class PlatformInvoke
    {
        [DllImport("kernel32.dll", SetLastError = false)]
        public extern static IntPtr GetConsoleWindow();
        [DllImport("user32.dll", SetLastError = false)]
        public extern static bool IsWindowVisible(IntPtr hWnd);
    }
}
