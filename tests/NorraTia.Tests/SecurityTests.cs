/*
 * Tests the security, privacy and performance services by having them parse output from fake
 * tools. Each test instance makes its own tool folder and puts it at the front of PATH in the
 * constructor; Dispose restores PATH and deletes the folder. FakeOutput wraps fixed text in a
 * quoted here-document, and FakeTool writes any other script body.
 */
using System.Diagnostics;
using NorraTia.Services;

namespace NorraTia.Tests;

/// <summary>
/// Security audit parsing, privacy and performance states. The Windows tools the services run
/// (netstat, schtasks, sc) are stood in for by scripts of the same name put first on PATH.
/// </summary>
[Collection("Environment")]
public class SecurityTests : IDisposable
{
    /// <summary>
    /// A unique folder for each test instance, so one test's tools do not linger for the next.
    /// </summary>
    private readonly string _bin = Path.Combine(Path.GetTempPath(), "norratia-tools-" + Guid.NewGuid().ToString("N"));
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public SecurityTests()
    {
        Directory.CreateDirectory(_bin);
        // Path.PathSeparator joins the folder ahead of the saved PATH in this platform's format.
        Environment.SetEnvironmentVariable("PATH", _bin + Path.PathSeparator + _path);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        Directory.Delete(_bin, true);
    }

