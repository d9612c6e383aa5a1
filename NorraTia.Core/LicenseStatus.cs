namespace NorraTia;

/// <summary>The verdict on a license code, offline or from the licensing server.</summary>
public enum LicenseStatus
{
    NoLicense,
    Valid,
    Malformed,
    Tampered,
    HardwareMismatch,
    Expired,
    Deactivated,
    NeedsServerCheck,

    /// <summary>The Settings screen's name for <see cref="HardwareMismatch"/>.</summary>
    WrongDevice = HardwareMismatch,
}
