/*
 * Supplies a fixed catalog of removable apps, each tagged with a display category, a display name
 * and a package pattern string. GetAll builds a fresh list on every call, so callers can sort or
 * filter it without affecting later calls. Every entry except the last keeps the default IsAppx of
 * true.
 */
using System.Collections.Generic;
using System.Linq;

namespace NorraTia
{
    /// <summary>
    /// One catalog entry: Category groups it for display, DisplayName is the label shown, and
    /// PackagePattern holds the package identifier text exactly as written in the catalog.
    /// </summary>
    public class AppInfo
    {
        public string Category      { get; set; }
        public string DisplayName   { get; set; }
        public string PackagePattern { get; set; }
        /// <summary>
        /// False only for entries that are not Appx packages; in the catalog, only the
        /// OEM_Support_Tool entry sets this.
        /// </summary>
        public bool IsAppx          { get; set; }

        /// <summary>
        /// The isAppx parameter defaults to true, so only non-Appx entries have to pass false
        /// explicitly.
        /// </summary>
        public AppInfo(string category, string displayName, string packagePattern, bool isAppx = true)
        {
            Category = category;
            DisplayName = displayName;
            PackagePattern = packagePattern;
            IsAppx = isAppx;
        }
    }

    public static class DebloaterApps
    {
        /// <summary>
        /// Entries appear grouped by category in declaration order, with each category's entries
        /// adjacent.
        /// </summary>
        public static List<AppInfo> GetAll()
        {
            // Similar entries are separate records with different pattern strings:
            // Microsoft.XboxGameOverlay sits under Xbox Apps while Microsoft.XboxGamingOverlay
            // sits under W11 Preinstalled Apps, and "Microsoft.Microsoft3DViewer" and
            // "microsoft.3dviewer" are listed separately as well.
            return new List<AppInfo>
            {
                // Microsoft Apps
                new AppInfo("Microsoft Apps", "Microsoft 3D Viewer",    "Microsoft.Microsoft3DViewer"),
                new AppInfo("Microsoft Apps", "Microsoft Bing Search",  "Microsoft.BingSearch"),
                new AppInfo("Microsoft Apps", "Microsoft Clipchamp",    "Clipchamp.Clipchamp"),
                new AppInfo("Microsoft Apps", "Microsoft Copilot",      "Microsoft.Copilot"),
                new AppInfo("Microsoft Apps", "Microsoft Family",       "MicrosoftCorporationII.FamilySafety"),
                new AppInfo("Microsoft Apps", "Microsoft Get Help",     "Microsoft.GetHelp"),
                new AppInfo("Microsoft Apps", "Microsoft Messaging",    "Microsoft.Messaging"),
                new AppInfo("Microsoft Apps", "Microsoft News",         "Microsoft.BingNews"),
                new AppInfo("Microsoft Apps", "Microsoft Office Hub",   "Microsoft.MicrosoftOfficeHub"),
                new AppInfo("Microsoft Apps", "Microsoft OneDrive",     "Microsoft.OneDrive"),
                new AppInfo("Microsoft Apps", "Microsoft OneNote",      "Microsoft.Office.OneNote"),
                new AppInfo("Microsoft Apps", "Microsoft Outlook",      "Microsoft.Office.Desktop.Outlook"),
                new AppInfo("Microsoft Apps", "Microsoft Solitaire",    "Microsoft.MicrosoftSolitaireCollection"),
                new AppInfo("Microsoft Apps", "Microsoft Sticky Notes", "Microsoft.MicrosoftStickyNotes"),
                new AppInfo("Microsoft Apps", "Microsoft To Do",        "Microsoft.Todos"),
                // Xbox Apps
                new AppInfo("Xbox Apps", "Xbox Overlay",                    "Microsoft.XboxGameOverlay"),
                new AppInfo("Xbox Apps", "Xbox Identity Provider",          "Microsoft.XboxIdentityProvider"),
                // W11 Preinstalled Apps
                new AppInfo("W11 Preinstalled Apps", "3D Viewer (Legacy)",  "microsoft.3dviewer"),
                new AppInfo("W11 Preinstalled Apps", "Client WebExperience","MicrosoftWindows.Client.WebExperience"),
                new AppInfo("W11 Preinstalled Apps", "Feedback Hub",        "Microsoft.WindowsFeedbackHub"),
                new AppInfo("W11 Preinstalled Apps", "Game Assist",         "Microsoft.GameAssist"),
                new AppInfo("W11 Preinstalled Apps", "Game Bar",            "Microsoft.XboxGamingOverlay"),
                new AppInfo("W11 Preinstalled Apps", "Mail & Calendar",     "microsoft.windowscommunicationsapps"),
                new AppInfo("W11 Preinstalled Apps", "Maps",                "Microsoft.WindowsMaps"),
                // Work from Home Apps
                new AppInfo("Work from Home", "Microsoft Teams",             "MicrosoftTeams"),
                new AppInfo("Work from Home", "Microsoft Remote Desktop",    "RemoteDesktop"),
                new AppInfo("Work from Home", "Remote Desktop Client",       "MicrosoftCorporationII.RemoteDesktopClient"),
                new AppInfo("OEM_Support_Tool", "OEM_Support_Tool",          "OEM_Support_Tool", false),
            };
        }
    }
}
