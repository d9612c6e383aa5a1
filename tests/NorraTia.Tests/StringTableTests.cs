/*
 * Checks the app's static tables by walking them through reflection and enumeration, not by
 * applying their effects. Every member of the string table, every performance tweak, privacy item
 * and service reset group is checked against the rules the services rely on. Registry entries
 * share one set of allowed roots and the AssertRelativeKey rule, because the root and the path are
 * passed separately. A last check pins the folder where maintenance logs are written.
 */
using System.Reflection;

namespace NorraTia.Tests;

public class StringTableTests
{
    /// <summary>
    /// Only these two hive names are accepted for any registry root in the tables.
    /// </summary>
    private static readonly string[] Roots = { "HKCU", "HKLM" };

    // A registry path the services hand to RegistryHelper with a separate root: no hive prefix, no stray separators.
    private static void AssertRelativeKey(string path, string owner)
    {
        Assert.False(string.IsNullOrWhiteSpace(path), owner + ": empty registry path");
        // Example: "Software\\Policies" passes, while "\\Software", "Software\\" or
        // "Software\\\\Policies" fail.
        Assert.False(path.StartsWith('\\') || path.EndsWith('\\') || path.Contains("\\\\"), owner + ": " + path);
        // The check ignores case, so "HKLM\\Software" and "hkcu\\x" are both caught, as is any key
        // whose first segment begins with those two letters.
        Assert.False(path.StartsWith("HK", StringComparison.OrdinalIgnoreCase), owner + ": root in path " + path);
    }

    [Fact]
    public void Every_member_decodes_to_readable_text_and_is_cached()
    {
        // With throwOnError set, a missing type throws an exception instead of returning null.
        var type = typeof(UpdateChecker).Assembly.GetType("App.Resources.StringTable", throwOnError: true)!;
        var members = type.GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Where(m => m.ReturnType == typeof(string) && m.GetParameters().Length == 0).ToList();
        // The member count is pinned, so adding or removing a table member means changing this
        // number.
        Assert.Equal(823, members.Count);

        var bad = new List<string>();
        // Failures are collected rather than asserted one at a time, so a single run names every
        // bad member.
        foreach (var m in members)
        {
            try
            {
                var first = (string)m.Invoke(null, null)!;
                // A replacement character, or any character in the CJK or Hangul ranges, counts as
                // filler rather than decoded text.
                if (first.Any(c => c == '\uFFFD' || c is >= '\u3400' and <= '\u9FFF' or >= '\uAC00' and <= '\uD7AF' or >= '\uF900' and <= '\uFAFF'))
                    bad.Add(m.Name + ": filler");
                else if (!ReferenceEquals(first, m.Invoke(null, null)))
                    bad.Add(m.Name + ": not cached");
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps anything the member throws, so the inner exception's type is
                // what gets reported.
                bad.Add(m.Name + ": " + ex.InnerException!.GetType().Name);
            }
        }
        Assert.Empty(bad);
    }

    [Fact]
    public void Performance_tweaks_name_real_registry_values_services_and_commands()
    {
        foreach (var t in PerformanceTweaks.GetAll())
        {
            Assert.False(string.IsNullOrWhiteSpace(t.Category) || string.IsNullOrWhiteSpace(t.Name), t.Name);
            switch (t.Type)     // the three kinds PerformanceService switches on
            {
                case "Registry":
                    Assert.Contains(t.RegistryRoot, Roots);
                    AssertRelativeKey(t.RegistryPath, t.Name);
                    Assert.False(string.IsNullOrWhiteSpace(t.ValueName), t.Name);
                    // The values are compared as text, so an int 1 and a string "1" count as the
                    // same value and fail the check.
                    Assert.NotEqual(t.DefaultValue?.ToString(), t.OptimizedValue?.ToString());
                    break;
                case "Service":
                    // Example: "SysMain" passes, while a name with a space or a leading digit
                    // fails.
                    Assert.Matches("^[A-Za-z][A-Za-z0-9_]*$", t.ServiceName);
                    break;
                case "Power":
                    Assert.False(string.IsNullOrWhiteSpace(t.OptimizeCommand) || string.IsNullOrWhiteSpace(t.RevertCommand), t.Name);
                    Assert.NotEqual(t.OptimizeCommand, t.RevertCommand);
                    break;
                default:
                    // Any type string other than the three cases above fails and names the tweak.
                    Assert.Fail(t.Name + ": unknown type " + t.Type);
                    break;
            }
        }
    }

    [Fact]
    public void Privacy_items_each_write_a_named_value_under_a_real_key()
    {
        // An item with an empty path or value name would make PrivacyService.Apply write to the hive root.
        foreach (var i in PrivacySettings.GetAll())
        {
            Assert.False(string.IsNullOrWhiteSpace(i.Category) || string.IsNullOrWhiteSpace(i.Name) || string.IsNullOrWhiteSpace(i.Description), i.Name);
            Assert.Contains(i.RegistryRoot, Roots);
            AssertRelativeKey(i.RegistryPath, i.Name);
            Assert.False(string.IsNullOrWhiteSpace(i.ValueName), i.Name + ": no value name");
        }
    }

    [Fact]
    public void Service_reset_groups_list_named_services_with_start_types_the_repair_understands()
    {
        var groups = ServiceDefaults.GetResetGroups();
        // Indexing throws if the group is missing, so this also requires a group with exactly that
        // name.
        Assert.Contains(groups["Windows Update"], s => s.Name == "wuauserv");
        foreach (var (group, services) in groups)
        {
            Assert.NotEmpty(services);
            foreach (var s in services)
            {
                Assert.Matches("^[A-Za-z][A-Za-z0-9_]*$", s.Name);
                Assert.False(string.IsNullOrWhiteSpace(s.DisplayName), group + "/" + s.Name);
                // Only these four start type words are allowed; the service repair tests map each
                // of them to an sc.exe word.
                Assert.Contains(s.DefaultStartupType, new[] { "Automatic", "Automatic (Delayed Start)", "Manual", "Disabled" });
            }
        }
    }

    [Fact]
    public void Maintenance_logs_go_to_the_data_folder_the_settings_screen_shows()
    {
        // SettingsView lists %LOCALAPPDATA%\NorraTia\maintenance as the maintenance log folder.
        var expected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NorraTia", "maintenance", "2026-01-01.log");
        // The expected path is built the same way, so the test holds on whichever user profile
        // runs it.
        Assert.Equal(expected, MaintenanceRunner.GetLogPath("2026-01-01.log"));
    }
}
