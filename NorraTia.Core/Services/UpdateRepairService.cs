/*
 * Takes a snapshot of update-related machine state and runs a set of separate repair actions. Each
 * action is a static method that runs commands through ProcessRunner, edits keys under HKLM, or
 * moves and deletes directories. Diagnose builds an UpdateDiagnostics from registry,
 * service-controller and drive queries, and any query that fails leaves its default in place. The
 * repair methods share only the two static string arrays. They report progress only through the
 * log callback they are given, and most of them discard exit codes.
 */
namespace NorraTia.Services;

using global::App.Resources;
using Microsoft.Win32;
using System.IO;
using System.ServiceProcess;

public static class UpdateRepairService
{
    /// <summary>
    /// ResetComponents runs one command per entry before the directory renames and another after
    /// them; Diagnose queries the first two entries.
    /// </summary>
    private static readonly string[] UpdateServices = { StringTable.StringAt900(), StringTable.StringAt902(), StringTable.StringAt905(), StringTable.StringAt907() };
    /// <summary>
    /// ReregisterDlls runs one command per entry and reports how many succeeded out of this array's
    /// length, which is 32.
    /// </summary>
    private static readonly string[] UpdateDlls = { StringTable.Uy(),StringTable.TK(),StringTable.UZ(),StringTable.TP(),StringTable.To(),StringTable.Tk(),StringTable.TL(),StringTable.Tm(),StringTable.Uz(),StringTable.Tl(),StringTable.TM(),StringTable.TJ(),StringTable.Tn(),StringTable.TN(),StringTable.uA(),StringTable.ua(),StringTable.uB(),StringTable.ub(),StringTable.uC(),StringTable.uc(),StringTable.Ti(),StringTable.TI(),StringTable.Tj(),StringTable.TO(),StringTable.uD(),StringTable.ud(),StringTable.uE(),StringTable.ue(),StringTable.uF(),StringTable.uf(),StringTable.uG(),StringTable.ug() };

    public static UpdateDiagnostics Diagnose()
    {
        UpdateDiagnostics d = new UpdateDiagnostics();
        try
        {
            // If the value is missing or DateTime.TryParse rejects it, LastSuccessfulUpdate keeps
            // its default; exceptions are swallowed so the checks below still run.
            var v = RegistryHelper.Read(StringTable.LookupString364(), StringTable.LookupString106(), StringTable.LookupString109());
            if (v != null &&
                DateTime.TryParse(Convert.ToString(v), out var dt))
                d.LastSuccessfulUpdate = dt;
        }
        catch { }
        d.UpdateServiceStatus = ServiceStatus(StringTable.StringAt900());
        d.BitsServiceStatus = ServiceStatus(StringTable.StringAt902());
        try
        {
            // Path.GetPathRoot reduces the system directory to its drive root, for example
            // C:\Windows\System32 becomes C:\.
            var drv = new DriveInfo(Path.GetPathRoot(
                Environment.SystemDirectory));
            d.FreeSpaceOnSystemDrive = drv.AvailableFreeSpace;
        }
        catch { }
        d.RebootPending = IsRebootPending();
        return d;
    }

    /// <summary>
    /// Returns the ServiceControllerStatus name, such as Running or Stopped; if the service is
    /// missing or cannot be read, Status throws and the fixed fallback string is returned instead.
    /// </summary>
    public static string ServiceStatus(string name)
    {
        try
        {
            using var sc = new ServiceController(name);
            return sc.Status.ToString();
        }
        catch { return StringTable.Ug(); }
    }

    /// <summary>
    /// A reboot counts as pending if either of two HKLM subkeys exists; no values are read, and any
    /// registry error counts as not pending.
    /// </summary>
    public static bool IsRebootPending()
    {
        try
        {
            using var k1 = Registry.LocalMachine.OpenSubKey(
                StringTable.LookupString155());
            if (k1 != null) return true;
            using var k2 = Registry.LocalMachine.OpenSubKey(
                StringTable.LookupString156());
            if (k2 != null) return true;
        }
        catch { }
        return false;
    }

    public static void ResetComponents(Action<string> log)
    {
        log(StringTable.UH());
        // Exit codes are discarded, so a failing command does not stop the renames below.
        foreach (var svc in UpdateServices)
            _ = ProcessRunner.Run(StringTable.rC(),
                StringTable.sw() + svc + StringTable.sX(), log);

        // The fixed string is used when the environment variable is unset.
        var systemDrive = Environment.GetEnvironmentVariable(StringTable.Ma()) ?? StringTable.StringAt769();
        // The stamp is appended to both new names, so runs made at different times, at the
        // format's resolution, get distinct targets.
        var stamp = DateTime.Now.ToString(StringTable.mQ());
        // The directories are renamed rather than deleted, so their contents survive under the
        // stamped names.
        TryRename(Path.Combine(systemDrive, StringTable.qx()),
            Path.Combine(systemDrive, StringTable.Uh() + stamp), log);
        TryRename(Path.Combine(systemDrive,StringTable.MC(), StringTable.UI()),
            Path.Combine(systemDrive,StringTable.MC(), StringTable.Ui() + stamp), 
            log);

        log(StringTable.UJ());
        foreach (var svc in UpdateServices)
            _ = ProcessRunner.Run(StringTable.rC(),
                StringTable.rc() + svc, log);
    }

