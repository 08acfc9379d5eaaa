/*
 * Starts the program the way a user would and gives the test classes in the "server" collection
 * shared helpers; the assembly attribute makes tests run one at a time, since they all use one
 * server on fixed ports. The constructor makes four tagged audio files with ffmpeg and starts the
 * CloudStandIn process, polling its relay endpoint until it answers. It then starts mono with
 * "/server" on a new temp data folder, posts a token and a watch folder, and blocks until the song
 * query returns all four files. Start gives every child process the same data path and cloud URLs
 * through environment variables. Tests can stop and restart the server on the same data folder,
 * and Dispose kills both processes before deleting the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MyMediaEchoService.Tests
{
    /// <summary>
    /// Binds the name used by [Collection("server")] to one shared ServerFixture, so every class in
    /// the collection gets the same running server.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }

    /// <summary>
    /// The program as a user starts it: the cloud stand-in, then "/server" on a new data folder,
    /// signed in with a token and watching a folder of tagged test media made by ffmpeg.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// Resolved once per test run by walking up from the test binaries; see FindRoot.
        /// </summary>
        public static readonly string Root = FindRoot();
        public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MyMediaEchoService.exe");
        public static readonly string Cloud = "http://127.0.0.1:52060/";
        /// <summary>
        /// A new folder per fixture, so leftover data from an earlier run cannot affect the library
        /// or settings.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "mmtest-" + Guid.NewGuid().ToString("N"));
        public string DataDir => Path.Combine(Dir, "data");
        public string MusicDir => Path.Combine(Dir, "music");
        /// <summary>
        /// Read from api/Summary after the scan; Relay puts it in the relay URL so pushed messages
        /// reach this server.
        /// </summary>
        public string MediaClientGuid;
        public readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:52051/"), Timeout = TimeSpan.FromSeconds(60) };
        private Process _cloud, _server;

        public ServerFixture()
        {
            // The data folder must exist before Start points MYMEDIADATAPATH at it.
            Directory.CreateDirectory(DataDir);
            Directory.CreateDirectory(MusicDir);
            // Three mp3 tracks plus the flac below make the four songs that the scan wait and
            // several tests count on.
            for (int i = 1; i <= 3; i++)
                MakeMedia(Path.Combine(MusicDir, "song" + i + ".mp3"), "Song " + i, "The Testers", "First Album", "Rock", i);
            MakeMedia(Path.Combine(MusicDir, "jazz.flac"), "Blue Note", "Other Band", "Lossless", "Jazz", 1);

            string cloudDll = Directory.GetFiles(Path.Combine(Root, "stubs", "CloudStandIn", "bin"), "CloudStandIn.dll", SearchOption.AllDirectories).First();
            _cloud = Start("dotnet", "\"" + cloudDll + "\"", null);
            // Checks with a throwaway client and treats any exception as "not yet", so connection
            // refusals during startup just mean another poll.
            WaitUntil(() => Try(() => new HttpClient().GetAsync(Cloud + "relay").Result.IsSuccessStatusCode), 30, "cloud stand-in");

            StartServer();
            Post("api/Token", new { token = "refresh-test" });
            Post("api/WatchFolder?label=Music", new { folder = MusicDir });
            // Four means three mp3 files plus one flac; the wait ends only once every file has
            // been scanned.
            WaitUntil(() => Songs("").Count == 4, 60, "library scan");
            MediaClientGuid = (string)Get("api/Summary")["GetSummaryInfoResult"]["MediaClientGUID"];
        }

        public static string FindRoot()
        {
            // Climbs one parent at a time until a folder holds MyMediaEcho.sln; the loop has no
            // other stop condition.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "MyMediaEcho.sln")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>Writes a few seconds of tagged audio; the extension picks the format.</summary>
        public static void MakeMedia(string path, string title, string artist, string album, string genre, int track, string extra = "")
        {
            // The tone frequency depends on the track, so track 1 gets 200 + 100 × 1 = 300 Hz,
            // track 3 gets 500 Hz; each file lasts 3 seconds, and -y overwrites an existing file.
            Run("ffmpeg", "-loglevel error -y -f lavfi -i sine=frequency=" + (200 + 100 * track) + ":duration=3 " + extra
                + " -metadata title=\"" + title + "\" -metadata artist=\"" + artist + "\" -metadata album=\"" + album
                + "\" -metadata genre=\"" + genre + "\" -metadata track=" + track + " \"" + path + "\"");
        }

        public static void Run(string file, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }))
            {
                p.WaitForExit();
                // Any non-zero exit fails the current test or the fixture's construction.
                Assert.Equal(0, p.ExitCode);
            }
        }

        /// <summary>
        /// Passing null for readyFile returns right away without waiting.
        /// </summary>
        public Process Start(string file, string args, string readyFile)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.EnvironmentVariables["MYMEDIADATAPATH"] = DataDir;
            psi.EnvironmentVariables["MYMEDIAAPIURL"] = Cloud;
            psi.EnvironmentVariables["MYMEDIAUPLOADURL"] = Cloud;
            psi.EnvironmentVariables["MYMEDIARELAYURL"] = "ws://127.0.0.1:52060/api/push";
            var p = Process.Start(psi);
            // Output and error are redirected, so they are read and thrown away; an unread pipe
            // can fill and block the child.
            p.OutputDataReceived += (s, e) => { };
            p.ErrorDataReceived += (s, e) => { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            if (readyFile != null)
                WaitUntil(() => File.Exists(readyFile) || p.HasExited, 120, file + " " + args);
            return p;
        }

        public void StartServer()
        {
            string ready = Path.Combine(DataDir, ConfigurationStatic.ServerReadyFile);
            // Removes the previous run's ready file so that a stale one cannot end the wait at
            // once; File.Delete does not throw when the file is absent.
            File.Delete(ready);
            _server = Start("mono", "\"" + Exe + "\" /server", ready);
            // WaitUntil also returns when the process has exited, so this check tells a crash
            // apart from a real ready signal.
            Assert.False(_server.HasExited, "the server ended during its start");
        }

        public void StopServer()
        {
            // Safe to call twice: a null or already exited server is only cleared.
            if (_server != null && !_server.HasExited)
            {
                _server.Kill();
                _server.WaitForExit();
            }
            _server = null;
        }

        public void RestartServer()
        {
            StopServer();
            StartServer();
        }

        public static void WaitUntil(Func<bool> condition, int seconds, string what)
        {
            // Checks the condition before the deadline, so a condition already true never sleeps;
            // polls every 250 ms.
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > until)
                    throw new TimeoutException("Waited " + seconds + " s for " + what);
                Thread.Sleep(250);
            }
        }

        public static bool Try(Func<bool> f)
        {
            // Turns any exception into false, which the polling loops read as "not yet".
            try { return f(); } catch { return false; }
        }

        public JToken Get(string path, HttpClient client = null)
        {
            var response = (client ?? Http).GetAsync(path).Result;
            string body = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, path + " answered " + (int)response.StatusCode + " " + body);
            // An empty success body returns null rather than failing to parse.
            return body == "" ? null : JToken.Parse(body);
        }

        public JToken Post(string path, object body, HttpClient client = null)
        {
            var response = (client ?? Http).PostAsync(path, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")).Result;
            string text = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, path + " answered " + (int)response.StatusCode + " " + text);
            return text == "" ? null : JToken.Parse(text);
        }

        /// <summary>Hands the relay a push message for this server and returns the server's answer.</summary>
        public JObject Relay(object message)
        {
            // An absolute URL overrides Http's base address, so this request goes to the cloud
            // process, which passes it to the server.
            return (JObject)Post(Cloud + "relay/" + MediaClientGuid, message);
        }

        public JArray Songs(string filter)
        {
            // Sorted by title and capped at 100 items, more than the four songs the tests create.
            return (JArray)Get("api/Query?type=songs&page=0&pagesize=100&sort=title&sortorder=asc&filter=" + Uri.EscapeDataString(filter))["MediaItems"];
        }

        public void Dispose()
        {
            // Kills the server before the cloud process; the cloud process is not waited for,
            // which is why the folder delete below retries.
            StopServer();
            if (_cloud != null && !_cloud.HasExited)
                _cloud.Kill();
            // A process that has just ended may still be releasing files: try again for a while.
            Try(() => { WaitUntil(() => Try(() => { Directory.Delete(Dir, true); return true; }) || !Directory.Exists(Dir), 10, "the test folder to go"); return true; });
        }
    }
}
