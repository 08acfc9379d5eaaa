using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MyMediaEchoWeb.Models;

namespace MyMediaEchoService
{
    /// <summary>
    /// The web console's and companion app's API (IPCServer hosts it). Each FooAsyncEx and its Foo
    /// are the two forms of one operation.
    /// </summary>
    public class IPCConnection : IIPCConnection
    {
        /// <summary>
        /// Read from Program.ServiceAgent on every use rather than cached.
        /// </summary>
        private static ServiceAgent Agent { get { return Program.ServiceAgent; } }

        #region Account and cloud

        public async Task<String> GetMyMediaLoginAsyncEx()
        {
            // With no stored refresh token, no login is attempted and the result is "".
            if (RefreshTokenRepository.Retrieve() == "")
                return "";
            return await AmazonLoginManager.Login();
        }

        public String GetMyMediaLogin()
        {
            // GetResult blocks the calling thread and rethrows the task's own exception, not an
            // AggregateException.
            return GetMyMediaLoginAsyncEx().GetAwaiter().GetResult();
        }

        public async Task SetAmazonTokenAsyncEx(string token)
        {
            Logger.Log("Storing a new refresh token and registering...");
            // The order matters. The new token is stored and the cached access tokens are dropped
            // before registering, so that Register obtains access from the new token.
            RefreshTokenRepository.Store(token);
            RefreshTokenRepository.ExpireAccessToken();
            AmazonLoginManager.ExpireAccessToken();
            await MediaClientController.Register();
        }

        public void SetAmazonToken(String token)
        {
            SetAmazonTokenAsyncEx(token).GetAwaiter().GetResult();
        }

        public void SetLastFMToken(string token)
        {
            DynamicConfigurationManager.DynamicConfiguration.LastFMToken = token;
        }

        public async Task<List<String>> GetSharedUsersAsyncEx()
        {
            return await MediaClientController.GetSharedUsers();
        }

        public List<String> GetSharedUsers()
        {
            return GetSharedUsersAsyncEx().GetAwaiter().GetResult();
        }

        public async Task<MediaClient> GetPreferredMediaClientAsyncEx()
        {
            return await MediaClientController.GetPreferredMediaClient();
        }

        public MediaClient GetPreferredMediaClient()
        {
            return GetPreferredMediaClientAsyncEx().GetAwaiter().GetResult();
        }

        public UserInstalls GetUserInstalls()
        {
            return MediaClientController.GetUserInstalls().GetAwaiter().GetResult();
        }

        public List<MediaClient> GetMediaClients()
        {
            return MediaClientController.GetMediaClients().GetAwaiter().GetResult();
        }

        public void UnregisterAny(string id)
        {
            // A malformed id throws FormatException before any call is made.
            MediaClientController.UnRegisterAny(Guid.Parse(id)).GetAwaiter().GetResult();
        }

        public Boolean SetPreferredMediaClient(string id)
        {
            return MediaClientController.SetPreferredMediaClient(Guid.Parse(id)).GetAwaiter().GetResult();
        }

        public async Task RemoveSharedUserAsyncEx(string emailaddress)
        {
            await MediaClientController.RemoveSharedUser(emailaddress);
        }

        public void RemoveSharedUser(string emailaddress)
        {
            RemoveSharedUserAsyncEx(emailaddress).GetAwaiter().GetResult();
        }

        public async Task<List<MediaClientShareUserInvitation>> GetInvitesAsyncEx()
        {
            return await MediaClientController.GetInvitations();
        }

        public List<MediaClientShareUserInvitation> GetInvites()
        {
            return GetInvitesAsyncEx().GetAwaiter().GetResult();
        }

        public async Task CreateInvitationAsyncEx(string emailaddress)
        {
            await MediaClientController.CreateInvitation(emailaddress);
        }

        public void CreateInvitation(string emailaddress)
        {
            CreateInvitationAsyncEx(emailaddress).GetAwaiter().GetResult();
        }

        public async Task CancelInvitationAsyncEx(string invitation)
        {
            await MediaClientController.CancelInvitation(invitation);
        }

        public void CancelInvitation(string invitation)
        {
            CancelInvitationAsyncEx(invitation).GetAwaiter().GetResult();
        }

