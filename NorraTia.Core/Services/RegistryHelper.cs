/*
 * Thin wrappers over Microsoft.Win32 that take hive names as strings, so callers pass "HKLM" or a
 * full hive name beside a subkey path.
 */
using System;
using Microsoft.Win32;

namespace NorraTia.Services
{
    public static class RegistryHelper
    {
        public static RegistryKey Root(string name)
        {
            // Case-insensitive; null, HKEY_CURRENT_USER and any unrecognised name all fall to
            // CurrentUser.
            switch ((name ?? "").ToUpperInvariant())
            {
                case "HKEY_LOCAL_MACHINE": case "HKLM":
                    return Registry.LocalMachine;
                case "HKEY_CLASSES_ROOT": case "HKCR":
                    return Registry.ClassesRoot;
                case "HKEY_USERS": case "HKU":
                    return Registry.Users;
                default:
                    return Registry.CurrentUser;
            }
        }

        public static string FullPath(string root, string subPath)
        {
            // Only HKEY_LOCAL_MACHINE or HKLM give the machine prefix; every other name, HKCR and
            // HKU included, is written as HKEY_CURRENT_USER.
            var r = (root ?? "").ToUpperInvariant() is "HKEY_LOCAL_MACHINE" or "HKLM" ? "HKEY_LOCAL_MACHINE" : "HKEY_CURRENT_USER";
            return r + "\\" + subPath;
        }

        public static object Read(string root, string path, string valueName)
        {
            // Opened read-only; a missing key gives null.
            using (var k = Root(root).OpenSubKey(path, false))
                return k == null ? null : k.GetValue(valueName);
        }

        public static void Write(string root, string path, string valueName, object value)
        {
            using (var k = Root(root).CreateSubKey(path))
            {
                if (k == null) throw new InvalidOperationException("Could not create key: " + FullPath(root, path));
                // The value's type picks the kind: an int becomes a DWORD, null deletes the value,
                // anything else is stored as its ToString text, so true becomes the string "True".
                if (value is int) k.SetValue(valueName, (int)value, RegistryValueKind.DWord);
                else if (value == null) k.DeleteValue(valueName, false);
                else k.SetValue(valueName, value.ToString(), RegistryValueKind.String);
            }
        }

        public static void DeleteValue(string root, string path, string valueName)
        {
            // A missing key or value is not an error here.
            using (var k = Root(root).OpenSubKey(path, true))
                if (k != null) k.DeleteValue(valueName, false);
        }

        public static bool ValuesMatch(object current, object expected)
        {
            if (current == null && expected == null) return true;
            if (current == null || expected == null) return false;
            // Compares text forms ignoring case, so a stored DWORD 1 matches an expected 1 or "1".
            return string.Equals(current.ToString(), expected.ToString(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