    /// <summary>
    /// Logs and returns when src does not exist; if Directory.Move throws, for example because dst
    /// already exists, the message is logged and not rethrown.
    /// </summary>
    private static void TryRename(string src, string dst, Action<string> log)
    {
        try
        {
            if (!Directory.Exists(src))
            {
                log(StringTable.MG() + src + StringTable.Uj());
                return;
            }
            Directory.Move(src, dst);
            log(StringTable.UK() + Path.GetFileName(src)
                + StringTable.Uk());
        }
        catch (Exception ex)
        {
            log(StringTable.UL() + Path.GetFileName(src) + StringTable.LookupString218() + ex.Message);
        }
    }

    public static void ClearCache(Action<string> log)
    {
        var path = Path.Combine(
            Environment.GetEnvironmentVariable(StringTable.Ma())
                ?? StringTable.StringAt769(), StringTable.qx(), StringTable.qY());
        if (!Directory.Exists(path))
        { log(StringTable.Ul()); return; }

        log(StringTable.UM());
        // This command runs before any file is deleted, and its exit code is ignored.
        _ = ProcessRunner.Run(StringTable.rC(), StringTable.Um(), log);
        long freed = 0; int count = 0;
        try
        {
            // Files are found recursively, and each size is read before Delete, so freed and count
            // cover only files actually removed; failed files are skipped silently.
            foreach (var f in Directory.GetFiles(path, StringTable.LookupString82(),
                     SearchOption.AllDirectories))
            {
                try
                {
                    var fi = new FileInfo(f);
                    long sz = fi.Length;
                    fi.Delete(); freed += sz; count++;
                }
                catch { }
            }
            // Top-level subdirectories are then deleted recursively; the bytes in them are not
            // added to freed.
            foreach (var d in Directory.GetDirectories(path))
                try { Directory.Delete(d, true); } catch { }
        }
        catch (Exception ex)
        { log(StringTable.MG() + ex.Message); }
        // Integer division truncates, so 5,000,000 bytes freed is reported as 4 (about 4.77).
        log(StringTable.UN()
            + count + StringTable.Un()
            + (freed / 1024 / 1024) + StringTable.StringAt777());
        _ = ProcessRunner.Run(StringTable.rC(), StringTable.UO(), log);
    }

    public static void ReregisterDlls(Action<string> log)
    {
        int ok = 0;
        // Each command gets a no-op logger and a 15000 ms timeout, and only exit code 0 counts; 30
        // successes out of 32 logs 30, a separator, then 32.
        foreach (var m in UpdateDlls)
            if (ProcessRunner.Run(StringTable.TE(),
                StringTable.Te() + m, _ => { }, 15000) == 0) ok++;
        log(StringTable.TF()
            + ok
            + StringTable.SP()
            + UpdateDlls.Length
            + StringTable.Uo());
    }

    public static void RepairBits(Action<string> log)
    {
        // The first two commands get 120000 ms each; the third has no explicit timeout, and all
        // results are discarded.
        _ = ProcessRunner.Run(StringTable.ra(),
            StringTable.UP(), log, 120000);
        _ = ProcessRunner.Run(StringTable.ra(),
            StringTable.Up(), log, 120000);
        _ = ProcessRunner.Run(StringTable.rC(),
            StringTable.UQ(), log);
    }

    public static void ResetPolicies(Action<string> log)
    {
        foreach (var key in new[]
        {
            StringTable.Uq(),
            StringTable.UR()
        })
        {
            try
            {
                // The key is opened read-only only to test that it exists; the handle is disposed
                // before DeleteSubKeyTree, and a missing key is logged and skipped.
                using (var k = Registry.LocalMachine.OpenSubKey(
                    key, false))
                {
                    if (k == null) { log(StringTable.MG() + key + StringTable.Ur()); continue; }
                }
                // The false argument suppresses the exception for a missing key; other failures
                // still throw and are logged below.
                Registry.LocalMachine.DeleteSubKeyTree(
                    key, false);
                log(StringTable.US() + key);
            }
            catch (Exception ex)
            {
                log(StringTable.Us() + key + StringTable.LookupString218() + ex.Message);
            }
        }
        // This runs once after both keys are handled, whatever happened to them, with a 90000 ms
        // timeout.
        _ = ProcessRunner.Run(StringTable.UT(),
            StringTable.Ut(), log, 90000);
    }

    public static void ForceDetection(Action<string> log)
    {
        // Both exit codes are discarded, and the final log line is written either way.
        _ = ProcessRunner.RunPowerShell(
            StringTable.UU(),
            log);
        _ = ProcessRunner.Run(StringTable.mw(),
            StringTable.mX(), log, 30000);
        log(StringTable.Uu());
    }

    public static void LaunchTroubleshooter(Action<string> log)
    {
        // A nonzero exit code from the first command runs the logged fallback command; exit code 0
        // ends the method.
        if (ProcessRunner.Run(StringTable.UV(),
            StringTable.Uv(), log, 10000) != 0)
        {
            log(StringTable.UW());
            _ = ProcessRunner.Run(StringTable.kR(),
                StringTable.Uw(), log, 10000);
        }
    }

    public static void RepairWinRe(Action<string> log)
    {
        // Only the second command has an explicit timeout of 30000 ms; both results are discarded.
        _ = ProcessRunner.Run(
            StringTable.UX(), StringTable.Ux(), log);
        _ = ProcessRunner.Run(
            StringTable.UX(), StringTable.UY(), log, 30000);
    }
}
