using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MyMediaEchoService.Tests
{
    /// <summary>The operation groups of the /api that the web console and the companion app call.</summary>
    [Collection("server")]
    public class IpcTests
    {
        private readonly ServerFixture _server;

        public IpcTests(ServerFixture server)
        {
            _server = server;
        }

        private static string Esc(string s)
        {
            return Uri.EscapeDataString(s);
        }

        private JObject Song(string title)
        {
            return (JObject)_server.Songs("").Single(s => (string)s["Title"] == title);
        }

        private JObject Album(string name)
        {
            var albums = _server.Get("api/Query?type=albums&page=0&pagesize=100&sort=title&sortorder=asc&filter=")["MediaItems"];
            return (JObject)albums.Single(a => (string)a["Album"] == name);
        }

        private JToken Summary()
        {
            return _server.Get("api/Summary")["GetSummaryInfoResult"];
        }

        private string[] Titles(string playlistId)
        {
            return _server.Get("api/PlaylistLibraryTracks/" + playlistId).Select(t => (string)t["Title"]).ToArray();
        }

        /// <summary>A call that must fail: its status and answer.</summary>
        private Tuple<int, string> Failing(HttpResponseMessage response)
        {
            return Tuple.Create((int)response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void ConsolePageAndPlaceholderImageAreServed()
        {
            string page = _server.Http.GetStringAsync("").Result;
            Assert.Contains("<title>", page);
            Assert.Contains("'/api/'", page);
            var image = _server.Http.GetByteArrayAsync("img/placeholder.png").Result;
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, image.Take(4).ToArray());
            Assert.Equal(image, _server.Http.GetByteArrayAsync("thumbnailplaceholder?mediaitem=" + _server.Songs("")[0]["ID"]).Result);
        }

        [Fact]
        public void WatchFolderIsAddedLabelledListedAndRemoved()
        {
            string dir = Path.Combine(_server.Dir, "ipc-folder");
            Directory.CreateDirectory(dir);
            ServerFixture.MakeMedia(Path.Combine(dir, "visit.mp3"), "Visiting Song", "Visitor", "Visits", "Pop", 1);
            Func<JToken> folder = () => _server.Get("api/WatchFolders").SingleOrDefault(f => ((string)f["Path"]).StartsWith(dir));
            try
            {
                _server.Post("api/WatchFolder?label=Extra", new { folder = dir });
                _server.Post("api/WatchFolder?label=Again", new { folder = dir + "/" }); // a folder is watched once
                ServerFixture.WaitUntil(() => (int)folder()["Count"] == 1 && (int)folder()["Status"] == 2, 60, "folder scanned");
                Assert.Equal("Extra", (string)folder()["Label"]);
                Assert.Single(_server.Songs("visiting song"));
                Assert.Equal(2, (int)Summary()["WatchFolders"]);

                _server.Get("api/SetWatchFolderLabel/" + folder()["Guid"] + "?label=" + Esc("Other Label"));
                Assert.Equal("Other Label", (string)folder()["Label"]);

                _server.Get("api/DeleteWatchFolder/" + folder()["Guid"]);
                Assert.Null(folder());
                ServerFixture.WaitUntil(() => _server.Songs("visiting song").Count == 0, 60, "the folder's tracks gone");
                Assert.Equal(4, (int)Summary()["Tracks"]);
            }
            finally
            {
                if (folder() != null)
                    _server.Get("api/DeleteWatchFolder/" + folder()["Guid"]);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void StoredPlaylistsAndWebStreamsAreCreatedEditedAndDeleted()
        {
            var ids = new[] { "Song 1", "Song 2", "Song 3" }.Select(t => (string)Song(t)["ID"]).ToArray();
            string url = "http://127.0.0.1:52060/stream.mp3";
            string mix = (string)_server.Post("api/Playlists", new { name = "Ipc Mix" })["CreatePlaylistResult"]["ID"];
            string radio = (string)_server.Post("api/WebStreams/" + Esc("Ipc Radio"), new { stream = url })["CreateWebStreamResult"]["ID"];
            try
            {
                _server.Post("api/Playlists/" + mix, new { tracksguids = ids });
                _server.Get("api/ReorderPlaylistLibraryTrack/" + mix + "/2?newindex=0");
                Assert.Equal(new[] { "Song 3", "Song 1", "Song 2" }, Titles(mix));
                _server.Get("api/RemovePlaylistLibraryTrack/" + mix + "/1");
                _server.Post("api/RemoveMultiplePlaylistLibraryTrack/" + mix, new { trackindexes = new[] { "0" } });
                Assert.Equal(new[] { "Song 2" }, Titles(mix));
                _server.Get("api/RenamePlaylist/" + mix + "?name=" + Esc("Ipc Renamed"));

                var playlists = _server.Get("api/Playlists");
                Assert.Contains(playlists, p => (string)p["ID"] == mix && (string)p["Name"] == "Ipc Renamed" && (int)p["TrackCount"] == 1);
                Assert.Contains(playlists, p => (string)p["ID"] == radio && (int)p["Type"] == 4 && (int)p["TrackCount"] == 1);
                Assert.Equal(url, (string)_server.Get("api/PlaylistLibraryTracks/" + radio).Single()["FileName"]);
            }
            finally
            {
                _server.Get("api/DeletePlaylist/" + mix);
                _server.Get("api/DeletePlaylist/" + radio);
            }
            Assert.DoesNotContain(_server.Get("api/Playlists"), p => (string)p["ID"] == mix || (string)p["ID"] == radio);
            // the stream's library entry exists for its playlist only
            Assert.Empty(_server.Songs("ipc radio"));
        }

        [Fact]
        public void LibraryTracksAreHiddenRescannedAndAlbumsMarkedAsAudiobooks()
        {
            Assert.Equal(new[] { "Song 1", "Song 2", "Song 3" }, _server.Get("api/QueryItems?type=albums&filter=" + Esc("first album")).Select(t => (string)t["Title"]).ToArray());
            // Without a filter a page lists everything, and an exact match nothing.
            Assert.Equal(4, _server.Get("api/Query?type=songs&page=0&pagesize=100&sort=title&sortorder=asc")["MediaItems"].Count());
            Assert.Equal(2, _server.Get("api/Query?type=albums&page=0&pagesize=100&sort=title&sortorder=asc")["MediaItems"].Count());
            Assert.Empty(_server.Get("api/QueryItems?type=albums"));

            string song1 = (string)Song("Song 1")["ID"];
            _server.Post("api/HideTracks", new { tracksguids = new[] { song1 } });
            _server.Post("api/HideTracks", new { tracksguids = new[] { song1 } }); // hiding a hidden track changes nothing
            try
            {
                Assert.True((bool)Song("Song 1")["Hidden"]);
                Assert.Equal(2, (int)Album("First Album")["TrackCount"]);
                _server.Post("api/RescanTracks", new { tracksguids = new[] { song1 } }); // read again, still hidden
                Assert.True((bool)Song("Song 1")["Hidden"]);
                Assert.Equal(2, (int)Album("First Album")["TrackCount"]);
            }
            finally
            {
                _server.Post("api/UnHideTracks", new { tracksguids = new[] { song1 } });
            }
            Assert.False((bool)Song("Song 1")["Hidden"]);
            Assert.Equal(3, (int)Album("First Album")["TrackCount"]);

            string lossless = (string)Album("Lossless")["GroupID"];
            _server.Get("api/Albums/" + lossless + "/MarkAudioBook");
            try
            {
                Assert.True((bool)Album("Lossless")["IsAudioBook"]);
                Assert.Equal(1, (int)_server.Relay(new JObject { ["MessageType"] = 1, ["BookTitle"] = "Lossless" })["Playlist"]["TrackCount"]);
            }
            finally
            {
                _server.Get("api/Albums/" + lossless + "/UnMarkAudioBook");
            }
            Assert.False((bool)Album("Lossless")["IsAudioBook"]);
        }

        [Fact]
        public void RescanPostsAMessageThatCanBeDeleted()
        {
            ulong last = _server.Get("api/Messages/0").Select(m => (ulong)m["Index"]).Max();
            _server.Post("api/Rescan", new { clearHistory = false });
            ServerFixture.WaitUntil(() => _server.Get("api/Messages/" + last).Any(m => (string)m["Title"] == "Library scan complete"), 60, "scan message");
            // only messages after the given index come back
            Assert.All(_server.Get("api/Messages/" + last), m => Assert.True((ulong)m["Index"] > last));

            string id = (string)_server.Get("api/Messages/" + last).First(m => (string)m["Title"] == "Library scan complete")["ID"];
            _server.Get("api/DeleteMessage/" + id);
            Assert.DoesNotContain(_server.Get("api/Messages/0"), m => (string)m["ID"] == id);
        }

        [Fact]
        public void VoiceRequestsAreInHistoryAndTheirPlaylistsListTracks()
        {
            ulong last = _server.Get("api/PlaylistHistory")["GetPlaylistHistoryResult"].Select(h => (ulong)h["Index"]).DefaultIfEmpty(0UL).Max();
            var playlist = _server.Relay(new { MessageType = 1, Album = "First Album" })["Playlist"];

            var history = _server.Get("api/PlaylistHistory/" + last)["GetPlaylistHistoryResult"].Single();
            Assert.Equal("first album", (string)history["CriteriaAlbum"], ignoreCase: true);
            Assert.Equal(1, (int)history["Success"]);
            var tracks = _server.Get("api/PlaylistTracks/" + playlist["ID"]);
            Assert.Equal(new[] { "Song 1", "Song 2", "Song 3" }, tracks.Select(t => (string)t["MediaItem"]["Title"]).OrderBy(t => t).ToArray());

            // tracks chosen in the console are what "play this" plays
            _server.Post("api/SelectTracks", new { tracksguids = new[] { (string)Song("Blue Note")["ID"] } });
            var selected = _server.Relay(new { MessageType = 1, Playlist = "SPECIAL_THIS" })["Playlist"];
            Assert.Equal("Blue Note", (string)_server.Get("api/PlaylistTracks/" + selected["ID"]).Single()["MediaItem"]["Title"]);
        }

        [Fact]
        public void DeviceGetsAFriendlyNameAndIsForgotten()
        {
            string device = "ipc-" + Guid.NewGuid().ToString("N");
            Func<JToken> listed = () => _server.Get("api/AlexaDevices").SingleOrDefault(d => (string)d["DeviceId"] == device);
            _server.Relay(new { MessageType = 9, DeviceID = device, NotifyType = 3 }); // playback stopped
            try
            {
                ServerFixture.WaitUntil(() => listed() != null, 30, "device listed");
                _server.Get("api/AlexaDevices/SetFriendlyName/" + device + "/" + Esc("Kitchen Speaker"));
                Assert.Equal("Kitchen Speaker", (string)listed()["Name"]);
            }
            finally
            {
                _server.Get("api/AlexaDevices/Forget/" + device);
            }
            Assert.Null(listed());
        }

        [Fact]
        public void LearningsAreCreatedUpdatedUsedAndDeleted()
        {
            Func<JToken> learning = () => _server.Get("api/Learnings")["GetLearningsResult"].SingleOrDefault(l => (string)l["CriteriaAlbum"] == "ipc favourite");
            _server.Post("api/Learnings/Create", new { learning = new { CriteriaAlbum = "ipc favourite", TrainedAlbum = "First Album" } });
            var created = learning();
            try
            {
                _server.Post("api/Learnings/Update/" + created["ID"], new { learning = new { CriteriaAlbum = "ipc favourite", TrainedAlbum = "Lossless" } });
                var updated = learning();
                Assert.Equal("Lossless", (string)updated["TrainedAlbum"]);
                Assert.Equal((ulong)created["Index"], (ulong)updated["Index"]);
                // the voice request reads the same store
                Assert.Equal(1, (int)_server.Relay(new { MessageType = 1, Album = "ipc favourite" })["Playlist"]["TrackCount"]);
            }
            finally
            {
                _server.Get("api/Learnings/Delete/" + created["ID"]);
            }
            Assert.Null(learning());
            var missing = Failing(_server.Http.PostAsync("api/Learnings/Update/" + created["ID"], new StringContent("{\"learning\":{}}", Encoding.UTF8, "application/json")).Result);
            Assert.Equal(500, missing.Item1);
            Assert.Contains("KeyNotFoundException", missing.Item2);
        }

        [Fact]
        public void ConfigurationIsSetWithoutTouchingTheSignIn()
        {
            Func<JObject> config = () => (JObject)_server.Get("api/Configuration")["GetConfigurationResult"];
            var posted = config();
            string label = (string)posted["Label"], guid = (string)posted["MediaClientGuid"];
            // a copy read before the refresh token was traded again must not undo the sign-in
            posted["Label"] = "Ipc Label";
            posted["MediaClientGuid"] = "";
            posted["RefreshToken"] = "stale";
            posted["PairedUser"] = "";
            _server.Post("api/Configuration", new { newConfiguration = posted });
            _server.Post("api/LastFMToken", new { token = "ipc-lastfm" });
            try
            {
                var now = config();
                Assert.Equal("Ipc Label", (string)now["Label"]);
                Assert.Equal("ipc-lastfm", (string)now["LastFMToken"]);
                Assert.Equal(guid, (string)now["MediaClientGuid"]);
                Assert.Equal("user@example.com", (string)now["PairedUser"]);
                Assert.NotEqual("stale", (string)now["RefreshToken"]);
            }
            finally
            {
                var back = config();
                back["Label"] = label;
                _server.Post("api/Configuration", new { newConfiguration = back });
                _server.Post("api/LastFMToken", new { token = "" });
            }
        }

        [Fact]
        public void DrivesFoldersAndFilesAreListedAndANetworkDriveAnswersTheHostsError()
        {
            Assert.Contains(_server.Get("api/Drives"), d => (string)d["Name"] == "/");
            Assert.Contains(_server.Get("api/Directories?root=" + Esc(_server.Dir)), d => (string)d["Name"] == "music");
            Assert.Equal(new[] { "song1.mp3", "song2.mp3", "song3.mp3" },
                _server.Get("api/Files?root=" + Esc(_server.MusicDir) + "&filter=" + Esc("*.mp3")).Select(f => (string)f["Name"]).OrderBy(n => n).ToArray());

            // the password travels encrypted with the key Initialize hands out (1024-bit RSA, as SubjectPublicKeyInfo)
            var der = Convert.FromBase64String(Regex.Replace((string)_server.Get("api/Initialize")["InitializeResult"]["PublicKey"], "-----[^-]*-----|\\s", ""));
            string password;
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(new RSAParameters { Modulus = der.Skip(29).Take(128).ToArray(), Exponent = der.Skip(159).ToArray() });
                password = Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes("secret"), false));
            }
            var body = JsonConvert.SerializeObject(new { driveLetter = "Z", UNCPath = @"\\nas\music", username = "user", password });
            var answer = Failing(_server.Http.PostAsync("api/NetworkDrives", new StringContent(body, Encoding.UTF8, "application/json")).Result);
            Assert.Equal(500, answer.Item1);
            Assert.Contains("mpr.dll", answer.Item2, StringComparison.OrdinalIgnoreCase);
            // the credential is kept only for a drive that connects
            Assert.Empty(_server.Get("api/NetworkDrives")["GetNetworkDrivesResult"]);
        }

        [Fact]
        public void MediaClientsAndSharingGoThroughTheCloud()
        {
            string own = _server.MediaClientGuid;
            Func<JToken> clients = () => _server.Get("api/MediaClients")["GetMediaClientsResult"];
            Func<JToken> invites = () => _server.Get("api/Invites")["GetInvitesResult"];
            Assert.Contains(clients(), c => (string)c["ID"] == own);
            Assert.True((bool)_server.Get("api/SetPreferred/" + own)["SetPreferredMediaClientResult"]);
            Assert.Equal(own, (string)_server.Get("api/PreferredMediaClient")["GetPreferredMediaClientResult"]["ID"]);
            Assert.True((int)_server.Get("api/UserInstalls")["GetUserInstallsResult"]["AppInstalled"] >= 1);

            _server.Post("api/Invitation", new { emailaddress = "friend@example.com" });
            string accepted = (string)invites().Single(i => (string)i["Email"] == "friend@example.com")["ID"];
            _server.Post(ServerFixture.Cloud + "test/invitations/" + accepted + "/accept", new { });
            Assert.Contains("friend@example.com", _server.Get("api/SharedUsers")["GetSharedUsersResult"].Select(u => (string)u));
            _server.Get("api/DeleteSharedUser/friend@example.com");
            Assert.Empty(_server.Get("api/SharedUsers")["GetSharedUsersResult"]);

            _server.Post("api/Invitation", new { emailaddress = "other@example.com" });
            string cancelled = (string)invites().Single(i => (string)i["Email"] == "other@example.com")["ID"];
            _server.Get("api/CancelInvitation/" + cancelled);
            Assert.DoesNotContain(invites(), i => (string)i["ID"] == cancelled);

            // another server of the account can be removed, this one only by Unregister
            string other;
            using (var cloud = new HttpClient())
            {
                cloud.DefaultRequestHeaders.Add("Authorization", "Bearer test");
                other = (string)_server.Post(ServerFixture.Cloud + "api/mediaclients", new { Label = "Other server" }, cloud)["ID"];
            }
            Assert.Contains(clients(), c => (string)c["ID"] == other);
            _server.Get("api/DeleteMediaClient/" + other);
            Assert.DoesNotContain(clients(), c => (string)c["ID"] == other);
            Assert.Equal(500, Failing(_server.Http.GetAsync("api/DeleteMediaClient/" + own).Result).Item1);
            Assert.Contains(clients(), c => (string)c["ID"] == own);
        }

        [Fact]
        public void ClearAllEmptiesTheLibraryUntilAFolderIsAddedAgain()
        {
            _server.Get("api/ClearAll");
            try
            {
                Assert.Empty(_server.Get("api/WatchFolders"));
                Assert.Empty(_server.Songs(""));
                Assert.Equal(0, (int)Summary()["Tracks"]);
            }
            finally
            {
                _server.Post("api/WatchFolder?label=Music", new { folder = _server.MusicDir });
                ServerFixture.WaitUntil(() => _server.Songs("").Count == 4 && (int)Summary()["Albums"] == 2, 60, "library scan");
            }
        }

        [Fact]
        public void UnregisterUnlinksUntilSignedInAgain()
        {
            string old = _server.MediaClientGuid;
            _server.Post("api/Unregister", new { });
            try
            {
                Assert.Equal("", (string)Summary()["MediaClientGUID"]);
                Assert.Equal("", (string)_server.Get("api/Login"));
                Assert.DoesNotContain(_server.Get(ServerFixture.Cloud + "test/mediaclients"), c => (string)c["MediaClient"]["ID"] == old);
            }
            finally
            {
                _server.Post("api/Token", new { token = "refresh-test" });
                _server.MediaClientGuid = (string)Summary()["MediaClientGUID"];
                ServerFixture.WaitUntil(() => _server.Get(ServerFixture.Cloud + "relay").Any(id => (string)id == _server.MediaClientGuid), 60, "relay");
            }
            Assert.NotEqual(old, _server.MediaClientGuid);
            Assert.Equal("user@example.com", (string)_server.Get("api/Login"));
            Assert.Equal(4, _server.Songs("").Count);
        }

        [Fact]
        public void NamedPipeEndpointOpens()
        {
            string log = "";
            foreach (var file in Directory.GetFiles(_server.DataDir, "*.log"))
            {
                using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                    log += reader.ReadToEnd();
            }
            Assert.Contains("Named pipe endpoint open.", log);
        }
    }
}
