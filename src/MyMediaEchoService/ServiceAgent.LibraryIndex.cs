/*
 * Answers library queries against a shared Lucene index, adds and removes media files in that
 * index, and builds the status summary sent to clients. Searches hold LuceneManager's
 * SharedIndexSearcherLock. GetQuery also takes lock(this) first, and the index-writing steps in
 * DeleteFile and ProcessFile run under lock(this), so a long operation holding that lock makes
 * song and group queries wait. ProcessFile is the add path: it admits callers one at a time
 * through _semaphoreAddFile, compares a content checksum with the stored entry, and then returns
 * the stored item, replaces it under the same ID, or adds a new one. DeleteFile and ProcessFile
 * set _summaryInfoStale after changing the index, while GetSummaryInfo refreshes a cached
 * SummaryInfo on every call.
 */
using Lucene.Net.Analysis;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using MyMediaEchoService;
using MyMediaEchoWeb.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using TagLib;
using Task = System.Threading.Tasks.Task;
using System.Data.Linq;

namespace MyMediaEchoService
{
    partial class ServiceAgent
    {
        /// <summary>
        /// Returns every track whose album or artist exactly equals the filter, for opening a
        /// single group. Only "albums" and "artists" are handled; any other type gives an empty
        /// list. Unlike GetQuery, this method does no paging and holds only the searcher lock, not
        /// lock(this).
        /// </summary>
        public List<MediaItem> GetQueryItems(string type, string filter)
        {
            // Restore ampersands that arrive encoded as ";amp;"
            if (filter != null)
            {
                filter = filter.Replace(";amp;", "&");
            }
            switch (type)
            {
                case "albums":
                case "artists":
                    {
                        Logger.Log("1");
                        List<MediaItem> results = new List<MediaItem>();

                        // Only the searcher lock is held here, so this query does not wait for
                        // work that holds lock(this).
                        lock (Program.ServiceAgent.LuceneManager.SharedIndexSearcherLock)
                        {
                            IndexSearcher searcher = this.LuceneManager.SharedIndexWriterSearcher;

                            // A TermQuery matches one whole term, not a substring. The lowercased
                            // filter must equal the stored album_na or artist_na term exactly, and
                            // a null filter searches for the empty term.
                            Query query = new TermQuery(new Term(type == "albums" ? "album_na" : "artist_na", (filter ?? "").ToLower()));
                            Logger.Log("2");
                            // Int32.MaxValue asks for every hit, so the loop below can index
                            // ScoreDocs for all TotalHits entries.
                            TopDocs topDocs = searcher.Search(query, Int32.MaxValue);
                            Logger.Log("3");

                            if (topDocs.TotalHits > 0)
                            {
                                for (int i = 0; i < topDocs.TotalHits; i++)
                                {
                                    Document results_doc = searcher.Doc(topDocs.ScoreDocs[i].Doc);

                                    // Each stored document is turned back into a full MediaItem by
                                    // LuceneManager, so the results are individual tracks rather
                                    // than group records.
                                    results.Add(this.LuceneManager.MediaItemFromLucene(results_doc));
                                }
                            }
                            Logger.Log("4");
                        }

                        // Sort the result by discnum and trackt
                        return
                            (from z in results
                             orderby z.DiscNumber, z.TrackNumber
                             select z)
                             .ToList();
                    }
                default:
                    return new List<MediaItem>();
            }
        }

