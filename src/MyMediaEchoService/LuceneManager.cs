/*
 * Keeps the media library in a file-based Lucene index, keeps playlists and watch folders in two
 * in-memory indexes, and maps track documents back to MediaItem objects. Initialize must run
 * first, in this order: build the analyzer, check the on-disk index (restoring a backup or
 * clearing it when corrupt, refreshing the backup when clean), create all three indexes, open one
 * long-lived shared writer with a reader and searcher over it, import a legacy XML library once,
 * and count groups. The main index holds three kinds of documents, told apart by their fields:
 * tracks, album groups and artist groups, where each group counts its visible tracks and names a
 * first track. Adds, hides, unhides and deletes go through the shared writer and keep the group
 * documents and GroupCounts in step. Group lookups use fresh near-real-time readers, so they see
 * uncommitted writes, while the shared searcher sees them only after CommitIndex.
 */
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Store;
using MyMediaEchoWeb.Models;
using System;
using System.Collections.Generic;
using Lucene.Net.Analysis;
using System.IO;
using System.Linq;

namespace MyMediaEchoService
{
    /// <summary>
    /// All state here is per instance. The document stubs, the shared writer and GroupCounts are
    /// reused across calls, so methods that fill a stub must not run at the same time on one
    /// instance.
    /// </summary>
    public class LuceneManager {

		/// <summary>
		/// File-system directory of the main index. OpenDirectory sets it, and it is replaced
		/// whenever the index is repaired or rebuilt; GetLuceneDirectory returns whichever instance
		/// is current.
		/// </summary>
		Lucene.Net.Store.Directory LuceneDirectory;
		/// <summary>
		/// Built by CreateAnalyzer and passed to every writer here, so it must be set before
		/// CreateIndexers or any writer is created.
		/// </summary>
		public Lucene.Net.Analysis.Analyzer LuceneAnalyzer;
		/// <summary>
		/// In-memory indexes whose contents live only as long as this object. CreateIndexers
		/// recreates them empty, so whoever fills them must add their entries again after each
		/// Initialize or repair.
		/// </summary>
		Lucene.Net.Store.Directory LuceneDirectoryPlaylist = new RAMDirectory();
        Lucene.Net.Store.Directory LuceneDirectoryWatchFolder = new RAMDirectory();

        public Lucene.Net.Store.Directory GetLuceneDirectory
        {
            get
            {
                return LuceneDirectory;
            }
        }


        /// <summary>
        /// Reusable documents whose field values are overwritten for every add, instead of building
        /// a new Document each time. The InitializeLucene methods build them lazily. Because one
        /// instance is shared, two adds filling the same stub at once would mix their values.
        /// </summary>
        Document LuceneDocumentStub;
        Document LucenePlaylistDocumentStub;
        Document LuceneWatchFolderDocumentStub;

        #region Playlist Management

        /// <summary>
        /// Opens with create set to false, so the in-memory playlist index must already exist;
        /// CreateIndexers makes it. Lucene allows one open writer per directory, so this writer
        /// must be disposed before another is opened, and it can be handed to the add and delete
        /// methods instead of letting them open their own.
        /// </summary>
        public Lucene.Net.Index.IndexWriter CreatePlaylistIndexWriter() {
            return new IndexWriter(LuceneDirectoryPlaylist, LuceneAnalyzer, false, IndexWriter.MaxFieldLength.UNLIMITED);
        }

        /// <summary>
        /// Same rules as CreatePlaylistIndexWriter, applied to the watch folder index.
        /// </summary>
        public Lucene.Net.Index.IndexWriter CreateWatchFolderIndexWriter()
        {
            return new IndexWriter(LuceneDirectoryWatchFolder, LuceneAnalyzer, false, IndexWriter.MaxFieldLength.UNLIMITED);
        }

        /// <summary>
        /// Read-only reader over the committed playlist index. Changes made through a writer that
        /// is still open are not visible until that writer commits or is disposed.
        /// </summary>
        public Lucene.Net.Index.IndexReader CreatePlaylistIndexReader() {
            return Lucene.Net.Index.IndexReader.Open(LuceneDirectoryPlaylist, true);
        }

        public Lucene.Net.Index.IndexReader CreateWatchFolderIndexReader()
        {
            return Lucene.Net.Index.IndexReader.Open(LuceneDirectoryWatchFolder, true);
        }
        #endregion

        /// <summary>
        /// Import progress in percent: between 1 and 100 while MigrateFromXML runs, and 0
        /// otherwise, including after it ends or fails.
        /// </summary>
        public int MigrationProgress = 0;

        #region Migration
        /// <summary>
        /// Imports a serialized MediaItem list at most once per file. It runs only while the
        /// library file exists and renames the file with an .old suffix after a successful import,
        /// so later starts skip it. It needs the shared writer, because it reads the shared
        /// reader's count and adds through AddMediaItemToLucene.
        /// </summary>
        private void MigrateFromXML()
        {
            string library_file = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.LibraryDatafile);
            if(!File.Exists(library_file))  
            {
                Logger.Log("Not migrating from Library.xml as library file does not exist.");
                return;
            }

            bool indexisdirty = false;
            // NumDocs excludes deleted documents, so an index that holds only deletions counts as
            // empty and is not rebuilt.
            if(SharedIndexWriterReader.NumDocs()!=0)
            {
                indexisdirty = true;
            }

