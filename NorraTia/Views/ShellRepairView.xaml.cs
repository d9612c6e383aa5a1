/*
 * Builds ten action tiles across three host panels, each tile running a ShellRepairService
 * operation whose progress text goes to the shared log. Run writes a heading, then hands the
 * service method the log's sink as its output callback inside the base class's RunAsync. The
 * taskbar and association resets ask for confirmation before calling Run. The context menu tile
 * reads the current menu state, flips it, then reads it again to retitle itself. OnBusyChanged
 * turns the tiles in all three hosts off while an operation is running and back on afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using NorraTia.App.Controls;
using NorraTia.App.Infrastructure;
using NorraTia.Services;

namespace NorraTia.App.Views
{
    /// <summary>Runs the shell repair operations, with live output in the log.</summary>
    public partial class ShellRepairView : SectionView
    {
        /// <summary>
        /// Kept so ToggleContextMenu can retitle this tile after a switch; it is the only tile
        /// whose title depends on system state.
        /// </summary>
        private ActionTile? _contextTile;

        public ShellRepairView()
        {
            InitializeComponent();
            // Tiles are added in code, so this must follow InitializeComponent, which creates the
            // host panels they go into.
            BuildActions();
            Log.Muted("Pick a repair to run. Output appears here.");
        }

        /// <summary>
        /// Turns every tile in the three hosts off when busy and back on when not; a host added in
        /// BuildActions needs a matching line here.
        /// </summary>
        protected override void OnBusyChanged(bool busy)
        {
            SetTilesEnabled(CacheHost, !busy);
            SetTilesEnabled(AssociationHost, !busy);
            SetTilesEnabled(ExplorerHost, !busy);
        }

        private void BuildActions()
        {
            // One width shared by all ten tiles so the three hosts line up.
            const double width = 268;

            AddTile(CacheHost,
                glyph: "\uE8B9", title: "Rebuild the icon cache",
                detail: "Fixes blank, wrong or generic icons on the desktop.",
                action: () => Run("Rebuilding the icon cache", ShellRepairService.RebuildIconCache), width: width);

            AddTile(CacheHost,
                glyph: "\uEB9F", title: "Rebuild the thumbnail cache",
                detail: "Fixes missing or stale photo and video previews.",
                action: () => Run("Rebuilding the thumbnail cache", ShellRepairService.RebuildThumbnailCache), width: width);

            AddTile(CacheHost,
                glyph: "\uE8B7", title: "Reset folder view settings",
                detail: "Forgets the per-folder layout, sort and column choices.",
                action: () => Run("Resetting folder views", ShellRepairService.ResetFolderViews), width: width);

            AddTile(CacheHost,
                glyph: "\uE895", title: "Re-register shell components",
                detail: "Repairs Explorer after a broken COM registration.",
                action: () => Run("Re-registering shell components", ShellRepairService.ReregisterShellDlls), width: width);

            // The taskbar and association tiles point at methods that confirm first, instead of
            // calling Run directly.
            AddTile(CacheHost,
                glyph: "\uE7F4", title: "Reset the taskbar",
                detail: "Clears pinned items and the taskbar layout.",
                action: ResetTaskbar, width: width);

            AddTile(AssociationHost,
                glyph: "\uE71D", title: "Reset default app associations",
                detail: "Makes Windows ask again which app opens each file type.",
                action: ResetAssociations, width: width);

            // The title is computed from the live state when the view is built, so the tile names
            // the mode that is not currently active.
            _contextTile = AddTile(AssociationHost,
                glyph: "\uE700", title: ContextMenuTitle(),
                detail: "Switches between the Windows 11 short menu and the full classic one.",
                action: ToggleContextMenu, width: width);

            AddTile(ExplorerHost,
                glyph: "\uE713", title: "Reset Explorer settings",
                detail: "Shows file extensions and opens Explorer to This PC.",
                action: () => Run("Resetting Explorer settings", ShellRepairService.ResetExplorerSettings), width: width);

            AddTile(ExplorerHost,
                glyph: "\uE9F5", title: "Fix Explorer not responding",
                detail: "Shortens the timeouts Windows waits on a hung window.",
                action: () => Run("Adjusting Explorer timeouts", ShellRepairService.FixExplorerHangs), width: width);

            AddTile(ExplorerHost,
                glyph: "\uE72C", title: "Restart Explorer",
                detail: "Stops and restarts the desktop shell.",
                action: () => Run("Restarting Explorer", ShellRepairService.RestartExplorer), width: width);
        }

        /// <summary>
        /// Reads the state on every call; with the classic menu enabled the tile offers "Restore
        /// the Windows 11 menu", otherwise "Use the classic context menu".
        /// </summary>
        private static string ContextMenuTitle() =>
            ShellRepairService.IsClassicContextMenuEnabled()
                ? "Restore the Windows 11 menu"
                : "Use the classic context menu";

        /// <summary>
        /// The cancellation token RunAsync passes in is discarded by the lambda, so these service
        /// calls receive only the log sink and cannot observe a cancel request.
        /// </summary>
        private async void Run(string label, System.Action<System.Action<string>> work)
        {
            Log.WriteHeading(label);
            await RunAsync(label, _ => work(Log.Sink));
        }

        private void ResetTaskbar()
        {
            // Declining returns before anything is written to the log or run.
            if (!Prompt.ConfirmDestructive(
                    "Reset the taskbar?\n\nPinned apps and the taskbar layout are cleared, and Explorer restarts.",
                    "Reset the taskbar"))
                return;
            Run("Resetting the taskbar", ShellRepairService.ResetTaskbar);
        }

        private void ResetAssociations()
        {
            // Uses the plain confirmation rather than the destructive one used for the taskbar.
            if (!Prompt.Confirm(
                    "Reset the default app associations?\n\nWindows will ask which app to use the next time you open each kind of file.",
                    "Reset default apps"))
                return;
            Run("Resetting default app associations", ShellRepairService.ResetDefaultAppAssociations);
        }

        private async void ToggleContextMenu()
        {
            // Read once before the change so the heading and the new value come from the same
            // state; with classic true the heading is "Restoring the Windows 11 menu" and
            // SetClassicContextMenu receives false.
            bool classic = ShellRepairService.IsClassicContextMenuEnabled();
            Log.WriteHeading(classic ? "Restoring the Windows 11 menu" : "Enabling the classic menu");
            await RunAsync("Changing the context menu",
                _ => ShellRepairService.SetClassicContextMenu(!classic, Log.Sink));
            // The title is re-read after the await, so it shows what the system now reports rather
            // than assuming the switch took effect.
            if (_contextTile != null)
                _contextTile.Title = ContextMenuTitle();
        }
    }
}