        public async Task<UserSubscription> GetActiveSubscriptionAsyncEx(bool refreshFromServer)
        {
            return await Agent.CheckSubscription(refreshFromServer);
        }

        public UserSubscription GetActiveSubscription(bool refreshFromServer)
        {
            return GetActiveSubscriptionAsyncEx(refreshFromServer).GetAwaiter().GetResult();
        }

        public async Task<UpdateInfo> CheckForUpdateAsyncEx()
        {
            await Agent.CheckVersion();
            // Read only after CheckVersion has finished, so the value reflects this check.
            return Agent.UpgradeAvailable;
        }

        public UpdateInfo CheckForUpdate()
        {
            return CheckForUpdateAsyncEx().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Unlinks this server: its registration goes, and so does the stored sign-in, so the
        /// next start does not register again.
        /// </summary>
        public async Task UnregisterAsyncEx()
        {
            // The registration is removed while the stored sign-in is still present; it is cleared
            // only afterwards.
            await MediaClientController.UnRegister(true);
            RefreshTokenRepository.Store("");
            RefreshTokenRepository.ExpireAccessToken();
            AmazonLoginManager.ExpireAccessToken();
        }

        public void Unregister()
        {
            UnregisterAsyncEx().GetAwaiter().GetResult();
        }

        public String Connect()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        #endregion

        #region Watch folders

        public List<WatchFolder> GetWatchFolders()
        {
            // Agent is the lock that guards WatchFolders. The copy lets callers enumerate it
            // outside the lock.
            lock (Agent)
            {
                return Agent.WatchFolders.ToList();
            }
        }

        public void AddSampleMedia()
        {
            AddWatchFolder("/medialibrary", "Samples");
        }

        public void AddWatchFolder(string folder, String label)
        {
            if (!Directory.Exists(folder))
                throw new DirectoryNotFoundException("Folder not found: " + folder);
            // Relative paths also become absolute here. For example, "/music/" and "/music" both
            // give "/music".
            folder = new DirectoryInfo(Path.Combine(folder, ".")).FullName; // no trailing separator, so a folder is found once
            var wf = new WatchFolder();
            wf.Path = folder;
            wf.Type = WatchFolder.WatchFolderType.Folder;
            wf.Guid = Guid.NewGuid();
            wf.Status = WatchFolder.Statuses.Queued;
            // An empty or null label falls back to the folder's last name, e.g. "music" for
            // "/music".
            wf.Label = string.IsNullOrEmpty(label) ? new DirectoryInfo(folder).Name : label;
            lock (Agent)
            {
                // Checked inside the lock, so two concurrent adds cannot both pass. Paths are
                // compared exactly, case included. A duplicate returns silently, with no save and
                // no rescan.
                if (Agent.WatchFolders.Any(x => x.Path == folder))
                    return;
                Agent.WatchFolders.Add(wf);
                using (var writer = Agent.LuceneManager.CreateWatchFolderIndexWriter())
                {
                    Agent.LuceneManager.AddWatchFolderToLucene(wf, writer);
                }
            }
            Logger.Log("Added watch folder " + folder);
            // Saving and rescanning happen outside the lock. Wait() reports failures as an
            // AggregateException.
            Agent.SaveState().Wait();
            Agent.MarkStaleAndRescan(false, false);
        }

        public void SetWatchFolderLabel(String folderGuid, string label)
        {
            lock (Agent)
            {
                var wf = FindWatchFolder(folderGuid);
                wf.Label = label;
                using (var writer = Agent.LuceneManager.CreateWatchFolderIndexWriter())
                {
                    // The index entry is replaced as a whole: the old entry is deleted, then
                    // re-added through the same writer.
                    Agent.LuceneManager.DeleteWatchFolderFromLucene(wf.Guid, writer);
                    Agent.LuceneManager.AddWatchFolderToLucene(wf, writer);
                }
            }
            Agent.SaveState().Wait();
        }

        public void RemoveWatchFolder(string folderGuid)
        {
            lock (Agent)
            {
                // An unknown or malformed guid throws here, before anything is changed.
                var wf = FindWatchFolder(folderGuid);
                Agent.WatchFolders.Remove(wf);
                using (var writer = Agent.LuceneManager.CreateWatchFolderIndexWriter())
                {
                    Agent.LuceneManager.DeleteWatchFolderFromLucene(wf.Guid, writer);
                }
                Logger.Log("Removed watch folder " + wf.Path);
            }
            Agent.SaveState().Wait();
            Agent.MarkStaleAndRescan(false, false);
        }

        private WatchFolder FindWatchFolder(string folderGuid)
        {
            var g = Guid.Parse(folderGuid);
            var wf = Agent.WatchFolders.FirstOrDefault(x => x.Guid == g);
            if (wf == null)
                throw new KeyNotFoundException("Watch folder " + folderGuid + " not found");
            return wf;
        }

        public async Task SetiTunesLibraryFolderAsyncEx(string path)
        {
            // A null or empty path skips validation and only removes the current iTunes library.
            if (path != null && path != "")
            {
                if (!File.Exists(path))
                    throw new FileNotFoundException("iTunes library not found: " + path, path);
                string error = new XMLLibraryImportManager().ValidateiTunesXMLLibrary(path);
                if (error != "")
                    throw new InvalidDataException(error);
            }
            lock (Agent)
            {
                using (var writer = Agent.LuceneManager.CreateWatchFolderIndexWriter())
                {
                    // ToList copies the matches so that removal does not modify the collection
                    // being enumerated. At most one iTunes entry remains afterwards.
                    foreach (var old in Agent.WatchFolders.Where(x => x.Type == WatchFolder.WatchFolderType.iTunes).ToList())
                    {
                        Agent.WatchFolders.Remove(old);
                        Agent.LuceneManager.DeleteWatchFolderFromLucene(old.Guid, writer);
                    }
                    if (path != null && path != "")
                    {
                        var wf = new WatchFolder();
                        wf.Path = path;
                        wf.Type = WatchFolder.WatchFolderType.iTunes;
                        wf.Guid = Guid.NewGuid();
                        wf.Status = WatchFolder.Statuses.Queued;
                        wf.Label = "iTunes";
                        Agent.WatchFolders.Add(wf);
                        Agent.LuceneManager.AddWatchFolderToLucene(wf, writer);
                    }
                }
            }
            Logger.Log("iTunes library set to " + path);
            await Agent.SaveState();
            Agent.MarkStaleAndRescan(false, false);
        }

        public void SetiTunesLibraryFolder(String path)
        {
            SetiTunesLibraryFolderAsyncEx(path).GetAwaiter().GetResult();
        }

        public String DeduceiTunesLocation()
        {
            return iTunesLibraryManager.DeduceiTunesLibraryLocation();
        }

        public void ClearAll()
        {
            Agent.ClearAll().Wait();
        }

        public void Rescan(Boolean clearHistory)
        {
            // clearHistory: read every file again, not only those changed since the last scan
            Agent.MarkStaleAndRescan(clearHistory, true);
        }

        #endregion

        #region Stored playlists

        public List<Playlist> GetPlaylists()
        {
            // TrackCount is refreshed from each playlist's id list before the playlists are
            // returned by name.
            lock (Agent.ServerPlaylists)
            {
                foreach (var pl in Agent.ServerPlaylists)
                    pl.Key.TrackCount = pl.Value.Count;
                return Agent.ServerPlaylists.Keys.OrderBy(x => x.Name).ToList();
            }
        }

        private Playlist FindStoredPlaylist(string playlistguid)
        {
            var g = Guid.Parse(playlistguid);
            var pl = Agent.ServerPlaylists.Keys.FirstOrDefault(x => x.ID == g);
            if (pl == null)
                throw new KeyNotFoundException("Playlist " + playlistguid + " not found");
            return pl;
        }

        /// <summary>
        /// One entry per stored track id, in order, so the track indexes of the other playlist
        /// operations match; a track no longer in the library comes back with its id alone.
        /// </summary>
        public List<MediaItem> GetLibraryPlaylistTracks(string playlistguid)
        {
            List<Guid> ids;
            lock (Agent.ServerPlaylists)
            {
                // The ids are copied under the playlist lock. The index is then read under the
                // searcher lock, so the two locks are never held together.
                ids = Agent.ServerPlaylists[FindStoredPlaylist(playlistguid)].ToList();
            }
            lock (Agent.LuceneManager.SharedIndexSearcherLock)
            {
                return ids.Select(id => Agent.LuceneManager.GetMediaItem(id) ?? new MediaItem { ID = id }).ToList();
            }
        }

        public void RemovePlaylistLibraryTrack(string playlistguid, string trackindex)
        {
            RemoveMultiplePlaylistLibraryTrack(playlistguid, new List<string> { trackindex });
        }

        public void RemoveMultiplePlaylistLibraryTrack(string playlistguid, List<string> trackindexes)
        {
            lock (Agent.ServerPlaylists)
            {
                var tracks = Agent.ServerPlaylists[FindStoredPlaylist(playlistguid)];
                // Distinct keeps a repeated index from removing two tracks. Removing from the
                // highest index down stops each removal from shifting the indexes still to be
                // removed. For example, removing 1 and 3 from [a,b,c,d] removes 3 first, then 1,
                // which leaves [a,c]. An index out of range throws ArgumentOutOfRangeException.
                foreach (var index in trackindexes.Select(x => Int32.Parse(x)).Distinct().OrderByDescending(x => x))
                    tracks.RemoveAt(index);
                Agent.PersistPlaylists();
            }
        }

        public void ReorderPlaylistLibraryTrack(string playlistguid, string trackindex, string newindex)
        {
            lock (Agent.ServerPlaylists)
            {
                var tracks = Agent.ServerPlaylists[FindStoredPlaylist(playlistguid)];
                int from = Int32.Parse(trackindex);
                var id = tracks[from];
                tracks.RemoveAt(from);
                // The target is clamped to the length after the removal. For example, in 5 tracks,
                // moving index 1 to 9 puts it at index 4, the end. A negative target throws.
                tracks.Insert(Math.Min(Int32.Parse(newindex), tracks.Count), id);
                Agent.PersistPlaylists();
            }
        }

        public void RenamePlaylist(string playlistguid, string newname)
        {
            lock (Agent.ServerPlaylists)
            {
                var pl = FindStoredPlaylist(playlistguid);
                pl.Name = newname;
                using (var writer = Agent.LuceneManager.CreatePlaylistIndexWriter())
                {
                    // Renaming replaces the playlist's index entry, just as relabelling a watch
                    // folder does.
                    Agent.LuceneManager.DeletePlaylistFromLucene(pl.ID, writer);
                    Agent.LuceneManager.AddPlaylistToLucene(pl, writer);
                }
                Agent.PersistPlaylists();
            }
        }

        public Playlist CreatePlaylist(string name)
        {
            return AddStoredPlaylist(name, Playlist.PlaylistType.MyMedia, new List<Guid>());
        }

        /// <summary>
        /// A web stream is a library item whose file name is the stream's URL (the stream request
        /// redirects to it), held by a stored playlist of type WebStream.
        /// </summary>
        public Playlist CreateWebStream(string name, string stream)
        {
            var mi = new MediaItem();
            mi.ID = Guid.NewGuid();
            mi.FileName = stream;
            mi.Title = name;
            mi.Album = name;
            // The checksum is taken from the URL, since the stream has no local file.
            mi.CheckSum = Agent.CalculateChecksumAsHash(stream);
            lock (Agent)
            {
                // The index write and its commit happen together under the Agent lock.
                Agent.LuceneManager.AddMediaItemToLucene(mi);
                Agent.CommitIndex();
            }
            return AddStoredPlaylist(name, Playlist.PlaylistType.WebStream, new List<Guid> { mi.ID });
        }

        private Playlist AddStoredPlaylist(string name, Playlist.PlaylistType type, List<Guid> tracks)
        {
            Guid mediaClientID;
            // If the client guid does not parse, MediaClientID is Guid.Empty.
            Guid.TryParse(MediaClientController.GetGuid(), out mediaClientID);
            var pl = new Playlist();
            pl.ID = Guid.NewGuid();
            pl.Name = name;
            pl.Type = type;
            pl.CreateDate = DateTime.Now;
            pl.LastUsed = DateTime.Now;
            pl.MediaClientID = mediaClientID;
            pl.TrackCount = tracks.Count;
            lock (Agent.ServerPlaylists)
            {
                Agent.ServerPlaylists.Add(pl, tracks);
                using (var writer = Agent.LuceneManager.CreatePlaylistIndexWriter())
                {
                    Agent.LuceneManager.AddPlaylistToLucene(pl, writer);
                }
                Agent.PersistPlaylists();
            }
            Logger.Log("Created playlist " + pl.ID + " - " + name + " (" + type + ")");
            return pl;
        }

        public void DeletePlaylist(string id)
        {
            List<Guid> tracks;
            Playlist pl;
            lock (Agent.ServerPlaylists)
            {
                pl = FindStoredPlaylist(id);
                // The track list is kept so that a web stream's items can be deleted after the
                // playlist lock is released.
                tracks = Agent.ServerPlaylists[pl];
                Agent.ServerPlaylists.Remove(pl);
                using (var writer = Agent.LuceneManager.CreatePlaylistIndexWriter())
                {
                    Agent.LuceneManager.DeletePlaylistFromLucene(pl.ID, writer);
                }
                Agent.PersistPlaylists();
            }
            // a web stream's library item exists only for its playlist
            if (pl.Type == Playlist.PlaylistType.WebStream)
            {
                lock (Agent)
                {
                    foreach (var trackId in tracks)
                    {
                        MediaItem mi;
                        lock (Agent.LuceneManager.SharedIndexSearcherLock)
                        {
                            mi = Agent.LuceneManager.GetMediaItem(trackId);
                        }
                        // Only items whose file name is a web stream are deleted, so a library
                        // track in this list is left untouched.
                        if (mi != null && Agent.IsWebStream(mi.FileName))
                            Agent.LuceneManager.DeleteMediaItemFromLucene(mi);
                    }
                    Agent.CommitIndex();
                }
            }
        }

        public void AddTracksToPlaylist(string guid, List<string> tracksguids)
        {
            Agent.AddTracksToPlaylist(Guid.Parse(guid), tracksguids);
        }

        #endregion

        #region Live playlists and library

        /// <summary>
        /// The tracks of a playable (live) playlist, such as one a device is playing.
        /// </summary>
        public List<PlaylistMediaItemInfo> GetPlaylistTracks(string playlistguid)
        {
            var g = Guid.Parse(playlistguid);
            List<PlaylistMediaItem> items;
            lock (Agent.LibraryPlaylistMediaItems)
            {
                // An unknown live playlist gives an empty list, whereas the stored-playlist
                // operations throw KeyNotFoundException.
                var pl = Agent.LibraryPlaylistMediaItems.Keys.FirstOrDefault(x => x.ID == g);
                if (pl == null)
                    return new List<PlaylistMediaItemInfo>();
                // Copied in play order under the lock, then looked up in the index outside it.
                items = Agent.LibraryPlaylistMediaItems[pl].OrderBy(x => x.PlayOrder).ToList();
            }
            lock (Agent.LuceneManager.SharedIndexSearcherLock)
            {
                return items.Select(x =>
                {
                    var info = new PlaylistMediaItemInfo { MediaItem = Agent.LuceneManager.GetMediaItem(x.MediaItemID) };
                    info.MergeFrom(x);
                    return info;
                }).ToList();
            }
        }

        /// <summary>
        /// Makes the chosen tracks the current playlist, the one a "play this" request
        /// (SPECIAL_THIS) plays; like other temporary playlists it goes once unused for a day.
        /// </summary>
        public void SelectTracks(List<string> tracksguids)
        {
            Guid mediaClientID;
            Guid.TryParse(MediaClientController.GetGuid(), out mediaClientID);
            // An unparsable client guid leaves MediaClientID as Guid.Empty.
            var source = new Playlist { Name = "Selected tracks", Type = Playlist.PlaylistType.QueryBased, MediaClientID = mediaClientID };
            // Any malformed guid throws FormatException before the current playlist is replaced.
            Agent.ThisPlaylist = Agent.AddLivePlaylist(source, tracksguids.Select(Guid.Parse).ToList(), false);
        }

        public List<MediaItem> GetQueryItems(string type, string filter)
        {
            return Agent.GetQueryItems(type, filter);
        }

        public MediaItemCollection GetQuery(string type, int page, int pagesize, string sort, string sortorder, string filter)
        {
            return Agent.GetQuery(type, page, pagesize, sort, sortorder, filter);
        }

        public void HideTracks(List<string> tracksguids)
        {
            Agent.HideUnHideMediaItems(true, tracksguids.Select(x => Guid.Parse(x)).ToList());
        }

        public void UnHideTracks(List<string> tracksguids)
        {
            Agent.HideUnHideMediaItems(false, tracksguids.Select(x => Guid.Parse(x)).ToList());
        }

        /// <summary>
        /// Reads each track's file again and rewrites its library entry, keeping its id.
        /// </summary>
        public void RescanTracks(List<string> tracksguids)
        {
            foreach (var id in tracksguids)
            {
                MediaItem mi;
                lock (Agent.LuceneManager.SharedIndexSearcherLock)
                {
                    // Each lookup takes the searcher lock on its own, and ProcessFile runs outside
                    // it.
                    mi = Agent.LuceneManager.GetMediaItem(Guid.Parse(id));
                }
                // Ids no longer in the library are skipped. The index is committed once, after all
                // the tracks have been processed.
                if (mi != null)
                    Agent.ProcessFile(mi.FileName, mi, true).Wait();
            }
            Agent.CommitIndex();
        }

        public void MarkAudioBook(string guid)
        {
            MarkAudioBook(guid, true);
        }

        public void UnMarkAudioBook(string guid)
        {
            MarkAudioBook(guid, false);
        }

        private void MarkAudioBook(string albumGuid, bool set)
        {
            lock (Agent)
            {
                Agent.LuceneManager.MarkUnMarkAudioBook(Guid.Parse(albumGuid), set);
                Agent.CommitIndex();
            }
        }

        public SummaryInfo GetSummaryInfo()
        {
            return Agent.GetSummaryInfo();
        }

        #endregion

        #region Messages, history, devices, learnings

        public List<Message> GetMessages(string lastindex)
        {
            // lastindex must parse as an unsigned 64-bit number; anything else throws
            // FormatException or OverflowException.
            return MessageController.Messages(UInt64.Parse(lastindex));
        }

        public void ClearMessage(string guid)
        {
            MessageController.ClearMessage(Guid.Parse(guid));
        }

        public List<PlaylistHistory> GetPlaylistHistory(string lastindex)
        {
            return PlaylistHistoryController.History(UInt64.Parse(lastindex));
        }

        public List<PlaylistHistory> GetPlaylistHistory()
        {
            // The parameterless form is History(0).
            return PlaylistHistoryController.History(0);
        }

        public List<AlexaDevice> GetAlexaDevices()
        {
            lock (Agent.AlexaDeviceManager)
            {
                // Copied under the device manager's lock, so callers enumerate a snapshot.
                return Agent.AlexaDeviceManager.AlexaDevices.Values.ToList();
            }
        }

        public void SetAlexaDeviceFriendlyName(String deviceID, String friendlyName)
        {
            Agent.AlexaDeviceManager.SetFriendlyName(deviceID, friendlyName);
        }

        public void ForgetAlexaDevice(String deviceID)
        {
            Agent.AlexaDeviceManager.Forget(deviceID);
        }

        public List<LearnableSubstitution> GetLearnings()
        {
            return Agent.LearnableSubstitutionManager.History();
        }

        public void CreateLearning(LearnableSubstitution learning)
        {
            Agent.LearnableSubstitutionManager.Add(learning);
        }

        public void UpdateLearning(String id, LearnableSubstitution learning)
        {
            Agent.LearnableSubstitutionManager.Update(Guid.Parse(id), learning);
        }

        public void DeleteLearning(String id)
        {
            Agent.LearnableSubstitutionManager.Delete(Guid.Parse(id));
        }

        #endregion

        #region Configuration

        public DynamicConfiguration GetConfiguration()
        {
            return DynamicConfigurationManager.DynamicConfiguration;
        }

        /// <summary>
        /// Values that have operations of their own, or that the server keeps, are not taken
        /// from the posted copy.
        /// </summary>
        public void SetConfiguration(DynamicConfiguration newConfiguration)
        {
            // The listed names are excluded from the merge, so these values keep their server-side
            // state whatever the posted copy holds.
            DynamicConfigurationManager.DynamicConfiguration.MergeFrom(newConfiguration, null,
                new string[] { "RefreshToken", "MediaClientGuid", "PairedUser", "AdminPasswordHash", "LastFMToken" });
        }

        public InitializeInfo Initialize()
        {
            var info = new InitializeInfo();
            // Every call creates a new key pair, and the public half is returned to the caller.
            info.PublicKey = CredentialStore.ExportPublicKey(CredentialStore.CreateKeyPair());
            info.ServerVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            info.OS = ConfigurationStatic.OS;
            return info;
        }

        public void SetAdminPassword(string password)
        {
            // Only the hash is stored, never the password itself.
            DynamicConfigurationManager.DynamicConfiguration.AdminPasswordHash = ConfigurationStatic.CreatePasswordHash(password);
        }

        #endregion

        #region Drives, folders and network shares

        public DriveInfoPassive[] GetDrives()
        {
            return DriveInfoPassive.GetDrives();
        }

        public Shares GetLocalShares()
        {
            return new NetworkShares().GetShares();
        }

        public DirectoryInfo[] GetDirectories(string folder)
        {
            return new DirectoryInfo(folder).GetDirectories();
        }

        public FileInfo[] GetFiles(string folder, string filter)
        {
            // An empty or null filter lists every file.
            return new DirectoryInfo(folder).GetFiles(string.IsNullOrEmpty(filter) ? "*" : filter);
        }

        public bool DirectoryExists(string folder)
        {
            return Directory.Exists(folder);
        }

        public bool FileExists(string filename)
        {
            return File.Exists(filename);
        }

        public DriveType GetDriveType(string folder)
        {
            // The drive is resolved from the root of the absolute path, so relative paths resolve
            // against the current directory.
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))).DriveType;
        }

        /// <summary>
        /// The password arrives encrypted with the public key that Initialize hands out. The
        /// credential is kept only if the drive connects.
        /// </summary>
        public void ConnectNetworkDrive(string driveLetter, string UNCPath, string username, string password)
        {
            // A null result from decryption means the password could not be used, and nothing is
            // stored.
            string plain = CredentialStore.DecryptJSString(password);
            if (plain == null)
                throw new ArgumentException("The password could not be decrypted");
            // The decrypted text is copied into a read-only SecureString before it is encrypted
            // for storage.
            var secure = new System.Security.SecureString();
            foreach (char c in plain)
                secure.AppendChar(c);
            secure.MakeReadOnly();
            // The credential is saved before connecting, because connectToRemote receives only the
            // drive letter. If the connection throws, the credential is removed again and the
            // exception is rethrown.
            CredentialStore.SaveCredential(driveLetter, UNCPath, username, CredentialStore.EncryptCredential(secure));
            string response;
            try
            {
                response = NetworkShareUtils.connectToRemote(driveLetter, true);
            }
            catch (Exception)
            {
                CredentialStore.RemoveCredential(driveLetter);
                throw;
            }
            // A non-null response is the connection's error text, and it is raised as an
            // IOException.
            if (response != null)
                throw new IOException(response);
        }

        public List<Credential> GetNetworkDrives()
        {
            return GetSavedCredentials();
        }

        public List<Credential> GetSavedCredentials()
        {
            return CredentialStore.GetCredentials();
        }

        public string DisconnectNetworkDrive(string resourceName)
        {
            var credential = CredentialStore.GetCredential(resourceName);
            // A missing credential yields a message rather than an exception.
            if (credential == null)
                return "No credential found";
            string response = NetworkShareUtils.disconnectRemote(credential);
            // The credential is removed whatever disconnectRemote returns.
            CredentialStore.RemoveCredential(resourceName);
            return response;
        }

        #endregion
    }
}
