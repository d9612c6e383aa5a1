namespace NorraTia.Services;

/// <summary>Finds and removes the preinstalled apps listed in DebloaterApps.</summary>
public static class DebloatService
{
    /// <summary>Names of the AppX packages registered on this PC (for every user when allowed, else for this user).</summary>
    public static List<string> ListInstalledPackages()
    {
        // Falls back to this user's packages when the all-users query fails, e.g. without
        // Administrator. Waits up to two minutes.
        string output = ProcessRunner.CapturePowerShell(
            "$p = try { Get-AppxPackage -AllUsers -ErrorAction Stop } catch { Get-AppxPackage }; $p | ForEach-Object { $_.Name }", 120000);
        // An AppX package name holds no space, so a line with one is not a name. Duplicates are
        // merged ignoring case.
        return output.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.Contains(' '))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// An AppX app is installed when a package name contains its pattern (any case; patterns may be partial).
    /// A desktop application is installed when an installed program's name contains it.
    /// </summary>
    public static bool IsInstalled(AppInfo app, List<string> packages)
    {
        // This is a substring match, so one short pattern can match several packages.
        if (app.IsAppx)
            return packages.Any(p => p.IndexOf(app.PackagePattern, StringComparison.OrdinalIgnoreCase) >= 0);
        // The installed-programs list is read again on every call.
        return UninstallerUtils.GetInstalledPrograms()
            .Any(p => p.DisplayName.IndexOf(app.PackagePattern, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>Removes the app for every user, and its provisioned copy so new users do not get it. Throws on failure.</summary>
    public static void Remove(AppInfo app, Action<string> log)
    {
        // A desktop application goes through its own uninstaller, and only the first program whose
        // name matches is run.
        if (!app.IsAppx)
        {
            InstalledProgram program = UninstallerUtils.GetInstalledPrograms()
                .FirstOrDefault(p => p.DisplayName.IndexOf(app.PackagePattern, StringComparison.OrdinalIgnoreCase) >= 0)
                ?? throw new InvalidOperationException(app.DisplayName + " is not installed.");
            int exitCode = UninstallerUtils.RunUninstaller(program, log);
            if (exitCode != 0) throw new InvalidOperationException("The uninstaller returned exit code " + exitCode + ".");
            return;
        }

        // Doubling single quotes keeps the pattern inside a PowerShell single-quoted literal. The
        // stars make it a wildcard, e.g. Xbox gives '*Xbox*'.
        string pattern = "'*" + app.PackagePattern.Replace("'", "''") + "*'";
        // With Stop, a failed removal ends the script instead of going on to the next package.
        // Installed copies go first, then the provisioned one.
        string script = "$ErrorActionPreference = 'Stop'; " +
                        "Get-AppxPackage -AllUsers -Name " + pattern + " | ForEach-Object { " +
                        "Write-Output ('Removing ' + $_.PackageFullName); Remove-AppxPackage -Package $_.PackageFullName -AllUsers }; " +
                        "Get-AppxProvisionedPackage -Online | Where-Object { $_.DisplayName -like " + pattern + " } | ForEach-Object { " +
                        "Write-Output ('Removing provisioned ' + $_.PackageName); Remove-AppxProvisionedPackage -Online -PackageName $_.PackageName | Out-Null }";
        // Waits up to ten minutes.
        int code = ProcessRunner.RunPowerShell(script, log, 600000);
        if (code != 0) throw new InvalidOperationException("Windows could not remove the package (PowerShell exit code " + code + ").");
    }
}
