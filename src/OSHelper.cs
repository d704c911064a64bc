/*
 * Reports whether the current process runs on Windows or on macOS, checked again on each access.
 */
using System.Runtime.InteropServices;

public static class OSHelper
{
    public static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    public static bool IsMacOS => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
}
