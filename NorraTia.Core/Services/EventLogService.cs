/*
 * Reads the Windows System and Application event logs and turns what it finds into rows for
 * display or into blue-screen records. Query and GetBlueScreens both build an XPath filter through
 * BuildXPath, read newest first, and convert each record while it is still open. Message formats
 * each record's text, and BuildBsod pulls stop codes, parameters and dump paths out of that text
 * with regular expressions. GetCrashDumps and DescribeDumpSettings look at dump files on disk and
 * at the crash-dump registry settings. FormatBsodReport turns the BsodEvent list from
 * GetBlueScreens into plain text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using App.Resources;

namespace NorraTia.Services;

/// <summary>Windows Event Log access and BSOD / crash analysis.</summary>
public static class EventLogService
{
    /// <summary>Recent events in the main logs, optionally filtered.</summary>
    public static List<EventRow> Query(EventFilter filter, TimeSpan? window, int max = 500)
    {
        var logs = new[] { "System", "Application" };
        var rows = new List<EventRow>();

        foreach (var log in logs)
        {
            try
            {
                var query = new EventLogQuery(log, PathType.LogName, BuildXPath(filter, window));
                query.ReverseDirection = true; // newest first
                // Rows from earlier logs are already in the list, so the cap of max is counted
                // from this offset. Each log can add up to max rows: with max 500, up to 1000 rows
                // may be read in total.
                int first = rows.Count;
                using (var reader = new EventLogReader(query))
                {
                    EventRecord rec;
                    while (rows.Count - first < max && (rec = reader.ReadEvent()) != null)
                    {
                        // Each record is disposed as soon as its row is built, so open handles do
                        // not pile up while the reader walks a large log.
                        using (rec)
                        {
                            rows.Add(new EventRow
                            {
                                Time = rec.TimeCreated ?? DateTime.MinValue,
                                Level = LevelName(rec.Level),
                                Source = rec.ProviderName,
                                EventId = rec.Id,
                                LogName = log,
                                Message = Message(rec)
                            });
                        }
                    }
                }
            }
            catch
            {
                // Log not available or not readable.
            }
        }

        // Merges the logs by time and trims the merged list back to max, so the newest events from
        // both logs win.
        return rows.OrderByDescending(r => r.Time).Take(max).ToList();
    }

    private static string BuildXPath(EventFilter filter, TimeSpan? window)
    {
        var parts = new List<string>();

        // Any filter value without a case here adds no condition, so only the time window, if any,
        // limits the query.
        switch (filter)
        {
            case EventFilter.Errors:
                parts.Add("Level=1 or Level=2"); // critical + error
                break;
            case EventFilter.Warnings:
                parts.Add("Level=3");
                break;
            case EventFilter.Critical:
                parts.Add("Level=1");
                break;
            case EventFilter.ErrorsAndWarnings:
                parts.Add("Level=1 or Level=2 or Level=3");
                break;
            case EventFilter.Crashes:
                // Matches the three kinds of event that mark a crash: error reports from the
                // reporting provider, the event log's unexpected-shutdown entry, and
                // Kernel-Power's unclean-restart entry.
                parts.Add("(Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'] and (EventID=1001 or EventID=1000)) or (Provider[@Name='EventLog'] and EventID=6008) or (Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41)");
                break;
        }

        if (window.HasValue)
        {
            // The fraction is dropped by the cast. For example, a 24-hour window gives 86400000,
            // and the condition becomes timediff(@SystemTime) <= 86400000.
            long ms = (long)window.Value.TotalMilliseconds;
            parts.Add("TimeCreated[timediff(@SystemTime) <= " + ms + "]");
        }

        if (parts.Count == 0) return "*";
        // Each part is wrapped in parentheses so its inner "or" does not bind across the joining
        // "and". For example, Errors with a window gives *[System[(Level=1 or Level=2) and
        // (TimeCreated[...])]]. With no parts, "*" matches every event.
        return "*[System[" + string.Join(" and ", parts.Select(p => "(" + p + ")")) + "]]";
    }

    private static string LevelName(byte? level)
    {
        if (level == null) return "Information";
        switch (level) // 1=Critical 2=Error 3=Warning 4=Information 5=Verbose
        {
            case 1: return "Critical";
            case 2: return "Error";
            case 3: return "Warning";
            case 4: return "Information";
            case 5: return "Verbose";
        }
        // Level 0, and any value above 5, falls through to "Information", the same as a missing
        // level.
        return "Information";
    }

    private static string Message(EventRecord rec)
    {
        // Any exception gives an empty string, so one unreadable description does not stop the
        // read loops in Query or GetBlueScreens. A null description also becomes "", so callers
        // can call string methods on the result.
        try
        {
            return rec.FormatDescription() ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>Blue screen reports and unexpected shutdowns from the System log, one per crash.</summary>
    public static List<BsodEvent> GetBlueScreens(int daysBack = 365)
    {
        var found = new List<BsodEvent>();
        // The window is measured back from now. The default 365 days becomes 31,536,000,000 ms in
        // the XPath filter.
        var cutoff = TimeSpan.FromDays(daysBack);

        try
        {
            var query = new EventLogQuery("System", PathType.LogName, BuildXPath(EventFilter.Crashes, cutoff));
            query.ReverseDirection = true;
            using (var reader = new EventLogReader(query))
            {
                EventRecord rec;
                // No cap here: every matching event in the window is read.
                while ((rec = reader.ReadEvent()) != null)
                {
                    using (rec)
                    {
                        var msg = Message(rec);
                        // An event with id 1001 is dropped only when its provider is not the
                        // error-reporting one and its text lacks "bug check". Every other matched
                        // event is kept.
                        bool skip = rec.Id == 1001
                                    && !string.Equals(rec.ProviderName, "Microsoft-Windows-WER-SystemErrorReporting", StringComparison.OrdinalIgnoreCase)
                                    && !msg.Contains("bug check");
                        if (skip) continue;
                        found.Add(BuildBsod(rec.TimeCreated ?? DateTime.MinValue, rec.ProviderName, rec.Id, msg));
                    }
                }
            }
        }
        catch
        {
            // Log not available or not readable.
        }

        // Events already collected before an exception are still de-duplicated and returned.
        var unique = new List<BsodEvent>();
        foreach (var e in found.OrderByDescending(r => r.Time))
        {
            // The list is walked newest first, so in each cluster the newest event is kept. An
            // event is dropped only if a kept one lies within 5 minutes. For example, at 10:07,
            // 10:03 and 10:00, the 10:03 event is dropped (4 min) but 10:00 stays (7 min from
            // 10:07).
            if (!unique.Any(u => Math.Abs((u.Time - e.Time).TotalMinutes) < 5)) unique.Add(e);
        }
        return unique;
    }

    private static BsodEvent BuildBsod(DateTime time, string source, int id, string msg)
    {
        var e = new BsodEvent { Time = time, Source = source, RawMessage = msg };

        // A real bug-check event names the stop code directly.
        var m = Regex.Match(msg ?? "", @"0x[0-9A-F]{8,16}", RegexOptions.IgnoreCase);
        if (m.Success)
        {
            // Uppercasing also turns the prefix into "0X". The lookup still matches because the
            // name table ignores case. An unknown code leaves StopName null, and SearchTerm then
            // falls back to StopCode.
            e.StopCode = m.Value.ToUpperInvariant();
            e.StopName = StopCodeName(e.StopCode);
        }
        else if (id == 6008)
        {
            e.StopName = "Unexpected shutdown (previous crash or power loss)";
        }
        else if (id == 41)
        {
            e.StopName = "Kernel power loss (unexpected shutdown)";
        }

        // Needs at least 10 hex digits, so an 8-digit stop code such as 0x0000003B is not counted
        // as a parameter. Only the first four matches are kept. Text with no matches gives an
        // empty array, not null.
        e.Parameters = Regex.Matches(msg ?? "", @"0x[0-9A-F]{10,16}", RegexOptions.IgnoreCase).Select(x => x.Value).Take(4).ToArray();

        // Matches a drive letter, a colon and a backslash, followed by any text on the same line
        // that ends in .dmp, for example C:\Windows\MEMORY.DMP.
        var dump = Regex.Match(msg ?? "", @"[A-Z]:\\[^\r\n]+\.dmp", RegexOptions.IgnoreCase);
        if (dump.Success) e.DumpFile = dump.Value;

        return e;
    }

    /// <summary>A short descriptive name for a bug check code, or null if unknown.</summary>
    public static string StopCodeName(string code)
    {
        string name;
        // A null code is looked up as "" and finds nothing, so null is returned instead of
        // throwing.
        if (!StopCodeNames.TryGetValue(code ?? "", out name)) return null;
        return name;
    }

    // Common bug check codes.
    private static readonly Dictionary<string, string> StopCodeNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "0x0000000A", "IRQL_NOT_LESS_OR_EQUAL" },
        { "0x00000024", "NTFS_FILE_SYSTEM" },
        { "0x0000003B", "SYSTEM_SERVICE_EXCEPTION" },
        { "0x00000050", "PAGE_FAULT_IN_NONPAGED_AREA" },
        { "0x0000007E", "SYSTEM_THREAD_EXCEPTION_NOT_HANDLED" },
        { "0x0000009F", "DRIVER_POWER_STATE_FAILURE" },
        { "0x000000D1", "DRIVER_IRQL_NOT_LESS_OR_EQUAL" },
        { "0x000000EF", "CRITICAL_PROCESS_DIED" },
        { "0x00000116", "VIDEO_TDR_FAILURE" },
        { "0x00000133", "DPC_WATCHDOG_VIOLATION" },
        { "0x00000139", "KERNEL_SECURITY_CHECK_FAILURE" },
        { "0x0000013A", "KERNEL_MODE_HEAP_CORRUPTION" },
        { "0x0000013B", "PASSIVE_INTERRUPT_ERROR" },
        { "0x00000154", "UNEXPECTED_STORE_EXCEPTION" },
        { "0x0000015A", "STATUS_SYSTEM_THREAD_EXCEPTION_NOT_HANDLED_M" },
        { "0x0000019C", "WORKER_THREAD_RETURNED_WITH_BAD_IO_FLAGS" },
        { "0x000001BD", "KERNEL_RELEASE_ERESOURCE_LOCK_HELD" },
        { "0x000001D0", "DRIVER_RANGE_TYPE_ALREADY_VALID" },
        { "0x000001E1", "SPECIAL_POOL_DETECTED_MEMORY_CORRUPTION" },
        { "0x00000668", "STATUS_GRAPHICS_CDD5_DRIVER_ERROR" },
        { "0x0000026F", "GPIO_SEQUENCE_ERROR / driver fault (0:0)" },
        { "0xC0000005", "ACCESS_VIOLATION (usually a driver or user-mode crash)" }
    };

    /// <summary>Crash dump (*.dmp) files found in the standard Windows locations.</summary>
    public static List<CrashDump> GetCrashDumps()
    {
        var results = new List<CrashDump>();
        // Falls back to the usual Windows folder when the SystemRoot variable is not set.
        var windir = Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows";

        try
        {
            var minidump = System.IO.Path.Combine(windir, "Minidump");
            if (System.IO.Directory.Exists(minidump))
            {
                // AttributesToSkip = 0 also lists hidden and system files, which the default
                // options would skip.
                foreach (var f in System.IO.Directory.GetFiles(minidump, "*.dmp", new System.IO.EnumerationOptions { AttributesToSkip = 0 }))
                {
                    // A per-file try means one unreadable file is skipped without losing the
                    // others.
                    try
                    {
                        var fi = new System.IO.FileInfo(f);
                        // Created is filled from the last write time, not the creation time.
                        results.Add(new CrashDump { Path = fi.FullName, Name = fi.Name, Size = fi.Length, Created = fi.LastWriteTime });
                    }
                    catch { }
                }
            }

            var memory = System.IO.Path.Combine(windir, "MEMORY.DMP");
            // This check sits outside the per-file try. If it fails, the outer catch keeps any
            // minidumps already added.
            if (System.IO.File.Exists(memory))
            {
                var fi = new System.IO.FileInfo(memory);
                results.Add(new CrashDump { Path = fi.FullName, Name = fi.Name, Size = fi.Length, Created = fi.LastWriteTime });
            }
        }
        catch
        {
            // Nothing available.
        }

        // Newest first, with at most 50 dumps returned.
        return results.OrderByDescending(d => d.Created).Take(50).ToList();
    }

    /// <summary>How Windows is configured to record crash dumps: the dump type and whether an existing dump is overwritten.</summary>
    public static string DescribeDumpSettings()
    {
        try
        {
            var kind = RegistryHelper.Read(StringTable.LookupString364(), @"SYSTEM\CurrentControlSet\Control\CrashControl", "CrashDumpEnabled");
            var overwrite = RegistryHelper.Read(StringTable.LookupString364(), @"SYSTEM\CurrentControlSet\Control\CrashControl", "Overwrite");
            string k;
            // A missing value maps to -1 and so reads as "Unknown". A value Convert.ToInt32 cannot
            // handle throws and gives "Unavailable".
            switch (kind == null ? -1 : Convert.ToInt32(kind))
            {
                case 0: k = "Disabled (no dump written)"; break;
                case 1: k = "Complete memory dump"; break;
                case 2: k = "Kernel memory dump"; break;
                case 3: k = "Small memory dump (minidump)"; break;
                case 7: k = "Automatic"; break;
                default: k = "Unknown"; break;
            }
            // Only a value of exactly 1 counts as overwrite. A missing value counts as keeping the
            // dump.
            bool o = overwrite != null && Convert.ToInt32(overwrite) == 1;
            return k + (o ? ", overwrite existing dump (single MEMORY.DMP)" : ", keeps the existing dump (not overwritten)");
        }
        catch
        {
            return "Unavailable";
        }
    }

    /// <summary>Compact text report of BSOD events, useful to paste into a search.</summary>
    public static string FormatBsodReport(IEnumerable<BsodEvent> events)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Blue screens detected by NorraTia Power Task");
        sb.AppendLine(OsInfo.FullVersionString);
        sb.AppendLine(DateTime.Now.ToString("g", CultureInfo.CurrentCulture));
        sb.AppendLine();
        foreach (var e in events)
        {
            // An event without a stop name is shown as "Unexpected restart". The code text is
            // added only when a stop code was found.
            sb.AppendLine(e.Time.ToString("g") + "  " + (e.StopName ?? "Unexpected restart")
                + (e.StopCode != null ? StringTable.StopCodeOpening() + e.StopCode + StringTable.GetString596() : ""));
            if (e.Parameters != null && e.Parameters.Length > 0)
                sb.AppendLine("  Parameters: " + string.Join(" ", e.Parameters));
            if (!string.IsNullOrEmpty(e.DumpFile))
                sb.AppendLine("  Dump: " + e.DumpFile);
            sb.AppendLine("  Search: " + e.SearchTerm);
            sb.AppendLine();
        }
        return sb.ToString();
    }
}
