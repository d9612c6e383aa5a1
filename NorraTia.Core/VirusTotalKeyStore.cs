/*
 * Stores one API key string either in a per-user registry value or in an ini file beside the
 * executable. PortableMode.IsPortable decides which store each call uses. Write trims the input
 * and treats a blank key as a request to Clear. Read returns null when nothing is stored or on any
 * error, and Write and Clear fail silently. The portable file is written whole by
 * WritePortableValue and read by a small line-based ini reader.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace NorraTia
{
    /// <summary>
    /// Stores the VirusTotal API key.
    ///
    /// Normal builds use HKCU, same as the rest of NorraTia's settings. Portable mode
    /// stores it in virustotal.ini beside the executable, so the whole folder stays
    /// self-contained and can move between PCs. Portable mode must not touch HKCU.
    /// </summary>
    public static class VirusTotalKeyStore
    {
        /// <summary>
        /// The ini section and key names here are shared by WritePortableValue and
        /// ReadPortableValue, so changing one changes both sides.
        /// </summary>
        const string RegistryKeyPath = @"Software\NorraTia\VirusTotal";
        const string RegistryValueName = "ApiKey";
        const string PortableFileName = "virustotal.ini";
        const string PortableSection = "VirusTotal";
        const string PortableKeyName = "ApiKey";

        public static string Read()
        {
            try
            {
                // The mode is checked on every call, and nothing copies a key between the registry
                // and the file.
                if (PortableMode.IsPortable)
                {
                    string path = PortablePath();
                    if (!File.Exists(path)) return null;
                    return ReadPortableValue(path, PortableSection, PortableKeyName);
                }
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
                {
                    // A missing key gives null through ?., and a non-string value gives null
                    // through the as cast.
                    return key?.GetValue(RegistryValueName) as string;
                }
            }
            catch { return null; }
        }

        public static void Write(string apiKey)
        {
            // Null, empty and whitespace-only input all clear the stored key rather than saving an
            // empty value.
            if (apiKey == null) apiKey = string.Empty;
            string value = apiKey.Trim();
            if (value.Length == 0)
            {
                Clear();
                return;
            }

            // Errors while writing are swallowed. A caller that needs confirmation can call Read
            // afterwards.
            try
            {
                if (PortableMode.IsPortable)
                {
                    // The file is rewritten whole, so any other content in it is replaced.
                    WritePortableValue(PortablePath(), value);
                    return;
                }
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
                {
                    key.SetValue(RegistryValueName, value, RegistryValueKind.String);
                }
            }
            catch { }
        }

        public static void Clear()
        {
            try
            {
                if (PortableMode.IsPortable)
                {
                    string path = PortablePath();
                    // In portable mode the whole file is deleted, not only the key line.
                    if (File.Exists(path)) File.Delete(path);
                    return;
                }
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true))
                {
                    // Passing false means a missing value is not an error.
                    key?.DeleteValue(RegistryValueName, false);
                }
            }
            catch { }
        }

        public static string DescribeStorage()
        {
            if (!PortableMode.IsPortable) return "This PC's registry";
            return "virustotal.ini next to NorraTia.exe: " + PortablePath();
        }

        static string ReadPortableValue(string path, string section, string key) // Reads the value of a key in a section of the portable ini file
        {
            string[] lines;
            try { lines = File.ReadAllLines(path); }
            catch { return null; }

            bool currentSection = false; // Whether the current section is the wanted one (case-insensitive)
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                // Blank lines and lines starting with ';' or '#' are skipped. Key lines before any
                // section header are ignored, because currentSection starts false.
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    currentSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (!currentSection) continue;
                int equals = line.IndexOf('=');
                // Skips lines with no '=' or with nothing before it.
                if (equals <= 0) continue;
                string name = line.Substring(0, equals).Trim();
                if (!string.Equals(name, key, StringComparison.OrdinalIgnoreCase)) continue;
                // The value is everything after the first '=', trimmed. For example, "ApiKey =
                // ab=1" gives "ab=1". The first matching line wins.
                return line.Substring(equals + 1).Trim();
            }
            return null;
        }

        static void WritePortableValue(string path, string apiKey)
        {
            // The header comment lines start with ';', so ReadPortableValue skips them and reads
            // only the key line.
            string text = "[" + PortableSection + "]" + Environment.NewLine +
                          "; VirusTotal API key — your own [tain account, never uploaded by NorraTia" + Environment.NewLine +
                          "; 虚拟旅团API密钥 — 您自己的tain账户，NorraTia 从未上传" + Environment.NewLine +
                          PortableKeyName + "=" + apiKey + Environment.NewLine;
            File.WriteAllText(path, text);
        }

        static string PortablePath()
        {
            // Places the file in the application's base folder, falling back to the current folder
            // if that is null.
            return Path.Combine(AppContext.BaseDirectory ?? ".", PortableFileName);
        }
    }
}
