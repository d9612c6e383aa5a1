/*
 * Runs a user-chosen set of maintenance tasks in one pass, logging each step to a file named from
 * the current time, and manages the scheduled task that starts that pass. RunAndExit gets the
 * ticked ids from LoadEnabledTasks and hands each one to RunTask. RunTask either calls ClearTemp
 * or ClearWsusCache, starts an external process, or just writes a log message. RunAndExit then
 * ends the process. The scheduling methods all start the same external program with arguments
 * built around TaskName, and the query methods parse its text output line by line through
 * ExtractSchtasksValue. SaveEnabledTasks and LoadEnabledTasks share the config file, and the log
 * folder sits beside it under LocalApplicationData.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using App.Resources;

namespace NorraTia
{
    /// <summary>
    /// NorraTia's scheduled maintenance: runs the ticked maintenance tasks
    /// and writes a log of each run.
    /// </summary>
    public static class MaintenanceRunner
    {
        /// <summary>
        /// Recomputed on every access, so it follows the current user's LocalApplicationData; it
        /// shares its parent folder with LogDir.
        /// </summary>
        private static string ConfigPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            StringTable.LookupString11(), StringTable.LookupString206());

        private static string LogDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            StringTable.LookupString11(), StringTable.LookupString207());

        /// <summary>
        /// The key that register, unregister and every query method pass to the external program;
        /// IsScheduled and GetScheduleDescription detect a registered task only by finding this
        /// text in the output.
        /// </summary>
        private const string TaskName = "NorraTia Scheduled Maintenance";
        // All tasks that can be scheduled
        public static readonly (string Id, string Title, bool EnabledDefault, string Group)[] AvailableTasks = new[]
        {
            (StringTable.LookupString219(), StringTable.LookupString304(), true,  StringTable.LookupString305()),
            (StringTable.LookupString220(), StringTable.LookupString306(), true,  StringTable.LookupString307()),
            (StringTable.LookupString223(), StringTable.LookupString308(), true,  StringTable.LookupString309()),
            (StringTable.LookupString225(), StringTable.LookupString310(), true,  StringTable.LookupString311()),
            (StringTable.LookupString226(), StringTable.LookupString312(), false, StringTable.LookupString313()),
            (StringTable.LookupString228(), StringTable.LookupString314(), false, StringTable.LookupString315()),
            (StringTable.LookupString221(), StringTable.LookupString316(), false, StringTable.LookupString317()),
            (StringTable.LookupString227(), StringTable.LookupString318(), false, StringTable.LookupString319()),
            (StringTable.LookupString224(), StringTable.LookupString320(), false, StringTable.LookupString321()),
            (StringTable.LookupString222(), StringTable.LookupString322(), false, StringTable.LookupString323()),
        };

        /// <summary>
        /// Writes one log per run and exits with code 0 whether or not anything failed, so a caller
        /// can't tell failure from success by the exit code.
        /// </summary>
        public static void RunAndExit()
        {
            string logPath = null;
            try
            {
                Directory.CreateDirectory(LogDir);
                // The file is opened for append, so two runs that format to the same name share
                // one file instead of overwriting it.
                logPath = Path.Combine(LogDir, DateTime.Now.ToString(StringTable.LookupString188()) + StringTable.LookupString208());
                using (var sw = new StreamWriter(logPath, true, Encoding.UTF8))
                {
                    // Flushing after each line keeps every message already written on disk even if
                    // a later task hangs or the process is killed.
                    Action<string> log = msg =>
                    {
                        string line = StringTable.GetString610() + DateTime.Now.ToString(StringTable.LogTimestampFormat()) + StringTable.GetString612() + msg;
                        sw.WriteLine(line);
                        sw.Flush();
                    };

                    log(StringTable.LookupString209());

                    // Read the ticked tasks
                    var enabledTasks = LoadEnabledTasks();
                    // An existing config with no ids gives an empty list here; only a missing or
                    // unreadable config falls back to the defaults.
                    if (enabledTasks.Count == 0)
                    {
                        log(StringTable.LookupString210());
                    }
                    else
                    {
                        foreach (var taskId in enabledTasks)
                        {
                            var task = AvailableTasks.FirstOrDefault(t => t.Id == taskId);
                            // FirstOrDefault on a tuple array returns a default tuple whose Title
                            // is null for an unknown id, so the raw id is logged instead.
                            string taskName = task.Title ?? taskId;
                            log(StringTable.LookupString211() + taskName + StringTable.LookupString212());
                            // Each task's exception is caught here so one failing task is logged
                            // and the loop goes on with the next.
                            try
                            {
                                RunTask(taskId, log);
                            }
                            catch (Exception ex)
                            {
                                log(StringTable.LookupString213() + ex.Message);
                            }
                        }
                    }
                    log(StringTable.LookupString214());
                }
                // Called after the using block has closed the writer, so the current run's log
                // file is no longer held open.
                CleanOldLogs(StringTable.LookupString215(), StringTable.LookupString216());
            }
            catch (Exception ex)
            {
                // A failure of the run itself goes to a log in the temp folder
                try
                {
                    // Reached only when the run itself fails, for example when the log folder
                    // can't be created; a failure here is swallowed so Exit is still reached.
                    string exceptionLog = Path.Combine(Path.GetTempPath(), StringTable.LookupString217());
                    File.AppendAllText(exceptionLog, DateTime.Now.ToString() + StringTable.LookupString218() + ex + Environment.NewLine);
                }
                catch { }
            }
            Environment.Exit(0);
        }

        /// <summary>
        /// Dispatches on id; the ten ids match the ten in AvailableTasks. Timeouts run from 30000
        /// ms (30 s) to 900000 ms (15 min). Three ids only write a message, and an unknown id is
        /// logged with the id appended.
        /// </summary>
        public static void RunTask(string taskId, Action<string> log)
        {
            if (taskId == StringTable.LookupString219())
                ClearTemp(log);
            else if (taskId == StringTable.LookupString220())
                ProcessRunner.RunPowerShell(StringTable.LookupString229(), log, timeoutMs: 60000);
            else if (taskId == StringTable.LookupString223())
                ProcessRunner.Run(StringTable.LookupString230(), StringTable.LookupString231(), log, timeoutMs: 300000);
            else if (taskId == StringTable.LookupString225())
                ProcessRunner.Run(StringTable.LookupString232(), StringTable.LookupString233(), log, timeoutMs: 30000);
            else if (taskId == StringTable.LookupString226())
                ClearWsusCache(log);
            else if (taskId == StringTable.LookupString228())
                ProcessRunner.Run(StringTable.LookupString234(), StringTable.LookupString235(), log, timeoutMs: 900000);
            else if (taskId == StringTable.LookupString221())
                ProcessRunner.RunPowerShell(StringTable.LookupString236(), log, timeoutMs: 120000);
            else if (taskId == StringTable.LookupString227())
                log(StringTable.LookupString237());
            else if (taskId == StringTable.LookupString224())
                log(StringTable.LookupString238());
            else if (taskId == StringTable.LookupString222())
                log(StringTable.LookupString239());
            else
                log(StringTable.LookupString240() + taskId);
        }

        /// <summary>
        /// Files and directories share one pair of counters. A failed enumeration in the file pass
        /// is logged and the directory pass still runs.
        /// </summary>
        private static void ClearTemp(Action<string> log)
        {
            string tempPath = Path.GetTempPath();
            int deleted = 0, failed = 0;
            try
            {
                foreach (var f in Directory.GetFiles(tempPath))
                {
                    try { File.Delete(f); deleted++; } catch { failed++; }
                }
            }
            catch (Exception ex)
            {
                log(StringTable.LookupString241() + ex.Message);
            }

            try
            {
                foreach (var dir in Directory.GetDirectories(tempPath))
                {
                    // Recursive delete; if anything inside can't be removed, the whole directory
                    // counts once as failed.
                    try { Directory.Delete(dir, true); deleted++; } catch { failed++; }
                }
            }
            catch (Exception ex)
            {
                log(StringTable.LookupString242() + ex.Message);
            }

            // The format string receives deleted as argument 0 and failed as argument 1.
            log(string.Format(StringTable.LookupString243(), deleted, failed));
        }

        private static void ClearWsusCache(Action<string> log)
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The three paths differ only in their first two segments under LocalApplicationData
            // and share the same four trailing segments.
            string[] paths = new string[]
            {
                Path.Combine(localAppData, StringTable.LookupString244(), StringTable.LookupString245(),
                    StringTable.LookupString246(), StringTable.LookupString247(), StringTable.LookupString248(), StringTable.LookupString249()),
                Path.Combine(localAppData, StringTable.LookupString250(), StringTable.LookupString251(),
                    StringTable.LookupString246(), StringTable.LookupString247(), StringTable.LookupString248(), StringTable.LookupString249()),
                Path.Combine(localAppData, StringTable.LookupString252(), StringTable.LookupString253(),
                    StringTable.LookupString246(), StringTable.LookupString247(), StringTable.LookupString248(), StringTable.LookupString249()),
            };
            // Each path keeps its own counters, and a missing one is logged and skipped. Only
            // files directly in the folder are deleted; subfolders are left as they are.
            foreach (string path in paths)
            {
                if (!Directory.Exists(path))
                {
                    log(StringTable.LookupString254() + path);
                    continue;
                }
                int deleted = 0, failed = 0;
                try
                {
                    foreach (var file in Directory.GetFiles(path))
                    {
                        try { File.Delete(file); deleted++; } catch { failed++; }
                    }
                    log(string.Format(StringTable.LookupString255(), path, deleted, failed));
                }
                catch (Exception ex)
                {
                    log(StringTable.LookupString256() + path + StringTable.LookupString218() + ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs one PowerShell command built from the two escaped prefixes. If that command throws,
        /// or its output contains the marker string, a second command is run with the same
        /// prefixes. Any failure of the second command is ignored.
        /// </summary>
        private static void CleanOldLogs(string keepPrefixStart, string keepPrefixEnd)
        {
            try
            {
                string cmd = StringTable.LookupString257() + EscapePows(keepPrefixStart) + StringTable.LookupString258() + EscapePows(keepPrefixEnd) + StringTable.LookupString259();
                string result = ProcessRunner.CapturePowerShell(cmd, timeout: 15000);
                if (!string.IsNullOrWhiteSpace(result) && result.Contains(StringTable.LookupString260()))
                    throw new Exception(StringTable.LookupString261());
            }
            catch
            {
                try
                {
                    ProcessRunner.CapturePowerShell(StringTable.LookupString262() + EscapePows(keepPrefixStart) + StringTable.LookupString263() + EscapePows(keepPrefixEnd) + StringTable.LookupString264(), timeout: 15000);
                }
                catch { }
            }
        }

        /// <summary>
        /// Null is replaced by LookupString8 before the replacement, so the result is never null.
        /// </summary>
        private static string EscapePows(string s)
        {
            return (s ?? StringTable.LookupString8()).Replace(StringTable.LookupString265(), StringTable.LookupString266());
        }

        /// <summary>
        /// Removes double quotes and all whitespace so the value stays one argument token; for
        /// example " 09: 00 " becomes "09:00", and null becomes "".
        /// </summary>
        private static string SanitizeScheduleArg(string s)
        {
            return new string((s ?? "").Where(ch => ch != '"' && !char.IsWhiteSpace(ch)).ToArray());
        }

        /// <summary>The path of the executable the scheduled task runs.</summary>
        public static string HostExecutablePath()
        {
            // Uses the running executable only if its path ends with LookupString9 and not with
            // LookupString267. Any exception, such as when MainModule can't be read, falls through
            // to the file in the base directory.
            try
            {
                using (var proc = Process.GetCurrentProcess())
                {
                    string exePath = proc.MainModule?.FileName;
                    if (!string.IsNullOrEmpty(exePath) &&
                        exePath.EndsWith(StringTable.LookupString9(), StringComparison.OrdinalIgnoreCase) &&
                        !exePath.EndsWith(StringTable.LookupString267(), StringComparison.OrdinalIgnoreCase))
                    {
                        return exePath;
                    }
                }
            }
            catch { }

            return Path.Combine(AppContext.BaseDirectory, StringTable.LookupString268());
        }

        /// <summary>Registers the daily/weekly scheduled maintenance task.</summary>
        public static void RegisterSchedule(string frequency, string day, string time,
            bool acOnly, bool runMissed, Action<string> log)
        {
            // Remove the old one first
            UnregisterSchedule(_ => { });

            // The frequency string must not be null, because ToUpperInvariant is called on it.
            string hostExe = HostExecutablePath();
            string schtasksFreq;
            string upperFreq = frequency.ToUpperInvariant();
            // The two recognised values pass through upper-cased. Anything else, including an
            // empty string, maps to LookupString271, the only frequency that takes a day argument.
            if (upperFreq == StringTable.LookupString269())
                schtasksFreq = StringTable.LookupString269();
            else if (upperFreq == StringTable.LookupString270())
                schtasksFreq = StringTable.LookupString270();
            else
                schtasksFreq = StringTable.LookupString271();

            var args = new StringBuilder();
            args.Append(StringTable.LookupString272());
            args.AppendFormat(StringTable.LookupString273(), TaskName);
            args.AppendFormat(StringTable.LookupString275(), hostExe);
            args.AppendFormat(StringTable.LookupString276(), schtasksFreq);
            args.AppendFormat(StringTable.LookupString277(), SanitizeScheduleArg(time));
            args.Append(StringTable.LookupString278());
            args.Append(StringTable.LookupString279());
            // The day is added only for that third frequency and only when non-blank; it is
            // stripped like time and upper-cased.
            if (schtasksFreq == StringTable.LookupString271() && !string.IsNullOrWhiteSpace(day))
            {
                string dayEn = SanitizeScheduleArg(day).ToUpperInvariant();
                args.AppendFormat(StringTable.LookupString280(), dayEn);
            }
            if (runMissed)
            {
                args.Append(StringTable.LookupString281());
            }
            // acOnly only produces a log message here; nothing is appended to the arguments for
            // it.
            if (acOnly)
            {
                log(StringTable.LookupString282());
            }

            int code = ProcessRunner.Run(StringTable.LookupString283(), args.ToString(), log, timeoutMs: 30000);
            if (code == 0)
            {
                // The confirmation uses the caller's raw frequency, day and time, not the
                // sanitised values passed to the program.
                log(StringTable.LookupString284() + frequency +
                    (schtasksFreq == StringTable.LookupString271() ? StringTable.LookupString285() + day : StringTable.LookupString8()) +
                    StringTable.LookupString286() + time);
            }
            else
            {
                log(StringTable.LookupString287() + code);
            }
        }

        /// <summary>Removes the scheduled maintenance task.</summary>
        public static void UnregisterSchedule(Action<string> log)
        {
            // The exit code is ignored, which is why RegisterSchedule can call this even when no
            // task exists yet.
            string args = string.Format(StringTable.LookupString288(), TaskName);
            ProcessRunner.Run(StringTable.LookupString283(), args, log, timeoutMs: 15000);
        }

        /// <summary>Whether the scheduled task is registered.</summary>
        public static bool IsScheduled()
        {
            string args = string.Format(StringTable.LookupString289(), TaskName);
            string output = ProcessRunner.RunAndCapture(StringTable.LookupString283(), args, timeoutMs: 10000);
            // A case-insensitive match anywhere in the output counts as registered.
            return output.IndexOf(TaskName, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>A description of the scheduled task; null when it is not registered.</summary>
        public static string GetScheduleDescription()
        {
            string args = string.Format(StringTable.LookupString290(), TaskName);
            string output = ProcessRunner.RunAndCapture(StringTable.LookupString283(), args, timeoutMs: 10000);
            // Returns null when the task name is absent from the output.
            if (output.IndexOf(TaskName, StringComparison.OrdinalIgnoreCase) < 0)
                return null;

            // Extracts three values, then joins the non-blank ones. A status equal to
            // LookupString295 is left out. When nothing remains, LookupString298 is returned
            // instead of an empty string.
            string nextRun = ExtractSchtasksValue(output, StringTable.LookupString291());
            string taskToRun = ExtractSchtasksValue(output, StringTable.LookupString292());
            string taskStatus = ExtractSchtasksValue(output, StringTable.LookupString293());

            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(nextRun)) parts.Add(nextRun);
            if (!string.IsNullOrWhiteSpace(taskStatus) && taskStatus != StringTable.LookupString295()) parts.Add(StringTable.LookupString296() + taskStatus);
            if (!string.IsNullOrWhiteSpace(taskToRun)) parts.Add(StringTable.LookupString297() + taskToRun);

            return parts.Count > 0 ? string.Join(StringTable.LookupString299(), parts) : StringTable.LookupString298();
        }

        /// <summary>The task's next run time.</summary>
        public static string GetNextRunTime()
        {
            string args = string.Format(StringTable.LookupString290(), TaskName);
            string output = ProcessRunner.RunAndCapture(StringTable.LookupString283(), args, timeoutMs: 10000);
            return ExtractSchtasksValue(output, StringTable.LookupString294());
        }

        /// <summary>The task's last run time.</summary>
        public static string GetLastRunTime()
        {
            string args = string.Format(StringTable.LookupString290(), TaskName);
            string output = ProcessRunner.RunAndCapture(StringTable.LookupString283(), args, timeoutMs: 10000);
            return ExtractSchtasksValue(output, StringTable.LookupString300());
        }

        /// <summary>
        /// Splits at the first colon only, so values that contain colons stay whole, and Trim
        /// removes a trailing '\r' from CRLF output; for "Key:  10:30:00\r" it returns "10:30:00".
        /// The first matching line wins, and null means no line matched.
        /// </summary>
        private static string ExtractSchtasksValue(string output, string key)
        {
            foreach (var line in output.Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon >= 0 && string.Equals(line.Substring(0, colon).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(colon + 1).Trim();
            }
            return null;
        }

        /// <summary>Reads the tasks the user ticked from the config file.</summary>
        public static List<string> LoadEnabledTasks()
        {
            var result = new List<string>();
            try
            {
                // With no config file the four tasks whose EnabledDefault is true are returned.
                if (!File.Exists(ConfigPath))
                {
                    // The recommended tasks by default
                    foreach (var t in AvailableTasks)
                        if (t.EnabledDefault) result.Add(t.Id);
                    return result;
                }

                // Lines are trimmed, and blank lines and those starting with LookupString301 are
                // skipped. Other lines are taken as ids without checking them against
                // AvailableTasks, so duplicates run twice and unknown ids reach RunTask's last
                // branch.
                foreach (var line in File.ReadAllLines(ConfigPath))
                {
                    var trimmed = line.Trim();
                    if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith(StringTable.LookupString301()))
                        continue;
                    result.Add(trimmed);
                }
            }
            catch
            {
                // On an error, use the defaults
                foreach (var t in AvailableTasks)
                    if (t.EnabledDefault) result.Add(t.Id);
            }
            return result;
        }

        /// <summary>Saves the tasks the user ticked to the config file.</summary>
        public static void SaveEnabledTasks(IEnumerable<string> enabledIds)
        {
            // Overwrites the whole file, writing LookupString302 as the first line ahead of the
            // ids.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            var lines = new List<string> { StringTable.LookupString302() };
            lines.AddRange(enabledIds);
            File.WriteAllLines(ConfigPath, lines, Encoding.UTF8);
        }

        /// <summary>The names of the 30 newest log files in the log folder.</summary>
        public static List<string> GetRecentLogs()
        {
            var result = new List<string>();
            try
            {
                if (!Directory.Exists(LogDir)) return result;
                // Sorting by name and reversing puts the newest first only as far as the
                // time-based file names sort chronologically.
                string[] files = Directory.GetFiles(LogDir, StringTable.LookupString303());
                Array.Sort(files);
                Array.Reverse(files);
                // At most 30 names are returned, without the folder; GetLogPath rebuilds the full
                // path.
                foreach (var f in files.Take(30))
                {
                    result.Add(Path.GetFileName(f));
                }
            }
            catch { }
            return result;
        }

        /// <summary>The full path of a log file.</summary>
        public static string GetLogPath(string fileName) => Path.Combine(LogDir, fileName);
    }
}
