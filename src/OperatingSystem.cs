/*
 * Reports which operating system the process runs on by asking RuntimeInformation about the
 * Windows, macOS and Linux platforms.
 */
using System.Runtime.InteropServices;

namespace Platform
{
    public static class OperatingSystem
    {
        public static bool IsWindows() => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        public static bool IsMacOS() => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        public static bool IsLinux() => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
    }
}
