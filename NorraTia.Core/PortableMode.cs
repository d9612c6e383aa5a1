/*
 * Decides once, then caches, whether the program runs from a removable drive, judging by the drive
 * that holds its base directory, and picks a matching description string.
 */
using System;
using System.IO;
using App.Resources;

namespace NorraTia;

public static class PortableMode
{
    private static bool? _isPortable;
    public static bool IsPortable => _isPortable ??= Detect();
    public static string DriveDescription => IsPortable
        ? StringTable.GetString506()
        : StringTable.GetString505();

    private static bool Detect()
    {
        // Any exception while reading the drive also counts as not portable.
        try
        {
            var root = Path.GetPathRoot(AppContext.BaseDirectory);
            if (string.IsNullOrEmpty(root)) return false;
            var info = new DriveInfo(root);
            return info.DriveType == DriveType.Removable;
        }
        catch
        {
            return false;
        }
    }
}
