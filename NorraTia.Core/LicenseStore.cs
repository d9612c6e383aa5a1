/*
 * Reads and writes the license values in one of two places, chosen on every call by
 * PortableMode.IsPortable. The first is a set of values under one HKCU key. The second is the
 * [License] section of an INI file beside the executable. In portable mode each change reads the
 * file into a dictionary, edits it and writes it back. Dates are stored as UTC round-trip text and
 * read back through ReadDate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

namespace NorraTia
{
    /// <summary>
    /// Stores the license code, the facts the licensing server confirmed, and when the
    /// unactivated trial started.
    ///
    /// Normal builds use HKCU, same as the rest of NorraTia's settings. Portable mode stores
    /// them in license.ini beside the executable, so the license travels with the USB stick.
    /// Portable mode must not touch HKCU.
    /// </summary>
    public static class LicenseStore
    {
        /// <summary>
        /// These names serve both as registry value names and as INI keys.
        /// </summary>
        const string RegistryKeyPath = @"Software\NorraTia\License";
        const string PortableFileName = "license.ini";
        const string PortableSection = "License";
        const string KeyName = "Key";
        const string TrialName = "Trial";
        const string LastValidatedName = "LastValidated";
        const string UnactivatedSinceName = "UnactivatedSince";

        /// <summary>
        /// Returns null when nothing is stored. In portable mode an empty value also counts as
        /// nothing stored.
        /// </summary>
        public static string? Read() => ReadValue(KeyName);

        /// <summary>True when the stored license is a trial license.</summary>
        public static bool ReadTrialFlag()
        {
            string? value = ReadValue(TrialName);
            // Only 1, or true in any letter case, counts as a trial. A missing or different value
            // means not a trial.
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>When the licensing server last confirmed the license (UTC).</summary>
        public static DateTime? ReadLastValidated() => ReadDate(LastValidatedName);

        /// <summary>When "Skip for now" was first chosen (UTC): the start of the trial.</summary>
        public static DateTime? ReadUnactivatedSince() => ReadDate(UnactivatedSinceName);

        public static void WriteUnactivatedSince(DateTime utc)
        {
            // The value is converted to UTC and written in the "o" round-trip format, so ReadDate
            // parses it back the same way in any culture. Unlike Clear, this method has no catch,
            // so a failed write reaches the caller.
            string value = utc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            if (PortableMode.IsPortable)
            {
                // Reading, changing and writing back keeps the other license values in the file.
                var values = ReadPortableValues();
                values[UnactivatedSinceName] = value;
                WritePortableValues(values);
                return;
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
            {
                key.SetValue(UnactivatedSinceName, value, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Removes the license. The start of the trial stays, so deactivating never
        /// restarts the trial.
        /// </summary>
        public static void Clear()
        {
            // Every failure is swallowed, so Clear never throws.
            try
            {
                if (PortableMode.IsPortable)
                {
                    var values = ReadPortableValues();
                    values.Remove(KeyName);
                    values.Remove(TrialName);
                    values.Remove(LastValidatedName);
                    // When UnactivatedSince was never written, nothing remains, so the file is
                    // deleted instead of being left with only its header.
                    if (values.Count == 0)
                        File.Delete(PortablePath());
                    else
                        WritePortableValues(values);
                    return;
                }
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true))
                {
                    // A missing key gives null and nothing happens. Passing false stops
                    // DeleteValue from throwing when a value is absent.
                    key?.DeleteValue(KeyName, false);
                    key?.DeleteValue(TrialName, false);
                    key?.DeleteValue(LastValidatedName, false);
                }
            }
            catch { }
        }

        public static string DescribeStorage()
        {
            if (!PortableMode.IsPortable) return "This PC's registry";
            return "license.ini next to NorraTia.exe: " + PortablePath();
        }

        static DateTime? ReadDate(string name)
        {
            // Missing or unparseable text gives null. RoundtripKind keeps the stored UTC kind, so
            // ToUniversalTime does not shift the value.
            return DateTime.TryParse(ReadValue(name), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var when)
                ? when.ToUniversalTime()
                : null;
        }

        static string? ReadValue(string name)
        {
            // Any failure while reading counts as nothing stored.
            try
            {
                if (PortableMode.IsPortable)
                    return ReadPortableValues().TryGetValue(name, out var value) && value.Length > 0 ? value : null;
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
                {
                    // An empty registry value is returned as "", unlike in the portable branch.
                    return key?.GetValue(name)?.ToString();
                }
            }
            catch { return null; }
        }

        static Dictionary<string, string> ReadPortableValues()
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string path = PortablePath();
            if (!File.Exists(path)) return values;

            bool currentSection = false;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // Only keys inside a [License] section are read, and the section name matches
                    // in any letter case. Keys that come before any section header are ignored.
                    currentSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), PortableSection, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                int equals = line.IndexOf('=');
                // A line with no = is skipped, and so is a line that starts with =.
                if (!currentSection || equals <= 0) continue;
                // The split is at the first =, so a value may itself contain =. A repeated key
                // keeps its last value.
                values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            return values;
        }

        static void WritePortableValues(Dictionary<string, string> values)
        {
            // Rewrites the whole file as a section header, a comment line and one line per value.
            // Other sections in the file are not carried over.
            var lines = new List<string> { "[" + PortableSection + "]", "; NorraTia license — keep this file with NorraTia.exe" };
            foreach (var pair in values)
                lines.Add(pair.Key + "=" + pair.Value);
            File.WriteAllLines(PortablePath(), lines);
        }

        static string PortablePath()
        {
            return Path.Combine(AppContext.BaseDirectory ?? ".", PortableFileName);
        }
    }
}
