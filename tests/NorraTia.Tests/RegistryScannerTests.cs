using System.Reflection;

namespace NorraTia.Tests;

/// <summary>
/// Each test instance gets its own temp folder, deleted with its contents on dispose.
/// </summary>
public class RegistryScannerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("norratia-scan-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// ResolveCommandPath is private, so it is reached by reflection; renaming it breaks this at
    /// run time, not at compile time.
    /// </summary>
    private static string ResolveCommandPath(string command) =>
        (string)typeof(RegistryScannerUtils).GetMethod("ResolveCommandPath", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { command })!;

    // The scanner reports an issue when the resolved path is set and does not exist.
    private static bool IsIssue(string command) =>
        ResolveCommandPath(command) is { Length: > 0 } path && !File.Exists(path);

    [Fact]
    public void Command_with_arguments_is_an_issue_only_when_the_program_is_gone()
    {
        string app = Path.Combine(_dir, "my app.exe");
        File.WriteAllText(app, "");
        string installed = Path.Combine(Directory.CreateDirectory(Path.Combine(_dir, "Vendor App")).FullName, "app.exe");
        File.WriteAllText(installed, "");

        // A quoted path with spaces followed by "%1" must resolve to the program alone.
        Assert.False(IsIssue("\"" + app + "\" \"%1\""));
        Assert.True(IsIssue("\"" + Path.Combine(_dir, "gone.exe") + "\" \"%1\""));
        Assert.False(IsIssue(installed + " -s"));
        // A program named without a folder must not be reported.
        Assert.False(IsIssue("rundll32.exe x.dll,Start"));
    }

    [Fact]
    public void Cleaning_broken_shortcuts_deletes_the_shortcut_files()
    {
        string broken = Path.Combine(_dir, "Old tool.lnk");
        string alsoBroken = Path.Combine(_dir, "Gone already.lnk");
        File.WriteAllText(broken, "");
        // Index 7 is assumed to be the shortcuts category; reordering Categories breaks this test.
        string shortcuts = RegistryScannerUtils.Categories[7];
        var issues = new List<RegistryIssue>
        {
            new() { Category = shortcuts, KeyPath = broken, Description = "Target not found" },
            new() { Category = shortcuts, KeyPath = alsoBroken, Description = "Target not found" },
        };

        var (cleaned, failed) = RegistryScannerUtils.CleanIssues(issues, _ => { });

        Assert.False(File.Exists(broken));
        // The shortcut already gone counts as failed, not cleaned.
        Assert.Equal((1, 1), (cleaned, failed));
    }
}
