namespace NorraTia.Services;

/// <summary>One installed service next to the start type NorraTia recommends for it.</summary>
public sealed class ServiceRow
{
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Status { get; set; } = "";
    /// <summary>In the words of the recommendation table: Automatic, Automatic (Delayed Start), Manual or Disabled.</summary>
    public string StartType { get; set; } = "";
    /// <summary>Empty when NorraTia has no recommendation for this service.</summary>
    public string? RecommendedStartType { get; set; }

    /// <summary>
    /// This is false when there is no recommendation. Otherwise the words must match apart from
    /// case, so Automatic and Automatic (Delayed Start) count as different.
    /// </summary>
    public bool DiffersFromRecommended =>
        !string.IsNullOrEmpty(RecommendedStartType)
        && !string.Equals(StartType, RecommendedStartType, StringComparison.OrdinalIgnoreCase);
}
