using System.Diagnostics;

namespace NorraTia.Tests;

/// <summary>
/// A private folder for one test, environment variables pointed into it, and stand-in command-line tools
/// (shell scripts found through PATH) that print the arguments they were given, one per line in brackets.
/// </summary>
internal sealed class Sandbox : IDisposable
{
    /// <summary>
    /// The original value of each variable, captured only on its first Set so later Sets cannot
    /// overwrite it.
    /// </summary>
    private readonly Dictionary<string, string?> _saved = new();
    public string Root { get; } = Directory.CreateTempSubdirectory("norratia-test-").FullName;

    public string Dir(params string[] parts)
    {
        // Root goes ahead of the parts, and creating a folder that already exists does no harm, so
        // repeated calls are fine.
        string path = Path.Combine(new[] { Root }.Concat(parts).ToArray());
        Directory.CreateDirectory(path);
        return path;
    }

    public void Set(string name, string? value)
    {
        if (!_saved.ContainsKey(name)) _saved[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    /// <summary>Puts a shell script called <paramref name="name"/> first on PATH.</summary>
    public void Tool(string name, string body)
    {
        string bin = Dir("bin");
        string file = Path.Combine(bin, name);
        File.WriteAllText(file, "#!/bin/sh\n" + body + "\n");
        // Scripts need the execute bit to run on Unix; Windows has no such mode.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Adds bin to PATH only once, however many tools are written.
        if (!(Environment.GetEnvironmentVariable("PATH") ?? "").StartsWith(bin + ":"))
            Set("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>
    /// Prints each argument on its own line in brackets, so spaces, quotes and empty arguments stay
    /// visible.
    /// </summary>
    public const string PrintArgs = "for a in \"$@\"; do printf '[%s]\\n' \"$a\"; done";

    public void Dispose()
    {
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        // Delete errors are swallowed, so a leftover file does not fail a test that has already
        // passed.
        try { Directory.Delete(Root, true); } catch { }
    }
}

[Collection("Environment")]
public class RepairTests
{
    [Fact]
    public void Run_returns_the_exit_code_and_logs_stdout_and_stderr_lines()
    {
        var lines = new List<string>();
        // Exit code 3 with one line on each stream shows that both streams are read and the code
        // is passed back.
        int code = ProcessRunner.Run("/bin/sh", "-c \"echo out; echo err >&2; exit 3\"", lines.Add);

        Assert.Equal(3, code);
        Assert.Contains("out", lines);
        Assert.Contains("err", lines);
    }

    [Fact]
    public void RunAndCapture_returns_the_output_and_an_empty_string_when_the_program_cannot_start()
    {
        Assert.Equal("hello", ProcessRunner.RunAndCapture("/bin/sh", "-c \"echo hello\"").Trim());
        Assert.Equal("", ProcessRunner.RunAndCapture("norratia-no-such-program", ""));
        // A program that cannot start gives -1 from Run and an empty string from RunAndCapture.
        Assert.Equal(-1, ProcessRunner.Run("norratia-no-such-program", "", _ => { }));
    }

    [Fact]
    public void Run_kills_a_program_that_outlives_its_timeout()
    {
        var lines = new List<string>();
        var clock = Stopwatch.StartNew();
        // A one-second timeout against a 30-second sleep; the 15-second bound shows the process
        // was ended rather than awaited, and a line containing "stopped" records it.
        int code = ProcessRunner.Run("/bin/sh", "-c \"sleep 30\"", lines.Add, 1000);

        Assert.Equal(-1, code);
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(15));
        Assert.Contains(lines, l => l.Contains("stopped"));
    }

    [Fact]
    public void RunPowerShell_passes_the_script_as_one_argument_even_with_backslash_quote_in_it()
    {
        // The scheduled restore point's script holds "$env:SystemDrive\" : a backslash before a quote.
        using var box = new Sandbox();
        box.Tool("powershell.exe", Sandbox.PrintArgs);
        // The script has a backslash just before a quote and ends in a backslash, the spots where
        // quoting an argument can split or lose characters.
        const string script = "Enable-ComputerRestore -Drive \"$env:SystemDrive\\\"; Checkpoint-Computer -Description 'x' C:\\dir\\";

        var args = ProcessRunner.CapturePowerShell(script).Split('\n', StringSplitOptions.RemoveEmptyEntries);

        // Exactly six arguments, with the script last and unchanged.
        Assert.Equal(new[] { "[-NoProfile]", "[-NonInteractive]", "[-ExecutionPolicy]", "[Bypass]", "[-Command]", "[" + script + "]" }, args);
    }

    [Fact]
    public void ClearTempFiles_empties_the_user_and_windows_temp_folders()
    {
        using var box = new Sandbox();
        // WINDIR points at root/Windows, so the Windows temp folder is root/Windows/Temp.
        string userTemp = box.Dir("tmp"), windows = box.Dir("Windows");
        string winTemp = box.Dir("Windows", "Temp");
        File.WriteAllText(Path.Combine(userTemp, "a.tmp"), "x");
        Directory.CreateDirectory(Path.Combine(userTemp, "setup-1"));
        File.WriteAllText(Path.Combine(userTemp, "setup-1", "b.tmp"), "x");
        File.WriteAllText(Path.Combine(winTemp, "c.tmp"), "x");
        box.Set("TMPDIR", userTemp);
        box.Set("WINDIR", windows);

        // Both the loose file and the subfolder holding a file must be removed.
        var result = RepairUtilities.ClearTempFiles(_ => { });

        Assert.True(result.Success);
        Assert.Empty(Directory.EnumerateFileSystemEntries(userTemp));
        Assert.Empty(Directory.EnumerateFileSystemEntries(winTemp));
    }

    [Fact]
    public void CleanHostsFile_backs_up_and_resets_a_hosts_file_with_entries_then_reports_skipped()
    {
        using var box = new Sandbox();
        string etc = box.Dir("Windows", "System32", "drivers", "etc");
        string hosts = Path.Combine(etc, "hosts");
        const string hijacked = "# comment\n0.0.0.0 update.example\n";
        File.WriteAllText(hosts, hijacked);
        // The hosts file is looked for under WINDIR/System32/drivers/etc.
        box.Set("WINDIR", Path.Combine(box.Root, "Windows"));

        var first = RepairUtilities.CleanHostsFile(_ => { });

        Assert.True(first.Success);
        // Only blank and comment lines may remain.
        Assert.DoesNotContain(File.ReadLines(hosts), l => l.Trim().Length > 0 && !l.TrimStart().StartsWith("#"));
        // The backup is the only other file in etc and holds the original text unchanged.
        string backup = Assert.Single(Directory.GetFiles(etc), f => f != hosts);
        Assert.Equal(hijacked, File.ReadAllText(backup));

        // Nothing left to do: the screen shows Success as "Done", so a skip must not claim success.
        var second = RepairUtilities.CleanHostsFile(_ => { });
        Assert.True(second.Skipped);
        Assert.False(second.Success);
        // Still two files, so the skipped run made no second backup.
        Assert.Equal(2, Directory.GetFiles(etc).Length);
    }

    [Fact]
    public void ExportKeys_exports_registry_keys_and_skips_file_paths()
    {
        using var box = new Sandbox();
        box.Set("XDG_DATA_HOME", box.Dir("local"));
        string calls = Path.Combine(box.Root, "reg-calls.txt");
        // The fake reg.exe appends its arguments to reg-calls.txt and creates an empty file at its
        // third argument, the export target, so a .reg file appears.
        box.Tool("reg.exe", "echo \"$*\" >> '" + calls + "'; : > \"$3\"");
        var lines = new List<string>();

        string folder = RegistryBackup.ExportKeys(new[]
        {
            @"HKEY_CURRENT_USER\Software\NorraTia",
            @"C:\Users\Public\Desktop\Old tool.lnk",
        }, lines.Add);

        // Backups go under XDG_DATA_HOME/NorraTia/backups.
        Assert.StartsWith(Path.Combine(box.Root, "local", "NorraTia", "backups"), folder);
        string call = Assert.Single(File.ReadAllLines(calls));
        // Only the registry key was exported, into the folder that was returned.
        Assert.StartsWith(@"export HKEY_CURRENT_USER\Software\NorraTia " + folder, call);
        Assert.Single(Directory.GetFiles(folder, "*.reg"));
        // The shortcut path is skipped, and no log line names it.
        Assert.DoesNotContain(lines, l => l.Contains(".lnk"));
    }
}
