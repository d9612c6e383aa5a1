using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraTia.App.Infrastructure;

/// <summary>The app's settings: one JSON file in <see cref="DataDirectory"/>.</summary>
public sealed class Settings
{
    public static string DataDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorraTia");

    private static string FilePath => Path.Combine(DataDirectory, "settings.json");

    /// <summary>
    /// Enums are written by name, so the file reads "Ask" rather than a number, and reordering the
    /// enum does not shift stored values.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private static Settings? _instance;

    /// <summary>
    /// Loaded once on first use and never reread. Access is not synchronized.
    /// </summary>
    public static Settings Instance => _instance ??= Load();

    public string Theme { get; set; } = nameof(AppTheme.System);
    public StartupMode StartupMode { get; set; } = StartupMode.Ask;
    public bool CreateRestorePoint { get; set; } = true;
    public bool CheckForUpdates { get; set; } = true;
    public DateTime LastUpdateCheckUtc { get; set; }
    public string? SkippedUpdateVersion { get; set; }
    public string? AcceptedEulaVersion { get; set; }

    /// <summary>
    /// A missing, unreadable or unparseable file gives defaults, as does a JSON null. Properties
    /// absent from the file keep their initializers.
    /// </summary>
    private static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), Options) ?? new Settings();
        }
        catch { /* a damaged file falls back to the defaults */ }
        return new Settings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(DataDirectory);
            // Every save rewrites the whole file from this instance.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Options));
        }
        catch { /* settings that cannot be written stay in memory for this run */ }
    }
}
