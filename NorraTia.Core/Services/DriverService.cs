/*
 * Builds one list of drivers and problem devices from two WMI classes, and backs up, restores and
 * reinstalls drivers by running pnputil. GetAll first collects devices with an error code from
 * Win32_PnPEntity and then walks Win32_PnPSignedDriver, moving each matching error onto its driver
 * row. Errors that are left over become rows of their own. Reinstall runs export, remove and
 * rescan in that order and stops or puts the driver back depending on which step fails. A failed
 * pnputil command is reported through log rather than thrown.
 */
using System.Diagnostics;
using System.Management;

namespace NorraTia.Services;

/// <summary>Installed drivers and their problems, with backup, restore and reinstall through pnputil.</summary>
public static class DriverService
{
    /// <summary>Where Reinstall keeps the driver it removes (Settings: "Driver backups").</summary>
    public static string BackupRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorraTia", "driver-backups");

    public static List<DriverInfo> GetAll()
    {
        // Keyed by device instance id, ignoring case, so each driver row below can claim its error
        // with Remove.
        var errors = new Dictionary<string, (string? Name, string? Class, int Code)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var entities = new ManagementObjectSearcher("SELECT DeviceID, Name, PNPClass, ConfigManagerErrorCode FROM Win32_PnPEntity");
            foreach (ManagementObject mo in entities.Get())
            {
                using (mo)
                {
                    // A missing error code counts as 0, which means the device is working.
                    int code = Convert.ToInt32(mo["ConfigManagerErrorCode"] ?? 0);
                    // Code 45 is a device that is simply not plugged in now; Device Manager hides those too.
                    if (code != 0 && code != 45 && mo["DeviceID"] is string id)
                        errors[id] = (mo["Name"] as string, mo["PNPClass"] as string, code);
                }
            }
        }
        catch { }

        var list = new List<DriverInfo>();
        // If either WMI query throws, its part is skipped silently and the method returns whatever
        // the other query produced.
        try
        {
            using var drivers = new ManagementObjectSearcher(
                "SELECT DeviceID, DeviceName, DeviceClass, DriverVersion, DriverDate, Signer, IsSigned, InfName FROM Win32_PnPSignedDriver");
            foreach (ManagementObject mo in drivers.Get())
            {
                using (mo)
                {
                    var info = new DriverInfo
                    {
                        DeviceId = mo["DeviceID"] as string,
                        DeviceName = mo["DeviceName"] as string,
                        DeviceClass = mo["DeviceClass"] as string,
                        DriverVersion = mo["DriverVersion"] as string,
                        DriverDateText = DateText(mo["DriverDate"] as string),
                        Signer = mo["Signer"] as string,
                        InfName = mo["InfName"] as string
                    };
                    if (info.DeviceName == null && info.InfName == null) continue; // an entry with no device behind it
                    // Remove both attaches the error to this row and keeps it out of the leftover
                    // loop below. A device error takes precedence over an unsigned driver.
                    if (info.DeviceId != null && errors.Remove(info.DeviceId, out var error))
                    {
                        info.ErrorCode = error.Code;
                        info.Issue = Describe(error.Code);
                        info.HasIssue = true;
                    }
                    else if (mo["IsSigned"] is bool signed && !signed)
                    {
                        // Only a real false for IsSigned gets here; a null value leaves the row
                        // marked OK.
                        info.Issue = "Unsigned driver";
                        info.HasIssue = true;
                    }
                    list.Add(info);
                }
            }
        }
        catch { }

        // Devices in trouble that have no driver at all (code 28) appear only in Win32_PnPEntity.
        foreach (var (id, error) in errors)
        {
            // The name falls back to the instance id, so every row has something to show.
            list.Add(new DriverInfo
            {
                DeviceId = id,
                DeviceName = error.Name ?? id,
                DeviceClass = error.Class,
                ErrorCode = error.Code,
                Issue = Describe(error.Code),
                HasIssue = true
            });
        }

