/*
 * Keeps a WebSocketSharp connection open to a relay and answers the requests the relay pushes over
 * it. Connect stores the HTTP client and client id and starts a timer. Each tick, plus one
 * immediate run, goes through _tmrMain_Elapsed, which pings a live socket or else rebuilds it with
 * the login token in its headers. The socket's open, close and error events set the _isConnected
 * and _isConnecting flags that later ticks read. Ws_OnMessage turns each incoming message into
 * service-agent, bookmark and index calls, and replies in JSON under the same transaction id where
 * a reply is expected.
 */
using MyMediaEchoWeb.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WebSocketSharp;
using System.Net.Http;

namespace MyMediaEchoService
{
    /// <summary>
    /// Holds one socket at a time in ws. Every handler reads that field when it runs, so a reply is
    /// sent on whichever socket is current at the moment Send is called, not on the socket that
    /// delivered the request.
    /// </summary>
    public class PushClient
    {
        /// <summary>
        /// Null until the first connection attempt, then replaced by each reconnect attempt after
        /// the old socket is closed and its handlers are detached.
        /// </summary>
        WebSocket ws;

        /// <summary>
        /// Raises Elapsed on a thread-pool thread every _retry milliseconds, so ticks can overlap
        /// with each other and with the run that Ws_OnClose starts.
        /// </summary>
        private System.Timers.Timer _tmrMain;
        /// <summary>
        /// Set under _inTmrMainLock once a run commits to rebuilding the socket. It is cleared at
        /// the end of that run or in its catch block, so only one rebuild is in progress at a time.
        /// </summary>
        private bool _inTmrMain = false;
        private readonly object _inTmrMainLock = new object();
        /// <summary>
        /// True only between Ws_OnOpen and the next close, error or rebuild. While it is true, a
        /// tick sends a ping instead of reconnecting.
        /// </summary>
        private bool _isConnected = false;
        /// <summary>
        /// True from just before ws.Connect until an open, close or error event, or until the catch
        /// block in _tmrMain_Elapsed resets it. A tick that sees it true waits unless the attempt
        /// is at least 10 minutes old.
        /// </summary>
        private bool _isConnecting = false;
        /// <summary>
        /// Gate for reconnecting. Connect sets it and Disconnect clears it, so after Disconnect,
        /// ticks keep firing but return before building a socket.
        /// </summary>
        private bool _canConnect = false;
        private bool _forceRetry = false;
        /// <summary>
        /// Timer interval in milliseconds: 50000 ms is 50 seconds between ticks, which is also the
        /// gap between pings on a live socket.
        /// </summary>
        private long _retry = 50000;
        /// <summary>
        /// Start time of the latest connection attempt, read only by the 10-minute check on a stuck
        /// attempt.
        /// </summary>
        private DateTime _lastConnect = new DateTime(0, DateTimeKind.Utc);
        /// <summary>
        /// Source of the Authorization header that is copied onto each new socket after login. When
        /// it is null, the socket is opened with no custom headers.
        /// </summary>
        private HttpClient _client;

        /// <summary>
        /// Appended as the last path segment of the relay URL, so each client id gets its own
        /// socket endpoint.
        /// </summary>
        private string _mediaClientGuid = "";

        /// <summary>
        /// Read once per process from an environment variable. The built-in default is used only
        /// when the variable is not set.
        /// </summary>
        static readonly string _url = Environment.GetEnvironmentVariable("MYMEDIARELAYURL") ?? "wss://www.music-relay.example/api/push";

        public bool IsConnecting
        {
            get
            {
                return _isConnecting;
            }
        }

