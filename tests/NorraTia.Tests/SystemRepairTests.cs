/*
 * Tests the event log, crash dump and service start type helpers, mostly by calling private static
 * methods through reflection with fixed inputs. A sample WER bugcheck message is parsed by
 * BuildBsod and the result is fed to FormatBsodReport, so parsing and report format are checked
 * together. BuildXPath is checked for its query text under each filter. The crash dump test points
 * SystemRoot at a temporary folder and restores it afterwards. The service tests check that start
 * type names compare correctly with the reset table and round-trip through the sc.exe start words.
 */
using System.Reflection;
using System.ServiceProcess;
using NorraTia.Services;

namespace NorraTia.Tests;

public class CrashEventTests
{
    // What WER-SystemErrorReporting 1001 writes after a bugcheck: lowercase hex, the dump path in capitals.
    private const string BugcheckMessage =
        "The computer has rebooted from a bugcheck.  The bugcheck was: 0x0000009f (0x0000000000000003, " +
        "0xffffe001a1b2c3d4, 0xfffff80012345678, 0x0000000000001e00). A dump was saved in: C:\\WINDOWS\\MEMORY.DMP. " +
        "Report Id: 8a1f2c3d-0b4e-4f6a-9c7d-2e5b1a0f9d38.";

    /// <summary>
    /// If the private method is renamed or removed, GetMethod returns null, and the null-forgiving
    /// call then fails with a NullReferenceException rather than an assertion message.
    /// </summary>
    private static T Private<T>(string name, params object?[] args) =>
        (T)typeof(EventLogService).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!;

    /// <summary>
    /// The inputs are fixed: an event time, the WER provider name, event ID 1001 and the sample
    /// message.
    /// </summary>
    private static BsodEvent Bugcheck() =>
        Private<BsodEvent>("BuildBsod", new DateTime(2026, 3, 2, 9, 15, 0), "Microsoft-Windows-WER-SystemErrorReporting", 1001, BugcheckMessage);

    [Fact]
    public void Bugcheck_message_gives_stop_code_all_four_parameters_and_dump()
    {
        var e = Bugcheck();

        // The stop code is expected fully upper-cased, including the X, while the four parameters
        // below keep the message's lowercase.
        Assert.Equal("0X0000009F", e.StopCode);
        Assert.Equal("DRIVER_POWER_STATE_FAILURE", e.StopName);
        // All four parameters are expected in order, with their leading zeros kept.
        Assert.Equal(new[] { "0x0000000000000003", "0xffffe001a1b2c3d4", "0xfffff80012345678", "0x0000000000001e00" }, e.Parameters);
        Assert.Equal("C:\\WINDOWS\\MEMORY.DMP", e.DumpFile);
    }

    [Fact]
    public void Copy_all_report_lists_each_crash_with_its_code_parameters_and_dump()
    {
        var report = EventLogService.FormatBsodReport(new[] { Bugcheck() });

        // Each crash is indented two spaces, with its name first and its code in parentheses at
        // the end of the line.
        Assert.Contains("  DRIVER_POWER_STATE_FAILURE (0X0000009F)" + Environment.NewLine, report);
        Assert.Contains("  Parameters: 0x0000000000000003 0xffffe001a1b2c3d4 0xfffff80012345678 0x0000000000001e00", report);
        Assert.Contains("  Dump: C:\\WINDOWS\\MEMORY.DMP", report);
    }

    [Fact]
    public void XPath_keeps_the_time_window_on_every_alternative()
    {
        var week = TimeSpan.FromDays(7);

        // Worked number: 7 days × 86,400 s × 1000 = 604,800,000 ms, which is the unit timediff
        // compares in.
        Assert.Equal("*[System[(Level=1 or Level=2) and (TimeCreated[timediff(@SystemTime) <= 604800000])]]",
            Private<string>("BuildXPath", EventFilter.Errors, week));
        // Level 3 is added for warnings on top of levels 1 and 2.
        Assert.Equal("*[System[(Level=1 or Level=2 or Level=3) and (TimeCreated[timediff(@SystemTime) <= 604800000])]]",
            Private<string>("BuildXPath", EventFilter.ErrorsAndWarnings, week));

        // 365 days × 86,400 s × 1000 = 31,536,000,000 ms.
        var crashes = Private<string>("BuildXPath", EventFilter.Crashes, (TimeSpan?)TimeSpan.FromDays(365));
        // The alternatives sit in one parenthesised group so the trailing "and" time clause
        // applies to all of them. XPath binds "and" tighter than "or", so without the parentheses
        // only the last alternative would be time-limited.
        Assert.StartsWith("*[System[((Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting']", crashes);
        Assert.EndsWith("EventID=41)) and (TimeCreated[timediff(@SystemTime) <= 31536000000])]]", crashes);
    }
}