    private void FakeTool(string name, string script)
    {
        var file = Path.Combine(_bin, name);
        File.WriteAllText(file, "#!/bin/sh\n" + script + "\n");
        File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>
    /// The quoted END delimiter stops the shell from expanding dollar signs or backslashes, so the
    /// tool text comes out unchanged.
    /// </summary>
    private void FakeOutput(string name, string output) => FakeTool(name, "cat <<'END'\n" + output + "\nEND");

    [Fact]
    public void Listening_ports_come_from_netstat_with_exposed_remote_access_flagged()
    {
        // This process's PID lets the process-name lookup resolve to the test host.
        var me = Environment.ProcessId;
        FakeOutput("netstat.exe", $"""

            Active Connections

              Proto  Local Address          Foreign Address        State           PID
              TCP    0.0.0.0:3389           0.0.0.0:0              LISTENING       {me}
              TCP    127.0.0.1:445          0.0.0.0:0              LISTENING       4
              TCP    192.168.1.20:50123     52.1.2.3:443           ESTABLISHED     {me}
              TCP    [::]:135               [::]:0                 LISTENING       0
              UDP    0.0.0.0:5353           *:*                                    {me}
            """);

        var ports = SecurityService.GetListeningPorts();

        // The ESTABLISHED row is dropped; UDP rows have no state column and are kept with an empty
        // State.
        Assert.Equal(["0.0.0.0:3389", "127.0.0.1:445", "[::]:135", "0.0.0.0:5353"], ports.Select(p => p.LocalAddress));
        Assert.Equal(["TCP", "TCP", "TCP", "UDP"], ports.Select(p => p.Protocol));
        Assert.Equal(["LISTENING", "LISTENING", "LISTENING", ""], ports.Select(p => p.State));
        Assert.Equal([true, false, false, false], ports.Select(p => p.Risky));
        Assert.Contains("Remote Desktop", ports[0].RiskNote);
        Assert.Equal(Process.GetCurrentProcess().ProcessName, ports[0].ProcessName);
        // PID 0 is expected to get the name System Idle Process.
        Assert.Equal("System Idle Process", ports[2].ProcessName);
    }

    [Fact]
    public void Third_party_tasks_leave_out_windows_own_and_list_each_task_once()
    {
        // Each row is one task as CSV, every field quoted and inner quotes doubled; one task
        // appears twice with different next-run times.
        FakeOutput("schtasks.exe", """"
            "PC","\Adobe Acrobat Update Task","28/05/2025 09:00:00","Ready","Interactive only","27/05/2025 09:00:00","0","Adobe Systems, Inc.","C:\Program Files\Adobe\AdobeARM.exe","N/A"
            "PC","\Adobe Acrobat Update Task","28/05/2025 13:00:00","Ready","Interactive only","27/05/2025 09:00:00","0","Adobe Systems, Inc.","C:\Program Files\Adobe\AdobeARM.exe","N/A"
            "PC","\Microsoft\Windows\Defrag\ScheduledDefrag","N/A","Ready","Background only","N/A","0","Microsoft Corporation","%windir%\system32\defrag.exe -c","N/A"
            "PC","\OneDrive Reporting Task-S-1-5-21","29/05/2025 11:40:00","Ready","Interactive only","N/A","0","Microsoft Corporation","%localappdata%\OneDrive.exe /reporting","N/A"
            "PC","\CreateExplorerShellUnelevatedTask","N/A","Ready","Interactive only","N/A","0","$(@%SystemRoot%\system32\shell32.dll,-1)","explorer.exe","N/A"
            "PC","\Backup ""Nightly""","N/A","Disabled","Interactive/Background","N/A","1","PC\Ana","C:\Tools\backup.cmd","N/A"
            """");

        var tasks = SecurityService.GetThirdPartyTasks();

        // Rows under the Microsoft folder, rows with a Microsoft author and the row whose author
        // is a resource reference are left out. The repeated task is listed once, the leading
        // backslash is removed, and doubled quotes become one.
        Assert.Equal(["Adobe Acrobat Update Task", "Backup \"Nightly\""], tasks.Select(t => t.Name));
        Assert.Equal("Adobe Systems, Inc.", tasks[0].Author);
        // The repeated task keeps the next run from its first row.
        Assert.Equal("28/05/2025 09:00:00", tasks[0].NextRun);
        Assert.Equal("Disabled", tasks[1].Status);
    }

    [Fact]
    public void Setting_states_read_as_good_or_bad_for_the_views()
    {
        // A service that cannot be read as disabled is at its default; Power tweaks cannot be read back.
        var tweaks = PerformanceTweaks.GetAll();
        var service = tweaks.First(t => t.Type == "Service");
        // A made-up service name, so no real service's state can affect the result.
        service.ServiceName = "NorraTiaNoSuchService";
        Assert.Equal(SettingState.Bad, PerformanceService.GetState(service));
        Assert.Equal(SettingState.Unknown, PerformanceService.GetState(tweaks.First(t => t.Type == "Power")));

        // Without a registry the privacy state is unknown; on Windows a missing value means the default.
        var item = PrivacySettings.GetAll()[0];
        item.RegistryRoot = "HKCU";
        // A fresh random key under HKCU, so no value exists there.
        item.RegistryPath = @"Software\NorraTia.Tests\" + Guid.NewGuid().ToString("N");
        Assert.Equal(OperatingSystem.IsWindows() ? SettingState.Bad : SettingState.Unknown, PrivacyService.GetState(item));
    }

    [Fact]
    public void Restoring_a_service_tweak_sets_its_own_default_start_type()
    {
        // echo turns each sc call's arguments into the logged output line.
        FakeTool("sc.exe", "echo \"$@\"");
        // One tweak that defaults to Manual and one that defaults to Automatic, so both start-type
        // mappings are checked.
        var manual = PerformanceTweaks.GetAll().First(t => t.Type == "Service" && Equals(t.DefaultValue, "Manual"));
        var automatic = PerformanceTweaks.GetAll().First(t => t.Type == "Service" && Equals(t.DefaultValue, "Automatic"));
        var log = new List<string>();

        PerformanceService.Revert(manual, log.Add);
        PerformanceService.Revert(automatic, log.Add);

        // Manual becomes demand and Automatic becomes auto.
        Assert.Equal([$"config {manual.ServiceName} start= demand", $"config {automatic.ServiceName} start= auto"], log);
    }

    [Fact]
    public void Privacy_backup_names_the_hive_each_setting_lives_in()
    {
        var items = PrivacySettings.GetAll();
        var machine = items.First(i => i.RegistryRoot == "HKLM");
        var user = items.First(i => i.RegistryRoot == "HKCU");

        // machine is passed twice to check that repeats collapse.
        var paths = PrivacyService.BackupPaths([machine, user, machine]);

        // Short roots expand to full hive names, and the repeat is dropped while first-seen order
        // is kept.
        Assert.Equal([@"HKEY_LOCAL_MACHINE\" + machine.RegistryPath, @"HKEY_CURRENT_USER\" + user.RegistryPath], paths);
    }
}
