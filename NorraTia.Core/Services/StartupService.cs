using Microsoft.Win32;

namespace NorraTia.Services;

/// <summary>
/// The programs Windows starts at sign-in, from the Run keys. On and off are kept where Task Manager keeps
/// them (Explorer\StartupApproved), so the entry itself stays untouched while it is off. Failures throw.
/// </summary>
public static class StartupService
{
    private const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string RunOnce = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";
    private const string Run32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    private const string Approved = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    // Each Run key and the StartupApproved subkey that holds its entries' state (RunOnce has none).
    private static readonly (string Hive, string Key, string? ApprovedKey)[] Keys =
    {
        ("HKCU", Run, "Run"),
        ("HKCU", RunOnce, null),
        ("HKLM", Run, "Run"),
        ("HKLM", Run32, "Run32"),
        ("HKLM", RunOnce, null),
    };

    public static List<StartupEntry> GetAll()
    {
        var entries = new List<StartupEntry>();
        foreach (var (hive, path, approved) in Keys)
        {
            using var key = RegistryHelper.Root(hive).OpenSubKey(path);
            if (key == null) continue;
            // The unnamed default value is skipped, so only named values become entries.
            foreach (string name in key.GetValueNames().Where(n => n.Length > 0))
            {
                entries.Add(new StartupEntry
                {
                    Name = name,
                    Command = Convert.ToString(key.GetValue(name, "", RegistryValueOptions.DoNotExpandEnvironmentNames)) ?? "",
                    Hive = hive,
                    KeyPath = path,
                    Enabled = approved == null || IsApproved(hive, approved, name),
                });
            }
        }
        return entries;
    }

    public static int CountEnabled() => GetAll().Count(e => e.Enabled);

    /// <summary>Turns an entry on or off the way Task Manager does: 02 = on; 03 and the time it was turned off.</summary>
    public static void SetEnabled(StartupEntry entry, bool enabled)
    {
        string approved = ApprovedKey(entry)
            ?? throw new InvalidOperationException($"\"{entry.Name}\" runs only once, at the next sign-in. It can be deleted, not turned off.");
        // Twelve bytes. Byte 0 holds the state and bytes 4–11 hold the FILETIME of when the entry
        // was turned off. Those bytes stay zero when it is on.
        var state = new byte[12];
        state[0] = enabled ? (byte)2 : (byte)3;
        if (!enabled) BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(state, 4);

        // CreateSubKey is used because the StartupApproved key may not exist until an entry is
        // first switched.
        using var key = RegistryHelper.Root(entry.Hive).CreateSubKey(Approved + approved);
        key.SetValue(entry.Name, state, RegistryValueKind.Binary);
        entry.Enabled = enabled;
    }

    /// <summary>Renames the entry and/or changes its command; an off entry stays off.</summary>
    public static void Save(StartupEntry entry, string newName, string newCommand)
    {
        newName = (newName ?? "").Trim();
        if (newName.Length == 0) throw new ArgumentException("A startup entry needs a name.");
        // The comparison ignores case, as registry value names do. A change of case alone is not a
        // rename, so the old spelling stays.
        bool renamed = !newName.Equals(entry.Name, StringComparison.OrdinalIgnoreCase);

        using var key = OpenRunKey(entry);
        // An ExpandString stays an ExpandString, so variables in the command still expand at
        // sign-in. Every other kind is written back as String.
        var kind = key.GetValueKind(entry.Name) == RegistryValueKind.ExpandString ? RegistryValueKind.ExpandString : RegistryValueKind.String;
        if (renamed && key.GetValue(newName) != null)
            throw new InvalidOperationException($"There is already a startup entry called \"{newName}\" in {entry.Hive}\\{entry.KeyPath}.");

        // The new value is written before the old one is deleted. A failure in between leaves two
        // values rather than none.
        key.SetValue(renamed ? newName : entry.Name, newCommand ?? "", kind);
        if (renamed)
        {
            key.DeleteValue(entry.Name);
            if (ApprovedKey(entry) is { } approved)
            {
                using var states = RegistryHelper.Root(entry.Hive).OpenSubKey(Approved + approved, true);
                // The on/off state moves with the name, so an entry that is off stays off after a
                // rename.
                if (states?.GetValue(entry.Name) is byte[] state)
                {
                    states.SetValue(newName, state, RegistryValueKind.Binary);
                    states.DeleteValue(entry.Name, false);
                }
            }
            entry.Name = newName;
        }
        entry.Command = newCommand ?? "";
    }

    public static void Delete(StartupEntry entry)
    {
        using (var key = OpenRunKey(entry))
            key.DeleteValue(entry.Name);
        if (ApprovedKey(entry) is { } approved)
        {
            using var states = RegistryHelper.Root(entry.Hive).OpenSubKey(Approved + approved, true);
            // Passing false means a missing state value is not an error.
            states?.DeleteValue(entry.Name, false);
        }
    }

    /// <summary>Adds an entry to the hive's Run key; a state left over from an old entry of that name is cleared.</summary>
    public static void Add(string hive, string name, string command)
    {
        using var key = RegistryHelper.Root(hive).CreateSubKey(Run);
        if (key.GetValue(name) != null)
            throw new InvalidOperationException($"There is already a startup entry called \"{name}\" in {hive}\\{Run}.");
        key.SetValue(name, command ?? "", RegistryValueKind.String);

        // A new entry with no state counts as on, so any state left under this name is removed.
        using var states = RegistryHelper.Root(hive).OpenSubKey(Approved + "Run", true);
        states?.DeleteValue(name, false);
    }

    // Missing = on; an odd first byte (03, and 07 on some builds) = off.
    private static bool IsApproved(string hive, string approvedKey, string name) =>
        RegistryHelper.Read(hive, Approved + approvedKey, name) is not byte[] { Length: > 0 } state || (state[0] & 1) == 0;

    /// <summary>
    /// Returns null for RunOnce and for any key not listed in Keys. Callers read null as "no state
    /// to manage".
    /// </summary>
    private static string? ApprovedKey(StartupEntry entry) =>
        Keys.FirstOrDefault(k => k.Hive == entry.Hive && k.Key.Equals(entry.KeyPath, StringComparison.OrdinalIgnoreCase)).ApprovedKey;

    private static RegistryKey OpenRunKey(StartupEntry entry) =>
        RegistryHelper.Root(entry.Hive).OpenSubKey(entry.KeyPath, true)
        ?? throw new InvalidOperationException($"{entry.Hive}\\{entry.KeyPath} no longer exists.");
}