        /// <summary>
        /// Only Ws_OnOpen makes this true, so it does not mean the connection attempt has merely
        /// returned.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return _isConnected;
            }
        }


        /// <summary>
        /// Starts or restarts the connection loop. Calling it again replaces the timer and the
        /// stored handler, and the next rebuild uses the new client and id.
        /// </summary>
        public void Connect(HttpClient client, string mediaclientguid)
        {
            // Must be set before the immediate run below, because a run returns early while this
            // flag is false.
            _canConnect = true;

            _client = client;
            _mediaClientGuid = mediaclientguid;

            // The previous timer is disposed first so that two timers never tick into the same
            // state.
            if (_tmrMain != null)
            {
                _tmrMain.Dispose();
                _tmrMain = null;
            }

            // The interval comes from _retry, so the first scheduled tick falls 50 seconds after
            // Connect. The immediate invoke below covers the time before it.
            _tmrMain = new System.Timers.Timer(_retry);

            // Kept in a field so Ws_OnClose can start the same reconnect routine outside the timer
            // schedule.
            handler = new System.Timers.ElapsedEventHandler(_tmrMain_Elapsed);

            _tmrMain.Elapsed += handler;
            _tmrMain.Start();

            // Runs the tick routine at once on a pool thread instead of waiting for the first
            // interval. The delegate itself is passed as state so the callback can end the call.
            handler.BeginInvoke(this, null, new AsyncCallback(Timer_ElapsedCallback), handler);
        }

        /// <summary>
        /// Completes an asynchronous delegate call started by Connect or Ws_OnClose. The delegate
        /// is taken from AsyncState rather than from the field, which a later Connect may have
        /// replaced.
        /// </summary>
        private void Timer_ElapsedCallback(IAsyncResult result)
        {
            var handler = result.AsyncState as System.Timers.ElapsedEventHandler;

            if (handler != null) // If we don't do this then the EndInvoke call can fail as _tmrMain gets set to null
                handler.EndInvoke(result);
            
        }

        /// <summary>
        /// Lets only the first close after each successful open trigger an immediate reconnect.
        /// Ws_OnOpen sets it back to true, and later closes wait for the timer.
        /// </summary>
        private bool _firstFailure = true;

        private System.Timers.ElapsedEventHandler handler;

        /// <summary>
        /// Declared async void, so a tick returns to the timer at its first await. A later tick can
        /// then start while this one is still logging in, which is why the _inTmrMain guard exists.
        /// </summary>
        private async void _tmrMain_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // A timer tick and a BeginInvoke from Ws_OnClose can both pass this check, so it
                // is made again under a lock where _inTmrMain is set.
                if (_inTmrMain)
                {
                    // If we were already in there then don't start again!
                    return;
                }

                // An attempt still pending after less than 10 minutes makes the tick return. For
                // example, an attempt started 5 minutes ago is left alone, while one started 10
                // minutes ago is replaced by a fresh socket.
                if (_isConnecting)
                {
                    if (DateTime.Now - _lastConnect < new TimeSpan(0, 10, 0))
                    {
                        Logger.Log("A connection attempt is in progress but is less than 10 minutes so waiting....");
                        return;
                    }
                    else
                    {
                        Logger.Log("A connection attempt has been in progress for at least 10 minutes, reconnecting...");
                    }
                }

                // While connected, a tick only sends a ping. If the ping throws or gets no pong,
                // control falls through and a reconnect is attempted.
                if (_isConnected)
                {
                    // This is where we'd send a auth / heart beat message
                    try
                    {
                        Logger.Log("Ping");
                        // Ping returns true only when a pong arrives. A false result or an
                        // exception falls through to the reconnect code with _isConnected still
                        // true.
                        if (ws.Ping())
                            return;
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Error pinging - " + ex.ToString());
                    }
                }

                // Checked after the ping so that a live connection is still pinged after
                // Disconnect, but a dead one is not rebuilt.
                if (!_canConnect)
                {
                    return;
                }
                
                Logger.Log("Connecting...");

                // The check and the set happen under one lock, so only one of two racing runs gets
                // past here. The loser returns without touching the socket.
                lock (_inTmrMainLock)
                {
                    if (_inTmrMain)
                    {
                        return;
                    }
                    _inTmrMain = true;
                }

                // Close runs before the handlers are removed, so a close event raised while
                // closing still reaches Ws_OnClose. Any run it starts stops at the _inTmrMain
                // check.
                if (ws != null)
                {
                    try
                    {
                        ws.Close();
                        ws.OnMessage -= Ws_OnMessage;
                        ws.OnError -= Ws_OnError;
                        ws.OnClose -= Ws_OnClose;
                        ws.OnOpen -= Ws_OnOpen;
                        ws = null;
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Error disposing websocket - " + ex.ToString());
                    }
                }

                // The new socket is created before login, but it is not connected until the
                // headers are set below.
                ws = new WebSocket(_url + "/" + _mediaClientGuid);
                // Login completes before the header is read, so the socket carries the token that
                // this call leaves on the HTTP client.
                await AmazonLoginManager.Login();
                if (_client != null)
                {
                    Logger.Log("Logged in");
                    // The client's default Authorization header is copied as text into the
                    // socket's custom headers. A missing header makes this line throw, which the
                    // outer catch logs before resetting both flags.
                    var auth = _client.DefaultRequestHeaders.Authorization.ToString();
                    var headers = new Dictionary<string, string>() { { "Authorization", auth } };
                    ws.CustomHeaders = headers;
                }
                else
                {
                    Logger.Log("No login");
                }

                // _isConnected is cleared before the new attempt so that no tick pings the socket
                // during the handshake.
                _isConnected = false;
                _lastConnect = DateTime.Now;

                // Handlers are attached before Connect, so an open or close raised during the
                // handshake is not lost.
                ws.OnMessage += Ws_OnMessage;
                ws.OnError += Ws_OnError;
                ws.OnClose += Ws_OnClose;
                ws.OnOpen += Ws_OnOpen;

                // Set just before connecting so that concurrent ticks take the 10-minute wait path
                // instead of starting a second attempt.
                _isConnecting = true;
                Logger.Log("Before connect...");
                // The blocking WebSocketSharp Connect runs on its own task and is waited for at
                // most 60 seconds. If it takes longer, that task keeps running after the timeout.
                if (Task.Run(() =>
                {
                    ws.Connect();
                }).Wait(TimeSpan.FromSeconds(60)))
                {
                    Logger.Log("Connect returned within timeout");
                }
                else
                {
                    _isConnected = false;
                    // The throw is caught by the catch block below, which clears _isConnecting and
                    // _inTmrMain so the next tick can retry.
                    throw new Exception("Connect Timed out");
                }

                Logger.Log("After connect.");

                // The guard is released once Connect has returned. The open event, not this line,
                // decides whether the socket counts as connected.
                _inTmrMain = false;
            }
            catch (Exception ex)
            {
                // Any failure, whether from login, header copy or the timeout, resets both flags
                // so the next tick starts a fresh attempt.
                Logger.Log("Error - " + ex.ToString());
                _isConnecting = false;
                _inTmrMain = false;
            }
        }

        /// <summary>
        /// Marks the socket as live. From here on, ticks only ping.
        /// </summary>
        private void Ws_OnOpen(object sender, EventArgs e)
        {
            _isConnected = true;
            _isConnecting = false;
            // Re-arms the one immediate reconnect for the next close event.
            _firstFailure = true;

            Logger.Log("Connected successfully.");
        }

        /// <summary>
        /// Stops future reconnects and closes a live socket. The timer is not stopped, so ticks
        /// still fire and ping while IsConnected stays true.
        /// </summary>
        public void Disconnect()
        {
            _canConnect = false;
            // A socket that is still connecting is not closed here. Only the cleared _canConnect
            // flag stops it being replaced later.
            if (IsConnected)
            {
                Logger.Log("Disconnecting....");
                try
                {
                    ws.Close();
                    Logger.Log("Disconnected successfully.");
                }
                catch (Exception ex)
                {
                    Logger.Log("Error disconnecting - " + ex.ToString());
                }
            }
        }


        /// <summary>
        /// Clears both flags, so the next tick rebuilds the socket if _canConnect is still true.
        /// </summary>
        private void Ws_OnClose(object sender, CloseEventArgs e)
        {
            Logger.Log("Close on WebSocket message: " + e.Reason);
                        
            _isConnected = false;
            _isConnecting = false;

            // Only the first close after an open starts a run at once. For example, if a reconnect
            // fails and closes again, the next attempt waits up to 50 seconds for a tick.
            if (_firstFailure)
            {
                _firstFailure = false;
                try
                {
                    // This uses the handler stored by Connect. The run still passes through all
                    // checks in _tmrMain_Elapsed, so after Disconnect it returns at the
                    // _canConnect check.
                    handler.BeginInvoke(this, null, new AsyncCallback(Timer_ElapsedCallback), handler);
                }
                catch (Exception ex)
                {
                    Logger.Log("Error - " + ex.ToString());
                }
            }
            
        }

        /// <summary>
        /// Unlike Ws_OnClose, this only clears the flags and leaves reconnecting to the next tick.
        /// </summary>
        private void Ws_OnError(object sender, WebSocketSharp.ErrorEventArgs e)
        {
            Logger.Log("Error on WebSocket message: " + e.Exception.ToString());
           
            _isConnected = false;
            _isConnecting = false;
        }

        /// <summary>
        /// Running totals of PlaybackStarted and PlaybackFailed notifications. They feed the
        /// reminder status update in the PlaybackStarted case.
        /// </summary>
        public long TrackPlaySuccesses;
        public long TrackPlayFailures;

        /// <summary>
        /// async void, so several messages can be processed at once and exceptions never leave this
        /// method; the catch below logs them. Every handled request builds its reply from the same
        /// TransactionID so the relay can match it.
        /// </summary>
        private async void Ws_OnMessage(object sender, MessageEventArgs e)
        {
            // Records whether MarkCriticalStart ran, so the finally block ends only a section that
            // was actually started.
            var critical = false;
            try
            {
                Logger.Log("Received message: " + e.Data);
                // A null result means an unrecognized message. That path returns before the
                // critical section is opened.
                var msgBase = PushMessage.Deserialize(e.Data);

                if (msgBase == null)
                {
                    Logger.Log("Unknown message type.");
                    return;
                }

                // This marks the start of a critical section for the service agent. The finally
                // block ends it.
                Program.ServiceAgent.MarkCriticalStart();
                critical = true;

                switch (msgBase.MessageType)
                {
                    // A playlist request is answered with a whole playlist. The name field selects
                    // between a new search playlist, two special names and a named-playlist
                    // search.
                    case PushMessageType.GetPlaylistRequest:

                        var playlistRequest = msgBase as PushMessageGetPlaylistRequest;

                        Logger.Log("Search was for : " + playlistRequest.Album);

                        var playlistResponse = new PushMessageGetPlaylistResponse();
                        playlistResponse.MessageType = PushMessageType.GetPlaylistResponse;
                        playlistResponse.TransactionID = msgBase.TransactionID;

                        Playlist pl = null;

                        // An empty or missing playlist name means the request's album, song,
                        // artist, genre and book fields describe a new playlist. That playlist
                        // becomes LastPlaylist.
                        if (playlistRequest.Playlist == null || playlistRequest.Playlist == "")
                        {
                            Logger.Log("About to create new playlist");
                            pl = Program.ServiceAgent.CreatePlaylist(playlistRequest.Album, playlistRequest.AlbumEN, playlistRequest.Song, playlistRequest.SongEN, playlistRequest.Artist, playlistRequest.ArtistEN, playlistRequest.Genre, playlistRequest.GenreEN, playlistRequest.BookTitle, playlistRequest.BookTitleEN, playlistRequest.BookChapter, playlistRequest.BookResume, true, playlistRequest.Locale, playlistRequest.Shuffle);
                            Program.ServiceAgent.LastPlaylist = pl;
                        }
                        else
                        {
                            switch (playlistRequest.Playlist)
                            {
                                case "SPECIAL_THIS":
                                    // SPECIAL_THIS is served from a copy of ThisPlaylist and does
                                    // not change LastPlaylist.
                                    pl = Program.ServiceAgent.CopyPlaylist(Program.ServiceAgent.ThisPlaylist);
                                    break;
                                case "SPECIAL_LAST":
                                    // When nothing has been requested yet, any stored SPECIAL_LAST
                                    // bookmark is cleared first. A playlist is then built with
                                    // every filter null, which the log line calls the everything
                                    // playlist.
                                    if (Program.ServiceAgent.LastPlaylist == null)
                                    {
                                        Logger.Log("Creating everything playlist as no playlist has been requested yet");
                                        var staleLastBookmark = BookmarkController.GetBookmark("SPECIAL_LAST");
                                        if (staleLastBookmark != null)
                                        {
                                            BookmarkController.ClearBookmark(staleLastBookmark.ID);
                                        }
                                        Program.ServiceAgent.LastPlaylist = Program.ServiceAgent.CreatePlaylist(null, null, null, null, null, null, null, null, null, null, 0, false, true, playlistRequest.Locale, playlistRequest.Shuffle);
                                    }
                                    // The copy, not the stored LastPlaylist, receives the bookmark
                                    // below. A later PlaybackStarted or PlaybackPaused for the
                                    // stored LastPlaylist object keeps the SPECIAL_LAST bookmark
                                    // up to date.
                                    pl = Program.ServiceAgent.CopyPlaylist(Program.ServiceAgent.LastPlaylist);
                                    
                                    var lastBookmark = BookmarkController.GetBookmark("SPECIAL_LAST");
                                    if (lastBookmark != null)
                                    {
                                        pl.Bookmark = lastBookmark;
                                    }                                    
                                    break;
                                default:
                                    // Any other name is looked up by type and name. The result
                                    // replaces LastPlaylist even when the search finds nothing.
                                    pl = Program.ServiceAgent.SearchPlaylists(playlistRequest.Type, playlistRequest.Playlist, playlistRequest.Shuffle, true);
                                    Program.ServiceAgent.LastPlaylist = pl;
                                    break;
                            }
                        }

                        // A found playlist with zero tracks is answered NotFound, the same as no
                        // playlist at all.
                        if (pl != null && pl.TrackCount > 0)
                        {
                            playlistResponse.Playlist = pl;
                            playlistResponse.ResponseCode = System.Net.HttpStatusCode.OK;
                        }
                        else
                        {
                            playlistResponse.ResponseCode = System.Net.HttpStatusCode.NotFound;
                        }

                        var playlistJson = JsonConvert.SerializeObject(playlistResponse);

                        Logger.Log("Sending response: " + playlistJson);
                        // The reply goes out on the current socket. If the socket was rebuilt
                        // while this request was being handled, it goes out on the new one.
                        ws.Send(playlistJson);
                        break;

                    // Playback notifications are recorded and produce no reply message.
                    case PushMessageType.NotifyPlaybackUpdate:                        
                        var playbackUpdate = msgBase as PushMessageNotifyPlaybackUpdateRequest;

                        // SingleOrDefault throws if two keys share the same ID. updatePlaylist is null for an
                        // unknown playlist, and updateMediaItem then comes from the media item the device names.
                        var updatePlaylist = Program.ServiceAgent.LibraryPlaylistMediaItems.Keys.SingleOrDefault(x => x.ID == playbackUpdate.PlaylistID);
                        // CurrentTrack with loop and shuffle off asks for the named playlist item
                        // itself, not a neighbour.
                        var updatePlaylistItem = Program.ServiceAgent.GetPlaylistMediaItem(playbackUpdate.PlaylistID, playbackUpdate.MediaPlaylistItemID, PushMessageGetPlaylistItemRequest.TrackRequestTypes.CurrentTrack, false, false);

                        MediaItem updateMediaItem = null;
                        // Media item lookups in this method take the shared index searcher lock
                        // before reading, except in the info, add and ignore cases.
                        lock (Program.ServiceAgent.LuceneManager.SharedIndexSearcherLock)
                        {
                            updateMediaItem = Program.ServiceAgent.LuceneManager.GetMediaItem(updatePlaylistItem == null ? playbackUpdate.MediaItemID : updatePlaylistItem.MediaItemID);
                        }

                        // Used in user messages so that a track missing from the index still has a
                        // name.
                        var trackDisplayName = updateMediaItem == null ? "Unknown" : updateMediaItem.FileName;

                        // Registers the device before the Get calls in the cases below, which then
                        // find it by the same id.
                        Program.ServiceAgent.AlexaDeviceManager.Add(playbackUpdate.DeviceID);

                        switch (playbackUpdate.NotifyType)
                        {                            
                            case PushMessageNotifyPlaybackUpdateRequest.NotifyTypes.PlaybackFailed:
                                
                                Logger.Log("Received PlaybackFailed notification");
                                // Counted before the message is built, so it feeds the reminder
                                // thresholds in the PlaybackStarted case.
                                TrackPlayFailures++;

                                var msg = "";
                                var txt = "";

                                // The ffmpeg advice is shown only when FLAC support is off and the
                                // track needs transcoding. A track not in the index is named by trackDisplayName.
                                if (!DynamicConfigurationManager.DynamicConfiguration.FlacSupport && Program.ServiceAgent.FileRequiresTranscoding(updateMediaItem))
                                {
                                    msg = "Alexa reported an error streaming the track " + updateMediaItem.Title + " - " + playbackUpdate.ErrorCode + ".  The track is encoded using " + updateMediaItem.Codec + " which most Alexa devices cannot decode natively, therefore, please install ffmpeg and enable support for Additional File Formats in the Settings tab.";
                                    txt = "Your Alexa device reported an error streaming the current track (" + trackDisplayName + ").\n\nThe error code was: " + playbackUpdate.ErrorCode + "\nThe detailed message was: " + playbackUpdate.ErrorMessage + ".\n\nThe track is encoded using " + updateMediaItem.Codec + " which most Alexa devices cannot decode natively, therefore, please install ffmpeg and enable support for Additional File Formats in the Settings tab.";
                                }
                                else
                                {
                                    msg = "Alexa reported an error streaming the track " + (updateMediaItem == null ? trackDisplayName : updateMediaItem.Title) + " - " + playbackUpdate.ErrorCode + ".  If this happens on every track, please check your computer firewall settings or <a href='/index.html#!/faq'>review our FAQ</a>.";
                                    txt = "Your Alexa device reported an error streaming the current track (" + trackDisplayName + ").\n\nThe error code was: " + playbackUpdate.ErrorCode + "\nThe detailed message was: " + playbackUpdate.ErrorMessage + ".\n\nIf this happens on every track, please check your computer firewall settings or <a href='/index.html#!/faq'>review our FAQ</a>.";
                                }


                                // The short text and the long text go to the user message list as
                                // a single Streaming warning.
                                MessageController.AddMessage(new Message(Message.Contexts.Streaming, Message.MessageTypes.Warning, msg, txt));
                                

                                break;

                            case PushMessageNotifyPlaybackUpdateRequest.NotifyTypes.PlaybackPaused:
                            case PushMessageNotifyPlaybackUpdateRequest.NotifyTypes.PlaybackStopped:
                                // Paused and stopped are handled identically. Both save the
                                // current offset and media item as a resume point.
                                Bookmark pausedBookmark = null;

                                var pausedDevice = Program.ServiceAgent.AlexaDeviceManager.Get(playbackUpdate.DeviceID);
                                // pausedDevice comes from the registration above. Its NowPlayingInfo holds
                                // whatever the last PlaybackStarted stored.
                                Logger.Log("Received " + playbackUpdate.NotifyType.ToString() + " for media item id " + pausedDevice.NowPlayingInfo.MediaItemId);

                                var pausedPlaylist = Program.ServiceAgent.LibraryPlaylistMediaItems.Keys.SingleOrDefault(x => x.ID == playbackUpdate.PlaylistID);

                                if (pausedPlaylist != null)
                                {
                                    // The playlist's own bookmark is looked up by its SearchHash
                                    // and only updated here. A playlist with no bookmark does not
                                    // get one from a pause.
                                    pausedBookmark = BookmarkController.GetBookmark(pausedPlaylist.SearchHash);

                                    if (pausedBookmark != null)
                                    {
                                        Logger.Log("Updating bookmark " + pausedBookmark.ID + " with current position of " + playbackUpdate.Offset);
                                        pausedBookmark.CurrentPosition = playbackUpdate.Offset;
                                        pausedBookmark.CurrentMediaItemID = playbackUpdate.MediaItemID;
                                        pausedBookmark.LastUsed = DateTime.Now;
                                        BookmarkController.UpdateBookmark(pausedBookmark);
                                    }

                                }


                                // This is reference equality with LastPlaylist. A copy served for
                                // SPECIAL_THIS or SPECIAL_LAST does not match, while a playlist
                                // created or searched for earlier does.
                                if (pausedPlaylist != null && pausedPlaylist == Program.ServiceAgent.LastPlaylist)
                                {

                                    // add picks between AddBookmark for a newly made SPECIAL_LAST
                                    // bookmark and UpdateBookmark for an existing one.
                                    var add = false;
                                    pausedBookmark = BookmarkController.GetBookmark("SPECIAL_LAST");
                                    if (pausedBookmark == null)
                                    {
                                        pausedBookmark = new Bookmark();
                                        pausedBookmark.SearchHash = "SPECIAL_LAST";
                                        add = true;
                                    }

                                    Logger.Log("Updating bookmark " + pausedBookmark.ID + " with current position of " + playbackUpdate.Offset);
                                    pausedBookmark.CurrentPosition = playbackUpdate.Offset;
                                    pausedBookmark.CurrentMediaItemID = playbackUpdate.MediaItemID;
                                    pausedBookmark.LastUsed = DateTime.Now;


                                    if (add)
                                    {
                                        BookmarkController.AddBookmark(pausedBookmark);
                                    }
                                    else
                                    {
                                        BookmarkController.UpdateBookmark(pausedBookmark);
                                    }
                                }                                
                                break;

                            case PushMessageNotifyPlaybackUpdateRequest.NotifyTypes.PlaybackStarted:
                                // Counted for every start notification, even for a track missing
                                // from the index.
                                TrackPlaySuccesses++;

                                // NowPlayingInfo is overwritten from this notification. The
                                // pause/stop case logs the MediaItemId stored here.
                                var startedDevice = Program.ServiceAgent.AlexaDeviceManager.Get(playbackUpdate.DeviceID);
                                startedDevice.NowPlayingInfo.PlaylistName = updatePlaylist == null ? null : updatePlaylist.Name;
                                startedDevice.NowPlayingInfo.MediaItem = updateMediaItem;
                                startedDevice.NowPlayingInfo.MediaItemId = playbackUpdate.MediaItemID;
                                startedDevice.NowPlayingInfo.PlaylistMediaItemId = playbackUpdate.MediaPlaylistItemID;
                                startedDevice.NowPlayingInfo.PlaylistId = playbackUpdate.PlaylistID;
                                startedDevice.NowPlayingInfo.Offset = playbackUpdate.Offset;

                                // A track that is not in the index gets no message.
                                var startedMessage = updateMediaItem == null ? null : new Message(Message.Contexts.Streaming, Message.MessageTypes.Information, "Streaming the track " + startedDevice.NowPlayingInfo.MediaItem.Title + " by " + startedDevice.NowPlayingInfo.MediaItem.ContributingArtists + " to '" + startedDevice.Name + "'", "My Media for Alexa has started streaming the track " + startedDevice.NowPlayingInfo.MediaItem.Title + " by " + startedDevice.NowPlayingInfo.MediaItem.ContributingArtists + " to '" + startedDevice.Name + "'.\n\nThe filename was: " + startedDevice.NowPlayingInfo.MediaItem.FileName);

                                // The same create-or-update pattern for SPECIAL_LAST as in the
                                // pause/stop case.
                                if (updatePlaylist != null && updatePlaylist == Program.ServiceAgent.LastPlaylist)
                                {
                                    var add = false;
                                    var bm = BookmarkController.GetBookmark("SPECIAL_LAST");
                                    if (bm == null)
                                    {
                                        bm = new Bookmark();
                                        bm.SearchHash = "SPECIAL_LAST";
                                        add = true;
                                    }

                                    Logger.Log("Updating bookmark " + bm.ID + " with current position of " + playbackUpdate.Offset);
                                    bm.CurrentPosition = playbackUpdate.Offset;
                                    bm.CurrentMediaItemID = playbackUpdate.MediaItemID;
                                    bm.LastUsed = DateTime.Now;

                                    if (add)
                                    {
                                        BookmarkController.AddBookmark(bm);
                                    }
                                    else
                                    {
                                        BookmarkController.UpdateBookmark(bm);
                                    }
                                }

                                // Playlist cleanup runs on a pool task that is not awaited, so it
                                // neither delays nor fails this handler.
                                ExtensionMethods.Forget(Task.Run(() =>
                                    {
                                        Program.ServiceAgent.CleanUpPlaylists();
                                    }));


                                if (startedMessage != null)
                                    MessageController.AddMessage(startedMessage);

                                // Reminder status moves from 0 to 1 after more than 10 starts with
                                // fewer than 3 failures. With 11 starts and 2 failures it becomes
                                // 1, and it falls back to 0 once failures exceed 10.
                                if (DynamicConfigurationManager.DynamicConfiguration.SocialMediaReminderStatus == 0)
                                {
                                    if (TrackPlaySuccesses > 10 && TrackPlayFailures < 3)
                                    {
                                        DynamicConfigurationManager.DynamicConfiguration.SocialMediaReminderStatus = 1;
                                    }
                                }
                                else if (DynamicConfigurationManager.DynamicConfiguration.SocialMediaReminderStatus == 1)
                                {
                                    if (TrackPlayFailures > 10)
                                    {
                                        DynamicConfigurationManager.DynamicConfiguration.SocialMediaReminderStatus = 0;
                                    }
                                }

                                break;
                        }

                        break;

                    case PushMessageType.GetPlaylistItemRequest:
                        // A track request asks for the item before, after or at
                        // PreviousPlaylistMediaItem, according to TrackRequest, with loop and
                        // shuffle taken from the request.
                        var itemRequest = msgBase as PushMessageGetPlaylistItemRequest;

                        Logger.Log("PlaylistItem request was for : PlaylistId:" + itemRequest.PlaylistId + ", PreviousMedaiItemId:" + itemRequest.PreviousPlaylistMediaItem + ", TrackRequest:" + itemRequest.TrackRequest);

                        var itemResponse = new PushMessageGetPlaylistItemResponse();
                        itemResponse.TransactionID = msgBase.TransactionID;
                        itemResponse.MessageType = PushMessageType.GetPlaylistItemResponse;
                       
                        // A null result is answered NotFound further down. That happens for an
                        // unknown playlist or when no further track is returned.
                        var itemPlaylistItem = Program.ServiceAgent.GetPlaylistMediaItem(itemRequest.PlaylistId, itemRequest.PreviousPlaylistMediaItem, itemRequest.TrackRequest, itemRequest.Loop, itemRequest.Shuffle);
                        Logger.Log("Got playlistmediaitem - " + (itemPlaylistItem == null ? "NULL" : itemPlaylistItem.ID.ToString()));
                        
                        if (itemPlaylistItem != null)
                        {
                            MediaItem itemMediaItem = null;
                            lock (Program.ServiceAgent.LuceneManager.SharedIndexSearcherLock)
                            {
                                itemMediaItem = Program.ServiceAgent.LuceneManager.GetMediaItem(itemPlaylistItem.MediaItemID);
                            }

                            Logger.Log("Searched for " + itemPlaylistItem.MediaItemID + ", Got media item - " + (itemMediaItem == null ? "NULL" : itemMediaItem.ID.ToString()));

                            // A track missing from the index is NotFound. A missing local file is
                            // reported both to the user message list and to the caller, while web
                            // streams skip the existence check.
                            if (itemMediaItem == null)
                            {
                                itemResponse.ResponseCode = System.Net.HttpStatusCode.NotFound;
                            }
                            else if (!File.Exists(itemMediaItem.FileName) && !Program.ServiceAgent.IsWebStream(itemMediaItem.FileName))
                            {
                                MessageController.AddMessage(new Message(Message.Contexts.Streaming, Message.MessageTypes.Error, "Could not play " + itemMediaItem.FileName + " as file not found", "My Media for Alexa could not play the track " + itemMediaItem.FileName + " as it was not found.  If this is a NAS or removeable drive, is the drive still connected / contactable?", 13));
                                itemResponse.ResponseCode = System.Net.HttpStatusCode.NotFound;
                            }
                            else
                            {
                                // Web streams skip preloading, transcoding and artwork. Only local
                                // files go through this block.
                                if (!Program.ServiceAgent.IsWebStream(itemMediaItem.FileName))
                                {
                                    // The file is warmed up in the background so streaming can
                                    // start sooner. A file that needs transcoding starts a
                                    // transcode stream instead of a plain preload. The reply does
                                    // not wait for either.
                                    ExtensionMethods.Forget(Task.Run(async () =>
                                    {
                                        if (!Program.ServiceAgent.FileRequiresTranscoding(itemMediaItem))
                                        {
                                            Logger.Log("Preloading " + itemMediaItem.FileName);
                                            await Program.ServiceAgent.PreloadFile(itemMediaItem.FileName);
                                        }
                                        else
                                        {
                                            Logger.Log("Initiating transcoding for " + itemMediaItem.FileName);
                                            await FFmpegTranscoder.CreateTranscodeStream(itemMediaItem.FileName, true);
                                        }
                                    }));

                                    // Artwork is attached only when the request asks for images
                                    // and SendAlbumArt is exactly 1.
                                    if (itemRequest.SendImages && DynamicConfigurationManager.DynamicConfiguration.SendAlbumArt == 1)
                                    {
                                        try
                                        {
                                            // The path is keyed by the file checksum at size 720,
                                            // the same size the extraction call below is asked to
                                            // produce.
                                            var filename = ImageCache.GetImageFilename(itemMediaItem.CheckSum, 720);
                                            var bRetrieveWorked = true;
                                            if (!File.Exists(filename))
                                            {
                                                // Image hasn't been cached yet so don't wait more than 2s to retrieve it...
                                                Logger.Log("Generating artwork as we can't find it...");
                                                // Extraction is capped at 2000 ms. A slower
                                                // extraction keeps running in the background, and a
                                                // later request for the same file finds the cached
                                                // image.
                                                var artworkTimeoutMs = 2000;
                                                var artworkTask = Task.Run(async () =>
                                                    {
                                                        Program.ServiceAgent.MediaItemFromFile(itemMediaItem.FileName, itemMediaItem.CheckSum, new int[] { 720 }, false);
                                                        // Return but on a different thread so the main proc isn't blocked
                                                        await Task.Yield();
                                                    });
                                                    
                                                // WhenAny returns whichever task ends first.
                                                // Comparing it with artworkTask tells a finished
                                                // extraction from the 2-second delay.
                                                var firstFinished = await Task.WhenAny(artworkTask, Task.Delay(artworkTimeoutMs));
                                                if (firstFinished == artworkTask)
                                                {
                                                    Logger.Log("Image generation was within timeout threshold");
                                                }
                                                else
                                                {
                                                    Logger.Log("Image generation timed out");
                                                    // After a timeout, no image is read even if the file
                                                    // appears before the reply is sent.
                                                    bRetrieveWorked = false;
                                                }
                                                Logger.Log("Done");
                                            }

                                            // Even after a successful extraction, the image is
                                            // attached only if the expected file now exists. Any
                                            // failure here leaves the reply without an image and
                                            // does not change its response code.
                                            if (bRetrieveWorked)
                                            {
                                                if (File.Exists(filename))
                                                    itemResponse.SmallImage = File.ReadAllBytes(filename);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.Log("Error extracting artwork " + ex.ToString());
                                        }


                                    }

                                }

                                // Both the playlist item and its media item are returned, so the
                                // caller gets the item's place in the playlist along with the
                                // track details.
                                itemResponse.PlaylistMediaItem = itemPlaylistItem;
                                itemResponse.MediaItem = itemMediaItem;

                                itemResponse.ResponseCode = System.Net.HttpStatusCode.OK;
                            }
                        }
                        else
                        {
                            // No playlist item was found for the requested position.
                            itemResponse.ResponseCode = System.Net.HttpStatusCode.NotFound;
                        }


                        Logger.Log("Serializing response...");
                        // The log lines below record the full JSON reply and its length, including
                        // any image bytes attached.
                        var itemJson = JsonConvert.SerializeObject(itemResponse);

                        Logger.Log("Sending response: " + itemJson);
                        Logger.Log("Sending response (length): " + itemJson.Length);

                        ws.Send(itemJson);
                        break;

                    // A push request starts PushMediaAsync without awaiting it, and no reply is
                    // sent for it here.
                    case PushMessageType.PushMediaItemRequest:
                        var pushRequest = msgBase as PushMessagePushMediaItemRequest;

                        Logger.Log("Push Media Request for : mediaitemid :" + pushRequest.MediaItemID);
                            
                        Program.ServiceAgent.PushMediaClient.PushMediaAsync(pushRequest.MediaItemID);

                        break;

                    case PushMessageType.GetMediaItemInfoRequest:
                        var infoRequest = msgBase as PushMessageGetMediaItemInfoRequest;

                        Logger.Log("Getting Playlist Media Item Info Request for : playlistmediaitemid :" + infoRequest.PlaylistMediaItemID);

                        // An unknown item has no media item and is answered NotFound.
                        var infoPlaylistItem = Program.ServiceAgent.GetPlaylistMediaItem(infoRequest.PlaylistID, infoRequest.PlaylistMediaItemID, PushMessageGetPlaylistItemRequest.TrackRequestTypes.CurrentTrack, false, false);

                        Logger.Log("Get Media Item Info Request for : mediaitemid :" + (infoPlaylistItem == null ? "NULL" : infoPlaylistItem.MediaItemID.ToString()));

                        // A null playlist item skips the index lookup, so the reply carries no
                        // media item and is marked NotFound.
                        var infoMediaItem = infoPlaylistItem == null ? null : Program.ServiceAgent.LuceneManager.GetMediaItem(infoPlaylistItem.MediaItemID);
                        Logger.Log("Got media item - " + (infoMediaItem == null ? "NULL" : infoMediaItem.ID.ToString()));

                        var infoResponse = new PushMessageGetMediaItemInfoResponse { MessageType = PushMessageType.GetMediaItemInfoResponse, TransactionID = msgBase.TransactionID, MediaItem = infoMediaItem };
                        infoResponse.ResponseCode = infoMediaItem == null ? System.Net.HttpStatusCode.NotFound : System.Net.HttpStatusCode.OK;

                        Logger.Log("Serializing response...");
                        var infoJson = JsonConvert.SerializeObject(infoResponse);

                        Logger.Log("Sending response: " + infoJson);
                        ws.Send(infoJson);
                        break;

                    case PushMessageType.AddMediaItemToPlaylistRequest:
                        var addRequest = msgBase as PushMessageAddMediaItemToPlaylistRequest;

                        Logger.Log("Add Track to Playlist - Playlist Media Item Info Request for : playlistmediaitemid :" + addRequest.PlaylistMediaItemID);

                        // Only MyMedia-type playlists are searched for the destination name, with
                        // shuffle and the final flag both off.
                        var destinationPlaylist = Program.ServiceAgent.SearchPlaylists(Playlist.PlaylistType.MyMedia, addRequest.DestinationPlaylist, false, false);

                        var addResponse = new PushMessageAddMediaItemToPlaylistResponse();
                        addResponse.MessageType = PushMessageType.AddMediaItemToPlaylistResponse;
                        addResponse.TransactionID = msgBase.TransactionID;

                        // An unknown destination is answered NotFound, and the track is not looked
                        // up.
                        if (destinationPlaylist == null)
                        {
                            Logger.Log("No playlist found");
                            addResponse.ResponseCode = System.Net.HttpStatusCode.NotFound;                            
                        }
                        else
                        {
                            Logger.Log("Playlist found - " + destinationPlaylist.ID + " - " + destinationPlaylist.Name);

                            // A missing item fails inside the try and is answered BadRequest.
                            var addPlaylistItem = Program.ServiceAgent.GetPlaylistMediaItem(addRequest.PlaylistID, addRequest.PlaylistMediaItemID, PushMessageGetPlaylistItemRequest.TrackRequestTypes.CurrentTrack, false, false);

                            Logger.Log("Get Media Item Info Request for : mediaitemid :" + (addPlaylistItem == null ? "NULL" : addPlaylistItem.MediaItemID.ToString()));

                            var addMediaItem = addPlaylistItem == null ? null : Program.ServiceAgent.LuceneManager.GetMediaItem(addPlaylistItem.MediaItemID);
                            Logger.Log("Got media item - " + (addMediaItem == null ? "NULL" : addMediaItem.ID.ToString()));

                            try
                            {
                                Logger.Log("Adding track " + addMediaItem.ID + " to playlist " + destinationPlaylist.ID);
                                // The track goes in as its Guid converted to a string, in a
                                // one-element list.
                                Program.ServiceAgent.AddTracksToPlaylist(destinationPlaylist.ID, new List<string>() { addMediaItem.ID.ToString() });
                                addResponse.ResponseCode = System.Net.HttpStatusCode.OK;
                                Logger.Log("Added track ok");
                            }
                            catch (Exception ex)
                            {
                                Logger.Log("Error adding playlist - " + ex.ToString());
                                addResponse.ResponseCode = System.Net.HttpStatusCode.BadRequest;
                            }

                        }


                        Logger.Log("Serializing response...");
                        var addJson = JsonConvert.SerializeObject(addResponse);

                        Logger.Log("Sending response: " + addJson);
                        ws.Send(addJson);
                        break;

                    // Ignoring a track hides it from the library through the same lookup chain as
                    // the add request.
                    case PushMessageType.IgnoreMediaItemRequest:

                        var ignoreRequest = msgBase as PushMessageIgnoreMediaItemRequest;

                        Logger.Log("Ignore Media Item - Playlist Media Item Info Request for : playlistmediaitemid :" + ignoreRequest.PlaylistMediaItemID);

                        var ignoreResponse = new PushMessageIgnoreMediaItemResponse();

                        ignoreResponse.MessageType = PushMessageType.IgnoreMediaItemResponse;
                        ignoreResponse.TransactionID = msgBase.TransactionID;

                        // This is the same lookup chain as above. A missing item fails inside the
                        // try and is answered BadRequest.
                        var ignorePlaylistItem = Program.ServiceAgent.GetPlaylistMediaItem(ignoreRequest.PlaylistID, ignoreRequest.PlaylistMediaItemID, PushMessageGetPlaylistItemRequest.TrackRequestTypes.CurrentTrack, false, false);

                        Logger.Log("Get Media Item Info Request for : mediaitemid :" + (ignorePlaylistItem == null ? "NULL" : ignorePlaylistItem.MediaItemID.ToString()));

                        var ignoreMediaItem = ignorePlaylistItem == null ? null : Program.ServiceAgent.LuceneManager.GetMediaItem(ignorePlaylistItem.MediaItemID);
                        Logger.Log("Got media item - " + (ignoreMediaItem == null ? "NULL" : ignoreMediaItem.ID.ToString()));

                        try
                        {
                            Logger.Log("Ignoring track " + ignoreMediaItem.ID);
                            // The true flag selects hiding rather than unhiding, applied to a
                            // one-element list.
                            Program.ServiceAgent.HideUnHideMediaItems(true, new List<Guid>() { ignoreMediaItem.ID });
                            ignoreResponse.ResponseCode = System.Net.HttpStatusCode.OK;
                            Logger.Log("Ignored track ok");
                        }
                        catch (Exception ex)
                        {
                            Logger.Log("Error adding playlist - " + ex.ToString());
                            ignoreResponse.ResponseCode = System.Net.HttpStatusCode.BadRequest;
                        }


                        Logger.Log("Serializing response...");
                        var ignoreJson = JsonConvert.SerializeObject(ignoreResponse);

                        Logger.Log("Sending response: " + ignoreJson);
                        ws.Send(ignoreJson);
                        break;



                    // Responses arriving from the relay are accepted and dropped. Any type not
                    // listed in this switch also ends here with no action and no reply.
                    case PushMessageType.GetPlaylistResponse:
                    case PushMessageType.GetPlaylistItemResponse:
                    case PushMessageType.PushMediaItemResponse:
                    case PushMessageType.GetMediaItemInfoResponse:
                    case PushMessageType.AddMediaItemToPlaylistResponse:                    
                        break;
                }


            }
            catch (Exception ex)
            {
                // Any failure while handling a request is logged, and no reply is sent for it.
                Logger.Log("Error - " + ex.ToString());
            }
            finally
            {
                Logger.Log("Done.");
                // Runs on every exit after MarkCriticalStart, including the early returns and
                // exceptions of the cases above, so each start is paired with one end.
                if (critical)
                    Program.ServiceAgent.MarkCriticalEnd();
            }
        }
    }
}
