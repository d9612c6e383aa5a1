using System.Threading;
using System.Threading.Tasks;

namespace NorraTia;

/// <summary>
/// The periodic confirmation of the stored license with the licensing server: at start-up
/// when it is due, or when the user asks for it from Settings.
/// </summary>
public static class LicenseHeartbeat
{
    private static int _running;

    /// <summary>
    /// The verdict on the stored license, or null when a check is already running.
    /// <paramref name="queued"/> is the user's own request, which runs even when no check is due.
    /// </summary>
    public static async Task<LicenseStatus?> CheckAsync(bool queued = false)
    {
        // Exchange returns the previous value, so a caller arriving during a check gets null at
        // once instead of waiting.
        if (Interlocked.Exchange(ref _running, 1) == 1)
            return null;
        try
        {
            var token = LicenseStore.Read();
            // A check that is not queued and not due returns the offline verdict without going
            // online.
            if (!queued && !LicenseValidator.IsOnlineCheckDue())
                return LicenseValidator.Validate(token);
            return await LicenseValidator.EnsureValidatedAsync(token);
        }
        finally
        {
            // Reset in finally, so an exception cannot leave every later check returning null.
            Volatile.Write(ref _running, 0);
        }
    }
}
