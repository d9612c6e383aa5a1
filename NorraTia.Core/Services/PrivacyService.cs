/*
 * Selects the privacy items that fit the running Windows build and reads, applies or reverts each
 * item's single registry value through RegistryHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorraTia.Services
{
    public static class PrivacyService
    {
        public static List<PrivacyItem> GetApplicable()
        {
            var build = OsInfo.BuildNumber;
            // Bounds are inclusive and a missing bound means no limit: an item with MinBuild 22000
            // is dropped on build 19045 and kept on 22000.
            return PrivacySettings.GetAll().Where(i =>
                (!i.MinBuild.HasValue || build >= i.MinBuild.Value) &&
                (!i.MaxBuild.HasValue || build <= i.MaxBuild.Value)).ToList();
        }

        public static SettingState GetState(PrivacyItem item)
        {
            try
            {
                var v = RegistryHelper.Read(item.RegistryRoot, item.RegistryPath, item.ValueName);
                // An absent value counts as Private only when the private setting is itself no
                // value; otherwise it is Default.
                if (v == null) return item.PrivateValue == null ? SettingState.Private : SettingState.Default;
                return RegistryHelper.ValuesMatch(v, item.PrivateValue) ? SettingState.Private : SettingState.Default;
            }
            catch { return SettingState.Unknown; }
        }

        public static string[] BackupPaths(IEnumerable<PrivacyItem> items)
        {
            // Distinct full key paths, ignoring case, so several items under one key back it up
            // once.
            return items.Select(b => RegistryHelper.FullPath(b.RegistryRoot, b.RegistryPath))
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        public static void Apply(PrivacyItem item)
        {
            // A null PrivateValue makes Write delete the value.
            RegistryHelper.Write(item.RegistryRoot, item.RegistryPath, item.ValueName, item.PrivateValue);
        }

        public static void Restore(PrivacyItem item)
        {
            if (item.TrackingValue == null)
                RegistryHelper.DeleteValue(item.RegistryRoot, item.RegistryPath, item.ValueName);
            else
                RegistryHelper.Write(item.RegistryRoot, item.RegistryPath, item.ValueName, item.TrackingValue);
        }
    }
}
