/*
 * Ends a process by id, first through Process.Kill and, if that throws anything but
 * ArgumentException, through an external command run by ProcessRunner. Progress goes to the
 * optional log callback. Successes and fallback outcomes are also appended, with a timestamp, to a
 * file under local application data.
 */
using System;
using System.Diagnostics;
using System.IO;
using App.Resources;

namespace NorraTia;

public static class ProcessKiller
{
    private static readonly string LogDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.LookupString11());
    private static readonly string LogFile = Path.Combine(LogDir, StringTable.GetString613());

    /// <summary>
    /// Returns true when the process was killed or no process had that id, and false only when the
    /// fallback command fails or throws.
    /// </summary>
    public static bool Kill(int pid, string name, Action<string>? log)
    {
        try
        {
            using var proc = Process.GetProcessById(pid);
            proc.Kill();
            log?.Invoke($"{StringTable.GetString595()}{name}{StringTable.LookupString86()}{pid}{StringTable.GetString596()}");
            Log($"{StringTable.GetString597()}{name}{StringTable.LookupString86()}{pid}{StringTable.GetString596()}");
            return true;
        }
        catch (ArgumentException)
        {
            log?.Invoke($"{StringTable.GetString598()}{name}{StringTable.LookupString86()}{pid}{StringTable.GetString596()}");
            // GetProcessById throws ArgumentException when no process has this id, so the process
            // counts as already gone; nothing is written to the file.
            return true;
        }
        catch (Exception ex)
        {
            log?.Invoke($"{StringTable.GetString599()}{name}{StringTable.LookupString86()}{pid}{StringTable.GetString600()}{ex.Message}{StringTable.GetString601()}");
            try
            {
                // Output lines from the command are indented four spaces before they reach the
                // callback; a null callback drops them.
                int rc = ProcessRunner.Run(StringTable.GetString602(),
                    $"{StringTable.GetString603()}{pid}", l => log?.Invoke("    " + l), 10000);
                // Only exit code 0 counts as success; any other code is reported and returns
                // false.
                if (rc == 0)
                {
                    log?.Invoke($"{StringTable.GetString604()}{name}{StringTable.LookupString86()}{pid}{StringTable.GetString596()}");
                    Log($"{StringTable.GetString605()}{name}{StringTable.LookupString86()}{pid}{StringTable.GetString596()}");
                    return true;
                }
                log?.Invoke($"{StringTable.GetString606()}{name}{StringTable.LookupString86()}{pid}{StringTable.GetString607()}{rc}");
                Log($"{StringTable.GetString608()}{name}{StringTable.LookupString86()}{pid}{StringTable.GetString609()}{rc}");
                return false;
            }
            catch (Exception ex2)
            {
                log?.Invoke($"{StringTable.GetString606()}{name}{StringTable.LookupString86()}{pid}{StringTable.GetString600()}{ex2.Message}");
                Log($"{StringTable.GetString608()}{name}{StringTable.LookupString86()}{pid}{StringTable.GetString600()}{ex2.Message}");
                return false;
            }
        }
    }

    private static void Log(string message)
    {
        try
        {
            // Creates the folder on first use; any failure here is swallowed, so logging never
            // changes Kill's result.
            if (!Directory.Exists(LogDir)) Directory.CreateDirectory(LogDir);
            var line = $"{StringTable.GetString610()}{DateTime.Now.ToString(StringTable.GetString611())}{StringTable.GetString612()}{message}";
            File.AppendAllText(LogFile, line + Environment.NewLine);
        }
        catch { }
    }
}
