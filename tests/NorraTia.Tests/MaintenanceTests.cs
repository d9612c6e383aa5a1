namespace NorraTia.Tests;

[Collection("Environment")]
public class MaintenanceTests
{
    /// <summary>
    /// Name the runner must pass after /TN when it creates and deletes the schedule; the fake query
    /// listing below uses it too.
    /// </summary>
    private const string TaskName = "NorraTia Scheduled Maintenance";

    [Fact]
    public void Every_listed_task_is_one_RunTask_knows_and_clear_temp_empties_the_temp_folder()
    {
        using var box = new Sandbox();
        string temp = box.Dir("tmp");
        File.WriteAllText(Path.Combine(temp, "old.tmp"), "x");
        box.Set("TMPDIR", temp);
        box.Set("XDG_DATA_HOME", box.Dir("local"));
        box.Set("PATH", box.Dir("bin")); // no real tool can run

        var unknown = new List<string>();
        MaintenanceRunner.RunTask("no-such-task", unknown.Add);
        // The unknown-id message with the id removed leaves only its fixed wording, which the loop
        // then looks for in each real task's output.
        string unknownPrefix = Assert.Single(unknown).Replace("no-such-task", "");

        // Ten tasks; a Distinct count equal to the length rules out duplicate ids.
        Assert.Equal(10, MaintenanceRunner.AvailableTasks.Length);
        Assert.Equal(MaintenanceRunner.AvailableTasks.Length, MaintenanceRunner.AvailableTasks.Select(t => t.Id).Distinct().Count());
        foreach (var task in MaintenanceRunner.AvailableTasks)
        {
            Assert.False(string.IsNullOrWhiteSpace(task.Title));
            Assert.False(string.IsNullOrWhiteSpace(task.Group));
            var lines = new List<string>();
            MaintenanceRunner.RunTask(task.Id, lines.Add);
            Assert.DoesNotContain(lines, l => l.StartsWith(unknownPrefix));
        }
        // Running every task, the temp-clearing one among them, leaves the TMPDIR folder empty.
        Assert.Empty(Directory.EnumerateFileSystemEntries(temp));
    }

    [Fact]
    public void Enabled_tasks_default_to_the_recommended_ones_and_round_trip_through_the_file()
    {
        using var box = new Sandbox();
        box.Set("XDG_DATA_HOME", box.Dir("local"));
        // The defaults are the tasks flagged EnabledDefault, in list order, and LoadEnabledTasks
        // must return them while nothing has been saved.
        var defaults = MaintenanceRunner.AvailableTasks.Where(t => t.EnabledDefault).Select(t => t.Id).ToList();
        // The last task comes before the first, so the round trip must keep the saved order rather
        // than list order.
        string[] picked = { MaintenanceRunner.AvailableTasks[9].Id, MaintenanceRunner.AvailableTasks[0].Id };

        Assert.Equal(defaults, MaintenanceRunner.LoadEnabledTasks());

        MaintenanceRunner.SaveEnabledTasks(picked);
        Assert.Equal(picked, MaintenanceRunner.LoadEnabledTasks());
        // Saving writes exactly one file under XDG_DATA_HOME/NorraTia.
        Assert.Single(Directory.GetFiles(Path.Combine(box.Root, "local", "NorraTia")));

        // A saved empty list must load as empty, not fall back to the defaults.
        MaintenanceRunner.SaveEnabledTasks(Array.Empty<string>());
        Assert.Empty(MaintenanceRunner.LoadEnabledTasks());
    }

    [Fact]
    public void Recent_logs_lists_the_log_files_newest_first()
    {
        using var box = new Sandbox();
        box.Set("XDG_DATA_HOME", box.Dir("local"));
        // The log folder comes from GetLogPath, so the test follows wherever the runner keeps its
        // logs.
        string dir = Path.GetDirectoryName(MaintenanceRunner.GetLogPath("x.log"))!;
        Directory.CreateDirectory(dir);
        foreach (string name in new[] { "2025-05-04.log", "2025-05-11.log", "notes.txt" })
            File.WriteAllText(Path.Combine(dir, name), "");

        // notes.txt is left out, and results are bare file names, newest first.
        Assert.Equal(new[] { "2025-05-11.log", "2025-05-04.log" }, MaintenanceRunner.GetRecentLogs());
    }