/// <summary>
/// Sharing the "Environment" collection keeps xUnit from running this in parallel with other tests
/// that change process-wide state such as SystemRoot.
/// </summary>
[Collection("Environment")]
public class CrashDumpTests
{
    [Fact]
    public void Crash_dumps_are_found_in_Minidump_and_MEMORY_DMP_newest_first()
    {
        // A fresh GUID-named folder keeps runs from colliding; it serves as the Windows folder,
        // with its own Minidump subfolder.
        string root = Path.Combine(Path.GetTempPath(), "norratia-dumps-" + Guid.NewGuid().ToString("N"));
        string minidump = Path.Combine(root, "Minidump");
        Directory.CreateDirectory(minidump);
        // The value is saved so the finally block can put it back; restoring null removes the
        // variable.
        string? saved = Environment.GetEnvironmentVariable("SystemRoot");
        try
        {
            void Write(string path, int bytes, DateTime written)
            {
                File.WriteAllBytes(path, new byte[bytes]);
                // Write times are set explicitly because the ordering asserted below is by last
                // write time, not by creation order.
                File.SetLastWriteTime(path, written);
            }
            Write(Path.Combine(minidump, "030226-9875-01.dmp"), 300, new DateTime(2026, 3, 2));
            Write(Path.Combine(minidump, "011526-8125-01.dmp"), 200, new DateTime(2026, 1, 15));
            // This file has the newest time of all but is not a .dmp file, so it must not appear
            // in the list.
            Write(Path.Combine(minidump, "notes.txt"), 10, new DateTime(2026, 3, 5));
            // A full dump in the root folder itself, with a write time between those of the two
            // minidumps.
            Write(Path.Combine(root, "MEMORY.DMP"), 500, new DateTime(2026, 2, 10));
            Environment.SetEnvironmentVariable("SystemRoot", root);

            var dumps = EventLogService.GetCrashDumps();

            // The list runs newest first across both folders: the newest minidump, then the root
            // dump, then the oldest minidump.
            Assert.Equal(new[] { "030226-9875-01.dmp", "MEMORY.DMP", "011526-8125-01.dmp" }, dumps.Select(d => d.Name));
            // The sizes are the byte counts written above, which ties each entry to its own file.
            Assert.Equal(new long[] { 300, 500, 200 }, dumps.Select(d => d.Size));
            Assert.Equal(Path.Combine(root, "MEMORY.DMP"), dumps[1].Path);
        }
        finally
        {
            Environment.SetEnvironmentVariable("SystemRoot", saved);
            Directory.Delete(root, true);
        }
    }
}

public class ServiceStartTypeTests
{
    /// <summary>
    /// The raw result is returned so callers can cast it; a null return, such as an unmapped start
    /// type, passes through.
    /// </summary>
    private static object? Private(string name, params object?[] args) =>
        typeof(ServiceRepairService).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    private static string StartTypeName(ServiceStartMode mode, bool delayed) => (string)Private("StartTypeName", mode, delayed)!;

    /// <summary>
    /// Finds the service's recommended start type across all reset groups; First throws if the
    /// service is in none of them.
    /// </summary>
    private static string Recommended(string service) =>
        ServiceDefaults.GetResetGroups().Values.SelectMany(g => g).First(d => d.Name == service).DefaultStartupType;

    [Fact]
    public void Delayed_start_is_told_apart_from_automatic_when_compared_with_the_table()
    {
        var bits = new ServiceRow { Name = "BITS", RecommendedStartType = Recommended("BITS") };

        // The test expects BITS's table entry to match the delayed-start name, so plain Automatic
        // must count as a difference.
        bits.StartType = StartTypeName(ServiceStartMode.Automatic, true);
        Assert.False(bits.DiffersFromRecommended);

        bits.StartType = StartTypeName(ServiceStartMode.Automatic, false);
        Assert.True(bits.DiffersFromRecommended);

        var installer = new ServiceRow { Name = "msiserver", RecommendedStartType = Recommended("msiserver") };
        installer.StartType = StartTypeName(ServiceStartMode.Manual, false);
        // msiserver's table entry matches Manual, so disabling it must be flagged.
        Assert.False(installer.DiffersFromRecommended);
        installer.StartType = StartTypeName(ServiceStartMode.Disabled, false);
        Assert.True(installer.DiffersFromRecommended);

        // A row with no recommendation is not flagged, even when the service is disabled.
        Assert.False(new ServiceRow { StartType = "Disabled", RecommendedStartType = "" }.DiffersFromRecommended);
    }

    [Fact]
    public void Every_recommended_start_type_has_an_sc_exe_word_that_reads_back_the_same()
    {
        // Maps each sc.exe start word to the name StartTypeName produces for that mode, which is
        // what the app shows after reading the service back.
        var readBack = new Dictionary<string, string>
        {
            ["auto"] = StartTypeName(ServiceStartMode.Automatic, false),
            ["delayed-auto"] = StartTypeName(ServiceStartMode.Automatic, true),
            ["demand"] = StartTypeName(ServiceStartMode.Manual, false),
            ["disabled"] = StartTypeName(ServiceStartMode.Disabled, false),
        };

        foreach (var type in ServiceDefaults.GetResetGroups().Values.SelectMany(g => g).Select(d => d.DefaultStartupType).Distinct())
        {
            // A null result means ScStartType could not map the type, and the next line reports
            // which one.
            var sc = (string?)Private("ScStartType", type);
            Assert.True(sc != null, "no sc.exe start type for \"" + type + "\"");
            // Round trip: table word → sc.exe word → read-back name must give the table word
            // again, e.g. "Manual" → "demand" → "Manual".
            Assert.Equal(type, readBack[sc!]);
        }
        // In the reverse direction, each read-back name must map to the same sc.exe word, so
        // ScStartType must also accept the names StartTypeName returns.
        foreach (var (sc, word) in readBack)
            Assert.Equal(sc, Private("ScStartType", word));
    }
}
