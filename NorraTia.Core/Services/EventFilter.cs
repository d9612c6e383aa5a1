namespace NorraTia.Services;

/// <summary>Which events EventLogService.Query returns.</summary>
public enum EventFilter
{
    /// <summary>
    /// Critical, error and warning levels together.
    /// </summary>
    ErrorsAndWarnings,
    Errors,
    Warnings,
    Critical,
    /// <summary>
    /// Selects by provider and event id, not by level.
    /// </summary>
    Crashes
}
