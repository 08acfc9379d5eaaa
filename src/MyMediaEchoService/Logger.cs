/*
 * Writes timestamped lines to a log file in the data folder, optionally echoes them to the
 * console, sends start events to the Windows event log, and zips the logs on request. One lock
 * guards the one-time initialisation, the writer and its rotation, so lines from different threads
 * never interleave and zipping cannot race a rotation. The file opens lazily on the first Log
 * call. Once it grows past the limit, it replaces the previous file and a fresh one is started.
 * Failures to open or write are reported on the console rather than thrown.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

namespace MyMediaEchoService
{
    /// <summary>
    /// The program's log: a file in the data folder (kept under 10 MB, the previous part kept beside it), written to the
    /// console too when MYMEDIALOGTOCONSOLE=true, plus the Windows event log for the service's start events.
    /// Callable from any thread.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// This is 10,485,760 bytes. The size is checked after each write, so a file can exceed the
        /// limit by one line.
        /// </summary>
        const long MaxLogSize = 10 * 1024 * 1024;
        static readonly object _lock = new object();
        /// <summary>
        /// The flag is set before the file is opened, so a failed first open is never retried.
        /// _writer stays null, and lines then go only to the console.
        /// </summary>
        static bool _initialised = false;
        static StreamWriter _writer = null;
        static EventLog _eventLog = null;

        static string LogFile { get { return Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.ServiceName + ".log"); } }
        static string PreviousLogFile { get { return Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.ServiceName + ".1.log"); } }

        /// <summary>
        /// Opens the log file; later calls do nothing.
        /// </summary>
        public static void InitialiseVerboseLogger()
        {
            lock (_lock)
            {
                if (_initialised)
                    return;
                _initialised = true;
                OpenLogFile();
            }
        }

        static void OpenLogFile()
        {
            try
            {
                // Append keeps earlier lines across restarts. The share flags let readers such as
                // ZipLogs open the file, and let it be deleted or renamed while open.
                _writer = new StreamWriter(new FileStream(LogFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete));
                // AutoFlush pushes each line out as it is written, so BaseStream.Length below
                // reflects it.
                _writer.AutoFlush = true;
            }
            catch (Exception ex)
            {
                _writer = null;
                Console.WriteLine("Cannot open the log file " + LogFile + " - " + ex.Message);
            }
        }

        /// <summary>
        /// The Windows event log, for the service's start events (Log with an event id). Elsewhere there is none.
        /// </summary>
        public static void InitialiseEventLogger()
        {
            if (ConfigurationStatic.OS != "win")
                return;
            try
            {
                // Creating an event source needs elevated rights. On failure the error is logged,
                // _eventLog stays null, and event-id messages go to the file only.
                if (!EventLog.SourceExists(ConfigurationStatic.ServiceName))
                    EventLog.CreateEventSource(ConfigurationStatic.ServiceName, "Application");
                _eventLog = new EventLog("Application") { Source = ConfigurationStatic.ServiceName };
            }
            catch (Exception ex)
            {
                Log("Cannot open the event log - " + ex.Message);
            }
        }

        public static void Log(string msg)
        {
            // Log initialises on demand, so callers need no setup. The timestamp is built outside
            // the lock, so two racing threads may write their lines out of timestamp order.
            InitialiseVerboseLogger();

            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " [" + Thread.CurrentThread.ManagedThreadId + "] " + msg;
            lock (_lock)
            {
                if (ConfigurationStatic.LogToConsole)
                    Console.WriteLine(line);

                if (_writer == null)
                    return;
                try
                {
                    _writer.WriteLine(line);
                    if (_writer.BaseStream.Length > MaxLogSize)
                    {
                        _writer.Dispose();
                        // Rotation: the writer is closed first so the file can be moved. The old
                        // previous file is removed and the current one renamed in its place, then
                        // a new current file is opened.
                        File.Delete(PreviousLogFile);
                        File.Move(LogFile, PreviousLogFile);
                        OpenLogFile();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Cannot write to the log file - " + ex.Message);
                }
            }
        }

        public static void Log(string msg, string category)
        {
            // For example, Log("x", "Scan") writes "[Scan] x".
            Log("[" + category + "] " + msg);
        }

        public static void Log(int eventId, string msg)
        {
            // The message always goes to the file first; it reaches the event log only after
            // InitialiseEventLogger has succeeded.
            Log(msg);
            try
            {
                if (_eventLog != null)
                    _eventLog.WriteEntry(msg, EventLogEntryType.Information, eventId);
            }
            catch (Exception ex)
            {
                Log("Cannot write to the event log - " + ex.Message);
            }
        }

        public static void LogHeader()
        {
            Log("==== My Media for Alexa " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version + " ====");
            Log("OS: " + ConfigurationStatic.OS + " (" + Environment.OSVersion + "), 64-bit process: " + Environment.Is64BitProcess + ", processors: " + Environment.ProcessorCount);
            // Mono is detected by whether the Mono.Runtime type exists.
            Log("Runtime: " + (Type.GetType("Mono.Runtime") != null ? "Mono, CLR " : "CLR ") + Environment.Version);
            Log("Machine: " + Environment.MachineName + ", culture: " + CultureInfo.CurrentCulture.Name + ", time zone: " + TimeZoneInfo.Local.Id);
            Log("Command line: " + Environment.CommandLine);
            Log("Data directory: " + ConfigurationStatic.UserSpecificDirectory + ", install location: " + ConfigurationStatic.InstallLocation);
        }

        public static void LogMemory(string label = "")
        {
            try
            {
                using (Process p = Process.GetCurrentProcess())
                {
                    // Shifting right by 20 gives whole MiB, rounded down: 5,500,000 bytes shows as
                    // 5.
                    Log("Memory " + label + ": managed " + (GC.GetTotalMemory(false) >> 20) + " MB, working set " + (p.WorkingSet64 >> 20) + " MB, private " + (p.PrivateMemorySize64 >> 20) + " MB");
                }
            }
            catch (Exception ex)
            {
                Log("Cannot read memory use - " + ex.Message);
            }
        }

        public static void LogWatchFolders()
        {
            try
            {
                // The list is taken as a snapshot first, so the count and the lines that follow
                // describe the same set.
                var folders = Program.ServiceAgent.WatchFolders.ToList();
                Log("Watch folders: " + folders.Count);
                foreach (var wf in folders)
                {
                    Log("Watch folder '" + wf.Label + "' " + wf.Path + ", type " + wf.Type + ", status " + wf.Status + ", " + wf.Count + " files, guid " + wf.Guid);
                }
            }
            catch (Exception ex)
            {
                Log("Cannot list watch folders - " + ex.Message);
            }
        }

        /// <summary>
        /// Zips the log files (and the watch folders' scan logs) into a new temporary file and returns its path; the caller deletes it.
        /// </summary>
        public static string ZipLogs()
        {
            // The millisecond timestamp in the name gives separate calls separate files.
            string zipPath = Path.Combine(Path.GetTempPath(), ConfigurationStatic.ServiceName + "-logs-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".zip");
            string watchLogs = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.WatchFolderLogsDirectory);

            // The previous file comes first, so entries run oldest to newest; missing files are
            // left out. Scan logs go under a subfolder inside the zip.
            var files = new[] { PreviousLogFile, LogFile }.Where(File.Exists).Select(f => new { File = f, Name = Path.GetFileName(f) }).ToList();
            if (Directory.Exists(watchLogs))
                files.AddRange(Directory.GetFiles(watchLogs, "*.log").Select(f => new { File = f, Name = ConfigurationStatic.WatchFolderLogsDirectory + "/" + Path.GetFileName(f) }));

            byte[] buffer = new byte[4096];
            // The lock is held for the whole zip, so a rotation cannot rename the log mid-copy;
            // Log calls from other threads wait meanwhile.
            lock (_lock)
            {
                using (ZipOutputStream zip = new ZipOutputStream(File.Create(zipPath)))
                {
                    foreach (var f in files)
                    {
                        using (FileStream fs = new FileStream(f.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        {
                            // Each entry keeps its file's last write time, and the 4096-byte
                            // buffer is reused across files.
                            zip.PutNextEntry(new ZipEntry(f.Name) { DateTime = File.GetLastWriteTime(f.File) });
                            StreamUtils.Copy(fs, zip, buffer);
                            zip.CloseEntry();
                        }
                    }
                }
            }
            // The file is left on disk for the caller to delete.
            return zipPath;
        }
    }
}
