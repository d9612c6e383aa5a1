namespace NorraTia.Services;

/// <summary>One device and the driver Windows has installed for it.</summary>
public sealed class DriverInfo
{
    public string? DeviceName { get; set; }
    /// <summary>
    /// May be null; null classes sort before named ones in GetAll.
    /// </summary>
    public string? DeviceClass { get; set; }
    public string? DriverVersion { get; set; }
    /// <summary>
    /// Empty when the date is missing or cannot be parsed.
    /// </summary>
    public string DriverDateText { get; set; } = "";
    /// <summary>
    /// Null when WMI reports no signer.
    /// </summary>
    public string? Signer { get; set; }
    /// <summary>What is wrong with the device, or "OK".</summary>
    public string Issue { get; set; } = "OK";
    /// <summary>The device's Configuration Manager error code; 0 when it works.</summary>
    public int ErrorCode { get; set; }
    /// <summary>True for a device error and also for a working device with a doubtful driver (unsigned).</summary>
    public bool HasIssue { get; set; }
    /// <summary>The Plug and Play instance id, for pnputil /remove-device.</summary>
    public string? DeviceId { get; set; }
    /// <summary>The driver package in the driver store (oemNN.inf for third-party drivers).</summary>
    public string? InfName { get; set; }
}
