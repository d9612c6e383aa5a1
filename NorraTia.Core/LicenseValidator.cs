using System;
using System.Threading.Tasks;

namespace NorraTia;

/// <summary>
/// Checks license codes and the unactivated trial.
///
/// A code is <c>&lt;payload&gt;.&lt;signature&gt;</c>, both base64, and is valid only when the
/// vendor's signature verifies. This build carries no vendor public key, so no code verifies:
/// a well-formed code is reported as tampered, and the 3-day trial is the only way in.
/// </summary>
public static class LicenseValidator
{
    private const int TrialDays = 3;
    private static readonly TimeSpan OnlineCheckInterval = TimeSpan.FromDays(3);

    public static LicenseStatus Validate(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return LicenseStatus.NoLicense;

        var parts = token.Trim().Split('.');
        // Exactly one dot, and both parts must be non-empty base64. The URL-safe alphabet and
        // missing padding are accepted.
        if (parts.Length != 2 || !IsBase64(parts[0]) || !IsBase64(parts[1]))
            return LicenseStatus.Malformed;

        // No vendor public key to verify the signature against.
        return LicenseStatus.Tampered;
    }

    /// <summary>
    /// The expiry date of a verified code. A date read from an unverified payload is never
    /// shown, and no code verifies, so there is none.
    /// </summary>
    public static DateTime? GetExpiryDate(string? token) => null;

    /// <summary>
    /// Days left of the trial that starts at the first "Skip for now": null before that,
    /// 0 once it is spent.
    /// </summary>
    public static int? UnactivatedDaysRemaining()
    {
        var since = LicenseStore.ReadUnactivatedSince();
        if (since is null)
            return null;
        // Ceiling counts a partial day as a whole one: 2.1 days left shows as 3. The clamp keeps
        // the result within 0–3, even when the clock moves back.
        var left = (int)Math.Ceiling((since.Value.AddDays(TrialDays) - DateTime.UtcNow).TotalDays);
        return Math.Clamp(left, 0, TrialDays);
    }

    /// <summary>When the license is next due to be confirmed online; null when it is due now.</summary>
    public static DateTime? NextOnlineCheckUtc()
    {
        var last = LicenseStore.ReadLastValidated();
        if (last is null)
            return null;
        var due = last.Value + OnlineCheckInterval;
        // Confirmed at noon on day 1 means due at noon on day 4. With no record at all, the check
        // is due now.
        return due > DateTime.UtcNow ? due : null;
    }

    public static bool IsOnlineCheckDue() => NextOnlineCheckUtc() is null;

    /// <summary>Checks a pasted code. Nothing is stored: only a valid code would be.</summary>
    public static Task<LicenseStatus> TryActivateAsync(string code) => EnsureValidatedAsync(code);

    /// <summary>
    /// The offline verdict, confirmed with the licensing server when it is Valid. No server
    /// address is known to this build, so a code that passed offline cannot be confirmed.
    /// </summary>
    public static Task<LicenseStatus> EnsureValidatedAsync(string? token)
    {
        var status = Validate(token);
        // Only Valid is turned into NeedsServerCheck; every other verdict is passed on unchanged.
        return Task.FromResult(status == LicenseStatus.Valid ? LicenseStatus.NeedsServerCheck : status);
    }

    /// <summary>Builds that compile the license checks out; this is not one.</summary>
    public static bool IsDeveloperOverrideActive() => false;

    private static bool IsBase64(string part)
    {
        if (part.Length == 0)
            return false;
        // Maps "-" and "_" to "+" and "/", then pads to a multiple of four. Length 6 gets "==" to
        // become 8, and length 8 is left as is.
        var s = part.Replace('-', '+').Replace('_', '/');
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        // The buffer is the text's own length, which always exceeds the decoded size.
        return Convert.TryFromBase64String(s, new byte[s.Length], out _);
    }
}
