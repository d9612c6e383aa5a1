/*
 * Repairs parts of the Windows shell for the current user by deleting caches, per-user registry
 * keys and pinned shortcuts, or by writing a few HKCU values. Most repairs place their work
 * between StopExplorer and StartExplorer: Explorer is stopped before anything is deleted and
 * started again afterwards. The private helpers log every step and swallow per-item failures, so
 * one locked file or key does not stop the rest of a repair.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace NorraTia.Services;

/// <summary>Repairs of the Windows shell: Explorer's caches, folder views, taskbar, file associations and context menu.</summary>
public static class ShellRepairService
{
    /// <summary>While this key's InprocServer32 has an empty default value, Windows 11 shows the full classic context menu.</summary>
    private const string ClassicMenuKey = @"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}";

    /// <summary>
    /// Registered in this order by ReregisterShellDlls, each with its own regsvr32 run.
    /// </summary>
    private static readonly string[] ShellDlls =
    {
        "shell32.dll", "shdocvw.dll", "actxprxy.dll", "oleaut32.dll", "urlmon.dll", "mshtml.dll", "ieframe.dll", "propsys.dll"
    };

    private static string LocalAppData() => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static string ExplorerCacheDir() => Path.Combine(LocalAppData(), "Microsoft", "Windows", "Explorer");

    public static void RebuildIconCache(Action<string> log)
    {
        StopExplorer(log);
        // IconCache.db lies directly in Local AppData and the iconcache_*.db files lie in the
        // Explorer folder. Both are deleted while Explorer is stopped.
        DeleteFiles(LocalAppData(), "IconCache.db", log);
        DeleteFiles(ExplorerCacheDir(), "iconcache_*.db", log);
        StartExplorer(log);
        log("Windows rebuilds the icon cache as icons are shown again.");
    }

    public static void RebuildThumbnailCache(Action<string> log)
    {
        // First throws if no category has the Id thumbcache. It does so before Explorer is
        // stopped, so a missing category leaves the shell running.
        var thumbnails = JunkCleanerService.GetCategories().First(c => c.Id == "thumbcache");
        StopExplorer(log);
        long freed = JunkCleanerService.Clean(thumbnails, log);
        StartExplorer(log);
        // Integer division rounds down, so 5,000,000 freed bytes are logged as 4 MB.
        log("Removed " + freed / 1024 / 1024 + " MB of thumbnails; Explorer draws them again as you browse.");
    }

    public static void ResetFolderViews(Action<string> log)
    {
        StopExplorer(log);
        // Bags and BagMRU are removed with their subkeys, both under Local Settings and directly
        // under Software\Microsoft\Windows\Shell.
        foreach (var key in new[]
                 {
                     @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\Bags",
                     @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\BagMRU",
                     @"Software\Microsoft\Windows\Shell\Bags",
                     @"Software\Microsoft\Windows\Shell\BagMRU"
                 })
            DeleteUserKey(key, log);
        StartExplorer(log);
    }

    public static void ReregisterShellDlls(Action<string> log)
    {
        RegisterDlls(ShellDlls, log);
        log("Restart Explorer or sign out to load the fresh registrations.");
    }

    public static void ResetTaskbar(Action<string> log)
    {
        StopExplorer(log);
        DeleteUserKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Taskband", log);
        var pinned = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar");
        // Only files directly in the pinned folder are deleted; any subfolders stay.
        DeleteFiles(pinned, "*", log);
        StartExplorer(log);
    }

    public static void ResetDefaultAppAssociations(Action<string> log)
    {
        const string fileExts = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts";
        int reset = 0, failed = 0;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(fileExts);
            foreach (var ext in key?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                // Only an extension that has a UserChoice subkey counts toward reset; the others
                // are skipped by the continue below.
                string choice = fileExts + "\\" + ext + @"\UserChoice";
                try
                {
                    using (var existing = Registry.CurrentUser.OpenSubKey(choice))
                        if (existing == null) continue;
                    // The probe key is already disposed when this delete runs. A failure here
                    // counts the extension as failed and the loop moves on, while a failure to
                    // read FileExts itself ends the method before the summary is logged.
                    Registry.CurrentUser.DeleteSubKeyTree(choice, false);
                    reset++;
                }
                catch
                {
                    failed++;
                }
            }
        }
        catch (Exception ex)
        {
            log("Could not read the file associations: " + ex.Message);
            return;
        }
        log("Cleared the chosen app for " + reset + " file types" + (failed > 0 ? ", " + failed + " could not be changed." : "."));
        log("Windows asks which app to use the next time you open one of them.");
    }

    public static void ResetExplorerSettings(Action<string> log)
    {
        const string advanced = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
        // HideFileExt 0 shows extensions and LaunchTo 1 opens This PC, as the log lines state.
        RegistryHelper.Write("HKCU", advanced, "HideFileExt", 0);
        log("File extensions are shown.");
        RegistryHelper.Write("HKCU", advanced, "LaunchTo", 1);
        log("Explorer opens to This PC.");
        log("New Explorer windows use these settings.");
    }

    public static void FixExplorerHangs(Action<string> log)
    {
        // Both values are written as strings of milliseconds: 2000 is two seconds and 5000 is
        // five.
        RegistryHelper.Write("HKCU", @"Control Panel\Desktop", "HungAppTimeout", "2000");
        RegistryHelper.Write("HKCU", @"Control Panel\Desktop", "WaitToKillAppTimeout", "5000");
        log("A window that stops responding is now treated as hung after 2 seconds, and is closed after 5 seconds at sign-out.");
        log("Sign out and back in for the new timeouts to apply.");
    }

    public static void RestartExplorer(Action<string> log)
    {
        StopExplorer(log);
        StartExplorer(log);
    }

    public static bool IsClassicContextMenuEnabled()
    {
        try
        {
            // The empty name is the key's default value. SetClassicContextMenu writes an empty
            // string there, so the test is against null, not against empty, and any read error
            // reads as off.
            return RegistryHelper.Read("HKCU", ClassicMenuKey + @"\InprocServer32", "") != null;
        }
        catch
        {
            return false;
        }
    }

    public static void SetClassicContextMenu(bool enabled, Action<string> log)
    {
        if (enabled)
        {
            RegistryHelper.Write("HKCU", ClassicMenuKey + @"\InprocServer32", "", "");
            log("The classic context menu is on.");
        }
        else
        {
            // Disabling removes the whole CLSID key, not just the empty value. Both branches then
            // restart Explorer so the change shows.
            DeleteUserKey(ClassicMenuKey, log);
            log("The Windows 11 context menu is back.");
        }
        RestartExplorer(log);
    }

    /// <summary>Registers each DLL from System32 with regsvr32, silently, and logs the ones that fail.</summary>
    internal static void RegisterDlls(IEnumerable<string> dlls, Action<string> log)
    {
        foreach (var dll in dlls)
        {
            // The /s switch suppresses regsvr32's dialog boxes, which would otherwise wait for a
            // click. Each DLL gets up to 60 seconds, and a nonzero exit code is logged without
            // stopping the rest.
            int code = ProcessRunner.Run("regsvr32.exe", "/s " + dll, log, 60000);
            log(code == 0 ? "  registered " + dll : "  " + dll + " — regsvr32 returned " + code);
        }
    }

    private static void StopExplorer(Action<string> log)
    {
        log("Stopping Explorer…");
        // The /f switch ends every explorer.exe process without asking. The 1.5 s pause gives them
        // time to exit and release their files before the caller deletes anything.
        ProcessRunner.Run("taskkill.exe", "/f /im explorer.exe", log, 30000);
        Thread.Sleep(1500);
    }

    /// <summary>Starts the shell again without waiting for it: Explorer keeps running for the whole session.</summary>
    private static void StartExplorer(Action<string> log)
    {
        try
        {
            // UseShellExecute starts explorer.exe as its own process, and no handle to it is kept.
            // The C:\Windows fallback is used only when WINDIR is unset.
            Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetEnvironmentVariable("WINDIR") ?? @"C:\Windows", "explorer.exe"),
                UseShellExecute = true
            });
            log("Explorer started.");
        }
        catch (Exception ex)
        {
            log("Could not start Explorer: " + ex.Message + ". Press Ctrl+Shift+Esc and run explorer.exe.");
        }
    }

    private static void DeleteUserKey(string path, Action<string> log)
    {
        try
        {
            // The false argument means a missing key raises no error, so the removed line is
            // logged whether or not the key existed.
            Registry.CurrentUser.DeleteSubKeyTree(path, false);
            log("  removed HKCU\\" + path);
        }
        catch (Exception ex)
        {
            log("  could not remove HKCU\\" + path + ": " + ex.Message);
        }
    }

    private static void DeleteFiles(string folder, string pattern, Action<string> log)
    {
        // A missing folder is skipped quietly.
        if (!Directory.Exists(folder)) return;
        foreach (var file in Directory.GetFiles(folder, pattern))
        {
            try
            {
                // Resetting attributes first lets File.Delete remove read-only files. Each failure
                // is logged and the loop goes on.
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
                log("  removed " + Path.GetFileName(file));
            }
            catch (Exception ex)
            {
                log("  " + Path.GetFileName(file) + " — " + ex.Message);
            }
        }
    }
}