        // Puts rows with an error code first, then other issues such as unsigned drivers, then the
        // rest, sorting each group by class and then by name.
        return list.OrderByDescending(d => d.ErrorCode != 0).ThenByDescending(d => d.HasIssue)
                   .ThenBy(d => d.DeviceClass).ThenBy(d => d.DeviceName).ToList();
    }

    public static void BackupAll(string folder, Action<string> log)
    {
        log("Exporting every third-party driver to " + folder);
        // The * asks pnputil to export every third-party package, with up to 1,800,000 ms (30
        // minutes) to do it.
        int rc = ProcessRunner.Run("pnputil.exe", $"/export-driver * \"{folder}\"", log, 1800000);
        log(rc == 0 ? "Driver backup finished." : "pnputil returned " + rc + "; the backup may be incomplete.");
    }

    public static void RestoreFrom(string folder, Action<string> log)
    {
        // Installs every .inf in the folder and in its subfolders; a non-zero code is only logged.
        int rc = ProcessRunner.Run("pnputil.exe", $"/add-driver \"{Path.Combine(folder, "*.inf")}\" /subdirs /install", log, 1800000);
        log(rc == 0 ? "Drivers restored." : "pnputil returned " + rc + "; packages that do not fit this PC are skipped.");
    }

    /// <summary>Saves the device's driver package, removes the device and lets Windows find it again; puts the package back if that fails.</summary>
    public static void Reinstall(DriverInfo driver, Action<string> log)
    {
        if (string.IsNullOrEmpty(driver.DeviceId))
        {
            log("This device has no Plug and Play id, so it cannot be reinstalled from here.");
            return;
        }

        string? backup = null;
        // Exports only oem*.inf packages; drivers that ship with Windows are not backed up.
        if (driver.InfName != null && driver.InfName.StartsWith("oem", StringComparison.OrdinalIgnoreCase))
        {
            // Example: oem12.inf is saved in a folder named by the current time plus "-oem12"
            // under BackupRoot.
            backup = Path.Combine(BackupRoot, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Path.GetFileNameWithoutExtension(driver.InfName));
            Directory.CreateDirectory(backup);
            // If the export fails, backup becomes null and the reinstall carries on with nothing
            // to restore.
            if (ProcessRunner.Run("pnputil.exe", $"/export-driver {driver.InfName} \"{backup}\"", log) == 0)
                log("Saved " + driver.InfName + " to " + backup);
            else
                backup = null;
        }
        else
        {
            log("The driver (" + (driver.InfName ?? "none") + ") ships with Windows, so Windows can always install it again.");
        }

        // Nothing has been removed if this step fails, so returning leaves the device as it was;
        // any exported copy stays in its folder.
        if (ProcessRunner.Run("pnputil.exe", $"/remove-device \"{driver.DeviceId}\"", log) != 0)
        {
            log("Windows did not remove the device; nothing was changed.");
            return;
        }

        // Installs the saved package again only when the rescan fails and an export succeeded.
        // Otherwise the outcome depends on Windows finding a driver by itself.
        if (ProcessRunner.Run("pnputil.exe", "/scan-devices", log) != 0 && backup != null)
        {
            log("The device scan failed, so the saved driver is put back.");
            ProcessRunner.Run("pnputil.exe", $"/add-driver \"{Path.Combine(backup, "*.inf")}\" /subdirs /install", log);
        }
        log("Done. Restart Windows if the device does not come back by itself.");
    }

    /// <summary>Opens Windows Update's optional updates, where Windows offers driver updates. Returns at once.</summary>
    public static void CheckForUpdates(Action<string> log)
    {
        try
        {
            // UseShellExecute lets Windows open the ms-settings URI in the Settings app, and the
            // method does not wait for it.
            Process.Start(new ProcessStartInfo("ms-settings:windowsupdate-optionalupdates") { UseShellExecute = true });
            log("Opened Windows Update → Optional updates. Driver updates from the manufacturers are listed there.");
        }
        catch (Exception ex)
        {
            log("Could not open Windows Update: " + ex.Message);
        }
    }

    /// <summary>
    /// Converts a CIM datetime to the day, short month name and year. Null, empty or unparseable
    /// input gives an empty string.
    /// </summary>
    private static string DateText(string? cimDate)
    {
        if (string.IsNullOrEmpty(cimDate)) return "";
        try
        {
            return ManagementDateTimeConverter.ToDateTime(cimDate).ToString("d MMM yyyy");
        }
        catch
        {
            return "";
        }
    }

    /// <summary>The Device Manager meaning of the common Configuration Manager error codes.</summary>
    private static string Describe(int code) => code switch
    {
        1 => "Not configured correctly (code 1)",
        3 => "Driver corrupted or out of memory (code 3)",
        10 => "Device cannot start (code 10)",
        12 => "Not enough free resources (code 12)",
        14 => "Restart needed (code 14)",
        18 => "Drivers need reinstalling (code 18)",
        19 => "Registry configuration damaged (code 19)",
        21 => "Being removed (code 21)",
        22 => "Disabled (code 22)",
        24 => "Not present or not working (code 24)",
        28 => "Drivers not installed (code 28)",
        29 => "Disabled by the firmware (code 29)",
        31 => "Driver could not load (code 31)",
        32 => "Driver service disabled (code 32)",
        37 => "Driver failed to initialise (code 37)",
        39 => "Driver missing or corrupted (code 39)",
        43 => "Stopped after reporting problems (code 43)",
        48 => "Driver blocked (code 48)",
        52 => "Driver signature not verified (code 52)",
        _ => "Problem (code " + code + ")"
    };
}
