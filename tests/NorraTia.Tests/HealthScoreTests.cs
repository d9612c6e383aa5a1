/*
 * Tests the health score. Ten checks, each worth a fixed number of points, add up to 100, and the
 * score is the share of possible points awarded. Calculate is run against a redirected WINDIR and
 * TMPDIR, so only the CBS log and the temp folder supply real facts. The per-check scorers are
 * then called directly with chosen inputs. A fact that cannot be read keeps its full points, and
 * for system files only the last sfc run in the log decides. Joining the "Environment" collection
 * keeps the environment changes from overlapping other classes there.
 */
using NorraTia.Services;

namespace NorraTia.Tests;

[Collection("Environment")]
public class HealthScoreTests
{
    /// <summary>
    /// 1 shifted left by 30 is 1,073,741,824 bytes.
    /// </summary>
    private const long GB = 1L << 30;

    // CBS.log lines as sfc writes them: the run ends with "Repairing N components" and what it did after.
    private static readonly string[] CleanRun =
    {
        "2024-03-01 09:00:00, Info                  CSI    00000010 [SR] Verify complete",
        "2024-03-01 09:00:01, Info                  CSI    00000011 [SR] Repairing 0 components",
        "2024-03-01 09:00:01, Info                  CSI    00000012 [SR] Beginning Verify and Repair transaction",
        "2024-03-01 09:00:01, Info                  CSI    00000013 [SR] Repair complete",
    };
    /// <summary>
    /// This run has "Cannot repair" before its "Repairing 1 components" line and "could not
    /// reproject" after it, so it counts as damage left unrepaired.
    /// </summary>
    private static readonly string[] FailedRun =
    {
        "2024-02-01 09:00:00, Info                  CSI    00000020 [SR] Cannot repair member file [l:9]\"opencl.dll\" of Microsoft-Windows-OpenCL",
        "2024-02-01 09:00:01, Info                  CSI    00000021 [SR] Repairing 1 components",
        "2024-02-01 09:00:01, Info                  CSI    00000022 [SR] Beginning Verify and Repair transaction",
        "2024-02-01 09:00:01, Info                  CSI    00000023 [SR] Could not reproject corrupted file [ml:26]\"\\??\\C:\\Windows\\System32\"\\[l:9]\"opencl.dll\"; source file in store is also corrupted",
        "2024-02-01 09:00:01, Info                  CSI    00000024 [SR] Repair complete",
    };
    /// <summary>
    /// Here the file after "Repairing 1 components" is repaired from store, so the run counts as
    /// fixed.
    /// </summary>
    private static readonly string[] RepairedRun =
    {
        "2024-04-01 09:00:01, Info                  CSI    00000031 [SR] Repairing 1 components",
        "2024-04-01 09:00:01, Info                  CSI    00000032 [SR] Repairing corrupted file [ml:26]\"\\??\\C:\\Windows\\System32\"\\[l:9]\"opencl.dll\" from store",
        "2024-04-01 09:00:01, Info                  CSI    00000033 [SR] Repair complete",
    };

