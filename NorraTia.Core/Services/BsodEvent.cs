using System;

namespace NorraTia.Services;

/// <summary>A crash/BSOD event found in the Windows event log.</summary>
public sealed class BsodEvent
{
    public DateTime Time { get; set; }
    /// <summary>Raw stop code as found in the event message.</summary>
    public string StopCode { get; set; }
    /// <summary>Descriptive name, e.g. "SYSTEM_SERVICE_EXCEPTION".</summary>
    public string StopName { get; set; }
    public string[] Parameters { get; set; }
    /// <summary>Path to a .dmp minidump, if one is mentioned.</summary>
    public string DumpFile { get; set; }
    public string Source { get; set; }
    /// <summary>
    /// Full event message text. SearchTerm uses StopName when set, otherwise StopCode, then appends
    /// the OS label and trims. If both are empty, the term is just the OS label.
    /// </summary>
    public string RawMessage { get; set; }
    /// <summary>A ready-made search term, e.g. "KMODE_EXCEPTION_NOT_HANDLED Windows 11".</summary>
    public string SearchTerm => ((string.IsNullOrEmpty(StopName) ? StopCode : StopName) + " " + (OsInfo.IsWindows11 ? "Windows 11" : "Windows")).Trim();
}
