/*
 * Lists the ready fixed drives with their size, file system and media type, and runs the Windows
 * optimizer on them. GetFixedDrives first asks the Storage WMI classes for each letter's media
 * type and then reads DriveInfo. Optimize uses that type to choose between TRIM and
 * defragmentation. The scheduled optimize task is read by parsing the XML that schtasks prints and
 * is changed with schtasks /Change. Failures while reading drives or media types are swallowed,
 * the task query throws, and the defrag calls only log their exit codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Text.RegularExpressions;

namespace NorraTia.Services;

/// <summary>A fixed drive with its size and the kind of disk it sits on.</summary>
public sealed class DriveEntry
{
    /// <summary>"C:", without the backslash.</summary>
    public string Letter { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>"SSD", "HDD", "SCM" or "Unknown".</summary>
    public string MediaType { get; set; } = "Unknown";
    public string FileSystem { get; set; } = "";
    public long TotalBytes { get; set; }
    public long FreeBytes { get; set; }
    public long UsedBytes => TotalBytes - FreeBytes;
    /// <summary>
    /// The percentage of the total that is in use: 250 GB used of 500 GB gives 50, and a drive that
    /// reports zero size gives 0 instead of dividing by zero.
    /// </summary>
    public double UsedPercent => TotalBytes > 0 ? UsedBytes * 100.0 / TotalBytes : 0;
    /// <summary>
    /// Only "SSD" counts here, so SCM and Unknown drives take the defragmentation path in Optimize.
    /// </summary>
    public bool IsSsd => MediaType == "SSD";
}

/// <summary>Fixed drives, defrag / TRIM through defrag.exe, and the Windows scheduled optimize task.</summary>
public static class DiskService
{
    private const string ScheduledTask = @"\Microsoft\Windows\Defrag\ScheduledDefrag";
    /// <summary>
    /// Half an hour, which is 1,800,000 ms.
    /// </summary>
    private const int AnalyzeTimeoutMs = 30 * 60 * 1000;
    /// <summary>
    /// Twelve hours, which is 43,200,000 ms and still fits in an int.
    /// </summary>
    private const int OptimizeTimeoutMs = 12 * 60 * 60 * 1000;

    public static List<DriveEntry> GetFixedDrives()
    {
        var media = MediaTypesByLetter();
        var drives = new List<DriveEntry>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                // An exception from a drive that cannot be read is swallowed, so that drive is
                // left out and the rest are still listed.
                if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                // Turns "C:\" into "C:" here, and into "C" for the media lookup, to match the keys
                // MediaTypesByLetter builds.
                var letter = d.Name.TrimEnd('\\');
                drives.Add(new DriveEntry
                {
                    Letter = letter,
                    Label = d.VolumeLabel,
                    FileSystem = d.DriveFormat,
                    TotalBytes = d.TotalSize,
                    FreeBytes = d.TotalFreeSpace,
                    MediaType = media.TryGetValue(letter.TrimEnd(':'), out var type) ? type : "Unknown"
                });
            }
            catch { }
        }
        return drives;
    }

    /// <summary>Drive letter (no colon) → media type, from the Storage WMI classes: partition → disk number → physical disk.</summary>
    private static Dictionary<string, string> MediaTypesByLetter()
    {
        // The comparison ignores case, so a lower-case letter from WMI still matches.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            const string scope = @"root\Microsoft\Windows\Storage";
            var byDisk = new Dictionary<string, string>();
            // Keys each physical disk by its DeviceId as a string. MediaType 3, 4 and 5 map to
            // HDD, SSD and SCM, and any other value maps to Unknown.
            using (var s = new ManagementObjectSearcher(scope, "SELECT DeviceId, MediaType FROM MSFT_PhysicalDisk"))
                foreach (ManagementObject o in s.Get())
                    using (o)
                        byDisk[Convert.ToString(o["DeviceId"]) ?? ""] = Convert.ToInt32(o["MediaType"]) switch
                        {
                            3 => "HDD",
                            4 => "SSD",
                            5 => "SCM",
                            _ => "Unknown"
                        };
            // Turns each partition's DiskNumber into a string to match the DeviceId keys; a
            // partition on a disk not found above gets no entry.
            using (var s = new ManagementObjectSearcher(scope, "SELECT DriveLetter, DiskNumber FROM MSFT_Partition"))
                foreach (ManagementObject o in s.Get())
                    using (o)
                    {
                        var letter = Convert.ToChar(o["DriveLetter"]);
                        // A partition with no drive letter reports a null character and is
                        // skipped.
                        if (letter == '\0') continue;
                        if (byDisk.TryGetValue(Convert.ToString(o["DiskNumber"]) ?? "", out var type))
                            result[letter.ToString()] = type;
                    }
        }
        catch { }
        // A WMI failure keeps whatever was gathered so far, and any drive missing from the map
        // shows as Unknown.
        return result;
    }

    public static bool IsScheduledOptimizationOn()
    {
        // The XML form is the same in every display language; a disabled task says so in its Settings.
        var xml = ProcessRunner.RunAndCapture("schtasks.exe", "/Query /TN \"" + ScheduledTask + "\" /XML", 30000);
        // The lazy Singleline match takes the first Settings block, even across line breaks; empty
        // output from schtasks ends in the exception below.
        var settings = Regex.Match(xml, @"<Settings>.*?</Settings>", RegexOptions.Singleline);
        if (!settings.Success) throw new InvalidOperationException("Could not read the scheduled optimization task.");
        // The task counts as on unless Enabled is explicitly false, so a Settings block with no
        // Enabled element reads as on.
        return !Regex.IsMatch(settings.Value, @"<Enabled>\s*false\s*</Enabled>", RegexOptions.IgnoreCase);
    }

    public static void SetScheduledOptimization(bool on, Action<string> log)
    {
        // A failure here does not throw; the exit code only reaches the user through log.
        int code = ProcessRunner.Run("schtasks.exe", "/Change /TN \"" + ScheduledTask + "\" " + (on ? "/ENABLE" : "/DISABLE"), log, 30000);
        log(code == 0
            ? "Scheduled optimization is " + (on ? "on." : "off.")
            : "Could not change the scheduled optimization task (exit code " + code + "). This needs Administrator.");
    }

    /// <summary>Fragmentation report of one volume ("C:"), written to the log.</summary>
    public static void GetFragmentation(string letter, Action<string> log)
    {
        int code = ProcessRunner.Run("defrag.exe", letter + " /A /V", log, AnalyzeTimeoutMs);
        if (code != 0) log("defrag exited with code " + code + ".");
    }

    /// <summary>TRIM (retrim) for a solid-state drive, a full defragmentation for anything else.</summary>
    public static void Optimize(DriveEntry drive, Action<string> log)
    {
        log(drive.IsSsd ? "  Sending TRIM to " + drive.Letter : "  Defragmenting " + drive.Letter);
        // /L retrims and /D defragments; /V asks for verbose output.
        int code = ProcessRunner.Run("defrag.exe", drive.Letter + (drive.IsSsd ? " /L /V" : " /D /V"), log, OptimizeTimeoutMs);
        log(code == 0 ? "  " + drive.Letter + " optimized." : "  defrag exited with code " + code + ".");
    }
}
