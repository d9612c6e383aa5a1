using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace NorraTia;

/// <summary>Runs external tools hidden, with their output going to a log line by line.</summary>
public static class ProcessRunner
{
    /// <summary>Long enough for net stop, reagentc and the like; sfc and DISM pass their own.</summary>
    public const int DefaultTimeoutMs = 180000;

    /// <summary>
    /// NoProfile skips the user's profile scripts, and Bypass keeps the execution policy from
    /// blocking the -Command text.
    /// </summary>
    private const string PowerShellArgs = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command ";

    /// <summary>Runs a program and returns its exit code, or -1 when it could not start or timed out.
    /// Cancelling the token stops the program.</summary>
    public static int Run(string fileName, string arguments, Action<string> log, int timeoutMs = DefaultTimeoutMs, CancellationToken token = default)
    {
        // A null log becomes a no-op, so Execute can call it without checks.
        log ??= _ => { };
        return Execute(fileName, arguments, log, timeoutMs, out _, token);
    }

    /// <summary>Runs a PowerShell script and returns its exit code.</summary>
    public static int RunPowerShell(string script, Action<string> log, int timeoutMs = DefaultTimeoutMs)
        => Run("powershell.exe", PowerShellArgs + Quote(script), log, timeoutMs);

    /// <summary>Runs a program and returns what it wrote; "" when it could not run. Never null.</summary>
    public static string RunAndCapture(string fileName, string arguments, int timeoutMs = DefaultTimeoutMs)
    {
        Execute(fileName, arguments, _ => { }, timeoutMs, out var output, default);
        return output;
    }

    /// <summary>Runs a PowerShell script and returns what it wrote; never null.</summary>
    public static string CapturePowerShell(string script, int timeout = DefaultTimeoutMs)
        => RunAndCapture("powershell.exe", PowerShellArgs + Quote(script), timeout);

    /// <summary>One command-line argument: quotes escaped, and backslashes doubled where they precede a quote.</summary>
    private static string Quote(string script) =>
        "\"" + Regex.Replace(script, @"(\\*)(""|\z)", m => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Length > 0 ? "\\\"" : "")) + "\"";

    private static int Execute(string fileName, string arguments, Action<string> log, int timeoutMs, out string output, CancellationToken token)
    {
        var text = new StringBuilder();
        // This is set before anything can throw, so callers get "" when the program could not
        // start.
        output = "";
        var info = new ProcessStartInfo(fileName, arguments ?? "")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // sfc and a few other tools write UTF-16; the rest write the console code page.
        if (Path.GetFileNameWithoutExtension(fileName).Equals("sfc", StringComparison.OrdinalIgnoreCase))
            info.StandardOutputEncoding = Encoding.Unicode;

        try
        {
            using var process = new Process { StartInfo = info };
            DataReceivedEventHandler onLine = (s, e) =>
            {
                if (e.Data == null) return;
                // NUL characters are dropped and trailing whitespace is trimmed. Blank lines still
                // go into the captured text but not to the log.
                string line = e.Data.Replace("\0", "").TrimEnd();
                lock (text)
                {
                    text.AppendLine(line);
                    if (line.Length > 0) log(line); // one line at a time: stdout and stderr arrive on two threads
                }
            };
            process.OutputDataReceived += onLine;
            process.ErrorDataReceived += onLine;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // This is registered after Start so Kill has a process to stop, and an
            // already-cancelled token runs the kill at once. Disposing at return unregisters it.
            using var stop = token.Register(() => { try { process.Kill(entireProcessTree: true); } catch { } });

            // On timeout the process tree is killed, and whatever output arrived so far is still
            // returned. A timeoutMs of -1 waits without limit.
            if (!process.WaitForExit(timeoutMs))
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                // The limit is shown in whole seconds: 180000 ms shows as 180 s.
                log($"{Path.GetFileName(fileName)} did not finish within {timeoutMs / 1000} s and was stopped.");
                lock (text) output = text.ToString();
                return -1;
            }
            process.WaitForExit(); // flushes the asynchronous output readers
            lock (text) output = text.ToString();
            return process.ExitCode;
        }
        catch (Exception ex)
        {
            // Start failures, such as a missing program, end here with output still "".
            log($"Could not run {Path.GetFileName(fileName)}: {ex.Message}");
            return -1;
        }
    }
}
