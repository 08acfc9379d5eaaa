/*
 * Restores the agent's persisted state at startup, runs a ten-minute background timer, resets
 * every local cache on request, and asks the remote service about version updates and the user's
 * subscription. LoadState reads the watch folders and then the playlists from files in the
 * user-specific directory and rebuilds their Lucene index entries. It also migrates an older
 * playlist file, seeds a default folder when none exist, and autosets ffmpeg once. SaveState
 * writes the watch-folder list back and is called from LoadState and ClearAll. The two server
 * queries share one HttpClient obtained through HttpClientFactory, and a proxy failure seen in
 * CheckVersion flips the setting that makes the factory build a different client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Net.Sockets;
using System.Threading.Tasks;
using Lucene.Net.Search;
using Lucene.Net.Index;
using System.Timers;
using System.Web;
using Newtonsoft.Json;
using System.Threading;

namespace MyMediaEchoService
{
    partial class ServiceAgent
    {

        private bool _inTmrMain = false;
        private bool _shuttingDown = false;
        /// <summary>
        /// Both clients are created anew by each call to LoadState, replacing any earlier
        /// instances.
        /// </summary>
        public PushMediaClient PushMediaClient;
        public MetadataUploadClient MetadataUploadClient;

        /// <summary>
        /// The client is fetched from HttpClientFactory on every access (the factory caches one
        /// shared client and rebuilds it only when BypassProxy changes); this property neither
        /// caches nor disposes it.
        /// </summary>
        private static HttpClient client
        {
            get
            {
                return HttpClientFactory.GetMyMediaClient();
            }
        }

        /// <summary>
        /// Order matters here: Lucene is initialized before any index call, watch folders are
        /// loaded before their index writer runs, and the old playlist file is migrated before the
        /// new one is read, so a migrated file is picked up in the same run.
        /// </summary>
        public async Task LoadState() {

            PushMediaClient = new PushMediaClient();
            MetadataUploadClient = new MetadataUploadClient();

            LuceneManager.Initialize();

            string watchfolderfilepath = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.WatchFolderDatafile);

            if (File.Exists(watchfolderfilepath))
            {

                // A null result is treated as an unreadable file; the list is reset to empty and
                // the file is rewritten.
                var WatchFoldersTemp = PersistanceManager.DeSerializeObject<List<MyMediaEchoWeb.Models.WatchFolder>>(watchfolderfilepath);
                
                if (WatchFoldersTemp == null)
                {
                    Logger.Log("Could not read watch folders, resetting");
                    WatchFoldersTemp = new List<MyMediaEchoWeb.Models.WatchFolder>();
                    // SaveState serializes WatchFolders, not WatchFoldersTemp, so it writes
                    // whatever the in-memory list holds at this point.
                    await  SaveState();
                }
                lock (this)
                {
                    // Clearing before AddRange makes a repeated LoadState replace the list rather
                    // than append to it.
                    WatchFolders.Clear();
                    LuceneManager.DeleteWatchFoldersFromLucene(null);
                    WatchFolders.AddRange(WatchFoldersTemp);
                
                }
 
            }

            Logger.Log("InitialState is:");
            foreach (var WF in WatchFolders)
            {
                Logger.Log("Watch Folder " + WF.Path + ", type: " + WF.Type);
            }

            lock (this)
            {
                // A default folder is added only when nothing was loaded. An empty /medialibrary,
                // with no subfolders and no files, is skipped.
                if (WatchFolders.Count == 0)
                {
                    if (Directory.Exists("/medialibrary"))
                    {
                        DirectoryInfo mediaLibraryFolder = new DirectoryInfo("/medialibrary");
                        if ((mediaLibraryFolder.GetDirectories().Count() > 0 || mediaLibraryFolder.GetFiles().Count() > 0))
                        {
                            Logger.Log("Autoadding /medialibrary folder as it exists and has content");
                            var WF = new MyMediaEchoWeb.Models.WatchFolder();
                            WF.Path = mediaLibraryFolder.FullName;
                            WF.Type = MyMediaEchoWeb.Models.WatchFolder.WatchFolderType.Folder;
                            WF.Guid = Guid.NewGuid();
                            WF.Status = MyMediaEchoWeb.Models.WatchFolder.Statuses.Queued;
                            WF.Label = "Samples";
                            WatchFolders.Add(WF);
                            // await cannot appear inside a lock body, so the save is waited on
                            // synchronously here.
                            SaveState().Wait();
                        }
                    }
                }
            }


            // A single writer indexes every folder and is disposed by the using block when the
            // loop ends.
            using (IndexWriter watchfolderIndexWriter = LuceneManager.CreateWatchFolderIndexWriter())
            {

                foreach (var WF in WatchFolders)
                {
                    LuceneManager.AddWatchFolderToLucene(WF, watchfolderIndexWriter);
                }
            }

            string iTunesPlaylistFilePath = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.iTunesPlaylistDatafile);
            string serverPlaylistFilePath = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.ServerPlaylistDatafile);

            if (File.Exists(iTunesPlaylistFilePath))
            {
                try
                {
                    Logger.Log("Migrating from old playlist persisted model to new one");
                    // The old format maps each playlist to full MediaItem objects; the new one
                    // keeps only their IDs. For example, a playlist with three tracks becomes a
                    // list of three Guids. Any exception is logged and swallowed; if it occurs
                    // before the delete, the old file stays and migration is retried on the next
                    // load.
                    var oldFormat = PersistanceManager.DeSerializeObject<Dictionary<MyMediaEchoWeb.Models.Playlist, List<MyMediaEchoWeb.Models.MediaItem>>>(iTunesPlaylistFilePath);
                    var newFormat = new Dictionary<MyMediaEchoWeb.Models.Playlist, List<Guid>>();
                    foreach (var key in oldFormat.Keys)
                    {
                        var newguids = new List<Guid>();
                        foreach (var track in oldFormat[key])
                        {
                            newguids.Add(track.ID);
                        }
                        newFormat.Add(key, newguids);
                    }
                    PersistanceManager.SerializeObject(newFormat, serverPlaylistFilePath);
                    File.Delete(iTunesPlaylistFilePath);
                    Logger.Log("Done.");
                }
                catch (Exception e)
                {
                    Logger.Log("Error - " + e.ToString());
                }
            }

            if (File.Exists(serverPlaylistFilePath))
            {

                // A null result is replaced by an empty dictionary, so serverPlaylists ends up
                // empty rather than keeping stale entries.
                var playlistsTemp = PersistanceManager.DeSerializeObject<Dictionary<MyMediaEchoWeb.Models.Playlist, List<System.Guid>>>(serverPlaylistFilePath);
                if (playlistsTemp == null)
                {
                    playlistsTemp = new Dictionary<MyMediaEchoWeb.Models.Playlist, List<Guid>>();
                }

                serverPlaylists.Clear();

                foreach (var p in playlistsTemp.Keys)
                {
                    // Older iTunes playlist ids hold a prefix and a dash; only the part after the
                    // first dash is kept. If a loaded playlist already uses that shortened id, this
                    // one is skipped.
                    if (p.Type == MyMediaEchoWeb.Models.Playlist.PlaylistType.iTunes && p.SourceID.Contains("-"))
                    {
                        // Split keeps the segment between the first and second dash: "A-B" gives
                        // "B", and "A-B-C" also gives "B".
                        string persistentID = p.SourceID.Split('-')[1];
                        // The check only sees playlists already added in this loop, so the first
                        // playlist that maps to a shortened id wins.
                        if (serverPlaylists.Keys.Where(x => x.SourceID == persistentID).Count() != 0)
                        {
                            continue;
                        }
                        p.SourceID = persistentID;
                    }

                    // Any date before year 2 is normalized to tick zero with Utc kind, so
                    // DateTime.MinValue of unspecified kind becomes its UTC equivalent.
                    if (p.CreateDate < new DateTime(2, 1, 1))
                    {
                        p.CreateDate = new DateTime(0, DateTimeKind.Utc);
                    }
                    serverPlaylists.Add(p, playlistsTemp[p]);
                }
            }
            
            // Playlists are persisted even when no file existed, which writes out the current,
            // possibly empty, set.
            PersistPlaylists();

            using (IndexWriter playlistIndexWriter = LuceneManager.CreatePlaylistIndexWriter())
            {
                foreach (var playlist in serverPlaylists.Keys)
                {
                    Logger.Log("Playlist " + playlist.Name + ", source " + playlist.SourceName + ", sourceID " + playlist.SourceID + ",type: " + playlist.Type);
                    LuceneManager.AddPlaylistToLucene(playlist, playlistIndexWriter);
                }
            }

            //This is just to ensure that ImageCache directory is following the right folder structure
            ImageCache.MigrateFolderStructure();

            // The flag is cleared before the attempt, so autoset runs at most once. FlacSupport is
            // turned on only when a non-empty ffmpeg location results.
            if (DynamicConfigurationManager.DynamicConfiguration.FFmpegAutoset)
            {
                Logger.Log("Trying to autoset ffmpeg as initial run");
                DynamicConfigurationManager.DynamicConfiguration.FFmpegAutoset = false;
                FFmpegTranscoder.AutoSetFFMPEGLocation();
                if (DynamicConfigurationManager.DynamicConfiguration.FFmpegLocation != null && DynamicConfigurationManager.DynamicConfiguration.FFmpegLocation != "")
                {
                    Logger.Log("ffmpeg found at " + DynamicConfigurationManager.DynamicConfiguration.FFmpegLocation);
                    DynamicConfigurationManager.DynamicConfiguration.FlacSupport = true;
                }
            }

        }

        /// <summary>
        /// The method contains no await, so it runs synchronously and returns an already-completed
        /// task.
        /// </summary>
        public async Task SaveState()
        {
            PersistanceManager.SerializeObject(WatchFolders, Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.WatchFolderDatafile));
        
        }

     

        public async Task RunAsyncEx()
        {
            Logger.Log("Starting core background timer...");
            // The interval is 600,000 ms; the first timer tick comes ten minutes after Start.
            _tmrMain = new System.Timers.Timer(TimeSpan.FromMinutes(10).TotalMilliseconds);
            ElapsedEventHandler elapsedHandler = new ElapsedEventHandler(_tmrMain_Elapsed);
            _tmrMain.Elapsed += elapsedHandler;
            _tmrMain.Start();
            // The handler runs once right away on the caller's thread, with null sender and
            // arguments, so it must tolerate both being null.
            _tmrMain_Elapsed(null, null);

             // The same handler is then queued once more on a thread-pool thread through the
             // delegate's asynchronous pattern, and Timer_ElapsedCallback completes that call.
             elapsedHandler.BeginInvoke(this, null, Timer_ElapsedCallback, elapsedHandler);

        }

        private void Timer_ElapsedCallback(IAsyncResult result)
        {
            // EndInvoke finishes the asynchronous call queued by RunAsyncEx and rethrows any
            // exception the handler raised.
            var handler = result.AsyncState as ElapsedEventHandler;
            if (handler != null) handler.EndInvoke(result);
        }

        /// <summary>
        /// The whole reset is wrapped in one catch that only logs, so a failure partway through
        /// leaves the remaining steps undone. File deletions have their own catches, so a locked
        /// file does not stop the later steps.
        /// </summary>
        public async Task ClearAll()
        {
            try
            {
                Logger.Log("Clearing all local cache...");
                Logger.Log("\tClearing track library cache...");
                lock (this)
                {
                    // The Lucene deletion holds both this agent's lock and the shared searcher
                    // lock, so it does not run alongside code holding either lock.
                    lock (Program.ServiceAgent.LuceneManager.SharedIndexSearcherLock)
                    {
                        LuceneManager.DeleteAllFromLucene();
                    }
                    ImageCache.ClearImageCache();
                }
                Logger.Log("\tClearing Watch Folders cache...");
                // The watch-folder list is cleared outside the lock, and SaveState then writes the
                // empty list to disk.
                WatchFolders.Clear();
                LuceneManager.DeleteWatchFoldersFromLucene(null);
                await SaveState();

                Logger.Log("\tClearing iTunes Library cache...");
                var iTunesPlaylistFilePath = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.iTunesPlaylistDatafile);
                try
                {
                    if (File.Exists(iTunesPlaylistFilePath)) File.Delete(iTunesPlaylistFilePath);
                }
                catch (Exception e)
                {
                    Logger.Log("Cannot delete iTunes library cache - " + e.ToString());
                }
                Logger.Log("\tClearing iTunes Library in memory cache...");
                _iTunesSourcedFiles.Clear();
                Logger.Log("\tClearing Playlist Library cache...");
                var serverPlaylistFilePath = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.ServerPlaylistDatafile);
                try
                {
                    if (File.Exists(serverPlaylistFilePath)) File.Delete(serverPlaylistFilePath);
                }
                catch (Exception e)
                {
                    Logger.Log("Cannot delete Playlist library cache - " + e.ToString());
                }
                Logger.Log("\tClearing Playlist Library in memory cache...");
                ServerPlaylists.Clear();

                _summaryInfoStale = true;

                Logger.Log("\tResetting internal state...");
                _maybeStale = true;

                Logger.Log("\tDone.");


            }
            catch (Exception e)
            {
                Logger.Log("Error in ClearAll - " + e.ToString());
            }

        }

        private MyMediaEchoWeb.Models.UserSubscription userSubscription;
        public MyMediaEchoWeb.Models.UserSubscription UserSubscription { get => userSubscription; }

        private MyMediaEchoWeb.Models.UpdateInfo upgradeAvailable;
        public MyMediaEchoWeb.Models.UpdateInfo UpgradeAvailable { get => upgradeAvailable; }

        private bool _inCheckVersion;
        public async Task CheckVersion()
        {
            // A plain flag keeps overlapping calls out; it is reset in finally, so an exception
            // still releases it.
            if (_inCheckVersion) return;
            _inCheckVersion = true;
            try
            {

                var attempt = 0;
                // Up to three attempts, run back to back with no delay; a successful response
                // breaks the loop.
                while (attempt < 3)
                {
                    try
                    {
                        // Get our current version
                        var assembly = Assembly.GetExecutingAssembly();
                        var runningVersion = assembly.GetName().Version;
                        var current = runningVersion.ToString();

                        Logger.Log("Checking with My Media server for version updates...");
                        Logger.Log("\tCurrent Version: " + current);

                        // Query for an update
                        var url = string.Format("api/mediaclients/updatecheck/{0}", current);
                        using (var response = await client.GetAsync(url))
                        {
                            response.EnsureSuccessStatusCode();
                            var info = await response.Content.ReadAsAsync<MyMediaEchoWeb.Models.UpdateInfo>();
                            Logger.Log("\tLatest Version: " + info.LatestVersion);
                            if (Version.Parse(info.LatestVersion) > runningVersion)
                            {
                                Logger.Log("\tLater version is available from " + info.UpdateLink);
                                upgradeAvailable = info;
                            }
                            else
                            {
                                upgradeAvailable = null;
                            }
                        }
                        break;

                    }
                    catch (Exception e)
                    {
                        Logger.Log("Error - " + e.ToString());
                        // On this specific refusal text, BypassProxy is set, so the next attempt's
                        // client comes from the factory's rebuilt instance.
                        if (e.ToString().Contains("No connection could be made because the target machine actively refused it 127.0.0.1"))
                        {
                            Logger.Log("Issue with local proxy detected, switching on BypassProxy mode");
                            DynamicConfigurationManager.DynamicConfiguration.BypassProxy = true;
                        }
                    }
                    attempt++;
                }

            }
            finally
            {
                _inCheckVersion = false;
            }

        }

        /// <summary>
        /// Returns the cached subscription unless a refresh is requested or nothing is cached yet.
        /// Login runs before the query. A non-success status keeps the previous value, which may be
        /// null. Exceptions are logged and rethrown.
        /// </summary>
        public async Task<MyMediaEchoWeb.Models.UserSubscription> CheckSubscription(bool refreshFromServer)
        {

            try
            {
                if (!refreshFromServer && userSubscription != null)
                {
                    return userSubscription;
                }

                Logger.Log("Checking with My Media server for a subscription...");
             

                // Query the service backend for the active subscription.
                var uri = "api/account/subscriptions/active";

                await AmazonLoginManager.Login();


                using (var response = await client.GetAsync(uri))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        var subInfo = await response.Content.ReadAsAsync<MyMediaEchoWeb.Models.UserSubscription>();

                        if (subInfo != null)
                        {
                            subInfo.NoSubscription = false;
                            userSubscription = subInfo;
                            Logger.Log("Active subscription - expires " + subInfo.DateEnd.ToShortDateString() + ", isTrial=" + subInfo.IsTrial);
                        }
                        else
                        {
                            // An empty response body yields a placeholder with zero-tick UTC dates
                            // and NoSubscription set, so callers get a non-null object.
                            userSubscription = new MyMediaEchoWeb.Models.UserSubscription();
                            userSubscription.DateStart = new DateTime(0, DateTimeKind.Utc);
                            userSubscription.DateEnd = new DateTime(0, DateTimeKind.Utc);
                            userSubscription.DateCreated = new DateTime(0, DateTimeKind.Utc);
                            userSubscription.NoSubscription = true;
                            Logger.Log("No active subscription.");
                        }
                    }
                    else
                    {
                        Logger.Log("Error getting subscription - No active subscription.");
                    }
                }

                return userSubscription;
            }
            catch (Exception e)
            {
                Logger.Log("Error - " + e.ToString());
                throw e;
            }
            finally
            {
                _inCheckSubscription = false;
            }

        }

        #region Watch Folder
        public MyMediaEchoWeb.Models.Playlist ThisPlaylist;
        public MyMediaEchoWeb.Models.Playlist LastPlaylist;
        private bool _notifyOnNextScan;
        private bool _inFullScan;
        private MyMediaEchoWeb.Models.SummaryInfo _summaryInfo;
        private bool _inCriticalSection;
        private bool _inCheckSubscription;
        public DateTime LastWatchFolderSync { get => _lastWatchFolderSync; }


        #endregion


        /// <summary>
        /// Each tick writes a memory log entry with the fixed tag shown.
        /// </summary>
        private async void _tmrMemory_Elapsed(object sender, ElapsedEventArgs e)
        {
           Logger.LogMemory("30S");
        }

    }
}