    [Fact]
    public void RegisterSchedule_creates_a_task_that_starts_this_exe_with_the_maintenance_switch()
    {
        using var box = new Sandbox();
        box.Tool("schtasks.exe", Sandbox.PrintArgs);
        var weekly = new List<string>();
        var daily = new List<string>();

        MaintenanceRunner.RegisterSchedule("Weekly", "SUN", "03:00", acOnly: false, runMissed: true, log: weekly.Add);
        // A daily schedule has no day; the null! only silences the nullable warning.
        MaintenanceRunner.RegisterSchedule("Daily", null!, "21:00", acOnly: false, runMissed: true, log: daily.Add);

        string host = MaintenanceRunner.HostExecutablePath();
        Assert.Equal("[/Create]", weekly[0]);
        AssertPair(weekly, "/TN", TaskName);
        // The executable path is quoted and followed by the maintenance switch.
        AssertPair(weekly, "/TR", "\"" + host + "\" " + NorraTiaLaunch.MaintenanceSwitch);
        AssertPair(weekly, "/SC", "WEEKLY");
        AssertPair(weekly, "/ST", "03:00");
        AssertPair(weekly, "/D", "SUN");
        AssertPair(weekly, "/RL", "HIGHEST");
        Assert.Contains("[/F]", weekly);

        AssertPair(daily, "/SC", "DAILY");
        AssertPair(daily, "/ST", "21:00");
        // Daily schedules get no /D option at all.
        Assert.DoesNotContain("[/D]", daily);
    }

    [Fact]
    public void Schedule_queries_read_next_and_last_run_from_the_verbose_listing_and_removal_deletes_the_task()
    {
        using var box = new Sandbox();
        // Like schtasks: the last run and the schedule's fields are listed only with /V.
        box.Tool("schtasks.exe", """
            case "$1" in
              /Query)
                printf 'Folder: \\\nTaskName:      \\NorraTia Scheduled Maintenance\nNext Run Time: 6/1/2025 3:00:00 AM\nStatus:        Ready\n'
                case " $* " in *" /V "*)
                  printf 'Last Run Time: 5/25/2025 3:00:00 AM\nSchedule Type: Weekly\nStart Time:    3:00:00 AM\nDays:          SUN\n';;
                esac;;
              *) for a in "$@"; do printf '[%s]\n' "$a"; done;;
            esac
            """);

        // All four queries read the fake listing; the last run time and the schedule fields are
        // printed only for /V, so GetLastRunTime and GetScheduleDescription pass only if they ask
        // for it.
        Assert.True(MaintenanceRunner.IsScheduled());
        Assert.Equal("6/1/2025 3:00:00 AM", MaintenanceRunner.GetNextRunTime());
        Assert.Equal("5/25/2025 3:00:00 AM", MaintenanceRunner.GetLastRunTime());
        string description = MaintenanceRunner.GetScheduleDescription();
        Assert.Contains("Weekly", description);
        Assert.Contains("SUN", description);

        var removed = new List<string>();
        MaintenanceRunner.UnregisterSchedule(removed.Add);
        // Deletion passes exactly these four arguments, in this order.
        Assert.Equal(new[] { "[/Delete]", "[/TN]", "[" + TaskName + "]", "[/F]" }, removed);
    }

    private static void AssertPair(List<string> args, string option, string value)
    {
        // IndexOf gives -1 when the option is absent, and at + 1 < Count checks that a value
        // follows it.
        int at = args.IndexOf("[" + option + "]");
        Assert.True(at >= 0 && at + 1 < args.Count, option + " missing");
        Assert.Equal("[" + value + "]", args[at + 1]);
    }
}
