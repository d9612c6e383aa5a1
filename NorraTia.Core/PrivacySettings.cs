/*
 * Defines a fixed catalogue of registry values, each giving where the value lives, two alternative
 * values for it and optional build limits. GetAll builds the catalogue as a fresh list of 23 items
 * in five consecutive runs. Each run shares one Category string, and every display and registry
 * string comes from StringTable. The items only describe settings; nothing here reads or writes
 * the registry.
 */
using System.Collections.Generic;
using App.Resources;

namespace NorraTia;

/// <summary>
/// A mutable record of one registry value plus its display text; nothing checks that its strings
/// are set or that its two values differ.
/// </summary>
public class PrivacyItem
{
    /// <summary>
    /// Grouping label; in GetAll, items with the same string are always adjacent, so callers can
    /// group on it without sorting.
    /// </summary>
    public string Category { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// In every shown entry this comes from one of only two StringTable lookups, LookupString364 or
    /// LookupString339, while the key path and value name vary.
    /// </summary>
    public string RegistryRoot { get; set; }
    /// <summary>
    /// Not unique: five entries in the fourth run share one path and differ only by ValueName, and
    /// one path is used under both roots.
    /// </summary>
    public string RegistryPath { get; set; }
    /// <summary>
    /// Not unique on its own either: one StringTable value name appears in two entries under
    /// different paths.
    /// </summary>
    public string ValueName { get; set; }
    /// <summary>
    /// Typed as object so it can hold any value type, though every shown entry uses an int or null.
    /// Only the sixth item leaves it null while its PrivateValue is 0, so consumers cannot assume
    /// both sides are set.
    /// </summary>
    public object? TrackingValue { get; set; }
    /// <summary>
    /// Never null in the shown entries. The pairs are mostly 0 and 1, swapped relative to
    /// TrackingValue, with exceptions such as 3 paired with 0 in the first item and 1 paired with 5
    /// in the twenty-first.
    /// </summary>
    public object? PrivateValue { get; set; }
    /// <summary>
    /// Optional lower build limit, null when unset; only the ninth item sets it, to 22621.
    /// </summary>
    public int? MinBuild { get; set; }
    /// <summary>
    /// Optional upper build limit, null when unset; only the last item sets it, to 21999, so no
    /// entry carries both bounds.
    /// </summary>
    public int? MaxBuild { get; set; }
}

/// <summary>
/// Holds no state; the catalogue exists only as the value returned by GetAll.
/// </summary>
public static class PrivacySettings
{
    /// <summary>
    /// Expression-bodied, so each call builds new PrivacyItem objects and repeats every StringTable
    /// lookup. Callers may change or reorder the returned list without affecting later calls. Items
    /// come back in the listed order, grouped in their category runs.
    /// </summary>
    public static List<PrivacyItem> GetAll() =>
    [
        new() { Category = StringTable.GetString507(), Name = StringTable.GetString508(),
            Description = StringTable.GetString509(),
            RegistryRoot = StringTable.LookupString364(), RegistryPath = StringTable.GetString510(),
            ValueName = StringTable.GetString511(), TrackingValue = 3, PrivateValue = 0 },
        new() { Category = StringTable.GetString507(), Name = StringTable.GetString512(),
            Description = StringTable.GetString513(),
            RegistryRoot = StringTable.LookupString339(), RegistryPath = StringTable.GetString514(),
            ValueName = StringTable.GetString515(), TrackingValue = 0, PrivateValue = 1 },
        new() { Category = StringTable.GetString507(), Name = StringTable.GetString516(),
            Description = StringTable.GetString517(),
            RegistryRoot = StringTable.LookupString339(), RegistryPath = StringTable.GetString518(),
            ValueName = StringTable.GetString397(), TrackingValue = 1, PrivateValue = 0 },
        new() { Category = StringTable.GetString507(), Name = StringTable.GetString519(),
            Description = StringTable.GetString520(),
            RegistryRoot = StringTable.LookupString364(), RegistryPath = StringTable.GetString521(),
            ValueName = StringTable.GetString522(), TrackingValue = 1, PrivateValue = 0 },
        new() { Category = StringTable.GetString507(), Name = StringTable.GetString523(),
            Description = StringTable.GetString524(),
            RegistryRoot = StringTable.LookupString339(), RegistryPath = StringTable.GetString471(),
            ValueName = StringTable.GetString525(), TrackingValue = 1, PrivateValue = 0 },
        new() { Category = StringTable.GetString507(), Name = StringTable.GetString526(),
            Description = StringTable.GetString527(),
            RegistryRoot = StringTable.LookupString339(), RegistryPath = StringTable.GetString528(),
            ValueName = StringTable.GetString529(), TrackingValue = null, PrivateValue = 0 },

        new() { Category = StringTable.GetString530(), Name = StringTable.GetString531(),
            Description = StringTable.GetString532(),
            RegistryRoot = StringTable.LookupString364(), RegistryPath = StringTable.GetString533(),
            ValueName = StringTable.GetString534(), TrackingValue = 1, PrivateValue = 0 },
        new() { Category = StringTable.GetString530(), Name = StringTable.GetString535(),
            Description = StringTable.GetString536(),
            RegistryRoot = StringTable.LookupString339(), RegistryPath = StringTable.GetString499(),
            ValueName = StringTable.GetString537(), TrackingValue = 0, PrivateValue = 1 },
        new() { Category = StringTable.GetString530(), Name = StringTable.GetString538(),
            Description = StringTable.GetString539(),
            RegistryRoot = StringTable.LookupString339(), RegistryPath = StringTable.GetString540(),
            ValueName = StringTable.GetString541(), TrackingValue = 0, PrivateValue = 1, MinBuild = 22621 },
        new() { Category = StringTable.GetString530(), Name = StringTable.GetString542(),
            Description = StringTable.GetString543(),
            RegistryRoot = StringTable.LookupString339(), RegistryPath = StringTable.GetString544(),
            ValueName = StringTable.GetString545(), TrackingValue = 1, PrivateValue = 0 },

        new() { Category = StringTable.GetString546(), Name = StringTable.GetString547(),
            Description = StringTable.GetString548(),
            RegistryRoot = StringTable.LookupString364(), RegistryPath = StringTable.GetString549(),
            ValueName = StringTable.GetString550(), TrackingValue = 0, PrivateValue = 1 },
        new() { Category = StringTable.GetString546(), Name = StringTable.GetString551(),
            Description = StringTable.GetString552(),
            RegistryRoot = StringTable.LookupString339(), RegistryPath = StringTable.GetString553(),
            ValueName = StringTable.GetString554(), TrackingValue = 1, PrivateValue = 0 },
        new() { Category = StringTable.GetString546(), Name = StringTable.GetString555(),
            Description = StringTable.GetString556(),
            RegistryRoot = StringTable.LookupString339(), RegistryPath = StringTable.GetString557(),
            ValueName = StringTable.GetString397(), TrackingValue = 1, PrivateValue = 0 },
        new() { Category = StringTable.GetString546(), Name = StringTable.GetString558(),
            Description = StringTable.GetString559(),
            RegistryRoot = StringTable.LookupString339(), RegistryPath = StringTable.GetString560(),
            ValueName = StringTable.GetString561(), TrackingValue = 1, PrivateValue = 0 },

        new() { Category = StringTable.GetString562(), Name = StringTable.GetString563(),
            Description = StringTable.GetString564(),
            RegistryRoot = StringTable.LookupString339(), RegistryPath = StringTable.GetString565(),
            ValueName = StringTable.GetString566(), TrackingValue = 1, PrivateValue = 0 },
        new() { Category = StringTable.GetString562(), Name = StringTable.GetString567(),
            Description = StringTable.GetString568(),
            RegistryRoot = StringTable.LookupString339(), RegistryPath = StringTable.GetString565(),
            ValueName = StringTable.GetString569(), TrackingValue = 1, PrivateValue = 0 },
        new() { Category = StringTable.GetString562(), Name = StringTable.GetString570(),
            Description = StringTable.GetString571(),
            RegistryRoot = StringTable.LookupString339(), RegistryPath = StringTable.GetString565(),
            ValueName = StringTable.GetString572(), TrackingValue = 1, PrivateValue = 0 },
        new() { Category = StringTable.GetString562(), Name = StringTable.GetString573(),
            Description = StringTable.GetString574(),
            RegistryRoot = StringTable.LookupString339(), RegistryPath = StringTable.GetString565(),
            ValueName = StringTable.GetString575(), TrackingValue = 1, PrivateValue = 0 },
        new() { Category = StringTable.GetString562(), Name = StringTable.GetString576(),
            Description = StringTable.GetString577(),
            RegistryRoot = StringTable.LookupString339(), RegistryPath = StringTable.GetString565(),
            ValueName = StringTable.GetString578(), TrackingValue = 1, PrivateValue = 0 },
        new() { Category = StringTable.GetString562(), Name = StringTable.GetString579(),
            Description = StringTable.GetString580(),
            RegistryRoot = StringTable.LookupString364(), RegistryPath = StringTable.GetString514(),
            ValueName = StringTable.GetString581(), TrackingValue = 0, PrivateValue = 1 },

        new() { Category = StringTable.GetString582(), Name = StringTable.GetString583(),
            Description = StringTable.GetString584(),
            RegistryRoot = StringTable.LookupString339(), RegistryPath = StringTable.GetString585(),
            ValueName = StringTable.GetString586(), TrackingValue = 1, PrivateValue = 5 },
        new() { Category = StringTable.GetString582(), Name = StringTable.GetString587(),
            Description = StringTable.GetString588(),
            RegistryRoot = StringTable.LookupString339(), RegistryPath = StringTable.GetString589(),
            ValueName = StringTable.GetString590(), TrackingValue = 1, PrivateValue = 0 },
        new() { Category = StringTable.GetString582(), Name = StringTable.GetString591(),
            Description = StringTable.GetString592(),
            RegistryRoot = StringTable.LookupString364(), RegistryPath = StringTable.GetString593(),
            ValueName = StringTable.GetString594(), TrackingValue = 1, PrivateValue = 0, MaxBuild = 21999 },
    ];
}