        #region Library Query
        /// <summary>
        /// Returns one page of songs, albums or artists that contain the filter text. Count is set
        /// to the total number of matches, not the page size. page is zero-based, and sort and
        /// sortorder apply only to songs. Unknown types return null, and any exception is logged
        /// and also returns null, so null covers both cases.
        /// </summary>
        public MediaItemCollection GetQuery(string type, int page, int pagesize, string sort, string sortorder, string filter)
        {
            try
            {
                var result = new MediaItemCollection();
                Logger.Log("START");

                switch (type)
                {
                    case "songs":
                        lock (this)       // Will block here pending resync, which could be time consuming
                        {
                            {
                                List<MediaItem> results = new List<MediaItem>();
                                int results_count = 0;

                                Logger.Log("1s");

                                // The searcher lock is taken inside lock(this). Keep this order
                                // wherever both locks are held, or two threads could each wait for
                                // the lock the other holds.
                                lock (Program.ServiceAgent.LuceneManager.SharedIndexSearcherLock)
                                {
                                    // Queries
                                    IndexSearcher searcher = this.LuceneManager.SharedIndexWriterSearcher;

                                    Logger.Log("2s");
                                    // Setup song query                   
                                    BooleanQuery booleanQuery = new BooleanQuery();
                                    // With a null or empty filter the pattern becomes "**". That
                                    // matches any document with a song_na term, so the whole song
                                    // list is returned.
                                    Query songQuery = new WildcardQuery(new Term("song_na", "*" + (filter ?? "").ToLower() + "*"));                         // Song and filename appear on Index fields, to allow song field to be edited                    
                                    booleanQuery.Add(songQuery, Occur.SHOULD);
                                    // The other fields are searched only when there is a filter.
                                    // Because every clause is SHOULD, a song matches if any one
                                    // field contains the text.
                                    if ((filter != null) && (filter != ""))
                                    {
                                        Query albumQuery = new WildcardQuery(new Term("album_na", "*" + filter.ToLower() + "*"));
                                        Query artistQuery = new WildcardQuery(new Term("artist_na", "*" + filter.ToLower() + "*"));
                                        Query genreQuery = new WildcardQuery(new Term("genre_na", "*" + filter.ToLower() + "*"));
                                        // The filename pattern is not lowercased, so this clause
                                        // is case-sensitive, unlike the *_na clauses, which use a
                                        // lowercased pattern.
                                        Query filenameQuery = new WildcardQuery(new Term("filename", "*" + filter + "*"));

                                        booleanQuery.Add(albumQuery, Occur.SHOULD);
                                        booleanQuery.Add(artistQuery, Occur.SHOULD);
                                        booleanQuery.Add(genreQuery, Occur.SHOULD);
                                        booleanQuery.Add(filenameQuery, Occur.SHOULD);
                                    }
                                    Sort luceneSort = null;
                                    // Only the primary key follows sortorder: exactly "desc"
                                    // reverses it, and any other value sorts ascending. The disc
                                    // and track tie-breakers stay ascending so an album's tracks
                                    // keep their play order. An unrecognised sort value leaves
                                    // luceneSort null.
                                    switch (sort)
                                    {
                                        case "title":
                                            luceneSort = new Sort(new SortField[] { new SortField("song_na", SortField.STRING, sortorder == "desc"),
                                                                                    new SortField("discnumber", SortField.INT, false),
                                                                                    new SortField("tracknumber", SortField.INT, false)
                                                                                  });
                                            break;
                                        case "album":
                                            luceneSort = new Sort(new SortField[] { new SortField("album_na", SortField.STRING, sortorder == "desc"),
                                                                                    new SortField("discnumber", SortField.INT, false),
                                                                                    new SortField("tracknumber", SortField.INT, false),
                                                                                    new SortField("song_na", SortField.STRING, false)});
                                            break;
                                        case "artist":
                                            luceneSort = new Sort(new SortField[] { new SortField("artist_na", SortField.STRING, sortorder == "desc"),
                                                                                    new SortField("discnumber", SortField.INT, false),
                                                                                    new SortField("tracknumber", SortField.INT, false),
                                                                                    new SortField("song_na", SortField.STRING, false)});
                                            break;
                                        case "tracknumber":
                                            // Disc number stays ascending and only the track
                                            // direction flips. With "desc", disc 1's tracks are
                                            // listed from high to low, followed by disc 2's.
                                            luceneSort = new Sort(new SortField[] { new SortField("discnumber", SortField.INT, false), new SortField("tracknumber", SortField.INT, sortorder == "desc") });
                                            break;
                                        case "discnumber":
                                            luceneSort = new Sort(new SortField[] { new SortField("discnumber", SortField.INT, sortorder == "desc"), new SortField("tracknumber", SortField.INT, false) });
                                            break;
                                        case "genre":
                                            luceneSort = new Sort(new SortField[] { new SortField("genre_na", SortField.STRING, sortorder == "desc"),
                                                                                    new SortField("discnumber", SortField.INT, false),
                                                                                    new SortField("tracknumber", SortField.INT, false),
                                                                                    new SortField("song_na", SortField.STRING, false)});

                                            break;
                                        case "filename":
                                            luceneSort = new Sort(new SortField[] { new SortField("filename", SortField.STRING, sortorder == "desc"),
                                                                                    new SortField("discnumber", SortField.INT, false),
                                                                                    new SortField("tracknumber", SortField.INT, false) });
                                            break;
                                    }

                                    Logger.Log("3s");
                                    // Lucene must collect every hit up to the end of the requested
                                    // page. For example, pagesize 20 and page 2 fetch the top 60,
                                    // and the loop below keeps entries 40 to 59.
                                    TopDocs topDocs = searcher.Search(booleanQuery, null, pagesize * (page + 1), luceneSort);
                                    Logger.Log("4s");

                                    // TotalHits counts all matches, even those beyond the fetched
                                    // window, so the client can work out how many pages there are.
                                    results_count = topDocs.TotalHits;
                                    if (results_count > 0)
                                    {
                                        // Math.Min trims a short last page: with 45 hits, page 2
                                        // of size 20 returns entries 40 to 44. A page past the end
                                        // gives an empty array while Count still reports every
                                        // hit.
                                        for (int i = (pagesize * page); i < Math.Min((pagesize * (page + 1)), topDocs.ScoreDocs.Length); i++)
                                        {
                                            Document results_doc = searcher.Doc(topDocs.ScoreDocs[i].Doc);
                                            results.Add(this.LuceneManager.MediaItemFromLucene(results_doc));
                                        }
                                    }
                                }
                                Logger.Log("5s");
                                result.Count = results_count;
                                result.MediaItems = results.ToArray();
                            }
                            return result;
                        }

                    case "albums":
                    case "artists":
                        lock (this)
                        {
                            List<MediaItem> results = new List<MediaItem>();
                            int results_count = 0;
                            // Group documents keep their fields under an "album" or "artist"
                            // prefix, such as album_name_na, album_guid and album_trackcount, so
                            // one code path serves both types.
                            string fieldname = type == "albums" ? "album" : "artist";

                            Logger.Log("1");
                            lock (Program.ServiceAgent.LuceneManager.SharedIndexSearcherLock)
                            {
                                IndexSearcher searcher = this.LuceneManager.SharedIndexWriterSearcher;
                                Logger.Log("2");
                                Query query = new WildcardQuery(new Term(fieldname + "_name_na", "*" + (filter ?? "").ToLower() + "*"));
                                // Groups are sorted ascending by name, whatever sort and sortorder
                                // say.
                                Sort luceneSort = new Sort(new SortField[] { new SortField(fieldname + "_name_na", SortField.STRING, false) });
                                TopDocs topDocs = searcher.Search(query, null, pagesize * (page + 1), luceneSort);
                                Logger.Log("3");
                                
                                 results_count = topDocs.TotalHits;
                                if (results_count > 0)
                                {
                                    for (int i = (pagesize * page); i < Math.Min((pagesize * (page + 1)), topDocs.ScoreDocs.Length); i++)
                                    {
                                        Document results_doc = searcher.Doc(topDocs.ScoreDocs[i].Doc);

                                        MediaItem mi = new MediaItem();

                                        // If a group document lacks any of these three fields, the
                                        // access throws. The outer catch then logs it and the
                                        // whole query returns null, not just the bad entry.
                                        mi.ID = Guid.Parse(results_doc.GetField(fieldname + "_firstguid").StringValue);
                                        mi.GroupID = Guid.Parse(results_doc.GetField(fieldname + "_guid").StringValue);
                                        mi.TrackCount = Int32.Parse(results_doc.GetField(fieldname + "_trackcount").StringValue);
                                        if (type == "albums")
                                        {
                                            mi.Album = results_doc.GetField("album_name").StringValue;
                                        }
                                        else if (type == "artists")
                                        {
                                            mi.ContributingArtists = results_doc.GetField("artist_name").StringValue;
                                        }
                                        // A missing is_audiobook field means false. Otherwise only
                                        // the exact string "true" sets the flag.
                                        if (results_doc.Get("is_audiobook") == null)
                                        {
                                            mi.IsAudioBook = false;
                                        }
                                        else
                                        {
                                            mi.IsAudioBook = results_doc.Get("is_audiobook") == "true";
                                        }
                                        if (results_doc.Get((fieldname + "_dateindexed")) != null)
                                        {
                                            // The indexed date is optional. When present it is a
                                            // DateTools string and is converted back to a
                                            // DateTime; otherwise Indexed keeps its default.
                                            mi.Indexed = DateTools.StringToDate(results_doc.Get((fieldname + "_dateindexed")));
                                        }

                                        results.Add(mi);
                                    }
                                }
                            }
                            Logger.Log("4");
                            result.Count = results_count;
                            result.MediaItems = results.ToArray();
                        }
                        return result;
                    default:
                        return null;
                }
            }
            catch (Exception e)
            {
                Logger.Log("WCFServer:GetSongs - " + e.ToString());
                return null;
            }
        }