            if (indexisdirty)
            {
                Logger.Log("Clearing existing index..");
                var luceneIndexDirectory = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.LuceneIndex);
                // Searcher, reader and writer are disposed before the directory they sit on. The
                // writer must be closed so its write lock is released before the folder is
                // deleted.
                if (this.sharedIndexWriterSearcher != null) this.sharedIndexWriterSearcher.Dispose();
                if (this.sharedIndexWriterReader != null) this.sharedIndexWriterReader.Dispose();
                if (this.sharedIndexWriter != null) this.sharedIndexWriter.Dispose();
                if (this.LuceneDirectory != null)
                {
                    this.LuceneDirectory.Dispose();
                    this.LuceneDirectory = null;

                }
                if (System.IO.Directory.Exists(luceneIndexDirectory))
                    System.IO.Directory.Delete(luceneIndexDirectory, true);
                // Recreates the empty folder, then rebuilds the same chain Initialize uses: open
                // the directory, create an empty index, and open the shared writer with a fresh
                // reader and searcher.
                Utils.CreateDirectory(luceneIndexDirectory);
                this.OpenDirectory();
                this.CreateIndexers();
                this.CreateSharedIndexWriter();
            }
            try
            {
                Logger.Log("Importing Library.xml....");
                MigrationProgress = 0;
                // A null result from deserialization is treated as an empty library, so the file
                // is still archived below and not tried again.
                var mediaitems = PersistanceManager.DeSerializeObject<List<MediaItem>>(library_file);
                if(mediaitems==null)
                {
                    Logger.Log("Could not Library.xml, resetting...");
                    mediaitems = new List<MediaItem>();
                }

                Logger.Log("Found "+mediaitems.Count + " items to migrate");
                int i = 0;
                foreach (var mi in mediaitems)
                {
                    // Null entries are skipped and do not advance i.
                    if (mi != null)
                    {
                        AddMediaItemToLucene(mi);
                        i++;

                        if ((i % 500) == 0)
                        {
                            Logger.Log("Migrated " + i + " so far...");
                        }
                        // Percent done plus one, capped at 100. With 1000 items, i=1 gives 0+1=1,
                        // i=500 gives 50+1=51, and i=1000 gives 100+1=101, which is capped to 100.
                        MigrationProgress = Math.Min(((i * 100) / mediaitems.Count)+1,100);
                    }
                    
                }
                // One commit covers the whole import. It also refreshes the shared reader and
                // searcher, so lookups see the imported items.
                CommitIndex();
                Logger.Log("Import complete, archiving Library.xml....");
                // The rename comes only after the commit. If anything above throws, the catch
                // leaves the file in place and the import is tried again on the next start.
                System.IO.File.Move(library_file, library_file + ".old");
                Logger.Log("Migration completed");
            }
            catch (Exception ex)
            {
                Logger.Log("Error migrating data - " + ex.ToString());
            }
            finally
            {
                MigrationProgress = 0;
            }

        }

        #endregion

        #region Integrity Checker

        /// <summary>
        /// Replaces the on-disk index after a failed check. The current folder is kept as a
        /// .corrupt copy, replacing any earlier one. If the .backup copy from the last clean
        /// CheckIntegrity exists it is moved into place; otherwise an empty folder is created.
        /// Moving the backup consumes it, so a second failure before the next clean check ends with
        /// an empty index.
        /// </summary>
        private void FixCorruptIndex()
        {
            var luceneIndexDirectory = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.LuceneIndex);

            Logger.Log("Clearing existing index...");

         
            // The directory handle is released before its folder is moved. The shared writer is
            // not disposed here; Initialize calls this before CreateSharedIndexWriter.
            if (LuceneDirectory != null)
            {
                LuceneDirectory.Dispose();
                LuceneDirectory = null;
                
            }

            try
            {

                // Only the most recent damaged index is kept as .corrupt.
                if (System.IO.Directory.Exists(luceneIndexDirectory + ".corrupt")) System.IO.Directory.Delete(luceneIndexDirectory + ".corrupt", true);

                Logger.Log("Backing up existing corrupt index...");

                System.IO.Directory.Move(luceneIndexDirectory, luceneIndexDirectory + ".corrupt");
                if (System.IO.Directory.Exists(luceneIndexDirectory + ".backup"))
                {
                    Logger.Log("Restoring backup...");
                    System.IO.Directory.Move(luceneIndexDirectory + ".backup", luceneIndexDirectory);
                    MessageController.AddMessage(new MyMediaEchoWeb.Models.Message(MyMediaEchoWeb.Models.Message.Contexts.WatchFolder, MyMediaEchoWeb.Models.Message.MessageTypes.Warning, "Successfully restored index backup.", "My Media for Alexa has successfully restored its index from the last knwon backup.", 10));
                }
                else
                {
                    Logger.Log("Creating new index...");
                    // Normally the move above has already removed the folder; the delete covers a
                    // path that still exists.
                    if (System.IO.Directory.Exists(luceneIndexDirectory)) System.IO.Directory.Delete(luceneIndexDirectory, true);
                    Utils.CreateDirectory(luceneIndexDirectory);
                    MessageController.AddMessage(new MyMediaEchoWeb.Models.Message(MyMediaEchoWeb.Models.Message.Contexts.WatchFolder, MyMediaEchoWeb.Models.Message.MessageTypes.Warning, "Could not restore backup index as none existed, clearing index.", "My Media for Alexa could not find a valid backup index so has cleared the index to avoid further corruption.", 10));
                }
            }
            catch(Exception ex)
            {
                // Errors are only logged. The directory is reopened and the indexes recreated
                // below in every case, and CreateIndexers creates a fresh index if the folder
                // holds none.
                Logger.Log("Error rolling back - " + ex.ToString());
            }


            OpenDirectory();
            CreateIndexers();
        }

        /// <summary>
        /// Opens the main directory and runs Lucene's CheckIndex over it. A failed check, or one
        /// that could not run, hands over to FixCorruptIndex; a clean check refreshes the .backup
        /// copy that FixCorruptIndex later restores. During Initialize, this is where
        /// LuceneDirectory is first opened.
        /// </summary>
        private void CheckIntegrity()
        {
            Logger.Log("Checking index integrity...");
            
            CheckIndex.Status Result = null;

            string luceneIndexDirectory;
            
            try
            {
                OpenDirectory();
                CheckIndex Checker = new CheckIndex(LuceneDirectory);
                // CheckIndex_Renamed_Method runs the full check and returns its Status. Below, a
                // clean flag of false, missing segments or segments that cannot be opened all
                // count as corruption.
                Result=Checker.CheckIndex_Renamed_Method();
               
            }
            catch (Exception ex)
            {
                Logger.Log("Error checking integrity - " + ex.ToString());
                MessageController.AddMessage(new MyMediaEchoWeb.Models.Message(MyMediaEchoWeb.Models.Message.Contexts.WatchFolder, MyMediaEchoWeb.Models.Message.MessageTypes.Error, "Corrupt index", "My Media for Alexa found a corrupt index and will attempt to repair.  The error was "+ex.ToString(), 10));
            }
            luceneIndexDirectory = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.LuceneIndex);
            // Result stays null when OpenDirectory or the check threw, and that case is handled as
            // corruption too.
            if (Result == null || !Result.clean || Result.missingSegments || Result.cantOpenSegments)
            {
                if (Result == null)
                {
                    Logger.Log("Could not check integrity, assuming index is corrupt.");
                    MessageController.AddMessage(new MyMediaEchoWeb.Models.Message(MyMediaEchoWeb.Models.Message.Contexts.WatchFolder, MyMediaEchoWeb.Models.Message.MessageTypes.Error, "Could not verify index", "My Media for Alexa could not verify its index, assuming index is corrupt.", 10));
                }
                else
                {
                    Logger.Log("Integrity errors: ");
                    Logger.Log("\tClean = " + Result.clean);
                    Logger.Log("\tMissing Segments = " + Result.missingSegments);
                    Logger.Log("\tCan't Open Segments = " + Result.cantOpenSegments);
                    MessageController.AddMessage(new MyMediaEchoWeb.Models.Message(MyMediaEchoWeb.Models.Message.Contexts.WatchFolder, MyMediaEchoWeb.Models.Message.MessageTypes.Error, "Index integrity errors found", "My Media for Alexa found integrity errors within its index, assuming index is corrupt.", 10));
                }
               FixCorruptIndex();
            }
            else
            {
                try
                {
                    Logger.Log("Index check successful");
                    Logger.Log("Backing up index...");
                    // The old backup is removed first so files from an earlier index do not mix
                    // with the new copy. Only top-level files are copied, each to the same name
                    // under the .backup folder, with the path prefix swapped by a string replace.
                    if (System.IO.Directory.Exists(luceneIndexDirectory + ".backup")) System.IO.Directory.Delete(luceneIndexDirectory + ".backup", true);
                    Utils.CreateDirectory(luceneIndexDirectory + ".backup");
                    foreach (var file in new DirectoryInfo(luceneIndexDirectory).GetFiles("*.*"))
                    {
                        System.IO.File.Copy(file.FullName, file.FullName.Replace(luceneIndexDirectory, luceneIndexDirectory + ".backup"),true);
                    }
                    Logger.Log("Done.");

                }
              
                catch (Exception ex)
                {
                    // A failed backup is only logged; the index itself passed the check and stays
                    // in use.
                    Logger.Log("Error backing up - " + ex.ToString());
                }
            }
           
        }

        #endregion

        /// <summary>
        /// Points LuceneDirectory at the configured index folder. It does not dispose a previous
        /// instance, so callers that reopen the directory dispose the old one first.
        /// </summary>
        private void OpenDirectory()
        {
            var luceneIndexDirectory = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.LuceneIndex);
            LuceneDirectory = Lucene.Net.Store.FSDirectory.Open(new System.IO.DirectoryInfo(luceneIndexDirectory));


        }

        /// <summary>
        /// The using blocks create and close writers only for their side effects. The main index is
        /// created if absent and otherwise left as it is, while the two in-memory indexes are
        /// opened with create set to true, which empties them. Closing each writer releases its
        /// write lock, so the create=false writers opened later can succeed.
        /// </summary>
        private void CreateIndexers()
        {

            // Make an index writer to create the index
            using (new IndexWriter(LuceneDirectory, LuceneAnalyzer, IndexWriter.MaxFieldLength.UNLIMITED))
            {
            }
            using (new IndexWriter(LuceneDirectoryPlaylist, LuceneAnalyzer, true, IndexWriter.MaxFieldLength.UNLIMITED))
            {
            }
            using (new IndexWriter(LuceneDirectoryWatchFolder, LuceneAnalyzer, true, IndexWriter.MaxFieldLength.UNLIMITED))
            {
            }
        }

        /// <summary>
        /// StandardAnalyzer with LUCENE_30 rules splits text into words, lowercases them and drops
        /// common English stop words. It applies to the ANALYZED fields of every document written
        /// here.
        /// </summary>
        private void CreateAnalyzer()
        {
            // Make an analyzer to split the document into words
            LuceneAnalyzer = new StandardAnalyzer(Lucene.Net.Util.Version.LUCENE_30);
        }

        /// <summary>
        /// Start-up sequence where each step needs the ones before it: the analyzer for every
        /// writer, a checked and opened directory for CreateIndexers, existing indexes for the
        /// shared writer, and the shared writer for the import and the count.
        /// </summary>
        public void Initialize()
        {
            CreateAnalyzer();
            
            CheckIntegrity();

            // If creating the indexes fails once, the index is repaired and creation retried. A
            // second failure is not caught and reaches the caller.
            try
            {
                CreateIndexers();
            }
            catch (Exception ex)
            {

                Logger.Log("Error creating indexers - " + ex.ToString());
                Logger.Log("Attempting to fix index...");
                FixCorruptIndex();
                Logger.Log("Done, recreating indexers");
                CreateIndexers();
                Logger.Log("Done.");

            }
            Logger.Log("Creating initial group counts...");
            // The three keys must exist before any add or delete. AddMediaItemToLuceneGroup and
            // the delete methods index GroupCounts directly and would throw on a missing key.
            GroupCounts.Clear();
            GroupCounts.Add("album", 0);
            GroupCounts.Add("artist", 0);
            GroupCounts.Add("song", 0);

            InitializeLucene();

            CreateSharedIndexWriter();

            MigrateFromXML();

            // An import above counted as it added; the loop below counts every document from zero.
            foreach (var key in GroupCounts.Keys.ToList())
            {
                GroupCounts[key] = 0;
            }

            // Walks doc numbers up to MaxDoc and skips deleted ones. Each document adds to
            // whichever counts its fields match: song for tracks, album_name for album groups,
            // artist_name for artist groups.
            IndexReader reader = SharedIndexWriterReader;

           
            for (int i = 0; i < reader.MaxDoc; i++)
            {
                if (reader.IsDeleted(i)) continue;

                Document doc = reader.Document(i);
                if (doc.GetField("song") != null) GroupCounts["song"]++;
                if (doc.GetField("album_name") != null) {
                    Logger.Log("Found Album "+doc.GetField("album_name").StringValue);
                    GroupCounts["album"]++;
                }
                if (doc.GetField("artist_name") != null) GroupCounts["artist"]++;
            }
            Logger.Log("Done creating initial group counts:");
            foreach (var key in GroupCounts.Keys)
            {
                Logger.Log("\t"+key + " -> "+GroupCounts[key]);
            }


        }

        /// <summary>
        /// Opens the long-lived writer on the existing main index; create is false, so
        /// CreateIndexers must have run. It then takes a near-real-time reader from that writer.
        /// The reader and its searcher are a snapshot and do not see later writes until CommitIndex
        /// replaces them.
        /// </summary>
        private void CreateSharedIndexWriter()
        {
            // Make an index writer to create the index
            this.sharedIndexWriter = new IndexWriter(LuceneDirectory, LuceneAnalyzer, false, IndexWriter.MaxFieldLength.UNLIMITED);
            this.sharedIndexWriterReader = this.sharedIndexWriter.GetReader();
            this.sharedIndexWriterSearcher = new IndexSearcher(sharedIndexWriterReader);
            
        }

        /// <summary>
        /// Writes pending changes to disk, then swaps in a new reader and searcher from the writer
        /// so public lookups see those changes. Any reference kept from SharedIndexWriterReader or
        /// SharedIndexWriterSearcher points at a disposed object after this.
        /// </summary>
        public void CommitIndex()
        {
            this.sharedIndexWriter.Commit();
            if (this.sharedIndexWriterReader != null) this.sharedIndexWriterReader.Dispose();
            this.sharedIndexWriterReader = this.sharedIndexWriter.GetReader();
            if (this.sharedIndexWriterSearcher != null) this.sharedIndexWriterSearcher.Dispose();
            this.sharedIndexWriterSearcher = new IndexSearcher(sharedIndexWriterReader);
        }

        /// <summary>
        /// Replaced only by CreateSharedIndexWriter and CommitIndex, and torn down by the rebuild
        /// in MigrateFromXML.
        /// </summary>
        private Lucene.Net.Index.IndexWriter sharedIndexWriter;
        private Lucene.Net.Search.IndexSearcher sharedIndexWriterSearcher;
        private Lucene.Net.Index.IndexReader sharedIndexWriterReader;


        public IndexWriter SharedIndexWriter
        {
            get
            {
                return sharedIndexWriter;
            }
        }

        public IndexReader SharedIndexWriterReader
        {
            get
            {
                return sharedIndexWriterReader;
            }
        }

        public IndexSearcher SharedIndexWriterSearcher
        {
            get
            {
                return sharedIndexWriterSearcher;
            }
        }

        /// <summary>
        /// Turns a stored track document back into a MediaItem. Only stored fields come back, so
        /// the lowercase _na copies are never read. A missing number field converts to 0, while a
        /// missing or malformed guid makes Guid.Parse throw. MediaClientID is not stored in the
        /// document and is taken from the controller.
        /// </summary>
        public MediaItem MediaItemFromLucene(Document doc)
        {
            MediaItem mediaitem = new MediaItem();

            mediaitem.Album = doc.Get("album");
            mediaitem.ContributingArtists = doc.Get("artist");
            mediaitem.FileName = doc.Get("filename");
            mediaitem.ID = Guid.Parse(doc.Get("guid"));
            mediaitem.Genre = doc.Get("genre");
            mediaitem.CheckSum = doc.Get("checksum");
            mediaitem.DiscNumber = Convert.ToInt32(doc.Get("discnumber"));
            mediaitem.TrackNumber = Convert.ToInt32(doc.Get("tracknumber"));
            mediaitem.Title = doc.Get("song");
            mediaitem.MediaClientID = MediaClientController.GetGuidAsGuid();
            // A missing date is read as now. DateTools strings use the yyyyMMddHHmmss form, at the
            // second resolution used when writing.
            if (doc.Get("dateindexed") == null)
            {
                mediaitem.Indexed = DateTime.Now;
            }
            else
            {
                mediaitem.Indexed = DateTools.StringToDate(doc.Get("dateindexed"));
            }

            // Any date before year 2 becomes tick 0 marked as UTC, the same value
            // UpdateGroupFirstTracks gives a group with no date.
            if (mediaitem.Indexed < new DateTime(2, 1, 1))
            {
                mediaitem.Indexed = new DateTime(0, DateTimeKind.Utc);
            }

            // Only the exact string "true" counts; an absent or different value means false.
            if(doc.Get("hidden")==null)
            {
                mediaitem.Hidden = false;
            }
            else
            {
                mediaitem.Hidden = doc.Get("hidden") == "true";
            }

            if(doc.Get("is_audiobook")==null)
            {
                mediaitem.IsAudioBook = false;
            }
            else
            {
                mediaitem.IsAudioBook = doc.Get("is_audiobook") == "true";
            }

			mediaitem.Codec = doc.Get("codec");
			mediaitem.Duration = Convert.ToInt32(doc.Get("duration"));
			
			return mediaitem;

        }

        /// <summary>
        /// Guards the shared searcher during lookups. GetMediaItem(string) takes this lock, and
        /// other callers can lock the same object through SharedIndexSearcherLock.
        /// </summary>
        private object _sharedIndexSearcherLock = new object();
        public object SharedIndexSearcherLock
        {
            get
            {
                return _sharedIndexSearcherLock;
            }
        }

        /// <summary>
        /// Exact lookup by id through the shared searcher, so it sees the index as of the last
        /// CommitIndex. The guid field is NOT_ANALYZED, so the term must equal the stored
        /// Guid.ToString() text exactly. Returns the first hit, or null when there is none or the
        /// search throws.
        /// </summary>
        public MediaItem GetMediaItem(Guid guid)
        {
            try
            {

                TermQuery tq = new TermQuery(new Term("guid", guid.ToString()));
                    var result = this.SharedIndexWriterSearcher.Search(tq, 1);
                    if (result.TotalHits > 0)
                    {
                        var doc = this.SharedIndexWriterSearcher.Doc(result.ScoreDocs[0].Doc);
                        return MediaItemFromLucene(doc);
                    }

            }
            catch (Exception ex)
            {
                Logger.Log("Cannot get media item 0 " + ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Same as the Guid overload, but matched on the full, case-sensitive filename string and
        /// run under SharedIndexSearcherLock. A null filename throws inside the try and yields
        /// null.
        /// </summary>
        public MediaItem GetMediaItem(string filename)
        {
            try
            {
                lock (SharedIndexSearcherLock)
                {
                    TermQuery tq = new TermQuery(new Term("filename", filename.ToString()));
                    var result = this.SharedIndexWriterSearcher.Search(tq, 1);
                    if (result.TotalHits > 0)
                    {
                        var doc = this.SharedIndexWriterSearcher.Doc(result.ScoreDocs[0].Doc);
                        return MediaItemFromLucene(doc);
                    }

                }
            }
            catch (Exception ex)
            {
                Logger.Log("Cannot get media item 0 " + ex.ToString());
            }
            return null;
        }

        #region Playlist Indexer


        /// <summary>
        /// Adds one playlist document to the in-memory playlist index. When w is null, a private
        /// writer is opened here and disposed afterwards, and disposing it commits. A writer passed
        /// in stays open, and the caller must commit or dispose it. Errors are logged, not thrown.
        /// </summary>
        public void AddPlaylistToLucene(Playlist playlist, IndexWriter w)
        {
            bool disposewriter = false;
          
            try
            {
                // The caller's writer has to be used when it holds one, because the directory's
                // write lock allows only one open writer and opening a second here would fail.
                if (w==null)
                {
                    w = new IndexWriter(LuceneDirectoryPlaylist, LuceneAnalyzer, false, IndexWriter.MaxFieldLength.UNLIMITED);
                    disposewriter = true;
                }

                this.InitializeLucenePlaylist();    

       
                // Fills the shared stub. The name is ANALYZED for word search; the guid is stored
                // exact, for deletes by id.
                this.LucenePlaylistDocumentStub.GetField("name").SetValue(PreProcessTextForLucene(playlist.Name));
                this.LucenePlaylistDocumentStub.GetField("guid").SetValue(playlist.ID.ToString());

              
                w.AddDocument(this.LucenePlaylistDocumentStub);
                


            }
            catch(Exception ex)
            {
                Logger.Log("Error - "+ex.ToString());
            }
            finally
            {
                // Only a writer opened here is disposed. If its constructor threw, disposewriter
                // is still false and nothing is disposed.
                if(disposewriter)
                {
                    w.Dispose();
                }
            }
        }
        #endregion

        #region Watch Folder Indexer


        /// <summary>
        /// Same pattern as AddPlaylistToLucene, on the watch folder index, using the folder's Label
        /// as its name.
        /// </summary>
        public void AddWatchFolderToLucene(WatchFolder watchFolder, IndexWriter w)
        {
            bool disposewriter = false;

            try
            {
                if (w == null)
                {
                    w = new IndexWriter(LuceneDirectoryWatchFolder, LuceneAnalyzer, false, IndexWriter.MaxFieldLength.UNLIMITED);
                    disposewriter = true;
                }

                this.InitializeLuceneWatchFolder();


                this.LuceneWatchFolderDocumentStub.GetField("name").SetValue(PreProcessTextForLucene(watchFolder.Label));
                this.LuceneWatchFolderDocumentStub.GetField("guid").SetValue(watchFolder.Guid.ToString());


                w.AddDocument(this.LuceneWatchFolderDocumentStub);


            }
            catch (Exception ex)
            {
                Logger.Log("Error - " + ex.ToString());
            }
            finally
            {
                if (disposewriter)
                {
                    w.Dispose();
                }
            }
        }
        #endregion
        /// <summary>
        /// Maps null to an empty string so field values and group keys are never null; other text
        /// passes through unchanged. As a result, tracks with no album or artist are grouped under
        /// the empty name.
        /// </summary>
        public string PreProcessTextForLucene(string input)
        {
            if (input == null) return "";
          return input;
        }

		//StandardAnalyzer is stopping '&' from being added as a delimiter.
		public string PreProcessTextForLuceneQuery(string input)
		{
			// Escapes these three characters with a backslash for Lucene query syntax; for example
			// "AC-DC" becomes "AC\-DC". Other special characters pass through as they are.
			if (input == null) return "";
			input = input.Replace("&", "\\&");
			input = input.Replace("+", "\\+");
			input = input.Replace("-", "\\-");
			return input;
		}


		/// <summary>
		/// Indexes one track through the shared writer and adds it to its album and artist groups.
		/// The lock on this object serializes calls, because the track and group stubs are shared.
		/// The change reaches the shared searcher only after CommitIndex. Exceptions are logged and
		/// not rethrown, and steps already done before a failure stay in the writer.
		/// </summary>
		public void AddMediaItemToLucene(MediaItem mi)
        {
            lock (this)
            {
                bool debug = DynamicConfigurationManager.DynamicConfiguration.VerboseLogging;
                if(debug)
                {
                    Logger.Log("IN");
                }

                try
                {

                    if (debug)
                    {
                        Logger.Log("InitializeLucene IN");
                    }
                    this.InitializeLucene();
                    if (debug)
                    {
                        Logger.Log("InitializeLucene OUT");
                    }
                    // Each text value goes in twice: an ANALYZED field for word search, and a
                    // lowercase NOT_ANALYZED _na copy for exact, case-insensitive matching.
                    this.LuceneDocumentStub.GetField("album").SetValue(PreProcessTextForLucene(mi.Album));
                    this.LuceneDocumentStub.GetField("album_na").SetValue(PreProcessTextForLucene(mi.Album).ToLower());
                    
                    this.LuceneDocumentStub.GetField("song").SetValue(PreProcessTextForLucene(mi.Title));
                    this.LuceneDocumentStub.GetField("song_na").SetValue(PreProcessTextForLucene(mi.Title).ToLower());
                    
                    this.LuceneDocumentStub.GetField("artist").SetValue(PreProcessTextForLucene(mi.ContributingArtists));
                    this.LuceneDocumentStub.GetField("artist_na").SetValue(PreProcessTextForLucene(mi.ContributingArtists).ToLower());
                    
                    this.LuceneDocumentStub.GetField("genre").SetValue(PreProcessTextForLucene(mi.Genre));
                    this.LuceneDocumentStub.GetField("genre_na").SetValue(PreProcessTextForLucene(mi.Genre).ToLower());
                    
                    this.LuceneDocumentStub.GetField("filename").SetValue(PreProcessTextForLucene(mi.FileName));
                    this.LuceneDocumentStub.GetField("checksum").SetValue(PreProcessTextForLucene(mi.CheckSum));
                    this.LuceneDocumentStub.GetField("guid").SetValue(mi.ID.ToString());
                    this.LuceneDocumentStub.GetField("discnumber").SetValue(mi.DiscNumber.ToString());
                    this.LuceneDocumentStub.GetField("tracknumber").SetValue(mi.TrackNumber.ToString());
                    // Stamps the time of indexing, which UpdateGroupFirstTracks compares with a
                    // group's own stamp.
                    this.LuceneDocumentStub.GetField("dateindexed").SetValue(DateTools.DateToString(DateTime.Now, DateTools.Resolution.SECOND));

                    // Codec is read with ToString, so a null Codec throws here and the catch logs
                    // it before the document is added.
                    this.LuceneDocumentStub.GetField("codec").SetValue(mi.Codec.ToString());
                    this.LuceneDocumentStub.GetField("duration").SetValue(mi.Duration.ToString());

                    if (debug)
                    {
                        Logger.Log("AddDocuent IN");
                    }
                    this.SharedIndexWriter.AddDocument(this.LuceneDocumentStub);
                    if (debug)
                    {
                        Logger.Log("AddDocuent OUT");
                    }
                    
                



                    // The song count is created at 1 if missing, unlike the album and artist
                    // counts, which must already exist.
                    if (!GroupCounts.ContainsKey("song")) GroupCounts.Add("song", 1);
                    else GroupCounts["song"]++;

                    // A track counts as an audiobook if its file name ends in .m4b in any case, or
                    // if its genre equals one of the configured audiobook genres ignoring case;
                    // for example, genre "audiobook" matches a configured "Audiobook". The flag
                    // affects only the album group, and only when this track creates that group.
                    bool isaudiobook = false;
                    if(mi.FileName!=null && mi.FileName.ToLower().EndsWith(".m4b"))
                    {
                        isaudiobook = true;
                    }
                    if(mi.Genre!=null && mi.Genre!="")
                    {
                        List<string> audiobookgenres = DynamicConfigurationManager.DynamicConfiguration.AudioBookGenres.ToList<string>();
                        if (audiobookgenres.FindIndex(x => x.Equals(mi.Genre, StringComparison.OrdinalIgnoreCase)) != -1)
                        {
                            isaudiobook = true;
                        }
                    }
                    
                    if (debug)
                    {
                        Logger.Log("CreateIndexSearcher IN");
                    }
                    
                    
                    if (debug)
                    {
                        Logger.Log("CreateIndexSearcher OUT");
                    }


                    if (debug)
                    {
                        Logger.Log("AddMediaToLuceneGroup - Album IN");
                    }
                    // Groups are keyed by lowercase name, so tracks whose album is "Blue" or
                    // "blue" share one album group.
                    AddMediaItemToLuceneGroup("album", PreProcessTextForLucene(mi.Album), isaudiobook, mi.ID);
                    if (debug)
                    {
                        Logger.Log("AddMediaToLuceneGroup - Album OUT");
                    }

                    if (debug)
                    {
                        Logger.Log("AddMediaToLuceneGroup - Artist IN");
                    }
                    // Artist groups are never flagged as audiobooks. ContributingArtists is used
                    // as one string, so each different combination of artists forms a separate
                    // group.
                    AddMediaItemToLuceneGroup("artist", PreProcessTextForLucene(mi.ContributingArtists), false, mi.ID);
                    if (debug)
                    {
                        Logger.Log("AddMediaToLuceneGroup - Artist OUT");
                    }

                    if (debug)
                    {
                        Logger.Log("OUT");
                    }

                }
                catch (Exception ex)
                {
                    Logger.Log("Error - " + ex.ToString());
                }

            }
        }

        /// <summary>
        /// Copies stored values from a loaded document into a freshly built one with the same
        /// layout. Only fields that already exist in docNew receive values, so anything docOld has
        /// beyond that layout, such as hidden or is_audiobook, is dropped. Each _na field is
        /// rebuilt as the lowercase of its base field rather than copied, and fields of docNew with
        /// no counterpart keep their empty value.
        /// </summary>
        private void CopyDocument(Document docOld, Document docNew)
        {
            var fields = docNew.GetFields();
            foreach(Field f in docOld.GetFields())
            {
                if(!f.Name.EndsWith("_na", StringComparison.InvariantCultureIgnoreCase))
                {
                    foreach(Field f2 in fields)
                    {
                        if(f2.Name==f.Name)
                        {
                            f2.SetValue(f.StringValue);
                        }
                        if(f2.Name==f.Name+"_na")
                        {
                            f2.SetValue(f.StringValue.ToLower());
                        }
                    }
                   

                }
            }
        }


        /// <summary>
        /// Rewrites a track with or without the hidden field and moves it out of, or back into, its
        /// album and artist groups, so group counts leave hidden tracks out. The lookup uses a
        /// fresh near-real-time reader and sees uncommitted adds; the result reaches the shared
        /// searcher only after CommitIndex. Only the first document with the guid is read, and
        /// errors are logged.
        /// </summary>
        public void HideUnhideMediaItem(bool hide, Guid mediaitemid)
        {

            // The using disposes only this near-real-time reader; the shared reader is left alone.
            using (var reader = this.SharedIndexWriter.GetReader())
            {
               
                try
                {

                  
                    var term = new Term("guid", mediaitemid.ToString());
          
                    var itemdocs = reader.TermDocs(term);

                    if (itemdocs.Next())
                    {
                        var doc = reader.Document(itemdocs.Doc);

                       // Group counts are adjusted below only while visibilityChanges stays true. When
                       // hiding, it becomes false if the track is hidden already. When
                       // unhiding, it becomes false only if "hidden" is absent.
                       var visibilityChanges = true;
                       var field = doc.GetField("hidden");
                       if(hide)
                            {
                            if(field!=null)
                                {

                                    if(field.StringValue=="true")
                                    {
                                        visibilityChanges = false;
                                    }
                                }
                            }
                            else
                            {
                            if(field==null)
                                {
                                    visibilityChanges = false;
                                }
                            }

                        // A new document with the default layout. CopyDocument drops the hidden
                        // field, so when unhiding, leaving it out is what clears the flag.
                        var newdoc = new Document();


                        this.AddDefaultFields(newdoc);
                        this.CopyDocument(doc, newdoc);

                        if(hide)
                        {
                            newdoc.Add(new Field("hidden", "true", Field.Store.YES, Field.Index.NOT_ANALYZED_NO_NORMS));
                        }

                        // UpdateDocument deletes every document with this guid and adds the
                        // rebuilt one in its place.
                        this.SharedIndexWriter.UpdateDocument(new Term("guid", doc.GetField("guid").StringValue), newdoc);


                        if(visibilityChanges)
                        {
                            if(hide)
                            {
                               DeleteMediaItemFromLuceneGroup("album",doc.GetField("album").StringValue);
                                DeleteMediaItemFromLuceneGroup("artist",doc.GetField("artist").StringValue);
                            }
                            else
                            {
                                // On unhide, the album group's audiobook flag comes only from the
                                // .m4b extension.
                                bool isaudiobook = false;
                                if(doc.GetField("filename")!=null)
                                {
                                    var filename = doc.GetField("filename").StringValue;
                                    if(filename!=null && filename.ToLower().EndsWith(".m4b"))
                                    {
                                        isaudiobook = true;
                                    }
                                }
                                AddMediaItemToLuceneGroup("album",doc.GetField("album").StringValue,isaudiobook,mediaitemid);
                                AddMediaItemToLuceneGroup("artist",doc.GetField("artist").StringValue,false,mediaitemid);
                            }
                        }
                    }
                   
                   
                }
               
                catch (Exception ex)
                {
                    Logger.Log("Cannot get media item 0 " + ex.ToString());
                }

            }


        }

        /// <summary>
        /// Sets or clears is_audiobook on the album group whose album_guid equals album_id.
        /// </summary>
        public void MarkUnMarkAudioBook(Guid album_id, bool set)
        {
            MarkUnMarkProperty("album", "album_guid", album_id, "is_audiobook", set);
        }

        /// <summary>
        /// Rewrites the first document whose key field equals id, using the group layout for
        /// prefix, with the field named by property set to "true" or left out. CopyDocument keeps
        /// only layout fields, so clearing works by omission, and any other extra field on that
        /// document is dropped too. For example, ("album", "album_guid", id, "is_audiobook", false)
        /// yields the album group without is_audiobook. If nothing matches, nothing changes.
        /// </summary>
        public void MarkUnMarkProperty(string prefix, string key, Guid id, string property, bool set)
        {

            try
            {

                Term term = new Term(key, id.ToString());
                using (var reader = this.SharedIndexWriter.GetReader())
                {
                    var itemdocs = reader.TermDocs(term);

                    if (itemdocs.Next())
                    {
                        var doc = reader.Document(itemdocs.Doc);
                        var field = doc.GetField(property);

                        var newdoc = new Document();

                        this.AddGroupFields(prefix, newdoc);
                        this.CopyDocument(doc, newdoc);

                        if (set)
                        {
                            newdoc.Add(new Field(property, "true", Field.Store.YES, Field.Index.NOT_ANALYZED_NO_NORMS));
                           
                        }
                        // The replacement is keyed by the key value read back from the stored
                        // document, which equals id.ToString() for the matched term.
                        this.SharedIndexWriter.UpdateDocument(new Term(key, doc.GetField(key).StringValue), newdoc);

                      
                    }

                }
            }
            
            catch (Exception ex)
                {
                    Logger.Log("Cannot set property for "+key+" = "+id.ToString()+" - "+property+": " + ex.ToString());
                }
            
        }

        /// <summary>
        /// Adds one track to the album or artist group named fieldvalue, matched on the lowercase
        /// _name_na key. The fresh near-real-time reader finds a group added earlier in the same
        /// uncommitted batch, so the group is not duplicated. An existing group has _trackcount
        /// raised by one; otherwise a new group is written from the shared stub with count 1 and
        /// this track as its first track. A null fieldvalue throws at ToLower.
        /// </summary>
        public void AddMediaItemToLuceneGroup(string prefix, string fieldvalue, bool isAudioBook, Guid firstmediaitemid)
        {
            using (var reader = this.SharedIndexWriter.GetReader())
            {
                Term term = new Term(prefix + "_name_na", PreProcessTextForLucene(fieldvalue.ToLower()));
                var groupdocs = reader.TermDocs(term);
                

                Document doc;
                int count;
                // Check for existing group
                if (groupdocs.Next())
                {
                    // For a group stored with _trackcount "2", the next track writes "3".
                    // isAudioBook is ignored on this path, so only the track that creates a group
                    // decides whether it is flagged.
                    doc = reader.Document(groupdocs.Doc);
                    count = Convert.ToInt32(doc.GetField(prefix + "_trackcount").StringValue) + 1;
                    doc.GetField(prefix + "_trackcount").SetValue(count.ToString());
                    // The loaded document holds every group field because AddGroupFields stores
                    // them all, so it can be written back whole.
                    this.SharedIndexWriter.UpdateDocument(new Term(prefix + "_guid", doc.GetField(prefix + "_guid").StringValue), doc);
                    return;
                }

                // This is a new group, lets add the doc stub and add it.
                doc = (prefix == "album") ? this.LuceneAlbumStub : this.LuceneArtistStub;
                // Each new group gets a fresh random id, which later updates and deletes use as
                // the key.
                var guid = Guid.NewGuid();
                doc.GetField(prefix + "_guid").SetValue(guid.ToString());
                doc.GetField(prefix + "_name").SetValue(PreProcessTextForLucene(fieldvalue));
                doc.GetField(prefix + "_name_na").SetValue(PreProcessTextForLucene(fieldvalue).ToLower());


                doc.GetField(prefix + "_firstguid").SetValue(firstmediaitemid.ToString());
                doc.GetField(prefix + "_trackcount").SetValue("1");
                doc.GetField(prefix + "_dateindexed").SetValue(DateTools.DateToString(DateTime.Now, DateTools.Resolution.SECOND));

                // The flag is added to the shared stub only for this write and removed right
                // after, so the next group built from the same stub does not inherit it.
                if (isAudioBook) doc.Add(new Field("is_audiobook", "true", Field.Store.YES, Field.Index.NOT_ANALYZED_NO_NORMS));
                
                this.SharedIndexWriter.AddDocument(doc);

                if (isAudioBook) doc.RemoveField("is_audiobook");

                // Raised only when a group is created; DeleteMediaItemFromLuceneGroup lowers it
                // when a group is deleted.
                GroupCounts[prefix]++;

            }
        }

     

        /// <summary>
        /// Removes one track from a group. A count of 1 deletes the group document and lowers
        /// GroupCounts[prefix]; a higher count is decremented, for example "3" becomes "2". A name
        /// with no group does nothing.
        /// </summary>
        public void DeleteMediaItemFromLuceneGroup(string prefix, string fieldvalue)
        {
            using (var reader =this.SharedIndexWriter.GetReader())
            {
                Term term = new Term(prefix + "_name_na", PreProcessTextForLucene(fieldvalue.ToLower()));
                var groupdocs = reader.TermDocs(term);
              


                Document doc;

                int count;

                if (groupdocs.Next()) {
                    doc = reader.Document(groupdocs.Doc);
                    count = Convert.ToInt32(doc.GetField(prefix + "_trackcount").StringValue);
                    // If there is only 1 item left in the group, then delete the group
                    if (count == 1) {
                        this.SharedIndexWriter.DeleteDocuments(new Term(prefix + "_guid", doc.GetField(prefix + "_guid").StringValue));
                        GroupCounts[prefix]--;
                        
                        return;
                    }

                    count--;
                    doc.GetField(prefix + "_trackcount").SetValue(count.ToString());
                    this.SharedIndexWriter.UpdateDocument(new Term(prefix + "_guid", doc.GetField(prefix + "_guid").StringValue), doc);
                }


            }
        }



        #region Group first track manager
        /// <summary>
        /// Checks every group document of kind groupname and repoints its _firstguid when that
        /// track no longer resolves, or was indexed after the group was stamped. The replacement is
        /// the first item the service agent returns for the group's lowercase name, and the group
        /// is restamped with now. Returns true if any group changed. Track state comes from
        /// GetMediaItem, so it is as of the last CommitIndex, and any exception stops the whole
        /// scan and is logged.
        /// </summary>
        public bool UpdateGroupFirstTracks(string groupname)
        {

            Logger.Log("IN");
            bool result = false;
            try
            {
                this.InitializeLucene();
                using (var reader = this.SharedIndexWriter.GetReader())
                {
                    for (int i = 0; i < reader.MaxDoc; i++)
                    {
                        if (reader.IsDeleted(i)) continue;

                        Document doc = reader.Document(i);
                    
                        // Only group documents carry _firstguid, so tracks and the other group
                        // kind are skipped.
                        if (doc.GetField(groupname + "_firstguid") != null) {


                            string item_guid = doc.GetField(groupname+"_firstguid").StringValue;


                            DateTime indexed= DateTime.Now;
                            MediaItem firstTrack = this.GetMediaItem(Guid.Parse(item_guid));

                            // A group with no stamp gets tick 0, so any track found compares as
                            // newer and the group is repointed.
                            if(doc.Get(groupname+"_dateindexed")==null)
                            {
                                indexed = new DateTime(0, DateTimeKind.Utc);
                            }
                            else
                            {
                                indexed = DateTools.StringToDate(doc.Get(groupname + "_dateindexed"));
                            }
                           
                            // For example, a group stamped at time T whose first track was
                            // re-indexed five minutes after T is older than its track and is
                            // repointed. After the restamp with now, the same track no longer
                            // triggers a change.
                            if (firstTrack == null || firstTrack.Indexed> indexed)
                            {
                              
                                var query_name_na = doc.GetField(groupname + "_name_na").StringValue;
                                Logger.Log("Cannot find first track for group " + groupname + " "+query_name_na);
                          
                                // The group name plus "s" names the query, for example "album"
                                // becomes "albums". A group with no items left is skipped.
                                var groupItems = Program.ServiceAgent.GetQueryItems(groupname + 's', query_name_na);
                                if (groupItems.Count == 0) continue;
                                Guid replacementId = groupItems[0].ID;

                                Logger.Log("Replacing first track for group " + groupname + " " +query_name_na+ " with "+replacementId.ToString());
                  
                                doc.GetField(groupname + "_firstguid").SetValue(replacementId.ToString());
                                // Groups built by AddGroupFields always have the stamp field; a
                                // document without it gets the field added instead of set.
                                if(doc.Get(groupname + "_dateindexed")!=null)
                                {
                                    doc.GetField(groupname + "_dateindexed").SetValue(DateTools.DateToString(DateTime.Now, DateTools.Resolution.SECOND));
                                }
                                else
                                {
                                    doc.Add(new Field(groupname+"_dateindexed", DateTools.DateToString(DateTime.Now, DateTools.Resolution.SECOND), Field.Store.YES, Field.Index.NOT_ANALYZED));
                                }
                                // Keyed by the group's own _guid, so only this group document is
                                // replaced.
                                this.SharedIndexWriter.UpdateDocument(new Term(groupname + "_guid", doc.GetField(groupname + "_guid").StringValue), doc);
                                result = true;
                            }


                        }
                    }


                }


            }
            catch (Exception ex)
            {
                Logger.Log("Error - " + ex.ToString());
            }

            Logger.Log("OUT");

            return result;


        }


        #endregion
        #region Media Indexer

       

        /// <summary>
        /// Layout of a track document. ANALYZED fields are tokenized for word search. The _na
        /// fields are NOT_ANALYZED lowercase copies that are indexed but not stored, so they cannot
        /// be read back and CopyDocument rebuilds them. The remaining fields are stored as exact
        /// values, and every field starts empty until filled.
        /// </summary>
        private void AddDefaultFields(Document doc)
        {
            
            doc.Add(new Field("album", "", Field.Store.YES, Field.Index.ANALYZED));
            doc.Add(new Field("album_na", "", Field.Store.NO, Field.Index.NOT_ANALYZED));
          
            doc.Add(new Field("song", "", Field.Store.YES, Field.Index.ANALYZED));
            doc.Add(new Field("song_na", "", Field.Store.NO, Field.Index.NOT_ANALYZED));
          
            doc.Add(new Field("artist", "", Field.Store.YES, Field.Index.ANALYZED));
            doc.Add(new Field("artist_na", "", Field.Store.NO, Field.Index.NOT_ANALYZED));
           
            doc.Add(new Field("genre", "", Field.Store.YES, Field.Index.ANALYZED));
            doc.Add(new Field("genre_na", "", Field.Store.NO, Field.Index.NOT_ANALYZED));
            
            doc.Add(new Field("filename", "", Field.Store.YES, Field.Index.NOT_ANALYZED));
            doc.Add(new Field("checksum", "", Field.Store.YES, Field.Index.NOT_ANALYZED));
            doc.Add(new Field("guid", "", Field.Store.YES, Field.Index.NOT_ANALYZED));
            doc.Add(new Field("discnumber", "", Field.Store.YES, Field.Index.NOT_ANALYZED));
            doc.Add(new Field("tracknumber", "", Field.Store.YES, Field.Index.NOT_ANALYZED));
           
            doc.Add(new Field("dateindexed", "", Field.Store.YES, Field.Index.NOT_ANALYZED));


			doc.Add(new Field("codec", "", Field.Store.YES, Field.Index.NOT_ANALYZED));
			doc.Add(new Field("duration","", Field.Store.YES, Field.Index.NOT_ANALYZED));
        }

        /// <summary>
        /// Layout of an album or artist group document. Unlike on tracks, _name_na is stored, so
        /// the lowercase key can be read back. _trackcount holds the number of visible tracks as
        /// text.
        /// </summary>
        private void AddGroupFields(string prefix, Document doc)
        {

            doc.Add(new Field(prefix + "_guid", "", Field.Store.YES, Field.Index.NOT_ANALYZED));

            doc.Add(new Field(prefix + "_name", "", Field.Store.YES, Field.Index.ANALYZED));
            doc.Add(new Field(prefix + "_name_na", "", Field.Store.YES, Field.Index.NOT_ANALYZED));
            doc.Add(new Field(prefix + "_trackcount", "", Field.Store.YES, Field.Index.NOT_ANALYZED));
            doc.Add(new Field(prefix + "_firstguid", "", Field.Store.YES, Field.Index.NOT_ANALYZED));
            doc.Add(new Field(prefix + "_dateindexed", "", Field.Store.YES, Field.Index.NOT_ANALYZED));

        }

        /// <summary>
        /// Builds the track, album and artist stubs once. The null check on LuceneDocumentStub
        /// makes repeated calls cheap and leaves existing stubs as they are.
        /// </summary>
        private void InitializeLucene()
        {
            if (LuceneDocumentStub == null)
            {
                // Init the document

                LuceneDocumentStub = new Document();


                AddDefaultFields(LuceneDocumentStub);


                LuceneAlbumStub = new Document();
                AddGroupFields("album", LuceneAlbumStub);

                LuceneArtistStub = new Document();
                AddGroupFields("artist", LuceneArtistStub);
             
            }
        }

        /// <summary>
        /// The constant type value lets a single term match every playlist document.
        /// </summary>
        private void InitializeLucenePlaylist()
        {
            if (LucenePlaylistDocumentStub == null)
            {

                LucenePlaylistDocumentStub = new Document();

                LucenePlaylistDocumentStub.Add(new Field("name", "", Field.Store.YES, Field.Index.ANALYZED));
                LucenePlaylistDocumentStub.Add(new Field("guid", "", Field.Store.YES, Field.Index.NOT_ANALYZED));
                LucenePlaylistDocumentStub.Add(new Field("type", "playlist", Field.Store.YES, Field.Index.NOT_ANALYZED));

            }
        }

        /// <summary>
        /// The type value "watchfolder" is the term DeleteWatchFoldersFromLucene deletes by.
        /// </summary>
        private void InitializeLuceneWatchFolder()
        {
            if (LuceneWatchFolderDocumentStub == null)
            {

                LuceneWatchFolderDocumentStub = new Document();

                LuceneWatchFolderDocumentStub.Add(new Field("name", "", Field.Store.YES, Field.Index.ANALYZED));
                LuceneWatchFolderDocumentStub.Add(new Field("guid", "", Field.Store.YES, Field.Index.NOT_ANALYZED));
                LuceneWatchFolderDocumentStub.Add(new Field("type", "watchfolder", Field.Store.YES, Field.Index.NOT_ANALYZED));

            }
        }

        /// <summary>
        /// Counts of track documents (song), album group documents and artist group documents. The
        /// add, hide, unhide and delete methods keep them in step, and Initialize rebuilds them by
        /// counting. The album and artist keys must exist before those methods run.
        /// </summary>
        public Dictionary<string, int> GroupCounts = new Dictionary<string, int>();

        /// <summary>
        /// Shared stubs for new album and artist groups, built by InitializeLucene and refilled by
        /// AddMediaItemToLuceneGroup.
        /// </summary>
        Document LuceneAlbumStub;
        Document LuceneArtistStub;
       
        /// <summary>
        /// Deletes the track by guid and takes it out of its groups using the album and artist
        /// values on mi, so those must match what the track was indexed with. The song count drops
        /// by one whether or not a document matched. Errors are logged.
        /// </summary>
        public void DeleteMediaItemFromLucene(MediaItem mi)
        {

            try
            {

                InitializeLucene();


                this.SharedIndexWriter.DeleteDocuments(new Term("guid", mi.ID.ToString()));
                GroupCounts["song"]--;


                // Hiding took a hidden track out of its groups already.
                if (mi.Hidden) return;
                DeleteMediaItemFromLuceneGroup("album", PreProcessTextForLucene(mi.Album));
                DeleteMediaItemFromLuceneGroup("artist", PreProcessTextForLucene(mi.ContributingArtists));


            }

            catch (Exception ex)
            {
                Logger.Log("Error - " + ex.ToString());
            }


        }

        #endregion

        #region Playlist Indexer

        /// <summary>
        /// Removes every playlist document with this guid, following the same writer rules as
        /// AddPlaylistToLucene.
        /// </summary>
        public void DeletePlaylistFromLucene(Guid playlistId, IndexWriter w)
        {

            bool disposewriter = false;
            try
            {
                if (w == null)
                {
                    w = new IndexWriter(LuceneDirectoryPlaylist, LuceneAnalyzer, false, IndexWriter.MaxFieldLength.UNLIMITED);
                    disposewriter = true;
                }

                this.InitializeLucenePlaylist();


                w.DeleteDocuments(new Term("guid", playlistId.ToString()));

            }

            catch (Exception ex)
            {
                Logger.Log("Error - " + ex.ToString());
            }
            finally
            {
                if(disposewriter)
                {
                    w.Dispose();
                }
            }


        }

        #endregion

        #region Watch Folder Indexer

        /// <summary>
        /// Removes every watch folder document with this guid, following the same writer rules as
        /// AddWatchFolderToLucene.
        /// </summary>
        public void DeleteWatchFolderFromLucene(Guid watchFolderId, IndexWriter w)
        {
            bool disposewriter = false;
            try
            {
                if (w == null)
                {
                    w = new IndexWriter(LuceneDirectoryWatchFolder, LuceneAnalyzer, false, IndexWriter.MaxFieldLength.UNLIMITED);
                    disposewriter = true;
                }

                this.InitializeLuceneWatchFolder();


                w.DeleteDocuments(new Term("guid", watchFolderId.ToString()));

            }
            catch (Exception ex)
            {
                Logger.Log("Error - " + ex.ToString());
            }
            finally
            {
                if (disposewriter)
                {
                    w.Dispose();
                }
            }


        }

        /// <summary>
        /// Removes all watch folder documents at once by matching the shared type term. With w left
        /// at null, a private writer is opened and disposed here.
        /// </summary>
        public void DeleteWatchFoldersFromLucene(IndexWriter w = null)
        {

            bool disposewriter = false;
            try
            {
                if (w == null)
                {
                    w = new IndexWriter(LuceneDirectoryWatchFolder, LuceneAnalyzer, false, IndexWriter.MaxFieldLength.UNLIMITED);
                    disposewriter = true;
                }

                this.InitializeLuceneWatchFolder();


                w.DeleteDocuments(new Term("type", "watchfolder"));

             
                
            }
            catch (Exception ex)
            {
                Logger.Log("Error - " + ex.ToString());
            }
            finally
            {
                if (disposewriter)
                {
                    w.Dispose();
                }
            }
        }

 

        #endregion

        /// <summary>
        /// Empties the main index of tracks and both group kinds and commits at once, which also
        /// refreshes the shared reader and searcher. The playlist and watch folder indexes are not
        /// touched. Counts are reset to the three zero keys the other methods expect.
        /// </summary>
        public void DeleteAllFromLucene()
        {

            try
            {
                this.InitializeLucene();

                this.SharedIndexWriter.DeleteAll();
                this.CommitIndex();


                GroupCounts.Clear();
                GroupCounts.Add("album", 0);
                GroupCounts.Add("artist", 0);
                GroupCounts.Add("song", 0);


            }

            catch (Exception ex)
            {
                Logger.Log("Error - " + ex.ToString());
            }


        }



    }
}
