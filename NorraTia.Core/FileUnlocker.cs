/*
 * Uses the Windows Restart Manager to find which processes hold a file, or any file under a
 * folder, open, and can end them. GetLockingProcesses opens one session and registers the paths in
 * batches of 50. For each batch it reads the affected-process list and turns each PID into a
 * LockingProcess, with duplicates removed by PID. UnlockPath calls it and passes each locker to
 * ProcessKiller, logging each step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace NorraTia
{
    /// <summary>
    /// Equality and hashing use only Pid, so a HashSet keeps a single entry per process whatever
    /// its name, path or description.
    /// </summary>
    public class LockingProcess
    {
        public int Pid { get; set; }
        public string? Name { get; set; }
        public string? Path { get; set; }
        public string? Description { get; set; }

        public override bool Equals(object? obj)
            => obj is LockingProcess lp && Pid == lp.Pid;

        public override int GetHashCode() => Pid.GetHashCode();
    }

    public static class FileUnlockerUtils
    {
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint pSessionHandle, uint dwSessionFlags, string strSessionKey);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint dwSessionHandle);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint dwSessionHandle, uint nFiles,
            string[] rgsFilenames, uint nApplications, [In] UniqueProcess[]? rgApplications,
            uint nServices, string[]? rgsServiceNames);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded,
            ref uint pnProcInfo, [In, Out] ProcessInfo[]? rgAffectedApps, ref uint lpdwRebootReasons);

        /// <summary>
        /// PID plus process start time, laid out sequentially to match the native RM_UNIQUE_PROCESS
        /// struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct UniqueProcess
        {
            public int processId;
            public System.Runtime.InteropServices.ComTypes.FILETIME processStartTime;
        }

        /// <summary>
        /// Must match the native RM_PROCESS_INFO layout; the 256- and 64-character strings are
        /// marshaled as inline fixed buffers, so field order and sizes cannot change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ProcessInfo
        {
            public UniqueProcess process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string appName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string serviceShortName;
            public ApplicationType applicationType;
            public uint appStatus;
            public uint tsSessionId;
            [MarshalAs(UnmanagedType.Bool)]
            public bool restartable;
        }

        /// <summary>
        /// Values mirror the native RM_APP_TYPE codes; they are only received inside ProcessInfo
        /// here.
        /// </summary>
        [Flags]
        private enum ApplicationType : int
        {
            Unknown = 0,
            MainWindow = 1,
            OtherWindow = 2,
            Service = 3,
            Explorer = 4,
            Console = 5,
            Critical = 1000
        }

        private const int ERROR_SUCCESS = 0;

        /// <summary>
        /// Returns an empty list when the session cannot start or when the path is neither an
        /// existing file nor an existing folder.
        /// </summary>
        public static List<LockingProcess> GetLockingProcesses(string path)
        {
            var lockers = new HashSet<LockingProcess>();
            // A new GUID gives each call its own session key.
            var key = Guid.NewGuid().ToString();
            if (RmStartSession(out uint handle, 0, key) != ERROR_SUCCESS)
                return lockers.ToList();

            try
            {
                var resources = new List<string>();
                if (System.IO.File.Exists(path))
                    resources.Add(path);
                else if (System.IO.Directory.Exists(path))
                {
                    resources.Add(path);
                    // Adds every file in the subtree, hidden and system files included because
                    // AttributesToSkip is 0; if enumeration throws, only the folder itself is
                    // registered.
                    try { resources.AddRange(System.IO.Directory.GetFiles(path, "*", new System.IO.EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })); }
                    catch { }
                }
                else
                    return lockers.ToList();

                // 120 paths give batches at offsets 0, 50 and 100 with 50, 50 and 20 entries; a
                // batch whose registration fails is skipped.
                for (int offset = 0; offset < resources.Count; offset += 50)
                {
                    var chunk = resources.Skip(offset).Take(50).ToArray();
                    if (RmRegisterResources(handle, (uint)chunk.Length, chunk, 0, null, 0, null) != ERROR_SUCCESS)
                        continue;

                    uint needed = 0, count = 0, reason = 0;
                    // The first call passes no buffer and a count of 0 to learn the size; 234
                    // means at least one process is affected and needed holds the count, while a
                    // success result means nothing is locked.
                    if (RmGetList(handle, out needed, ref count, null, ref reason) != 234 /* ERROR_MORE_DATA */) continue;

                    var info = new ProcessInfo[needed];
                    // count tells the second call the buffer size and comes back as the number of
                    // entries actually written, which bounds the loop below.
                    count = needed;
                    if (RmGetList(handle, out needed, ref count, info, ref reason) != ERROR_SUCCESS)
                        continue;

                    for (int i = 0; i < count; i++)
                    {
                        try
                        {
                            // A process that has already exited, or cannot be opened, is skipped
                            // by the empty catch.
                            using var proc = System.Diagnostics.Process.GetProcessById(info[i].process.processId);
                            lockers.Add(new LockingProcess
                            {
                                Pid = proc.Id,
                                Name = proc.ProcessName,
                                Path = SafeGetPath(proc),
                                Description = info[i].appName
                            });
                        }
                        catch { }
                    }
                }
            }
            finally
            {
                // Ends the session on every path, including the early return for a nonexistent
                // path.
                RmEndSession(handle);
            }
            return lockers.ToList();
        }

        /// <summary>
        /// Reading MainModule can throw for protected or system processes; the fallback text is
        /// returned in place of a path.
        /// </summary>
        private static string SafeGetPath(System.Diagnostics.Process p)
        {
            try { return p.MainModule!.FileName; }
            catch { return "Access Denied / System-Level Process"; }
        }

        /// <summary>
        /// Returns true when nothing locks the path, or when ProcessKiller.Kill reports success for
        /// every locker; one failure makes the result false, but the remaining lockers are still
        /// attempted.
        /// </summary>
        public static bool UnlockPath(string path, Action<string> log)
        {
            var lockers = GetLockingProcesses(path);
            if (lockers.Count == 0)
            {
                log?.Invoke("No blocking processes found on the file layer.");
                return true;
            }

            bool allSafe = true;
            foreach (var lp in lockers)
            {
                log?.Invoke($"Target locked by: {lp.Name} (PID {lp.Pid}). Forcing termination...");
                if (!ProcessKiller.Kill(lp.Pid, lp.Name!, log))
                    allSafe = false;
            }
            return allSafe;
        }
    }
}
