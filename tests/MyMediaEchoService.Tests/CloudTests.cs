using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MyMediaEchoService.Tests
{
    /// <summary>Sign-in, registration, the relay's messages and the cloud checks, through the cloud stand-in.</summary>
    [Collection("server")]
    public class CloudTests
    {
        private readonly ServerFixture _server;

        public CloudTests(ServerFixture server)
        {
            _server = server;
        }

        private JObject Registration(string id)
        {
            return ((JArray)_server.Get(ServerFixture.Cloud + "test/mediaclients")).Cast<JObject>().SingleOrDefault(c => (string)c["MediaClient"]["ID"] == id);
        }

        private bool RelayConnected(string id)
        {
            return ((JArray)_server.Get(ServerFixture.Cloud + "relay")).Any(x => (string)x == id);
        }

        private void Put(string url, object body)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            // The url doubles as the assertion message, so a failed PUT names the endpoint.
            Assert.True(_server.Http.PutAsync(url, content).Result.IsSuccessStatusCode, url);
        }

        private JObject Play(string request, string value)
        {
            // Message type 1 carries one request field, such as Artist or Playlist, with its
            // value. Anything but a 200 fails the test here, so callers only ever get a playlist
            // back.
            var answer = _server.Relay(new JObject { ["MessageType"] = 1, [request] = value });
            Assert.Equal(200, (int)answer["ResponseCode"]);
            return (JObject)answer["Playlist"];
        }

        private JObject FirstItem(JObject playlist)
        {
            // Message type 3 with TrackRequest 0 asks for the playlist's first item. Its ID and
            // MediaItemID name the track in later relay messages. The response code is not
            // checked.
            return (JObject)_server.Relay(new { MessageType = 3, PlaylistId = playlist["ID"], TrackRequest = 0 })["PlaylistMediaItem"];
        }

        private JObject Song(string title)
        {
            // An empty search lists every song. Single throws when the title is missing or appears
            // twice, so the seeded library must hold each title once.
            return (JObject)_server.Songs("").Single(s => (string)s["Title"] == title);
        }

        [Fact]
        public void PostedTokenRegistersServerAndConnectsRelay()
        {
            var registration = Registration(_server.MediaClientGuid);
            Assert.NotNull(registration);
            Assert.Equal("user@example.com", (string)registration["Owner"]);
            Assert.True(RelayConnected(_server.MediaClientGuid));
        }

        [Fact]
        public void RestartSignsInFromStoredTokenAndReconnects()
        {
            // HeardCount is taken before the restart, so the wait below only passes once the
            // restarted server has reached the cloud again using its stored token.
            int heard = (int)Registration(_server.MediaClientGuid)["HeardCount"];
            _server.RestartServer();
            ServerFixture.WaitUntil(() => (int)Registration(_server.MediaClientGuid)["HeardCount"] > heard, 60, "registration update");
            // Nothing asked for since the start: SPECIAL_LAST answers everything.
            ServerFixture.WaitUntil(() => ServerFixture.Try(() => (int)Play("Playlist", "SPECIAL_LAST")["TrackCount"] == 4), 60, "relay");
        }

        [Fact]
        public void PlaybackUpdatesSaveBookmarkListDeviceAndReportFailure()
        {
            var playlist = Play("Artist", "The Testers");
            var item = FirstItem(playlist);
            // A fresh device id keeps this test's device list entries and failure messages apart
            // from those of any other run.
            string device = "device-" + Guid.NewGuid().ToString("N");
            // Message type 9 reports playback of one item. ErrorCode is device id plus playlist
            // id, so the failure message it causes can be found by title.
            Func<int, long, string, object> notify = (type, offset, list) => _server.Relay(new { MessageType = 9, DeviceID = device, PlaylistID = list, MediaItemID = item["MediaItemID"], MediaPlaylistItemID = item["ID"], NotifyType = type, Offset = offset, ErrorCode = device + list });
            // Waits until the server's device list shows this device playing exactly this playlist
            // and item.
            Action<string> playing = list => ServerFixture.WaitUntil(() => _server.Get("api/AlexaDevices").Any(d => (string)d["DeviceId"] == device
                && (string)d["NowPlayingInfo"]["PlaylistId"] == list && (string)d["NowPlayingInfo"]["MediaItemId"] == (string)item["MediaItemID"]), 30, "device listed");
            Action<string> reported = list => ServerFixture.WaitUntil(() => _server.Get("api/Messages/0").Any(m => ((string)m["Title"]).Contains(device + list)), 30, "failure message");
            try
            {
                notify(0, 0, (string)playlist["ID"]); // started
                playing((string)playlist["ID"]);
                notify(1, 1500, (string)playlist["ID"]); // paused (stopped takes the same branch)
                // Once the pause is saved, SPECIAL_LAST answers with the paused playlist:
                // TrackCount 3 and a bookmark at the 1500 offset that was sent.
                ServerFixture.WaitUntil(() =>
                {
                    var last = Play("Playlist", "SPECIAL_LAST");
                    return (int)last["TrackCount"] == 3 && (long)last["Bookmark"]["CurrentPosition"] == 1500;
                }, 30, "bookmark");
                notify(4, 0, (string)playlist["ID"]); // failed
                reported((string)playlist["ID"]);
                // A playlist the server no longer holds: the device's track still shows, and its failure is reported.
                string gone = Guid.NewGuid().ToString();
                notify(0, 0, gone);
                playing(gone);
                notify(4, 0, gone);
                reported(gone);
            }
            finally
            {
                // Runs even when an assertion fails, so the device does not stay in the list for
                // other tests.
                _server.Get("api/AlexaDevices/Forget/" + device);
            }
        }

        [Fact]
        public void MediaItemInfoAnswersTheTrack()
        {
            // The "Other Band" playlist's first item is the track "Blue Note". A random item id
            // below must give 404.
            var playlist = Play("Artist", "Other Band");
            var answer = _server.Relay(new { MessageType = 7, PlaylistID = playlist["ID"], PlaylistMediaItemID = FirstItem(playlist)["ID"] });
            Assert.Equal(200, (int)answer["ResponseCode"]);
            Assert.Equal("Blue Note", (string)answer["MediaItem"]["Title"]);
            Assert.Equal(404, (int)_server.Relay(new { MessageType = 7, PlaylistID = playlist["ID"], PlaylistMediaItemID = Guid.NewGuid() })["ResponseCode"]);
        }

        [Fact]
        public void AddMediaItemToPlaylistAddsTrackToNamedPlaylist()
        {
            // The stored playlist is created before the try, so the finally block always has its
            // ID to delete.
            var stored = _server.Post("api/Playlists", new { name = "Xylophone Quartet" })["CreatePlaylistResult"];
            try
            {
                var playlist = Play("Artist", "Other Band");
                Func<string, int> add = name => (int)_server.Relay(new { MessageType = 10, PlaylistID = playlist["ID"], PlaylistMediaItemID = FirstItem(playlist)["ID"], DestinationPlaylist = name })["ResponseCode"];
                // The name is sent in lower case while the playlist was created as "Xylophone
                // Quartet", so the match must ignore case.
                Assert.Equal(200, add("xylophone quartet"));
                Assert.Equal(new[] { "Blue Note" }, _server.Get("api/PlaylistLibraryTracks/" + stored["ID"]).Select(t => (string)t["Title"]).ToArray());
                Assert.Equal(404, add("Zebra Kazoo"));
                // An unknown item gives 400 here, while the item-info message above answers 404
                // for the same case.
                Assert.Equal(400, (int)_server.Relay(new { MessageType = 10, PlaylistID = playlist["ID"], PlaylistMediaItemID = Guid.NewGuid(), DestinationPlaylist = "xylophone quartet" })["ResponseCode"]);
            }
            finally
            {
                _server.Get("api/DeletePlaylist/" + stored["ID"]);
            }
        }

        [Fact]
        public void IgnoreMediaItemHidesTrack()
        {
            var playlist = Play("Artist", "Other Band");
            // The song id is read before hiding it, so the finally block can unhide it even when
            // the relay call or assertions fail.
            string id = (string)Song("Blue Note")["ID"];
            try
            {
                var answer = _server.Relay(new { MessageType = 12, PlaylistID = playlist["ID"], PlaylistMediaItemID = FirstItem(playlist)["ID"] });
                Assert.Equal(200, (int)answer["ResponseCode"]);
                Assert.True((bool)Song("Blue Note")["Hidden"]);
                Assert.Equal(400, (int)_server.Relay(new { MessageType = 12, PlaylistID = playlist["ID"], PlaylistMediaItemID = Guid.NewGuid() })["ResponseCode"]);
            }
            finally
            {
                _server.Post("api/UnHideTracks", new { tracksguids = new[] { id } });
            }
        }

        [Fact]
        public void PushMediaItemSendsFileToCloud()
        {
            string id = (string)Song("Song 2")["ID"];
            _server.Relay(new { MessageType = 5, MediaItemID = id });
            ServerFixture.WaitUntil(() => ((JArray)_server.Get(ServerFixture.Cloud + "test/pushedmedia")).Any(p => (string)p["MediaItemID"] == id
                && (bool)p["Complete"] && (bool)p["Valid"] && (string)p["Extension"] == ".mp3"), 30, "pushed media");
        }

        [Fact]
        public void UpdateCheckReportsNewerVersion()
        {
            Assert.Equal(JTokenType.Null, _server.Get("api/Updates")["CheckForUpdateResult"].Type);
            try
            {
                Put(ServerFixture.Cloud + "test/latestversion", new { LatestVersion = "99.0.0.0", Message = "New", UpdateLink = "http://127.0.0.1/update" });
                Assert.Equal("99.0.0.0", (string)_server.Get("api/Updates")["CheckForUpdateResult"]["LatestVersion"]);
            }
            finally
            {
                _server.Http.DeleteAsync(ServerFixture.Cloud + "test/latestversion").Wait();
                // Asks again after the delete, so the server's last check sees no newer version.
                _server.Get("api/Updates");
            }
        }

        [Fact]
        public void SubscriptionCheckAnswersNoneUnlessSet()
        {
            Func<JToken> check = () => _server.Get("api/Subscription?refreshFromServer=true")["GetActiveSubscriptionResult"];
            Assert.True((bool)check()["NoSubscription"]);
            try
            {
                Put(ServerFixture.Cloud + "test/subscription", new { Label = "Test plan", IsTrial = 1, MediaServers = 2, DateEnd = DateTime.UtcNow.AddDays(30) });
                var subscription = check();
                Assert.False((bool)subscription["NoSubscription"]);
                Assert.Equal("Test plan", (string)subscription["Label"]);
            }
            finally
            {
                _server.Http.DeleteAsync(ServerFixture.Cloud + "test/subscription").Wait();
                // Checks once more after the delete, so the server's last subscription answer is
                // "none" again.
                check();
            }
        }

        [Fact]
        public void DeletedRegistrationIsMadeAgainAndRelayed()
        {
            string old = _server.MediaClientGuid;
            using (var cloud = new HttpClient())
            {
                cloud.DefaultRequestHeaders.Add("Authorization", "Bearer test");
                Assert.True(cloud.DeleteAsync(ServerFixture.Cloud + "api/mediaclients/" + old).Result.IsSuccessStatusCode);
            }
            _server.RestartServer();
            // The server has to notice the missing registration on restart and register under a
            // new GUID, which the summary then reports.
            ServerFixture.WaitUntil(() => (string)_server.Get("api/Summary")["GetSummaryInfoResult"]["MediaClientGUID"] != old, 60, "new registration");
            // The new GUID is stored in the shared fixture so later tests look up the current
            // registration.
            _server.MediaClientGuid = (string)_server.Get("api/Summary")["GetSummaryInfoResult"]["MediaClientGUID"];
            Assert.NotNull(Registration(_server.MediaClientGuid));
            ServerFixture.WaitUntil(() => RelayConnected(_server.MediaClientGuid), 60, "relay under the new registration");
        }

        [Fact]
        public void OtherAccountSignInRegistersAnew()
        {
            try
            {
                Put(ServerFixture.Cloud + "test/account", new { Email = "other@example.com" });
                SignInAgain("other@example.com");
            }
            finally
            {
                Put(ServerFixture.Cloud + "test/account", new { Email = "user@example.com" });
                SignInAgain("user@example.com");
            }
        }

        private void SignInAgain(string owner)
        {
            string old = _server.MediaClientGuid;
            // Posting a token signs the server in again. The checks right after it expect the new
            // GUID and the removal of the old registration to be in place already; only the relay
            // connection is waited for.
            _server.Post("api/Token", new { token = "refresh-test" });
            _server.MediaClientGuid = (string)_server.Get("api/Summary")["GetSummaryInfoResult"]["MediaClientGUID"];
            Assert.NotEqual(old, _server.MediaClientGuid);
            // Signing in again must also remove the previous registration from the cloud, not just
            // add one.
            Assert.Null(Registration(old));
            Assert.Equal(owner, (string)Registration(_server.MediaClientGuid)["Owner"]);
            ServerFixture.WaitUntil(() => RelayConnected(_server.MediaClientGuid), 60, "relay for " + owner);
        }
    }
}
