namespace NorraTia.Services;

/// <summary>Battery health details.</summary>
public sealed class BatteryInfo
{
    public bool Present { get; set; }
    public int ChargePercent { get; set; }
    public string? Status { get; set; }
    public string? Chemistry { get; set; }
    /// <summary>
    /// HealthPercent needs both capacities above zero. For example, a full charge of 45000 against
    /// a design of 50000 gives 90.
    /// </summary>
    public long DesignCapacity { get; set; }
    public long FullChargeCapacity { get; set; }
    public string? Name { get; set; }

    /// <summary>Full-charge health vs. design capacity (100 = new, lower = degraded). Null if undetectable.</summary>
    public int? HealthPercent =>
        DesignCapacity > 0 && FullChargeCapacity > 0
            ? (int)Math.Round(FullChargeCapacity * 100.0 / DesignCapacity)
            : null;
}
