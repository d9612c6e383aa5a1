using System;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace NorraTia;

/// <summary>
/// The computer ID a license is issued for. Installed, it comes from the motherboard, so it
/// survives a Windows reinstall; portable, it comes from the USB stick NorraTia runs from, so
/// the license moves with the stick.
/// </summary>
public static class HardwareFingerprint
{
    public static bool IsPortable => PortableMode.IsPortable;

    public static string DriveDescription => PortableMode.DriveDescription;

    /// <summary>A hash of the hardware serials, as XXXX-XXXX-XXXX-XXXX-XXXX.</summary>
    public static string GetHardwareId()
    {
        // Installed, the baseboard serial and the product UUID are joined with "|", so an empty
        // reading still leaves the separator in the string.
        string source = IsPortable
            ? StickSerial()
            : Wmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber") + "|" +
              Wmi("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");
        // Hashes the machine name when every source came back empty. That includes the lone "|"
        // left by two empty WMI reads.
        if (source.Trim('|').Length == 0)
            source = Environment.MachineName;

        // SHA-256 gives 64 hex characters. Only the first 20 are used, so "0123456789ABCDEF0123…"
        // becomes 0123-4567-89AB-CDEF-0123.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
        return string.Join("-", hash.Substring(0, 4), hash.Substring(4, 4), hash.Substring(8, 4),
                           hash.Substring(12, 4), hash.Substring(16, 4));
    }

    /// <summary>The serial of the physical disk holding the drive NorraTia runs from.</summary>
    private static string StickSerial()
    {
        // The drive without its trailing backslash, e.g. "E:", which is the form
        // Win32_LogicalDisk.DeviceID takes.
        var drive = Path.GetPathRoot(AppContext.BaseDirectory)?.TrimEnd('\\');
        if (string.IsNullOrEmpty(drive))
            return "";
        var partition = Wmi("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + drive +
                            "'} WHERE AssocClass=Win32_LogicalDiskToPartition", "DeviceID");
        // There is no partition to follow to a physical disk, so the stick serial is "" and the
        // caller falls back.
        if (partition.Length == 0)
            return "";
        return Wmi("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partition +
                   "'} WHERE AssocClass=Win32_DiskDriveToDiskPartition", "SerialNumber");
    }

    /// <summary>The first non-empty value of a property a WMI query returns, or "".</summary>
    private static string Wmi(string query, string property)
    {
        // Any WMI failure, such as a bad query or a missing class, gives "" rather than an
        // exception.
        try
        {
            using var searcher = new ManagementObjectSearcher(query);
            foreach (ManagementBaseObject item in searcher.Get())
            {
                // Each returned object is disposed, including the one whose value is returned
                // early.
                using (item)
                {
                    var value = item[property]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(value))
                        return value;
                }
            }
        }
        catch { }
        return "";
    }
}
