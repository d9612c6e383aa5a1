namespace NorraTia;

/// <summary>The command-line switches that start NorraTia without a window, and the names they run under.</summary>
public static class NorraTiaLaunch
{
    /// <summary>The scheduled maintenance task's switch (the one MaintenanceRunner writes into /TR).</summary>
    public const string MaintenanceSwitch = "/maintenance";

    /// <summary>Starts the headless CPU-affinity watcher.</summary>
    public const string AffinityWatchSwitch = "/affinity-watch";

    /// <summary>The copy of the exe the watcher runs as, in %LOCALAPPDATA%\NorraTia; it deletes itself on exit.</summary>
    public const string AffinityWatchExecutableName = "NorraTia.AffinityWatch.exe";
}
