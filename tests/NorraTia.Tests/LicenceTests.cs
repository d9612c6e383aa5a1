/*
 * Tests the licence rules through the portable ini store. The tests cover refusal of malformed and
 * unverifiable codes, the three-day unactivated period, what Clear keeps, and when the next online
 * check is due. Each test starts and ends with license.ini deleted. The private portable flag is
 * forced on in the constructor and restored in Dispose, so each test depends only on the file it
 * writes.
 */
using System.Globalization;
using System.Reflection;

namespace NorraTia.Tests;

/// <summary>
/// The licence rules through the portable store (license.ini beside the test assembly): the
/// registry does not exist here, so PortableMode is switched on for these tests.
/// </summary>
[Collection("Environment")]
public sealed class LicenceTests : IDisposable
{
    /// <summary>
    /// This reflects into the private static field, so renaming _isPortable breaks every test here
    /// at run time.
    /// </summary>
    private static readonly FieldInfo PortableField =
        typeof(PortableMode).GetField("_isPortable", BindingFlags.NonPublic | BindingFlags.Static)!;
    private static readonly string IniPath = Path.Combine(AppContext.BaseDirectory, "license.ini");
    /// <summary>
    /// Field initializers run before the constructor body sets the flag, so this holds the earlier
    /// value for Dispose to restore.
    /// </summary>
    private readonly object? _wasPortable = PortableField.GetValue(null);

    public LicenceTests()
    {
        PortableField.SetValue(null, true);
        File.Delete(IniPath);
    }

    public void Dispose()
    {
        File.Delete(IniPath);
        PortableField.SetValue(null, _wasPortable);
    }

    /// <summary>
    /// Uses the round-trip "o" format with the invariant culture, the form the ini lines hold in
    /// these tests.
    /// </summary>
    private static string Utc(DateTime when) => when.ToString("o", CultureInfo.InvariantCulture);

    [Fact]
    public async Task Forged_and_malformed_codes_are_refused_with_their_status_and_nothing_is_stored()
    {
        Assert.Equal(LicenseStatus.NoLicense, LicenseValidator.Validate(null));
        Assert.Equal(LicenseStatus.NoLicense, LicenseValidator.Validate("   "));
        // Codes that are not dot-separated base64 parts, that have three parts, or that contain
        // characters outside base64 are all Malformed.
        Assert.Equal(LicenseStatus.Malformed, LicenseValidator.Validate("NT-1234-5678"));
        Assert.Equal(LicenseStatus.Malformed, LicenseValidator.Validate("eyJhIjoxfQ.c2ln.c2ln"));
        Assert.Equal(LicenseStatus.Malformed, LicenseValidator.Validate("eyJhIjoxfQ.not base64!"));

        // Well-formed, but signed by nobody the code can verify.
        const string forged = "eyJod2lkIjoiQUJDRCIsImV4cCI6IjIwOTktMDEtMDEifQ.ZmFrZS1zaWduYXR1cmU";
        // This code parses as a payload and a signature, but the signature does not verify, so it
        // is Tampered. Activation and validation report the same status.
        Assert.Equal(LicenseStatus.Tampered, LicenseValidator.Validate(forged));
        Assert.Equal(LicenseStatus.Tampered, await LicenseValidator.TryActivateAsync(forged));
        Assert.Equal(LicenseStatus.Tampered, await LicenseValidator.EnsureValidatedAsync(forged));
        Assert.Null(LicenseValidator.GetExpiryDate(forged));
        Assert.False(LicenseValidator.IsDeveloperOverrideActive());
        // Nothing is stored: a refused code is never written to license.ini.
        Assert.Null(LicenseStore.Read());
    }

    [Fact]
    public void Trial_counts_three_days_from_its_start_rounding_part_days_up()
    {
        // No start has been written yet, so there is no trial count at all.
        Assert.Null(LicenseValidator.UnactivatedDaysRemaining());

        var now = DateTime.UtcNow;
        (TimeSpan ago, int left)[] cases =
        {
            (TimeSpan.Zero, 3),
            (TimeSpan.FromDays(1) + TimeSpan.FromMinutes(1), 2),
            (TimeSpan.FromDays(2.5), 1),
            (TimeSpan.FromDays(3) + TimeSpan.FromMinutes(1), 0),
            (TimeSpan.FromDays(40), 0),
            (-TimeSpan.FromDays(30), 3),   // a start in the future gives no extra days
        };
        foreach (var (ago, left) in cases)
        {
            // Days left is three minus the days elapsed, rounded up and clamped. 1 day 1 minute
            // leaves 1.999, which rounds to 2, and 2.5 days leaves 0.5, which rounds to 1. Past
            // three days gives 0, and a start in the future stays at 3.
            LicenseStore.WriteUnactivatedSince(now - ago);
            Assert.Equal(left, LicenseValidator.UnactivatedDaysRemaining());
        }
    }

    [Fact]
    public void Skip_and_Clear_never_restart_the_trial_and_Clear_removes_the_licence()
    {
        var started = DateTime.UtcNow.AddDays(-2.5);
        File.WriteAllLines(IniPath, new[]
        {
            "[License]", "Key=eyJhIjoxfQ.c2ln", "Trial=1", "LastValidated=" + Utc(DateTime.UtcNow.AddDays(-1)),
        });
        // The start is written after the ini, so it sits beside the key, the trial flag and the
        // last validation.
        LicenseStore.WriteUnactivatedSince(started);

        // What Skip reads to decide whether this is the first skip: the stored start, exactly.
        Assert.Equal(started, LicenseStore.ReadUnactivatedSince());
        Assert.Equal("eyJhIjoxfQ.c2ln", LicenseStore.Read());
        Assert.True(LicenseStore.ReadTrialFlag());

        LicenseStore.Clear();

        Assert.Null(LicenseStore.Read());
        Assert.False(LicenseStore.ReadTrialFlag());
        Assert.Null(LicenseStore.ReadLastValidated());
        // Clear removes the key, the trial flag and the last validation but keeps the start. With
        // 2.5 days used, 1 day still remains and the trial is not restarted.
        Assert.Equal(started, LicenseStore.ReadUnactivatedSince());
        Assert.Equal(1, LicenseValidator.UnactivatedDaysRemaining());
    }

    [Fact]
    public async Task Online_check_is_due_three_days_after_the_last_confirmation_and_refused_without_a_licence()
    {
        // With no ini there is no last confirmation, so a check is due at once.
        Assert.True(LicenseValidator.IsOnlineCheckDue());

        var last = DateTime.UtcNow.AddDays(-1);
        File.WriteAllLines(IniPath, new[] { "[License]", "LastValidated=" + Utc(last) });
        // The next check falls at the last confirmation plus three days.
        Assert.Equal(last.AddDays(3), LicenseValidator.NextOnlineCheckUtc());
        Assert.False(LicenseValidator.IsOnlineCheckDue());

        File.WriteAllLines(IniPath, new[] { "[License]", "LastValidated=" + Utc(DateTime.UtcNow.AddDays(-4)) });
        // Once that time has passed there is no future check time, and a check is due.
        Assert.Null(LicenseValidator.NextOnlineCheckUtc());
        Assert.True(LicenseValidator.IsOnlineCheckDue());

        // Settings' "Check now" with no licence stored.
        Assert.Equal(LicenseStatus.NoLicense, await LicenseHeartbeat.CheckAsync(queued: true));
    }
}
