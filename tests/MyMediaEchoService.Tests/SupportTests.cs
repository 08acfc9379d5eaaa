/*
 * Tests the running server through its HTTP surfaces: settings, log download, playlist export,
 * streaming, play tokens, the console password and the relay. Console and API calls go to port
 * 52051 through the fixture's client. Streams use a separate client on port 52050, and Client can
 * add Basic credentials for the user "admin". A test that changes shared state, such as settings,
 * a playlist, the password flag or a file time, puts it back in a finally block, because every
 * class in the collection shares one server and one media folder. AssertWholeMp3 checks transcoded
 * output by walking its MPEG-1 Layer III frame headers and totalling their length and duration.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MyMediaEchoService.Tests
{
    [Collection("server")]
    public class SupportTests
    {
        private readonly ServerFixture _server;

        public SupportTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Returns the object inside GetConfigurationResult; the optional client lets calls carry
        /// credentials once a password is required.
        /// </summary>
        JObject Configuration(HttpClient client = null)
        {
            return (JObject)_server.Get("api/Configuration", client)["GetConfigurationResult"];
        }

        /// <summary>Posts the current settings back with one changed, as the console does.</summary>
        void SetConfiguration(string name, JToken value, HttpClient client = null)
        {
            // Reads the full settings first so the POST changes only the one named value.
            var config = Configuration(client);
            config[name] = value;
            _server.Post("api/Configuration", new { newConfiguration = config }, client);
        }

        static HttpClient Client(string baseAddress, string password = null)
        {
            var client = new HttpClient { BaseAddress = new Uri(baseAddress), Timeout = TimeSpan.FromSeconds(60) };
            if (password != null)
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:" + password)));
            return client;
        }

        JToken Song(string title)
        {
            // Single throws unless exactly one song has this title, which also guards against the
            // scan adding duplicates.
            return _server.Songs("").Single(s => (string)s["Title"] == title);
        }

        [Fact]
        public void SettingsSurviveARestart()
        {
            // Saved first so the finally block can put the label back for later tests.
            string label = (string)Configuration()["Label"];
            SetConfiguration("Label", "Restart Test");
            try
            {
                // Kills and restarts on the same data folder, so the label can only come back from
                // what the server saved.
                _server.RestartServer();
                Assert.Equal("Restart Test", (string)Configuration()["Label"]);
            }
            finally
            {
                SetConfiguration("Label", label);
            }
        }

        [Fact]
        public void LogsDownloadAsAZipOfTheLog()
        {
            var response = _server.Http.GetAsync("logs").Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("application/zip", response.Content.Headers.ContentType.MediaType);
            // The whole zip is read into memory, and the entry is looked up by the service log's
            // file name.
            using (var zip = new ZipFile(new MemoryStream(response.Content.ReadAsByteArrayAsync().Result)))
            using (var reader = new StreamReader(zip.GetInputStream(zip.GetEntry(ConfigurationStatic.ServiceName + ".log"))))
            {
                // The server logs this line while building the archive, so the zipped log includes
                // that same request.
                Assert.Contains("Creating a log archive", reader.ReadToEnd());
            }
        }

        [Fact]
        public void ExportPlaylistReturnsTheStoredPlaylistAsM3U()
        {
            // Both songs are looked up before the playlist is made, so a missing song fails
            // without leaving a playlist behind.
            var song1 = Song("Song 1");
            var jazz = Song("Blue Note");
            // a name may hold a slash (as "AC/DC"), which must not name a folder when the export is written
            string id = (string)_server.Post("api/Playlists", new { name = "Jazz/Rock Mix" })["CreatePlaylistResult"]["ID"];
            try
            {
                // The jazz track is listed first, and the expected file below keeps that order
                // rather than sorting by title.
                _server.Post("api/Playlists/" + id, new { tracksguids = new[] { (string)jazz["ID"], (string)song1["ID"] } });
                var response = _server.Http.GetAsync("exportplaylist?guid=" + id).Result;
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("audio/x-mpegurl", response.Content.Headers.ContentType.MediaType);
                var lines = response.Content.ReadAsStringAsync().Result.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                // Each track gives an EXTINF line of duration in seconds (3), "artist - title",
                // then the file's full path.
                Assert.Equal(new[] { "#EXTM3U", "#EXTINF:3,Other Band - Blue Note", Path.Combine(_server.MusicDir, "jazz.flac"),
                    "#EXTINF:3,The Testers - Song 1", Path.Combine(_server.MusicDir, "song1.mp3") }, lines);
            }
            finally
            {
                // Deleted in finally, so the shared server keeps no extra playlist.
                _server.Get("api/DeletePlaylist/" + id);
            }
        }

        [Fact]
        public void FlacStreamsAsMp3MadeByFFmpeg()
        {
            // Port 52050 is the stream port; the flac source has to come back as MP3 data.
            var response = Client("http://127.0.0.1:52050/").GetAsync("stream?mediaitem=" + (string)Song("Blue Note")["ID"]).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("audio/mpeg", response.Content.Headers.ContentType.MediaType);
            AssertWholeMp3(response.Content.ReadAsByteArrayAsync().Result, 3);
        }

        [Fact]
        public void Mp3StreamsAsTheFileAndAnswersARange()
        {
            var stream = Client("http://127.0.0.1:52050/");
            string url = "stream?mediaitem=" + (string)Song("Song 1")["ID"];
            var file = File.ReadAllBytes(Path.Combine(_server.MusicDir, "song1.mp3"));
            // A plain request returns the file byte for byte.
            Assert.Equal(file, stream.GetAsync(url).Result.Content.ReadAsByteArrayAsync().Result);
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            // HTTP ranges are inclusive, so 100–199 means 100 bytes starting at offset 100.
            request.Headers.Range = new RangeHeaderValue(100, 199);
            var part = stream.SendAsync(request).Result;
            Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
            Assert.Equal(file.Skip(100).Take(100).ToArray(), part.Content.ReadAsByteArrayAsync().Result);
            // A range past the end answers up to the last byte.
            request = new HttpRequestMessage(HttpMethod.Get, url);
            // The end is far past the file length, so the answer is clamped to the last byte.
            request.Headers.Range = new RangeHeaderValue(100, 99999999);
            Assert.Equal(file.Skip(100).ToArray(), stream.SendAsync(request).Result.Content.ReadAsByteArrayAsync().Result);
            // A media item on a path the server doesn't serve is not found.
            Assert.Equal(HttpStatusCode.NotFound, _server.Http.GetAsync("unknown?mediaitem=" + (string)Song("Song 1")["ID"]).Result.StatusCode);
        }

        [Fact]
        public void PlayTokenFromTheCloudStreamsItsTrack()
        {
            var stream = Client("http://127.0.0.1:52050/");
            // The cloud process's test endpoint issues a token for this server and song; only its
            // ID is used in the stream URL.
            var token = _server.Post(ServerFixture.Cloud + "test/playtoken", new { MediaClientID = _server.MediaClientGuid, MediaItemID = (string)Song("Song 2")["ID"] });
            Assert.Equal(File.ReadAllBytes(Path.Combine(_server.MusicDir, "song2.mp3")), stream.GetAsync("stream?token=" + token["ID"]).Result.Content.ReadAsByteArrayAsync().Result);
            // A random token has no track, and the answer is an empty body.
            Assert.Empty(stream.GetAsync("stream?token=" + Guid.NewGuid()).Result.Content.ReadAsByteArrayAsync().Result);
        }

        /// <summary>Walks the MPEG-1 Layer III frames after the ID3v2 tag: they must fill the body exactly and last the seconds.</summary>
        static void AssertWholeMp3(byte[] b, double seconds)
        {
            // The MPEG-1 Layer III bitrate table in kbps, indexed by the top four bits of header
            // byte 2; index 0 means free format.
            int[] kbps = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 };
            // The MPEG-1 sample rates, indexed by bits 3–2 of header byte 2.
            int[] hz = { 44100, 48000, 32000 };
            // An ID3v2 size is syncsafe, 7 bits per byte: bytes 6–9 of 0,0,2,1 give 2<<7 | 1 =
            // 257, so frames start at 10 + 257 = 267; with no tag they start at 0.
            int i = b.Length > 10 && b[0] == 'I' && b[1] == 'D' && b[2] == '3' ? 10 + (b[6] << 21 | b[7] << 14 | b[8] << 7 | b[9]) : 0;
            int frames = 0, rate = 0;
            while (i < b.Length)
            {
                // 0xFF then 0xFA or 0xFB is the frame sync plus MPEG-1 Layer III, with either
                // protection-bit value.
                Assert.True(i + 4 <= b.Length && b[i] == 0xFF && (b[i + 1] & 0xFE) == 0xFA, "no MP3 frame at byte " + i + " of " + b.Length);
                rate = hz[(b[i + 2] >> 2) & 3];
                // Frame length is 144000 × kbps / rate plus the padding bit: at 128 kbps and 44100
                // Hz that is 417 bytes, or 418 when padded.
                i += 144000 * kbps[b[i + 2] >> 4] / rate + ((b[i + 2] >> 1) & 1);
                frames++;
            }
            // The last frame has to end exactly on the last byte, with no partial frame or
            // trailing data.
            Assert.Equal(b.Length, i);
            // Each frame holds 1152 samples, using the last frame's rate; 3 seconds at 44100 Hz is
            // about 115 frames, and the allowed range is 2.9–3.5 s.
            Assert.InRange(frames * 1152.0 / rate, seconds - 0.1, seconds + 0.5);
        }

        [Fact]
        public void ConsoleAsksForThePasswordOnceOneIsSetAndAcceptsTheRightOne()
        {
            // The password is set before it is required, so the server never asks for one it does
            // not have.
            _server.Post("api/AdminPassword", new { password = "open sesame" });
            SetConfiguration("RequirePassword", true);
            // Built before the try so the finally block can use the right password to turn the
            // requirement off.
            var right = Client("http://127.0.0.1:52051/", "open sesame");
            try
            {
                var asked = _server.Http.GetAsync("index.html").Result;
                Assert.Equal(HttpStatusCode.Unauthorized, asked.StatusCode);
                // The challenge names exactly one scheme, Basic.
                Assert.Equal("Basic", asked.Headers.WwwAuthenticate.Single().Scheme);
                Assert.Equal(HttpStatusCode.Unauthorized, Client("http://127.0.0.1:52051/", "wrong").GetAsync("index.html").Result.StatusCode);
                // The API is guarded too, not just the console page.
                Assert.Equal(HttpStatusCode.Unauthorized, _server.Http.GetAsync("api/Summary").Result.StatusCode);
                Assert.Equal(HttpStatusCode.OK, right.GetAsync("index.html").Result.StatusCode);
                Assert.Equal(4, (int)_server.Get("api/Summary", right)["GetSummaryInfoResult"]["Tracks"]);
            }
            finally
            {
                // Sent with the right credentials, since the requirement is still on until this
                // call succeeds.
                SetConfiguration("RequirePassword", false, right);
            }
            // Checked after the finally block: once the flag is off, an anonymous request is let
            // in again.
            Assert.Equal(HttpStatusCode.OK, _server.Http.GetAsync("index.html").Result.StatusCode);
        }

        /// <summary>
        /// A voice request for the flac starts its transcode; the device's /stream that follows reads that one (one ffmpeg run).
        /// The file's time is moved on first so that no earlier test's transcode of it can be reused instead.
        /// </summary>
        [Fact]
        public void TranscodeStartedByAVoiceRequestServesTheLaterStream()
        {
            string flac = Path.Combine(_server.MusicDir, "jazz.flac");
            // The original time is saved so the finally block can restore it for later tests.
            var time = File.GetLastWriteTimeUtc(flac);
            string log = Path.Combine(_server.DataDir, ConfigurationStatic.ServiceName + ".log");
            // Only log text after this offset counts, so earlier tests' transcode lines cannot
            // match.
            long start = new FileInfo(log).Length;
            Func<string> logSince = () =>
            {
                // FileShare.ReadWrite | Delete lets the read go ahead while the server keeps the
                // log open.
                using (var fs = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    fs.Position = start;
                    return new StreamReader(fs).ReadToEnd();
                }
            };
            // The trailing space keeps this from matching a longer path that starts with the same
            // text.
            string transcoding = "FFmpegTranscoder::Transcoding " + flac + " ";
            // A newer write time makes an earlier test's transcode of this file no longer
            // reusable.
            File.SetLastWriteTimeUtc(flac, time.AddMinutes(1));
            try
            {
                // Type 1 with an album asks for a playlist; its ID feeds the type 3 request for
                // track 0.
                var playlist = _server.Relay(new { MessageType = 1, Album = "Lossless" });
                var item = _server.Relay(new { MessageType = 3, PlaylistId = (string)playlist["Playlist"]["ID"], TrackRequest = 0 });
                Assert.Equal("Blue Note", (string)item["MediaItem"]["Title"]);
                // The relay request alone must have started the transcode before any stream is
                // requested.
                ServerFixture.WaitUntil(() => logSince().Contains(transcoding), 30, "the voice request's transcode");

                var response = Client("http://127.0.0.1:52050/").GetAsync("stream?mediaitem=" + (string)item["MediaItem"]["ID"]).Result;
                AssertWholeMp3(response.Content.ReadAsByteArrayAsync().Result, 3);
                // Exactly one "Transcoding" line means the stream did not start a second ffmpeg
                // run.
                Assert.Single(Regex.Matches(logSince(), Regex.Escape(transcoding)).Cast<Match>());
                Assert.Contains("FFmpegTranscoder::Reusing the transcode of " + flac, logSince());
            }
            finally
            {
                // Restores the original time even when an assertion fails.
                File.SetLastWriteTimeUtc(flac, time);
            }
        }
    }
}
