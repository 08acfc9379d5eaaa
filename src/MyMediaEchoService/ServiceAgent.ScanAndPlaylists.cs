/*
 * Keeps the media library index in step with the watch folders and serves playlists to devices. A
 * scan, started by MarkStaleAndRescan or the main timer, first copies the watch folder list and
 * indexes each folder's media files. It then removes index entries whose files were not seen,
 * except under folders that could not be read, and turns .pls files and library playlists into
 * stored playlists. Finally it saves state and uploads metadata when something changed. Stored
 * playlists live in serverPlaylists and are persisted to XML; playable copies, each with its own
 * play order, live in LibraryPlaylistMediaItems, which GetPlaylistMediaItem walks for next,
 * previous and bookmark requests. Collections are guarded by locking the collection itself (or
 * this, for WatchFolders), and index lookups and commits by the searcher lock.
 */
using Lucene.Net.Index;
using Lucene.Net.QueryParsers;
using Lucene.Net.Search;
using MyMediaEchoWeb.Models;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MyMediaEchoService
{
    partial class ServiceAgent
    {
        public LuceneManager LuceneManager = new LuceneManager();
        /// <summary>
        /// Guarded by lock(this). A scan works on a copy taken under that lock.
        /// </summary>
        public List<MyMediaEchoWeb.Models.WatchFolder> WatchFolders = new List<MyMediaEchoWeb.Models.WatchFolder>();

        /// <summary>
        /// Stored playlists and the ids of their tracks, persisted by PersistPlaylists. Callers lock
        /// the dictionary itself.
        /// </summary>
        private Dictionary<Playlist, List<Guid>> serverPlaylists = new Dictionary<Playlist, List<Guid>>();
        /// <summary>
        /// Hands out the dictionary itself, not a copy, so outside callers must lock it just as the
        /// code here does.
        /// </summary>
        public Dictionary<Playlist, List<Guid>> ServerPlaylists { get => serverPlaylists; }

        /// <summary>
        /// Playlists a device can play now (query results and copies of stored playlists), each with
        /// its own playlist items. GetPlaylistMediaItem walks these.
        /// </summary>
        public Dictionary<Playlist, List<PlaylistMediaItem>> LibraryPlaylistMediaItems = new Dictionary<Playlist, List<PlaylistMediaItem>>();

        public PushClient PushClient = new PushClient();
        public AlexaDeviceManager AlexaDeviceManager = new AlexaDeviceManager();
        // No cap: a learning is kept until the user deletes it.
        public GenericController<LearnableSubstitution> LearnableSubstitutionManager = new GenericController<LearnableSubstitution>(0, ConfigurationStatic.LearnedSubstitutionsDatafile);

        /// <summary>
        /// Both timers may still be null when Shutdown runs, and Shutdown checks for that.
        /// </summary>
        private System.Timers.Timer _tmrMain;
        private System.Timers.Timer _tmrMemory;
        // Files the iTunes library names; they live outside the watch folder paths.
        private HashSet<string> _iTunesSourcedFiles = new HashSet<string>();
        /// <summary>
        /// Set by changes to the library such as hiding. ScanLibrary clears it at the start, and if
        /// it is set again by the end, metadata is uploaded.
        /// </summary>
        private bool _summaryInfoStale = true;
        // When set, the next scan reads every file again instead of skipping those unchanged since
        // the last scan.
        private bool _maybeStale = true;
        /// <summary>
        /// The start time of the last finished scan. Starting at tick 0 means no file is older than
        /// it, so the first scan reads every file.
        /// </summary>
        private DateTime _lastWatchFolderSync = new DateTime(0, DateTimeKind.Utc);
        // The media client the last metadata upload went to: a new registration is sent the whole library.
        private string _metadataUploadedFor = "";
        private object _summaryInfoLock = new object();
        private SemaphoreSlim _semaphoreAddFile = new SemaphoreSlim(1);
        /// <summary>
        /// Source of the random play order values given to new playable playlists.
        /// </summary>
        private Random rnd = new Random();

        /// <summary>
        /// Lowercase with a leading dot, compared against Path.GetExtension(...).ToLower(). The
        /// scan skips files with any other extension, except .pls files in plain folders.
        /// </summary>
        private static readonly string[] MediaExtensions = { ".mp3", ".m4a", ".m4b", ".aac", ".flac", ".ogg", ".wma", ".wav", ".aif", ".aiff" };

        /// <summary>
        /// What follows LoadState at start: the version check, then sign-in and registration when a
        /// refresh token is stored, then the memory log timer.
        /// </summary>
        public async Task Init()
        {
            await CheckVersion();

            // A stored refresh token means an account was paired earlier. Without one,
            // registration is skipped, and nothing gets indexed, because ScanLibrary waits for a
            // media client id.
            if (!string.IsNullOrEmpty(RefreshTokenRepository.Retrieve()))
            {
                try
                {
                    // A registration failure is only logged, so the memory timer below still
                    // starts.
                    await MediaClientController.Register();
                }
                catch (Exception e)
                {
                    Logger.Log("Error registering - " + e.ToString());
                }
            }
            else
            {
                Logger.Log("Not signed in, waiting for an account to be paired");
            }

            // The memory handler runs every 30 seconds (30,000 ms). The timer starts only after
            // registration has been tried.
            _tmrMemory = new System.Timers.Timer(TimeSpan.FromSeconds(30).TotalMilliseconds);
            _tmrMemory.Elapsed += _tmrMemory_Elapsed;
            _tmrMemory.Start();
        }

        public void Shutdown()
        {
            // Set first, so _tmrMain_Elapsed and the scan loops stop starting new work before the
            // wait below.
            _shuttingDown = true;
            if (_tmrMain != null) _tmrMain.Stop();
            if (_tmrMemory != null) _tmrMemory.Stop();

            // A running scan stops at its next file.
            for (int i = 0; i < 300 && _inTmrMain; i++)
            {
                // Waits at most 300 × 100 ms = 30 seconds for the scan flag to clear, then carries
                // on whether or not the scan has ended.
                Thread.Sleep(100);
            }

            try
            {
                // The index is committed before playlists and state are saved. A commit failure is
                // only logged, so the saves below still run.
                CommitIndex();
            }
            catch (Exception e)
            {
                Logger.Log("Error committing index - " + e.ToString());
            }
            PersistPlaylists();
            // Blocks until SaveState completes, because Shutdown itself is synchronous.
            SaveState().Wait();
            LearnableSubstitutionManager.Save();
        }

        #region Library scan

        /// <summary>
        /// Queues a scan and starts it at once. full re-reads the tags of every file, notify posts a
        /// message when the scan is done. A scan already running scans again when it ends.
        /// </summary>
        public void MarkStaleAndRescan(bool full, bool notify)
        {
            // If a scan is already running, this makes its loop run another pass. It also makes
            // the next pass check every file regardless of write time.
            _maybeStale = true;
            if (full) _inFullScan = true;
            if (notify) _notifyOnNextScan = true;
            // Runs the handler on the thread pool without waiting. If a scan is running, the
            // handler returns at once, and the running loop picks up _maybeStale when its pass
            // ends.
            ExtensionMethods.Forget(Task.Run(() => _tmrMain_Elapsed(null, null)));
        }

        public void MarkCriticalStart()
        {
            // While set, ScanWatchFolder pauses before each file, for up to 100 × 100 ms = 10
            // seconds per file.
            _inCriticalSection = true;
        }

        public void MarkCriticalEnd()
        {
            _inCriticalSection = false;
        }

        private async void _tmrMain_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Only one scan loop runs at a time. A call made while _inTmrMain is set returns
            // without scanning.
            if (_inTmrMain || _shuttingDown) return;
            _inTmrMain = true;
            try
            {
                do
                {
                    // The loop repeats while something marked the library stale during the last
                    // pass. It stops on shutdown, or when the media client id becomes empty.
                    await Task.Run(() => ScanLibrary());
                } while (_maybeStale && !_shuttingDown && MediaClientController.GetGuid() != "");
            }
            catch (Exception ex)
            {
                Logger.Log("Error in library scan - " + ex.ToString());
            }
            finally
            {
                // Cleared in finally, so an exception in one pass doesn't block every later scan.
                _inTmrMain = false;
            }
        }

        private async Task ScanLibrary()
        {
            // Index entries carry the media client id, so nothing is indexed before registration;
            // Register asks for a scan once it has one.
            if (MediaClientController.GetGuid() == "")
            {
                Logger.Log("Not registered yet, library scan postponed");
                return;
            }

            // Captured before scanning, so any file written during this scan counts as newer than
            // _lastWatchFolderSync next time and is read again.
            var scanStarted = DateTime.Now;
            // The request flags are copied and then cleared. A request arriving during this pass
            // sets them again and causes another pass instead of being lost.
            bool checkAll = _maybeStale, full = _inFullScan, notify = _notifyOnNextScan;
            _maybeStale = false;
            _inFullScan = false;
            _notifyOnNextScan = false;
            // Anything that sets this again during the scan triggers the metadata upload at the
            // end.
            _summaryInfoStale = false;

            Logger.Log("Library scan started" + (full ? " (full)" : ""));

            List<MyMediaEchoWeb.Models.WatchFolder> folders;
            // Copied under lock(this), so edits to the watch folder list during the scan don't
            // disturb the loop.
            lock (this)
            {
                folders = WatchFolders.ToList();
            }
            // Every folder shows Queued first, then each moves to Scanning when its turn comes.
            foreach (var wf in folders) wf.Status = MyMediaEchoWeb.Models.WatchFolder.Statuses.Queued;

            // seen collects every media path met in any folder, so a file in two watch folders is
            // indexed once. unavailable collects the roots whose entries must survive the
            // clean-up.
            var seen = new HashSet<string>();
            var unavailable = new List<string>();
            var plsFiles = new List<string>();
            var libraries = new List<XMLLibraryImportManager>();

            foreach (var wf in folders)
            {
                if (_shuttingDown) break;
                await ScanWatchFolder(wf, seen, unavailable, plsFiles, libraries, full, checkAll);
            }

            // The clean-up and the playlists below look files up through the shared searcher, which
            // sees committed documents only.
            CommitIndex();

            bool playlistsChanged = false;
            // On shutdown the folder loop may have stopped midway, leaving seen incomplete, so the
            // clean-up and playlist sync are skipped rather than deleting entries for unvisited
            // files.
            if (!_shuttingDown)
            {
                // An indexed song is deleted if its path was not seen, it is not a web stream, and
                // it is not under an unavailable folder. For example, a file removed from a
                // readable folder goes, while files under a folder that couldn't be read stay.
                foreach (var file in IndexedFiles())
                {
                    if (!seen.Contains(file) && !IsWebStream(file) && !unavailable.Any(root => IsUnder(file, root)))
                    {
                        DeleteFile(file, true);
                    }
                }
                // Committed again, so StoreScannedPlaylists resolves paths against an index
                // without the deleted entries.
                CommitIndex();

                playlistsChanged = StoreScannedPlaylists(plsFiles, libraries, unavailable);
            }

            lock (LuceneManager.SharedIndexSearcherLock)
            {
                // The non-short-circuit | updates both groups even when the first reports a
                // change. The index is committed only if either one changed.
                if (LuceneManager.UpdateGroupFirstTracks("album") | LuceneManager.UpdateGroupFirstTracks("artist"))
                {
                    LuceneManager.CommitIndex();
                }
            }

            // State is saved after every scan, but playlists only when this scan changed them.
            await SaveState();
            if (playlistsChanged) PersistPlaylists();

            // Upload when the library changed, when playlists changed, or when no upload has yet
            // been made for the current media client id.
            if (_summaryInfoStale || playlistsChanged || _metadataUploadedFor != MediaClientController.GetGuid())
            {
                _metadataUploadedFor = MediaClientController.GetGuid();
                MetadataUploadClient.Upload();
                await MediaClientController.MarkAsSynchronized();
            }

            // Set only when a pass reaches its end, so a pass that throws keeps the older time and
            // its files are checked again.
            _lastWatchFolderSync = scanStarted;
            Logger.Log("Library scan finished - " + LuceneManager.GroupCounts["song"] + " tracks");

            if (notify)
            {
                MessageController.AddMessage(new Message(Message.Contexts.WatchFolder, Message.MessageTypes.Information, "Library scan complete", "My Media for Alexa has finished scanning your watch folders.", 0));
            }
        }

        /// <summary>
        /// Indexes the media files of one watch folder (or of one iTunes library) and writes the
        /// folder's log. Files found go into seen; folders that can't be read into unavailable, so
        /// their entries are kept.
        /// </summary>
        private async Task ScanWatchFolder(MyMediaEchoWeb.Models.WatchFolder wf, HashSet<string> seen, List<string> unavailable, List<string> plsFiles, List<XMLLibraryImportManager> libraries, bool full, bool checkAll)
        {
            wf.Status = MyMediaEchoWeb.Models.WatchFolder.Statuses.Scanning;
            int count = 0, failed = 0;
            try
            {
                // The folder's log is overwritten (append false) on each scan, so it holds only
                // the latest run.
                using (var log = new StreamWriter(wf.GetLogPath(), false))
                {
                    log.WriteLine(DateTime.Now + " - scanning " + wf.Path);
                    IEnumerable<string> files;

                    if (wf.Type == MyMediaEchoWeb.Models.WatchFolder.WatchFolderType.iTunes)
                    {
                        var library = new XMLLibraryImportManager();
                        // ValidateiTunesXMLLibrary reports success with an empty string. Any other
                        // text is the reason written to the log.
                        var error = File.Exists(wf.Path) ? library.ValidateiTunesXMLLibrary(wf.Path) : "file not found";
                        if (error != "")
                        {
                            log.WriteLine("Cannot read the iTunes library " + wf.Path + " - " + error);
                            // Files the library named in earlier scans are marked as seen, so the
                            // clean-up keeps their entries while the library file can't be read.
                            seen.UnionWith(_iTunesSourcedFiles);
                            wf.Status = MyMediaEchoWeb.Models.WatchFolder.Statuses.Error;
                            return;
                        }
                        library.ImportiTunesXMLLibrary(wf.Path);
                        libraries.Add(library);
                        // The library's files are its cache keys. They are added to
                        // _iTunesSourcedFiles, which only grows, for later failures and for
                        // DetermineAffectedWatchFolders.
                        files = library.Cache.Keys.ToList();
                        _iTunesSourcedFiles.UnionWith(files);
                    }
                    else if (!Directory.Exists(wf.Path))
                    {
                        log.WriteLine("Folder not found: " + wf.Path);
                        // A missing folder goes into unavailable, so its indexed files are kept
                        // rather than deleted.
                        unavailable.Add(wf.Path);
                        wf.Status = MyMediaEchoWeb.Models.WatchFolder.Statuses.Error;
                        return;
                    }
                    else
                    {
                        // WalkFolder is lazy: it yields files as folders are read, and unreadable
                        // subfolders land in unavailable during the loop below.
                        files = WalkFolder(wf.Path, unavailable, log);
                    }

                    foreach (var file in files)
                    {
                        if (_shuttingDown) break;

                        var extension = Path.GetExtension(file).ToLower();
                        // .pls files are collected only from plain folders. They become playlists
                        // after indexing, so their tracks can be looked up.
                        if (extension == ".pls" && wf.Type == MyMediaEchoWeb.Models.WatchFolder.WatchFolderType.Folder)
                        {
                            plsFiles.Add(file);
                            continue;
                        }
                        if (!MediaExtensions.Contains(extension)) continue;
                        if (!File.Exists(file))
                        {
                            log.WriteLine("Not found: " + file);
                            continue;
                        }
                        // A file already seen in an earlier folder still counts for this folder
                        // but is not indexed again.
                        if (!seen.Add(file))
                        {
                            count++;
                            continue;
                        }

                        // Voice requests go first.
                        for (int i = 0; _inCriticalSection && i < 100; i++)
                        {
                            await Task.Delay(100);
                        }

                        // The incremental skip: with neither a full nor a check-all scan asked
                        // for, an indexed file last written before the previous scan started is
                        // counted without being read. With the last scan at 10:00, a file written
                        // at 09:30 is skipped, and one written at 10:05 is read again.
                        if (!checkAll && !full && File.GetLastWriteTime(file) < _lastWatchFolderSync && LuceneManager.GetMediaItem(file) != null)
                        {
                            count++;
                            continue;
                        }

                        // A null result means the file could not be added, and it is counted as a
                        // failure.
                        if (await ProcessFile(file, null, full) != null)
                        {
                            count++;
                            log.WriteLine("OK: " + file);
                        }
                        else
                        {
                            failed++;
                            log.WriteLine("Could not add: " + file);
                        }
                    }
                    log.WriteLine(DateTime.Now + " - " + count + " media files, " + failed + " could not be added");
                }
                // Count and Idle are set only when no exception occurred. A shutdown break also
                // reaches this point, with a partial count.
                wf.Count = count;
                wf.Status = MyMediaEchoWeb.Models.WatchFolder.Statuses.Idle;
            }
            catch (Exception ex)
            {
                Logger.Log("Error scanning " + wf.Path + " - " + ex.ToString());
                // After an exception the whole watch folder counts as unavailable, so this scan
                // removes none of its entries.
                unavailable.Add(wf.Path);
                if (wf.Type == MyMediaEchoWeb.Models.WatchFolder.WatchFolderType.iTunes) seen.UnionWith(_iTunesSourcedFiles);
                wf.Status = MyMediaEchoWeb.Models.WatchFolder.Statuses.Error;
            }
        }

        /// <summary>
        /// Depth-first walk with an explicit stack, so deep trees don't recurse. Files are yielded
        /// unsorted, one folder at a time.
        /// </summary>
        private static IEnumerable<string> WalkFolder(string root, List<string> unavailable, StreamWriter log)
        {
            var folders = new Stack<string>();
            folders.Push(root);
            while (folders.Count > 0)
            {
                var folder = folders.Pop();
                string[] files;
                try
                {
                    files = Directory.GetFiles(folder);
                    // Subfolders are pushed only if both listings succeed. A folder that throws
                    // gives no files, and its subtree is skipped.
                    foreach (var sub in Directory.GetDirectories(folder)) folders.Push(sub);
                }
                catch (Exception ex)
                {
                    log.WriteLine("Cannot read folder " + folder + " - " + ex.Message);
                    unavailable.Add(folder);
                    continue;
                }
                foreach (var file in files) yield return file;
            }
        }

        /// <summary>
        /// Matches whole path segments only: with folder C:\Music, C:\Music\a.mp3 is under it but
        /// C:\Music2\a.mp3 is not. Trailing separators on the folder are trimmed first, and case is
        /// ignored.
        /// </summary>
        private static bool IsUnder(string file, string folder)
        {
            var root = folder.TrimEnd('/', '\\');
            return file.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase) || file.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Opens a reader from the index writer and lists the filename of each live document that
        /// has a song field. Deleted slots below MaxDoc are skipped.
        /// </summary>
        private List<string> IndexedFiles()
        {
            var files = new List<string>();
            using (var reader = LuceneManager.SharedIndexWriter.GetReader())
            {
                for (int i = 0; i < reader.MaxDoc; i++)
                {
                    if (reader.IsDeleted(i)) continue;
                    var doc = reader.Document(i);
                    if (doc.GetField("song") != null) files.Add(doc.Get("filename"));
                }
            }
            return files;
        }

        /// <summary>
        /// Holds the lock that the index lookups take, so a commit and a lookup don't interleave.
        /// </summary>
        internal void CommitIndex()
        {
            lock (LuceneManager.SharedIndexSearcherLock)
            {
                LuceneManager.CommitIndex();
            }
        }

        /// <summary>
        /// .pls files and iTunes playlists become stored playlists (matched again by source on later
        /// scans); those whose source is gone are removed. True when anything changed.
        /// </summary>
        private bool StoreScannedPlaylists(List<string> plsFiles, List<XMLLibraryImportManager> libraries, List<string> unavailable)
        {
            bool changed = false;
            foreach (var file in plsFiles)
            {
                var parser = new PLSParser(new FileInfo(file));
                // |= keeps every call running. changed becomes true if any playlist was added or
                // updated.
                changed |= StorePlaylist(Playlist.PlaylistType.File, "PLS", file, parser.PlaylistName, parser.PlaylistFiles);
            }
            foreach (var library in libraries)
            {
                foreach (var pl in library.Playlists)
                {
                    // Library playlists are matched by their SourceID, .pls playlists by file
                    // path.
                    changed |= StorePlaylist(Playlist.PlaylistType.iTunes, "iTunes", pl.Key.SourceID, pl.Key.Name, pl.Value.Select(x => x.FileName));
                }
            }

            // iTunes playlists stay while a watched library can't be read, and go with the library.
            bool iTunesWatched;
            // When no library-type watch folder remains, its playlists are removed even though no
            // library was read this scan.
            lock (this) iTunesWatched = WatchFolders.Any(w => w.Type == MyMediaEchoWeb.Models.WatchFolder.WatchFolderType.iTunes);
            lock (serverPlaylists)
            {
                // A .pls playlist goes when its file wasn't found this scan and isn't under an
                // unreadable folder. A library playlist goes when no library read this scan has
                // its SourceID, but only if some library was read or none is watched, so a library
                // that failed to load keeps its playlists.
                var gone = serverPlaylists.Keys.Where(p =>
                    (p.Type == Playlist.PlaylistType.File && p.SourceName == "PLS" && !plsFiles.Contains(p.SourceID) && !unavailable.Any(root => IsUnder(p.SourceID, root)))
                    || (p.Type == Playlist.PlaylistType.iTunes && (libraries.Count > 0 || !iTunesWatched) && !libraries.Any(l => l.Playlists.Keys.Any(x => x.SourceID == p.SourceID)))).ToList();
                foreach (var p in gone)
                {
                    Logger.Log("Removing playlist " + p.Name + " as its source " + p.SourceID + " is gone");
                    serverPlaylists.Remove(p);
                    // The playlist's search entry goes with it, so playlist searches stop finding
                    // it.
                    LuceneManager.DeletePlaylistFromLucene(p.ID, null);
                    changed = true;
                }
            }
            return changed;
        }

        private bool StorePlaylist(Playlist.PlaylistType type, string sourceName, string sourceID, string name, IEnumerable<string> files)
        {
            // Paths not in the index are dropped, so the stored list holds only indexed tracks, in
            // the order given.
            var ids = new List<Guid>();
            foreach (var file in files)
            {
                var mi = LuceneManager.GetMediaItem(file);
                if (mi != null) ids.Add(mi.ID);
            }

            lock (serverPlaylists)
            {
                // Matched by type and source, not by name, so renaming a playlist at its source
                // updates the same entry.
                var pl = serverPlaylists.Keys.FirstOrDefault(p => p.Type == type && p.SourceID == sourceID);
                if (pl != null)
                {
                    // Same name and the same tracks in the same order: nothing changes, and false
                    // is returned.
                    if (pl.Name == name && serverPlaylists[pl].SequenceEqual(ids)) return false;
                    serverPlaylists[pl] = ids;
                    pl.TrackCount = ids.Count;
                    // The search entry is rebuilt only on a rename, since it is what holds the
                    // name.
                    if (pl.Name != name)
                    {
                        LuceneManager.DeletePlaylistFromLucene(pl.ID, null);
                        pl.Name = name;
                        LuceneManager.AddPlaylistToLucene(pl, null);
                    }
                    return true;
                }

                // A new playlist gets a fresh ID. Its SourceID lets later scans find and update it
                // instead of adding a duplicate.
                pl = new Playlist
                {
                    ID = Guid.NewGuid(),
                    MediaClientID = MediaClientController.GetGuidAsGuid(),
                    CreateDate = DateTime.Now,
                    Name = name,
                    Type = type,
                    SourceID = sourceID,
                    SourceName = sourceName,
                    TrackCount = ids.Count
                };
                Logger.Log("Adding playlist " + name + " from " + sourceID + " with " + ids.Count + " tracks");
                serverPlaylists.Add(pl, ids);
                LuceneManager.AddPlaylistToLucene(pl, null);
                return true;
            }
        }

        /// <summary>
        /// The watch folders holding the file: those whose path contains it, and the iTunes library
        /// for a file it names.
        /// </summary>
        public IEnumerable<MyMediaEchoWeb.Models.WatchFolder> DetermineAffectedWatchFolders(string filename)
        {
            lock (this)
            {
                // Library-type folders match on the files the library has named, other folders on
                // path. ToList runs inside the lock, so callers enumerate a snapshot.
                return WatchFolders.Where(wf => wf.Type == MyMediaEchoWeb.Models.WatchFolder.WatchFolderType.iTunes
                    ? _iTunesSourcedFiles.Contains(filename)
                    : IsUnder(filename, wf.Path)).ToList();
            }
        }

        #endregion

        #region Files

        /// <summary>
        /// MD5 of the file's content, so a changed file gets a new checksum.
        /// </summary>
        public string CalculateChecksum(string filename)
        {
            // FileShare.ReadWrite lets the file be hashed while another process has it open for
            // writing. The file is read in 64 KB buffers.
            using (var md5 = MD5.Create())
            using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536))
            {
                // The 16-byte MD5 as lowercase hex without dashes, 32 characters long.
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLower();
            }
        }

        /// <summary>
        /// A file-name-safe hash of a checksum (or any text): the image cache names and the search
        /// hashes of playlists.
        /// </summary>
        public string CalculateChecksumAsHash(string checksum)
        {
            // A null checksum gives "" rather than an exception.
            if (checksum == null) return "";
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(checksum))).Replace("-", "").ToLower();
            }
        }

        public MediaItem MediaItemFromFile(string file, string checksum, bool overwriteImages)
        {
            // With no extra sizes, only the 100-pixel image is made.
            return MediaItemFromFile(file, checksum, new int[0], overwriteImages);
        }

        /// <summary>
        /// Reads the file's tags. Its album art goes into the image cache at 100x100 and at each of
        /// the sizes asked for; existing images are kept unless overwriteImages. Null when the file
        /// can't be read.
        /// </summary>
        public MediaItem MediaItemFromFile(string file, string checksum, int[] sizes, bool overwriteImages)
        {
            try
            {
                using (var tagFile = TagLib.File.Create(file))
                {
                    var tag = tagFile.Tag;
                    var mi = new MediaItem();
                    Guid clientID;
                    // If the media client id doesn't parse, clientID stays Guid.Empty.
                    Guid.TryParse(MediaClientController.GetGuid(), out clientID);
                    mi.MediaClientID = clientID;
                    mi.FileName = file;
                    mi.CheckSum = checksum;
                    // A blank title falls back to the file name without its extension, so
                    // C:\Music\track01.mp3 becomes "track01".
                    mi.Title = string.IsNullOrWhiteSpace(tag.Title) ? Path.GetFileNameWithoutExtension(file) : tag.Title.Trim();
                    mi.Album = tag.Album ?? "";
                    mi.ContributingArtists = tag.JoinedPerformers ?? "";
                    mi.AlbumArtist = tag.JoinedAlbumArtists;
                    mi.Genre = tag.JoinedGenres ?? "";
                    mi.Composer = tag.JoinedComposers;
                    // These tag values are unsigned numbers cast to int; a tag that isn't set
                    // gives 0.
                    mi.Year = (int)tag.Year;
                    mi.DiscNumber = (int)tag.Disc;
                    mi.TrackNumber = (int)tag.Track;
                    mi.TrackCount = (int)tag.TrackCount;
                    // Whole seconds, truncated: 215.9 s becomes 215.
                    mi.Duration = (int)tagFile.Properties.Duration.TotalSeconds;
                    // The first audio codec's description, or "" when there is none.
                    // FileRequiresTranscoding matches against this text.
                    mi.Codec = tagFile.Properties.Codecs.OfType<TagLib.IAudioCodec>().Select(c => c.Description).FirstOrDefault() ?? "";
                    mi.Indexed = DateTime.Now;

                    // The front cover is preferred; otherwise the first picture of any type is
                    // used.
                    var picture = tag.Pictures.FirstOrDefault(p => p.Type == TagLib.PictureType.FrontCover) ?? tag.Pictures.FirstOrDefault();
                    if (picture != null)
                    {
                        SaveAlbumArt(picture.Data.Data, checksum, sizes, overwriteImages);
                    }
                    return mi;
                }
            }
            catch (Exception e)
            {
                Logger.Log("Cannot read tags of " + file + " - " + e.Message);
                return null;
            }
        }

        private void SaveAlbumArt(byte[] data, string checksum, int[] sizes, bool overwrite)
        {
            try
            {
                // The image folder is named from the hash of the checksum.
                ImageCache.CheckCreateImageFolder(CalculateChecksumAsHash(checksum));
                using (var image = data.ToImage())
                {
                    // 100 is always added and duplicates dropped, so sizes {100, 300} give two
                    // images.
                    foreach (var width in sizes.Concat(new[] { 100 }).Distinct())
                    {
                        var filename = ImageCache.GetImageFilename(checksum, width);
                        if (!overwrite && File.Exists(filename)) continue;
                        // Drawn square at width × width, which stretches art that isn't square.
                        using (var bitmap = new Bitmap(width, width))
                        {
                            using (var graphics = Graphics.FromImage(bitmap))
                            {
                                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                graphics.DrawImage(image, 0, 0, width, width);
                            }
                            bitmap.Save(filename, ImageFormat.Jpeg);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Art failures are only logged, so MediaItemFromFile still returns the item.
                Logger.Log("Cannot save album art - " + e.Message);
            }
        }

        public bool IsWebStream(string filename)
        {
            // Case-insensitive. Anything else, including null, counts as a local file.
            return filename != null && (filename.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || filename.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// MP3 and AAC play on every device; Sonos also plays FLAC. Anything else needs ffmpeg.
        /// </summary>
        public bool FileRequiresTranscoding(MediaItem mediaItem, AlexaDeviceType device = AlexaDeviceType.Generic)
        {
            if (mediaItem == null || IsWebStream(mediaItem.FileName)) return false;
            var codec = (mediaItem.Codec ?? "").ToLower();
            if (codec == "") codec = Path.GetExtension(mediaItem.FileName ?? "").ToLower();
            // The codec text is matched by substring, or by file extension when no codec was
            // recorded. A codec of "MPEG Version 1 Audio, Layer 3", or an empty codec on a ".m4a"
            // file, needs no transcode.
            if (codec.Contains("layer 3") || codec.Contains("mp4a") || codec.Contains("aac") || codec == ".mp3" || codec == ".m4a" || codec == ".m4b") return false;
            // Any FLAC codec text (including a ".flac" extension) needs transcoding on every
            // device type except AlexaDeviceType.Sonos. Every other format not matched above needs
            // it on all device types.
            return !(device == AlexaDeviceType.Sonos && codec.Contains("flac"));
        }

        /// <summary>
        /// Gets a track ready before the device asks for it: the transcode when the web server will
        /// apply replay gain, otherwise a read of the file so it comes from the disk cache.
        /// </summary>
        public async Task PreloadFile(string path)
        {
            try
            {
                var extension = Path.GetExtension(path).ToLower();
                // Only .mp3, .m4a and .m4b files are transcoded ahead, and only when replay gain
                // is on and an ffmpeg location is set. Any other file is just read.
                if (DynamicConfigurationManager.DynamicConfiguration.ReplayGain && !string.IsNullOrEmpty(DynamicConfigurationManager.DynamicConfiguration.FFmpegLocation)
                    && (extension == ".mp3" || extension == ".m4a" || extension == ".m4b"))
                {
                    await FFmpegTranscoder.CreateTranscodeStream(path, true);
                    return;
                }
                var buffer = new byte[65536];
                // Read in 64 KB chunks that are thrown away, so the file is in the OS cache when
                // the device asks for it.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, buffer.Length, true))
                {
                    while (await stream.ReadAsync(buffer, 0, buffer.Length) > 0) ;
                }
            }
            catch (Exception e)
            {
                Logger.Log("Error preloading " + path + " - " + e.Message);
            }
        }

        #endregion

        #region Playlists

        public void PersistPlaylists()
        {
            try
            {
                // Serialized under the dictionary lock, so no playlist changes while it is being
                // written.
                lock (serverPlaylists)
                {
                    PersistanceManager.SerializeObject(serverPlaylists, Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.ServerPlaylistDatafile));
                }
            }
            catch (Exception e)
            {
                Logger.Log("Error saving playlists - " + e.ToString());
            }
        }

        /// <summary>
        /// Spoken text made safe for the query parser: number words become digits and the parser's
        /// operator characters become spaces. Null and blank give null.
        /// </summary>
        public string CleanseQueryTerm(string term)
        {
            if (term == null) return null;
            var result = ParseEnglishNumbers.Convert(term);
            // Characters the query parser treats as syntax become spaces. After the number-word
            // conversion, "rock & roll!" becomes "rock roll" once the spaces are collapsed.
            result = Regex.Replace(result, @"[+\-&|!(){}\[\]^""~*?:\\/]", " ");
            result = Regex.Replace(result, @"\s+", " ").Trim();
            // Text made only of operator characters ends up empty and gives null.
            return result == "" ? null : result;
        }

        public Playlist CopyPlaylist(Playlist playlist)
        {
            if (playlist == null) return null;
            List<Guid> ids = null;
            // A playable playlist's tracks are taken in PlayOrder. Failing that, the stored
            // playlist's track list is used, and failing both, the copy is empty.
            lock (LibraryPlaylistMediaItems)
            {
                if (LibraryPlaylistMediaItems.ContainsKey(playlist))
                {
                    ids = LibraryPlaylistMediaItems[playlist].OrderBy(x => x.PlayOrder).Select(x => x.MediaItemID).ToList();
                }
            }
            if (ids == null)
            {
                lock (serverPlaylists)
                {
                    ids = serverPlaylists.ContainsKey(playlist) ? serverPlaylists[playlist].ToList() : new List<Guid>();
                }
            }
            return AddLivePlaylist(playlist, ids, playlist.Shuffle);
        }

        /// <summary>
        /// Finds a stored playlist by name (exact first, then through the playlist index, fuzzy last).
        /// With temporary set, a playable copy of it is returned; otherwise the stored playlist.
        /// </summary>
        public Playlist SearchPlaylists(Playlist.PlaylistType type, string name, bool shuffle, bool temporary)
        {
            var term = CleanseQueryTerm(name);
            if (term == null) return null;

            Playlist found;
            lock (serverPlaylists)
            {
                // The exact match cleanses both names the same way and ignores case, so "Road
                // Trip!" matches "road trip".
                found = serverPlaylists.Keys.FirstOrDefault(p => (type == Playlist.PlaylistType.Any || p.Type == type) && string.Equals(CleanseQueryTerm(p.Name), term, StringComparison.OrdinalIgnoreCase));
            }

            using (var reader = LuceneManager.CreatePlaylistIndexReader())
            using (var searcher = new IndexSearcher(reader))
            {
                // Pass 0 is a plain query. Pass 1 puts ~ after each word for fuzzy matching,
                // turning "road trip" into "road~ trip~ ". Each pass runs only while nothing has
                // been found.
                for (int fuzzy = 0; fuzzy < 2 && found == null; fuzzy++)
                {
                    var query = new QueryParser(Lucene.Net.Util.Version.LUCENE_30, "name", LuceneManager.LuceneAnalyzer).Parse((term + " ").Replace(" ", fuzzy == 1 ? "~ " : " "));
                    // The top 10 hits in score order. The first whose guid is a stored playlist of
                    // the requested type wins.
                    foreach (var hit in searcher.Search(query, 10).ScoreDocs)
                    {
                        var id = Guid.Parse(searcher.Doc(hit.Doc).Get("guid"));
                        lock (serverPlaylists)
                        {
                            found = serverPlaylists.Keys.FirstOrDefault(p => p.ID == id && (type == Playlist.PlaylistType.Any || p.Type == type));
                        }
                        if (found != null) break;
                    }
                }
            }

            Logger.Log("Playlist search for '" + term + "' found " + (found == null ? "nothing" : found.Name));
            // Without temporary, the stored playlist itself is returned.
            if (found == null || !temporary) return found;

            List<Guid> ids;
            lock (serverPlaylists)
            {
                ids = serverPlaylists[found].ToList();
            }
            // Tracks since removed from the library or hidden are left out.
            lock (LuceneManager.SharedIndexSearcherLock)
            {
                ids = ids.Where(id =>
                {
                    var mi = LuceneManager.GetMediaItem(id);
                    return mi != null && !mi.Hidden;
                }).ToList();
            }
            return AddLivePlaylist(found, ids, shuffle);
        }

        internal Playlist AddLivePlaylist(Playlist source, List<Guid> mediaItemIDs, bool shuffle)
        {
            var playlist = new Playlist
            {
                ID = Guid.NewGuid(),
                MediaClientID = source.MediaClientID,
                CreateDate = DateTime.Now,
                LastUsed = DateTime.Now,
                Name = source.Name,
                Type = source.Type,
                Shuffle = shuffle,
                Loop = source.Loop,
                Temporary = true,
                IsAudioBook = source.IsAudioBook,
                Bookmark = source.Bookmark,
                SearchHash = source.SearchHash,
                SourceID = source.SourceID,
                SourceName = source.SourceName
            };
            // PlayOrder follows the given list. PlayOrderRandom is a random number from 0 to 999,
            // with ties broken by PlayOrder when shuffling, except that audiobooks keep their
            // order.
            var items = mediaItemIDs.Select((id, i) => new PlaylistMediaItem
            {
                ID = Guid.NewGuid(),
                PlaylistID = playlist.ID,
                MediaItemID = id,
                PlayOrder = i,
                PlayOrderRandom = playlist.IsAudioBook ? i : rnd.Next(1000)
            }).ToList();

            lock (LibraryPlaylistMediaItems)
            {
                playlist.TrackCount = items.Count;
                // Each copy has a fresh ID, so every call adds a separate entry.
                LibraryPlaylistMediaItems.Add(playlist, items);
            }
            return playlist;
        }

        /// <summary>
        /// The item of a playable playlist that the request names, relative to previous (a playlist
        /// item id). Shuffle walks the random order. Past either end, loop wraps around, otherwise
        /// null.
        /// </summary>
        public PlaylistMediaItem GetPlaylistMediaItem(Guid playlistId, Guid? previous, PushMessageGetPlaylistItemRequest.TrackRequestTypes request, bool loop, bool shuffle)
        {
            Playlist playlist;
            List<PlaylistMediaItem> items;
            lock (LibraryPlaylistMediaItems)
            {
                playlist = LibraryPlaylistMediaItems.Keys.FirstOrDefault(x => x.ID == playlistId);
                if (playlist == null) return null;
                var all = LibraryPlaylistMediaItems[playlist];
                // Ordered inside the lock into a new list, so the walk below isn't affected by
                // later changes.
                items = (shuffle ? all.OrderBy(x => x.PlayOrderRandom).ThenBy(x => x.PlayOrder) : all.OrderBy(x => x.PlayOrder)).ToList();
            }
            playlist.LastUsed = DateTime.Now;
            ThisPlaylist = playlist;
            if (items.Count == 0) return null;

            // -1 when previous is null or no longer in the list. NextTrack then gives the first
            // item.
            int index = previous == null ? -1 : items.FindIndex(x => x.ID == previous.Value);
            switch (request)
            {
                case PushMessageGetPlaylistItemRequest.TrackRequestTypes.FirstTrack:
                    return items[0];
                case PushMessageGetPlaylistItemRequest.TrackRequestTypes.CurrentTrack:
                    return index < 0 ? null : items[index];
                case PushMessageGetPlaylistItemRequest.TrackRequestTypes.NextTrack:
                    // With 5 items and previous at index 4, the next item is null, or items[0]
                    // with loop.
                    if (index + 1 < items.Count) return items[index + 1];
                    return loop ? items[0] : null;
                case PushMessageGetPlaylistItemRequest.TrackRequestTypes.PreviousTrack:
                    // At index 0, or with an unknown previous, PreviousTrack gives null, or the
                    // last item with loop.
                    if (index > 0) return items[index - 1];
                    return loop ? items[items.Count - 1] : null;
                case PushMessageGetPlaylistItemRequest.TrackRequestTypes.FromBookmark:
                    var bookmark = playlist.Bookmark;
                    var item = bookmark == null ? null : items.FirstOrDefault(x => x.MediaItemID == bookmark.CurrentMediaItemID);
                    // With no bookmark, or with its track not in this playlist, playback starts
                    // from the first item.
                    if (item == null) return items[0];
                    // A copy, so the resume position stays with this answer.
                    return new PlaylistMediaItem { ID = item.ID, PlaylistID = item.PlaylistID, MediaItemID = item.MediaItemID, PlayOrder = item.PlayOrder, PlayOrderRandom = item.PlayOrderRandom, Offset = bookmark.CurrentPosition };
            }
            // Any other request type returns null.
            return null;
        }

        /// <summary>
        /// Drops temporary playable playlists unused for a day, except the current and the last one.
        /// </summary>
        public void CleanUpPlaylists()
        {
            lock (LibraryPlaylistMediaItems)
            {
                // The day is measured from LastUsed, which GetPlaylistMediaItem refreshes.
                // Non-temporary entries are never removed here.
                var old = LibraryPlaylistMediaItems.Keys.Where(p => p.Temporary && p.LastUsed < DateTime.Now.AddDays(-1) && p != ThisPlaylist && p != LastPlaylist).ToList();
                foreach (var p in old) LibraryPlaylistMediaItems.Remove(p);
                if (old.Count > 0) Logger.Log("Removed " + old.Count + " unused playlists");
            }
        }

        public void AddTracksToPlaylist(Guid playlistId, List<string> trackIds)
        {
            lock (serverPlaylists)
            {
                var playlist = serverPlaylists.Keys.FirstOrDefault(x => x.ID == playlistId);
                if (playlist == null) throw new KeyNotFoundException("Playlist " + playlistId + " not found");
                // Tracks are appended in the order given, and duplicates are allowed.
                serverPlaylists[playlist].AddRange(trackIds.Select(Guid.Parse));
                playlist.TrackCount = serverPlaylists[playlist].Count;
            }
            // Persisted after the lock is released; PersistPlaylists takes the lock itself.
            PersistPlaylists();
        }

        public void HideUnHideMediaItems(bool hide, List<Guid> mediaItemIds)
        {
            lock (this)
            {
                foreach (var id in mediaItemIds)
                {
                    LuceneManager.HideUnhideMediaItem(hide, id);
                }
                // Makes the next scan upload metadata.
                _summaryInfoStale = true;
            }
            // Committed so that lookups see the changed hidden flags.
            CommitIndex();
        }

        #endregion
    }
}