        #endregion

        #region File Services

        /// <summary>
        /// Deletes a media file from the library
        /// </summary>
        /// <param name="filename">The path to the media file being deleted</param>
        /// <param name="skipStatsUpdate">True to leave the watch folder counts unchanged</param>
        private void DeleteFile(String filename, bool skipStatsUpdate)
        {
            Logger.Log("DeleteFile - " + filename);

            MediaItem metadata = null;
            try
            {
                Guid guid = MediaClientController.GetGuidAsGuid();

                // Get record to delete
                metadata = this.LuceneManager.GetMediaItem(filename);

                // A filename that is not in the index is ignored: nothing is deleted and no counts
                // change.
                if (metadata != null)
                {
                    try
                    {
                        // Cache cleanup, index removal and the stale flag all happen under
                        // lock(this), the same lock ProcessFile holds while it writes the index.
                        lock (this)
                        {
                            // Clean up any cached images
                            try
                            {
                                // Cached images are named after a hash of the item's checksum and
                                // stored in a subfolder chosen from that hash. Every file with
                                // that base name and any extension is removed, and a null or empty
                                // hash skips cleanup.
                                String checksumHash = CalculateChecksumAsHash(metadata.CheckSum);
                                if (checksumHash != null && checksumHash != "")
                                {
                                    DirectoryInfo imageCacheFolder = new DirectoryInfo(Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.ImageCacheDirectory, ImageCache.SubFolder(checksumHash)));

                                    foreach (var file in imageCacheFolder.EnumerateFiles(checksumHash + ".*"))
                                    {
                                        file.Delete();
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // A cache failure is only logged, so the index entry is still
                                // removed even if image files remain on disk.
                                Logger.Log("Error deleting image cache - " + e.ToString());
                            }

                            // Remove from Luncene
                            this.LuceneManager.DeleteMediaItemFromLucene(metadata);

                            // Reset summary info
                            _summaryInfoStale = true;
                        }

                        // Update stats
                        if (!skipStatsUpdate) 
                        { 
                            // Counts are changed outside lock(this). Each watch folder returned
                            // for this path loses one from its Count.
                            foreach (var watchFolder in DetermineAffectedWatchFolders(filename))
                            {
                                watchFolder.Count--;
                            }
                        } 
                        Logger.Log("Media item metadata with GUID " + metadata.ID + " for filename " + metadata.FileName + " removed from server");
                    }
                    catch (Exception e)
                    {
                        // Failures during removal or the stats update are logged here. The outer
                        // catch covers failures in the lookup itself.
                        Logger.Log("Error - " + e.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log("Error2 - " + e.ToString());
            }
        }
        #endregion

        /// <summary>
        /// Builds the status snapshot for clients under _summaryInfoLock, reusing one cached
        /// SummaryInfo across calls. Version, OS and start time are set only when that object is
        /// first created. Resync time, connection state, IP, GUID, counts, watch folder total and
        /// suggestions are overwritten on every call.
        /// </summary>
        public SummaryInfo GetSummaryInfo()
        {
            lock (_summaryInfoLock)
            {
                try
                {
                    // Start by doing partial initialization (the components we know won't change while the instance is running)
                    SummaryInfo result = _summaryInfo;

                    if (_summaryInfo == null)
                    {
                        _summaryInfo = new SummaryInfo();

                        result = _summaryInfo;

                        result.ServerVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();
                        result.OS = ConfigurationStatic.OS;
                        result.Started = Program.Started;
                    }

                    result.MigrationProgress = LuceneManager.MigrationProgress;

                    // NextResync is filled from LastWatchFolderSync as it stands.
                    result.NextResync = Program.ServiceAgent.LastWatchFolderSync;

                    // Connected takes priority over Connecting. The status is Disconnected only
                    // when neither flag is set.
                    result.ConnectionStatus = Program.ServiceAgent.PushClient.IsConnected ? ConnectionStatus.Connected : Program.ServiceAgent.PushClient.IsConnecting ? ConnectionStatus.Connecting : ConnectionStatus.Disconnected;

                    // now do partial updating - the compenents which can change while the instance is running
                    result.IPAddress = IPAddressHelper.GetLocalIPAddress();
                    result.MediaClientGUID = MediaClientController.GetGuid();

                    // Load stats from results gathered periodically.
                    if (LuceneManager.GroupCounts.ContainsKey("album"))
                    {
                        // Only the "album" key is checked, and the "artist" and "song" counts are
                        // read on the assumption they exist too. Until the counts exist, the
                        // previous values stay. A missing key throws into the catch below.
                        result.Albums = LuceneManager.GroupCounts["album"];
                        result.Artists = LuceneManager.GroupCounts["artist"];
                        result.Tracks = LuceneManager.GroupCounts["song"];
                    }
                    lock (this)
                    {
                        // Counted under lock(this), so this call waits while a long operation
                        // holds that lock.
                        result.WatchFolders = (from y in Program.ServiceAgent.WatchFolders
                                               select y).Count();
                    }

                    // Suggestions built from randomly chosen library entries
                    var suggestionSources = new[]
                    {
                        new { searchField = "album", searchField2 = "", type = SuggestionType.Album, invocation = Translator.Translate("INTENT_PLAYALBUM") },
                        new { searchField = "artist", searchField2 = "", type = SuggestionType.Artist, invocation = Translator.Translate("INTENT_PLAYARTIST") },
                        new { searchField = "genre", searchField2 = "", type = SuggestionType.Genre, invocation = Translator.Translate("INTENT_PLAYGENRE") },
                        new { searchField = "song", searchField2 = "", type = SuggestionType.Song, invocation = Translator.Translate("INTENT_PLAYSONG") },
                        new { searchField = "song", searchField2 = "artist", type = SuggestionType.Song, invocation = Translator.Translate("INTENT_PLAYSONGARTIST") }
                    };
                    // Suggestions are rebuilt each call because the cached object is reused;
                    // without Clear the list would keep growing.
                    result.Suggestions.Clear();

                    // A new Random per call means each request can surface different library
                    // entries.
                    Random random = new Random();
                    // A read-only reader is opened on the index directory for this call only and
                    // disposed when the using block ends.
                    using (IndexReader reader = IndexReader.Open(this.LuceneManager.GetLuceneDirectory, true))
                    {
                        // MaxDoc also counts deleted slots. An empty index skips sampling, and
                        // IsDeleted below skips the gaps.
                        if (reader.MaxDoc > 0)
                        {
                            foreach (var source in suggestionSources)
                            {
                                // Each source gets up to 10 random tries. Documents without a song
                                // field are passed over, and a source whose tries all miss adds
                                // nothing, so there can be fewer than five sampled suggestions.
                                for (int attempt = 0; attempt < 10; attempt++)
                                {
                                    int docNumber = random.Next(0, reader.MaxDoc);
                                    if (!reader.IsDeleted(docNumber))
                                    {
                                        Document doc = reader.Document(docNumber);
                                        if (doc.GetField("song") != null)
                                        {
                                            Suggestion suggestion = new Suggestion();
                                            suggestion.Type = source.type;
                                            // value1 and value2 become arguments 0 and 1 of
                                            // string.Format, which fills the translated phrase.
                                            // value2 is used only by the song-and-artist source.
                                            // If the chosen document lacks the field, the access
                                            // throws and the catch returns the partly updated
                                            // snapshot.
                                            string value1 = doc.GetField(source.searchField).StringValue;
                                            string value2 = source.searchField2 == "" ? "" : doc.GetField(source.searchField2).StringValue;
                                            suggestion.Invocation = string.Format(source.invocation, value1, value2);
                                            result.Suggestions.Add(suggestion);
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // These eleven fixed phrases are appended after the sampled ones, in this
                    // order, on every call.
                    result.Suggestions.Add(new Suggestion(Translator.Translate("INTENT_WHATSPLAYING"), SuggestionType.Generic));
                    result.Suggestions.Add(new Suggestion(Translator.Translate("INTENT_PLAYPLAYLIST"), SuggestionType.Generic));
                    result.Suggestions.Add(new Suggestion(Translator.Translate("INTENT_READBOOK"), SuggestionType.Generic));

                    result.Suggestions.Add(new Suggestion(Translator.Translate("INTENT_SKIP"), SuggestionType.Generic));
                    result.Suggestions.Add(new Suggestion(Translator.Translate("INTENT_PREVIOUS"), SuggestionType.Generic));
                    result.Suggestions.Add(new Suggestion(Translator.Translate("INTENT_SHUFFLE"), SuggestionType.Generic));
                    result.Suggestions.Add(new Suggestion(Translator.Translate("INTENT_LOOP"), SuggestionType.Generic));

                    result.Suggestions.Add(new Suggestion(Translator.Translate("INTENT_STOP"), SuggestionType.Generic));
                    result.Suggestions.Add(new Suggestion(Translator.Translate("INTENT_CURRENTSERVER"), SuggestionType.Generic));
                    result.Suggestions.Add(new Suggestion(Translator.Translate("INTENT_SWITCHSERVERS"), SuggestionType.Generic));

                    result.Suggestions.Add(new Suggestion(Translator.Translate("INTENT_INVITATIONS"), SuggestionType.Generic));

                    // The caller gets the result of CloneObject.Clone, not the cached instance
                    // that later calls will overwrite.
                    return CloneObject.Clone(result);
                }
                catch (Exception e)
                {
                    Logger.Log("Error - " + e.ToString());
                    // result and _summaryInfo are the same object, so a failure part-way returns
                    // whatever was already refreshed, possibly including a partial suggestion
                    // list.
                    return CloneObject.Clone(_summaryInfo);
                }
            }
        }
        #region Utility methods

        /// <summary>
        /// This is the central point for adding files to the library.  All code requiring this functionality ultimately calls this function.
        /// This calls the specilized routine to parse the file for metadata, and then updates the lucine index.
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        private async Task<MediaItem> ProcessFile(String filename, MediaItem metadata)
        {
            // Overload with forceUpdate false: an existing entry is rebuilt only when its checksum
            // has changed.
            return await ProcessFile(filename, metadata, false);
        }
        /// <summary>
        /// Returns the stored item if the file is unchanged, a rebuilt item keeping the old ID if
        /// the checksum changed or forceUpdate is set, or a new item with a fresh ID if the file is
        /// not indexed. It returns null when the file cannot be turned into metadata or when
        /// anything throws.
        /// </summary>
        internal async Task<MediaItem> ProcessFile(String filename, MediaItem metadata, bool forceUpdate)
        {
            bool verbose = DynamicConfigurationManager.DynamicConfiguration.VerboseLogging;

            if (verbose) Logger.Log("Processing " + filename);
            try
            {
                // Wait blocks the calling thread until the semaphore admits it. The Release in
                // finally runs on every exit, including the early returns and exceptions.
                _semaphoreAddFile.Wait();
                var guid = MediaClientController.GetGuidAsGuid();

                // We will compute a stable hash based on the file contents.  This will allow us in future to detect
                // if the file itself has changed, so we can invalidate any thumbnails stored on the client.
                string oldChecksum = null;
                // The checksum is computed before the lookup so it can be compared with the stored
                // value and handed to MediaItemFromFile.
                string checkSum = CalculateChecksum(filename);
                Guid id = Guid.Empty;


                // First, look in the Library to see if this file is already imported.  If the checsum has changed, then reap this
                // old entry and fall through to add the new enry.  Otherwise, return the information we already have in the DB.
                if (verbose) Logger.Log("GetMediaItem IN");
                var checkMetadata = this.LuceneManager.GetMediaItem(filename);
                if (verbose) Logger.Log("GetMediaItem OUT");

                if (checkMetadata != null)
                {
                    id = checkMetadata.ID;
                    oldChecksum = checkMetadata.CheckSum;

                    if (checkMetadata.CheckSum == null) Logger.Log("ASSERT:  Exising hash is null."); // this is actually not an assert - when moving from a system that did not store CRC to oen that does we will find this true.

                    // File is already in the library, but may be stale.  Verify the checksum and if it has changed, update the library
                    if (checkMetadata.CheckSum != checkSum | forceUpdate)
                    {
                        // Reached when the checksums differ or forceUpdate is set. An entry stored
                        // with a null checksum differs from any non-null new one, so it is
                        // rebuilt.
                        metadata = this.MediaItemFromFile(filename, checkSum, true);

                        if (metadata != null)
                        {
                            // Now merge the ID - everything else will be updated
                            metadata.ID = id;

                            Logger.Log("File " + filename + " already exists but checksum has changed (now: " + metadata.CheckSum + ", was " + oldChecksum + ", updating library...");
                            // Prepare to modify the song
                            lock (this)
                            {
                                // Delete and add happen together under lock(this), with the old ID
                                // copied onto the new metadata. The file therefore keeps its ID,
                                // and code holding lock(this) never sees it half replaced.
                                this.LuceneManager.DeleteMediaItemFromLucene(checkMetadata);
                                this.LuceneManager.AddMediaItemToLucene(metadata);
                                // The new entry of a hidden track is hidden too.
                                if (checkMetadata.Hidden) this.LuceneManager.HideUnhideMediaItem(true, id);

                                _summaryInfoStale = true;

                                return metadata;
                            }

                        }
                        else
                        {
                            // When the changed file cannot be read into metadata, null is returned
                            // and the old index entry is left as it was.
                            return null;
                        }
                    }
                    else
                    {
                        // The checksum is unchanged and no update is forced, so the stored item is
                        // returned and the index is not touched.
                        return checkMetadata;
                    }
                }
                else
                {
                    // Didn't find in the index, therefore we know it doesn't exist in the Library

                    if (verbose) Logger.Log("MedaItemFromFile IN");
                    var newMetadata = this.MediaItemFromFile(filename, checkSum, false);
                    if (verbose) Logger.Log("MedaItemFromFile OUT");

                    if (newMetadata != null)
                    {
                        Logger.Log("File " + filename + " does not already exist in library - adding file metadata to library...");
                        // A newly added file gets a fresh Guid, whereas the update path reuses the
                        // existing one.
                        newMetadata.ID = Guid.NewGuid();

                        // Obtain an exclusive lock when writing to the index
                        lock (this)
                        {
                            if (newMetadata != null)
                            {
                                if (verbose) Logger.Log("AddMediaItemToLucene IN");
                                this.LuceneManager.AddMediaItemToLucene(newMetadata);
                                if (verbose) Logger.Log("AddMediaItemToLucene OUT");
                            }

                            _summaryInfoStale = true;
                        }

                        return newMetadata;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including one from the checksum, the metadata reader or the index
                // calls, is logged and reported to the caller as null.
                Logger.Log("Could not successfully add file to server - " + e.ToString());  // Error when reading from database
                return null;
            }
            finally
            {
                _semaphoreAddFile.Release();
            }
        }
    }
    #endregion
}