    [Fact]
    public void Calculate_gives_ten_routable_checks_from_the_facts_it_can_read_and_keeps_points_for_the_rest()
    {
        var root = Path.Combine(Path.GetTempPath(), "norratia-health-" + Guid.NewGuid().ToString("N"));
        var windows = Path.Combine(root, "Windows");
        var temp = Path.Combine(root, "tmp");
        var savedWindir = Environment.GetEnvironmentVariable("WINDIR");
        var savedTmp = Environment.GetEnvironmentVariable("TMPDIR");
        try
        {
            Directory.CreateDirectory(Path.Combine(windows, "Logs", "CBS"));
            // Only the failed run is in this log, so System files must lose all of its 10 points.
            File.WriteAllLines(Path.Combine(windows, "Logs", "CBS", "CBS.log"),
                new[] { "2024-02-01 08:00:00, Info                  CBS    Starting TrustedInstaller initialization." }.Concat(FailedRun));
            Directory.CreateDirectory(temp);
            // SetLength makes a 2 GB file without writing its bytes, so the temp folder measures
            // large at little disk cost.
            using (var big = File.Create(Path.Combine(temp, "setup.tmp"))) big.SetLength(2 * GB); // sparse
            Environment.SetEnvironmentVariable("WINDIR", windows);
            // Path.GetTempPath reads TMPDIR on Unix-like systems, so this redirects the temp
            // folder that the check measures.
            Environment.SetEnvironmentVariable("TMPDIR", temp + "/");

            var (score, checks) = HealthScoreCalculator.Calculate();

            Assert.Equal(10, checks.Count);
            // The points each scorer offers in the next two tests add up to 15 + 15 + 10 + 10 + 10
            // + 5 + 15 + 10 + 5 + 5 = 100.
            Assert.Equal(100, checks.Sum(c => c.Possible));
            // Every check reaches a screen through DashboardView.TargetFor's words.
            var names = string.Join("|", checks.Select(c => c.Name.ToLowerInvariant()));
            foreach (var word in new[] { "update", "antivirus", "firewall", "uac", "disk space", "temp", "disk health", "system file", "startup", "reboot" })
                Assert.Contains(word, names);

            var byName = checks.ToDictionary(c => c.Name);
            Assert.Equal(0, byName["System files"].Awarded);
            Assert.Contains("could not repair", byName["System files"].Detail);
            // 2 GB of temp files earns 2 of 5 points, while the next test shows that 6 GB earns
            // none.
            Assert.Equal(2, byName["Temporary files"].Awarded);
            // No registry, WMI or SMART here: unknown, so nothing is lost on them.
            foreach (var unknown in new[] { "Windows Update", "Antivirus", "Firewall", "UAC", "Disk health", "Startup programs", "Pending reboot" })
                Assert.Equal(byName[unknown].Possible, byName[unknown].Awarded);
            // Free disk space depends on the real disk, so its loss is taken from the result. The
            // rest is 10 points lost on system files and 3 on temp files (5 − 2).
            Assert.Equal(100 - 10 - 3 - (10 - byName["Free disk space"].Awarded), score);
        }
        finally
        {
            Environment.SetEnvironmentVariable("WINDIR", savedWindir);
            Environment.SetEnvironmentVariable("TMPDIR", savedTmp);
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void Score_is_the_share_of_points_each_check_awards_from_its_result()
    {
        var now = new DateTime(2024, 6, 1);
        var checks = new List<(string Name, int Possible, int Awarded, string Detail)>
        {
            HealthScoreCalculator.WindowsUpdate(now.AddDays(-45), now),                                              // 7 of 15
            HealthScoreCalculator.Security("Antivirus", 15, new SecurityCheck { Value = "Off", Level = SecurityLevel.Bad, Detail = "" }),   // 0
            HealthScoreCalculator.Security("Firewall", 10, new SecurityCheck { Value = "Partly off", Level = SecurityLevel.Warning, Detail = "" }), // 5
            HealthScoreCalculator.Security("UAC", 10, new SecurityCheck { Value = "On", Level = SecurityLevel.Good, Detail = "" }),         // 10
            HealthScoreCalculator.FreeDiskSpace(("C:", 12 * GB, 100 * GB)),                                         // 5 of 10
            HealthScoreCalculator.TemporaryFiles(6 * GB),                                                            // 0 of 5
            HealthScoreCalculator.DiskHealth(new List<DriveSmartInfo> { Drive("SSD", "OK"), Drive("HDD", "Warning") }), // 7 of 15
            HealthScoreCalculator.SystemFiles(CleanRun),                                                             // 10
            HealthScoreCalculator.StartupPrograms(12),                                                               // 3 of 5
            HealthScoreCalculator.PendingReboot(true),                                                               // 0 of 5
        };

        // Security maps Bad to 0, Warning to half and Good to all. 12 GB free of 100 GB earns 5 of
        // 10, and one drive at Warning cuts disk health to 7 of 15.
        Assert.Equal(new[] { 7, 0, 5, 10, 5, 0, 7, 10, 3, 0 }, checks.Select(c => c.Awarded));
        // 7 + 0 + 5 + 10 + 5 + 0 + 7 + 10 + 3 + 0 = 47 of 100 possible points, so the score is 47.
        Assert.Equal(47, HealthScoreCalculator.Score(checks));
        // The warning detail names the drive that caused it.
        Assert.Contains("HDD", checks[6].Detail);

        // A Failing drive takes all 15 points, even though the other drive only warns.
        Assert.Equal(0, HealthScoreCalculator.DiskHealth(new List<DriveSmartInfo> { Drive("HDD", "Failing"), Drive("SSD", "Warning") }).Awarded);
        Assert.Equal(0, HealthScoreCalculator.FreeDiskSpace(("C:", 9 * GB, 100 * GB)).Awarded);
        // 120 days since the last update earns nothing, against 7 of 15 at 45 days.
        Assert.Equal(0, HealthScoreCalculator.WindowsUpdate(now.AddDays(-120), now).Awarded);
        // Shares round when the possible points are not 100.
        Assert.Equal(67, HealthScoreCalculator.Score(new[] { ("a", 3, 2, ""), ("b", 0, 0, "") }));
    }

    [Fact]
    public void A_fact_that_cannot_be_read_keeps_the_points_and_says_why()
    {
        var admin = "Reading SMART data needs administrator rights. Run NorraTia as administrator to see it.";
        var noData = new List<DriveSmartInfo>
        {
            new() { DriveModel = "Samsung SSD", SmartSupported = false, ErrorMessage = admin },
            new() { DriveModel = "WD HDD", SmartSupported = false, ErrorMessage = admin },
        };
        // No drive reports SMART data, so disk health keeps all 15 points. Its detail starts with
        // the drives' error message.
        var smart = HealthScoreCalculator.DiskHealth(noData);
        Assert.Equal(15, smart.Awarded);
        Assert.StartsWith("Reading SMART data needs administrator rights", smart.Detail);
        Assert.Equal(15, HealthScoreCalculator.DiskHealth(null).Awarded);
        // A drive without data does not hide one that reports a failure.
        Assert.Equal(0, HealthScoreCalculator.DiskHealth(noData.Append(Drive("Old HDD", "Failing")).ToList()).Awarded);

        // SecurityService turns a source it cannot read into Value "Unknown" at the Warning level.
        var unreadable = new SecurityCheck { Name = "Antivirus", Value = "Unknown", Level = SecurityLevel.Warning, Detail = "Could not be read: Access denied" };
        // Warning normally halves the points, but Value "Unknown" marks an unreadable source and
        // keeps them all.
        Assert.Equal(15, HealthScoreCalculator.Security("Antivirus", 15, unreadable).Awarded);
        // Passing null for any fact keeps that check's full points.
        Assert.Equal(10, HealthScoreCalculator.Security("Firewall", 10, null).Awarded);
        Assert.Equal(15, HealthScoreCalculator.WindowsUpdate(null, DateTime.Now).Awarded);
        Assert.Equal(5, HealthScoreCalculator.StartupPrograms(null).Awarded);
        Assert.Equal(5, HealthScoreCalculator.TemporaryFiles(null).Awarded);
        Assert.Equal(10, HealthScoreCalculator.FreeDiskSpace(null).Awarded);
        Assert.Equal(10, HealthScoreCalculator.SystemFiles(null).Awarded);
        // A log with no "Repairing N components" line holds no finished sfc run, so nothing is
        // lost.
        Assert.Equal(10, HealthScoreCalculator.SystemFiles(new[] { "2024-01-01 10:00:00, Info CSI 00000001 [SR] Verify complete" }).Awarded);
    }

    [Fact]
    public void System_files_follow_the_last_sfc_run_in_the_log()
    {
        // The clean run comes last, so the earlier failure no longer counts.
        var fixedLater = HealthScoreCalculator.SystemFiles(FailedRun.Concat(CleanRun).ToList());
        Assert.Equal(10, fixedLater.Awarded);
        Assert.Contains("found no damaged files", fixedLater.Detail);

        var brokeLater = HealthScoreCalculator.SystemFiles(CleanRun.Concat(FailedRun).ToList());
        Assert.Equal(0, brokeLater.Awarded);
        // The detail gives the count of unrepaired files and the run's date in the current
        // culture's short date format.
        Assert.Contains("1 damaged file(s) it could not repair on " + new DateTime(2024, 2, 1).ToString("d"), brokeLater.Detail);

        // A repair from store after the failure counts as fixed.
        var repaired = HealthScoreCalculator.SystemFiles(FailedRun.Concat(RepairedRun).ToList());
        Assert.Equal(10, repaired.Awarded);
        Assert.Contains("repaired damaged files", repaired.Detail);
    }

    [Fact]
    public void Drive_scorer_adds_points_for_a_hot_drive_and_none_for_a_cool_one()
    {
        // DriveHealth.HealthScorer is internal: its points count against a drive, so a hotter drive scores higher.
        var type = typeof(HealthScoreCalculator).Assembly.GetType("DriveHealth.HealthScorer")!;
        // Both score properties must react to temperature in the same way.
        foreach (var score in new[] { "ComputeScore", "ComputeBaseScore" })
        {
            int At(int celsius)
            {
                var scorer = Activator.CreateInstance(type, nonPublic: true)!;
                type.GetProperty("Temperature")!.SetValue(scorer, celsius);
                return (int)type.GetProperty(score)!.GetValue(scorer)!;
            }
            // 35 °C adds nothing and 100 °C adds 2.
            Assert.Equal(0, At(35));
            Assert.Equal(2, At(100));
        }
    }

    /// <summary>
    /// Every drive from this helper has SMART data: attribute 5 is always OK, and attribute 197
    /// carries the status under test.
    /// </summary>
    private static DriveSmartInfo Drive(string model, string status) => new()
    {
        DriveModel = model,
        SmartSupported = true,
        Attributes = { new SmartAttribute { Id = 5, Name = "Reallocated sectors", Status = "OK" }, new SmartAttribute { Id = 197, Status = status } },
    };
}
