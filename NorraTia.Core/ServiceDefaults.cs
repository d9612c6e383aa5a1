/*
 * Describes Windows-style services and drive SMART data as simple data holders. ServiceDefaults
 * builds named groups of services, each service paired with a default startup type, for use when
 * resetting them. Every name, display name, group key and startup type is read from StringTable,
 * so the actual text depends on that table. SmartAttribute and DriveSmartInfo hold per-attribute
 * and per-drive SMART results, with their defaults set so that newly created objects are usable.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using App.Resources;

namespace NorraTia;

/// <summary>
/// One service entry made of its internal name, the name shown to users, and the startup type to
/// restore.
/// </summary>
public class ServiceDefault
{
    public string Name { get; set; }
    public string DisplayName { get; set; }
    public string DefaultStartupType { get; set; }

    public ServiceDefault(string name, string displayName, string defaultStartupType)
    {
        Name = name;
        DisplayName = displayName;
        DefaultStartupType = defaultStartupType;
    }
}

public static class ServiceDefaults
{
    /// <summary>
    /// Each call builds a new dictionary, so callers may change the result without affecting later
    /// calls. Dictionary.Add throws ArgumentException if two group keys come back from StringTable
    /// as the same string.
    /// </summary>
    public static Dictionary<string, ServiceDefault[]> GetResetGroups()
    {
        var dictionary = new Dictionary<string, ServiceDefault[]>();
        // In the first group, which has four entries, the first entry uses the group key as its
        // display name; the last entry's startup type comes from GetString452 rather than the
        // StringAt901 value used for most entries.
        dictionary.Add(StringTable.StringAt899(), new ServiceDefault[4]
        {
            new ServiceDefault(StringTable.StringAt900(), StringTable.StringAt899(), StringTable.StringAt901()),
            new ServiceDefault(StringTable.StringAt902(), StringTable.StringAt903(), StringTable.StringAt904()),
            new ServiceDefault(StringTable.StringAt905(), StringTable.StringAt906(), StringTable.StringAt901()),
            new ServiceDefault(StringTable.StringAt907(), StringTable.StringAt908(), StringTable.GetString452())
        });
        dictionary.Add(StringTable.StringAt909(), new ServiceDefault[5]
        {
            new ServiceDefault(StringTable.StringAt910(), StringTable.StringAt911(), StringTable.StringAt901()),
            new ServiceDefault(StringTable.StringAt912(), StringTable.StringAt913(), StringTable.StringAt901()),
            new ServiceDefault(StringTable.StringAt914(), StringTable.StringAt915(), StringTable.StringAt901()),
            new ServiceDefault(StringTable.StringAt916(), StringTable.StringAt917(), StringTable.StringAt901()),
            new ServiceDefault(StringTable.StringAt918(), StringTable.StringAt919(), StringTable.StringAt901())
        });
        // The first entry in this group uses StringAt904 as its startup type, which is also the
        // value used by the second entry of the first group.
        dictionary.Add(StringTable.StringAt920(), new ServiceDefault[4]
        {
            new ServiceDefault(StringTable.StringAt921(), StringTable.StringAt922(), StringTable.StringAt904()),
            new ServiceDefault(StringTable.StringAt923(), StringTable.StringAt924(), StringTable.StringAt901()),
            new ServiceDefault(StringTable.StringAt925(), StringTable.StringAt926(), StringTable.StringAt901()),
            new ServiceDefault(StringTable.StringAt927(), StringTable.StringAt928(), StringTable.GetString452())
        });
        // This is the largest group, with seven entries; two of them pass the same string as both
        // name and display name.
        dictionary.Add(StringTable.StringAt929(), new ServiceDefault[7]
        {
            new ServiceDefault(StringTable.StringAt930(), StringTable.StringAt931(), StringTable.StringAt901()),
            new ServiceDefault(StringTable.StringAt932(), StringTable.StringAt933(), StringTable.StringAt901()),
            new ServiceDefault(StringTable.StringAt934(), StringTable.StringAt935(), StringTable.StringAt901()),
            new ServiceDefault(StringTable.StringAt936(), StringTable.StringAt936(), StringTable.StringAt901()),
            new ServiceDefault(StringTable.StringAt937(), StringTable.StringAt937(), StringTable.StringAt901()),
            new ServiceDefault(StringTable.StringAt938(), StringTable.StringAt939(), StringTable.StringAt901()),
            new ServiceDefault(StringTable.StringAt940(), StringTable.StringAt941(), StringTable.StringAt901())
        });
        // This group has a single entry, whose display name is the group key itself.
        dictionary.Add(StringTable.StringAt942(), new ServiceDefault[1]
        {
            new ServiceDefault(StringTable.StringAt943(), StringTable.StringAt942(), StringTable.StringAt901())
        });
        return dictionary;
    }
}
/// <summary>
/// One SMART attribute row: the normalized current and worst values, the threshold, and the raw
/// counter.
/// </summary>
public class SmartAttribute
{
    public byte Id { get; set; }

    public string Name { get; set; }

    public int Current { get; set; }

    public int Worst { get; set; }

    public int Threshold { get; set; }

    public long RawValue { get; set; }

    /// <summary>
    /// Status starts at a StringTable value until a caller overwrites it.
    /// </summary>
    public string Status { get; set; } = StringTable.LookupString136();

}
public class DriveSmartInfo
{
    public int DriveIndex { get; set; }

    public string DriveModel { get; set; }

    public bool IsNvme { get; set; }

    public bool SmartSupported { get; set; }

    /// <summary>
    /// Attributes starts as an empty list, so attributes can be added without a null check.
    /// </summary>
    public List<SmartAttribute> Attributes { get; set; } = new List<SmartAttribute>();

    /// <summary>
    /// ErrorMessage stays null unless a caller sets it.
    /// </summary>
    public string ErrorMessage { get; set; }

}
