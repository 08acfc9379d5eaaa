/*
 * Covers the program's two other start modes: "/ui" and the service run under mono-service. The UI
 * tests give each window its own Xvfb display and read its window tree with xwininfo. They also
 * put a fake xdg-open first on PATH that writes its arguments to a file, so the test can see which
 * address the UI opens. Tests that need the fixed ports stop the shared fixture's server and start
 * it again in a finally block, so later tests still find it running. Dispose kills every process
 * started through Track and deletes the per-test temp folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace MyMediaEchoService.Tests
{
    /// <summary>
    /// The other starts: "/ui" (the waiting window, on an Xvfb display of its own) and the service
    /// under mono-service. Tests that need the fixed ports stop the fixture's server and start it again.
    /// </summary>
    [Collection("server")]
    public class StartTests : IDisposable
    {
        private readonly ServerFixture _server;
        /// <summary>
        /// A new folder per test instance, which xUnit creates for each test; it holds the fake
        /// opener and the service lock file.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "mmstart-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Filled in start order by Track; Dispose walks it backwards.
        /// </summary>
        private readonly List<Process> _started = new List<Process>();
        /// <summary>
        /// Set by StartUi and read by Windows, so Windows must only run after StartUi.
        /// </summary>
        private string _display;

        public StartTests(ServerFixture server)
        {
            _server = server;
            Directory.CreateDirectory(_dir);
        }

        [Fact]
        public void UiWaitsForTheServerThenOpensTheConsole()
        {
            // An opener first on PATH that records what it was asked to open.
            string opened = Path.Combine(_dir, "opened.txt");
            // The script overwrites opened.txt on each call, so the file holds only the last
            // address opened.
            File.WriteAllText(Path.Combine(_dir, "xdg-open"), "#!/bin/sh\necho \"$@\" > " + opened + "\n");
            ServerFixture.Run("chmod", "+x " + Path.Combine(_dir, "xdg-open"));
            // The ready file must be missing, and the port free, so the UI has a server to wait
            // for.
            _server.StopServer();
            bool restarted = false;
            try
            {
                File.Delete(Path.Combine(_server.DataDir, ConfigurationStatic.ServerReadyFile));
                var ui = StartUi(_server.DataDir);
                ServerFixture.WaitUntil(() => Windows().Contains("\"" + ConfigurationStatic.MessageBoxTitle + "\""), 60, "the window");
                // Gives the UI three seconds in which it could wrongly open the console or exit
                // before any server is ready.
                Thread.Sleep(3000);
                Assert.False(ui.HasExited || File.Exists(opened), "the window did not wait for the server");

                // Once the new server writes its ready file, the UI is expected to open the
                // console address and close.
                _server.StartServer();
                restarted = true;
                Assert.True(ui.WaitForExit(15000), "the window did not close");
                // The opener records "localhost" with console port 52051, the same port the
                // fixture's Http client uses.
                Assert.Equal("http://localhost:52051/", File.ReadAllText(opened).Trim());
            }
            finally
            {
                // Restarts the server only if the test failed before doing so, so the shared
                // fixture is left running either way.
                if (!restarted)
                    _server.StartServer();
            }
        }

        [Fact]
        public void UiSaysSoWhenNoServerGetsReady()
        {
            // A new empty data folder that no server uses, so no ready file ever appears there.
            string data = Path.Combine(_dir, "data");
            Directory.CreateDirectory(data);
            StartUi(data);
            // The message box: a second window with the title, holding an OK button.
            ServerFixture.WaitUntil(() => Windows().Contains("\"OK\""), ConfigurationStatic.MaxAttemptsToStart + 60, "the message");
            // The waiting window and the message box both carry the title, so exactly two matches
            // are expected.
            Assert.Equal(2, Regex.Matches(Windows(), "\"" + ConfigurationStatic.MessageBoxTitle + "\"").Count);
        }

        [Fact]
        public void ServiceStartsAndStopsCleanly()
        {
            // The service writes to the same log file as the fixture's server, so only text after
            // logStart counts.
            string log = Path.Combine(_server.DataDir, ConfigurationStatic.ServiceName + ".log");
            string lockFile = Path.Combine(_dir, "service.lock");
            _server.StopServer();
            Process service = null;
            try
            {
                long logStart = new FileInfo(log).Length;
                string ready = Path.Combine(_server.DataDir, ConfigurationStatic.ServerReadyFile);
                File.Delete(ready);
                // --no-daemon keeps mono-service in the foreground, so the returned Process is the
                // service itself; -l: names the lock file that holds its process id.
                service = _server.Start("mono-service", "--no-daemon -l:" + lockFile + " \"" + ServerFixture.Exe + "\"", ready);
                Assert.False(service.HasExited, "the service ended during its start");
                // The songs are checked straight after the ready file appears.
                Assert.Equal(4, _server.Songs("").Count);
                ServerFixture.WaitUntil(() => LogSince(log, logStart).Contains("Library scan finished"), 60, "the scan");
                // Gives the service a moment after the scan message before it is stopped.
                Thread.Sleep(1000);

                // Taken before the signal, so the saved data files must have write times at or
                // after it.
                var stopping = DateTime.Now;
                // Sends SIGTERM to the process id read from the lock file, the normal stop path,
                // not Kill.
                ServerFixture.Run("kill", "-TERM " + File.ReadAllText(lockFile).Trim());
                Assert.True(service.WaitForExit(30000), "the service did not end");
                Assert.Contains("Shutdown complete.", LogSince(log, logStart));
                Assert.True(File.GetLastWriteTime(Path.Combine(_server.DataDir, ConfigurationStatic.WatchFolderDatafile)) >= stopping, "watch folders not saved");
                Assert.True(File.GetLastWriteTime(Path.Combine(_server.DataDir, ConfigurationStatic.ServerPlaylistDatafile)) >= stopping, "playlists not saved");
                // The service removes its lock file when it shuts down.
                Assert.False(File.Exists(lockFile));
            }
            finally
            {
                if (service != null && !service.HasExited)
                    service.Kill();
                // Always starts the fixture's server again, after killing a service that did not
                // end.
                _server.StartServer();
            }
        }

        /// <summary>"/ui" on a new Xvfb display, with the recording opener first on PATH.</summary>
        private Process StartUi(string dataDir)
        {
            // -displayfd 1 makes Xvfb print the display number it picked on standard output, so
            // parallel displays never clash.
            var xvfb = Track(Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp") { UseShellExecute = false, RedirectStandardOutput = true }));
            _display = ":" + xvfb.StandardOutput.ReadLine();
            var psi = new ProcessStartInfo("mono", "\"" + ServerFixture.Exe + "\" /ui") { UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["MYMEDIADATAPATH"] = dataDir;
            psi.EnvironmentVariables["DISPLAY"] = _display;
            // Puts the test folder first so the fake xdg-open is found before the system one.
            psi.EnvironmentVariables["PATH"] = _dir + ":" + psi.EnvironmentVariables["PATH"];
            var ui = Track(Process.Start(psi));
            ui.OutputDataReceived += (s, e) => { };
            ui.BeginOutputReadLine();
            return ui;
        }

        /// <summary>
        /// Records the process so Dispose can kill it; returns the same process so calls can be
        /// chained.
        /// </summary>
        private Process Track(Process p)
        {
            _started.Add(p);
            return p;
        }

        /// <summary>The display's window tree: names and titles.</summary>
        private string Windows()
        {
            var psi = new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["DISPLAY"] = _display;
            using (var p = Process.Start(psi))
            {
                // Reads all output before waiting, so a full pipe cannot stall xwininfo.
                string tree = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return tree;
            }
        }

        private static string LogSince(string log, long offset)
        {
            // FileShare.ReadWrite lets the log be opened while the running server still writes to
            // it.
            using (var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(offset, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        public void Dispose()
        {
            // The window first, then its display.
            for (int i = _started.Count - 1; i >= 0; i--)
            {
                if (!_started[i].HasExited)
                {
                    _started[i].Kill();
                    _started[i].WaitForExit();
                }
            }
            // Deletion errors are ignored, so a file still held open does not fail the test.
            ServerFixture.Try(() => { Directory.Delete(_dir, true); return true; });
        }
    }
}
