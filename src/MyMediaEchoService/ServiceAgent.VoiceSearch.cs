/*
 * Turns spoken criteria for album, song, artist, genre or audiobook into a query-based playlist by
 * searching the shared Lucene index. Learned substitutions are applied first. A series of
 * progressively looser fuzzy searches then resolves each criterion to the stored value of a real
 * indexed track, with an optional second pass using the English criteria. Those resolved values
 * drive an exact term search that collects track GUIDs. With no criteria at all, up to 500
 * visible, non-audiobook tracks are sampled from the whole index instead. The items are registered
 * in LibraryPlaylistMediaItems, book playlists are tied to a bookmark keyed by a hash of the
 * resolved criteria, and every outcome is saved as PlaylistHistory followed by a hidden
 * RESCAN_PLAYLIST_HISTORY message.
 */
using MyMediaEchoWeb;
using MyMediaEchoWeb.Models;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers;
using Lucene.Net.Search;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MyMediaEchoService
{
    partial class ServiceAgent
    {
        /// <summary>
        /// Returns the new playlist, or null when fuzzy resolution finds no hit or no tracks are
        /// collected. Each EN argument is an alternative English form of its criterion and is used
        /// only in the second language pass. A genre criterion forces shuffle on whatever the
        /// caller passes. The resolved criteria, not the caller's text, decide the final search,
        /// playlist name and search hash.
        /// </summary>
        public Playlist CreatePlaylist(string albumQuery, string albumQueryEN, string songQuery, string songQueryEN, string artistQuery, string artistQueryEN, string genreQuery, string genreQueryEN, string bookQuery, string bookQueryEN, int bookChapterQuery, bool bookResume, bool temporary, string locale, bool shuffle)
        {
            // Holds the spoken criteria, any trained substitution and the resolved values; it is
            // saved on every return path, with Success set to 0 or 1.
            PlaylistHistory history = new PlaylistHistory();

            var playlist = new Playlist();
            playlist.Temporary = temporary;
            // Placeholder that is replaced by a translated name when a resolved criterion or the
            // everything path supplies one.
            playlist.Name = "Query";
            playlist.CreateDate = DateTime.Now;
            playlist.LastUsed = DateTime.Now;
            playlist.MediaClientID = Guid.Parse(MediaClientController.GetGuid());
            playlist.ID = Guid.NewGuid();
            playlist.Type = Playlist.PlaylistType.QueryBased;
            // Set only when the resolved criteria include a book; it later decides whether a
            // bookmark is loaded or created.
            bool isBook = false;


            // The criteria are cleansed before anything else, so substitution matching, the
            // history criteria and the Lucene parser all see the same text.
            albumQuery = CleanseQueryTerm(albumQuery);
            songQuery = CleanseQueryTerm(songQuery);
            genreQuery = CleanseQueryTerm(genreQuery);
            artistQuery = CleanseQueryTerm(artistQuery);
            bookQuery = CleanseQueryTerm(bookQuery);

            albumQueryEN = CleanseQueryTerm(albumQueryEN);
            songQueryEN = CleanseQueryTerm(songQueryEN);
            genreQueryEN = CleanseQueryTerm(genreQueryEN);
            artistQueryEN = CleanseQueryTerm(artistQueryEN);
            bookQueryEN = CleanseQueryTerm(bookQueryEN);

            // History keeps the cleansed spoken criteria from before any substitution replaces
            // them.
            history.CriteriaAlbum = albumQuery;
            history.CriteriaSong = songQuery;
            history.CriteriaGenre = genreQuery;
            history.CriteriaArtist = artistQuery;
            history.CriteriaPlaylist = null;
            history.CriteriaBook = bookQuery;

            // Becomes true once a fuzzy query with a book clause is built, whether or not it
            // returns hits. It is copied to playlist.IsAudioBook, which keeps the random play
            // order sequential.
            bool searchAudioBookFlag = false;

            //We need to grab all the trained substitutions and examine if we need to change the search to something better
            foreach (var iSubstitution in LearnableSubstitutionManager.History())
            {
                //First test that all searchable items in the substitution item match our original query
                //This should NOT include the trained values as these could be NULL

                if (albumQuery != null && (iSubstitution.CriteriaAlbum == null || albumQuery.ToLower() != iSubstitution.CriteriaAlbum.ToLower())) { continue; }
                // The same rule holds for every criterion: a null spoken value is not checked, so
                // a substitution with extra criteria still matches. Example: spoken artist 'abba'
                // with no album matches a substitution whose CriteriaArtist is 'ABBA', whatever
                // its CriteriaAlbum holds.
                if (artistQuery != null && (iSubstitution.CriteriaArtist == null || artistQuery.ToLower() != iSubstitution.CriteriaArtist.ToLower())) { continue; }
                if (genreQuery != null && (iSubstitution.CriteriaGenre == null || genreQuery.ToLower() != iSubstitution.CriteriaGenre.ToLower())) { continue; }
                if (songQuery != null && (iSubstitution.CriteriaSong == null || songQuery.ToLower() != iSubstitution.CriteriaSong.ToLower())) { continue; }
                if (bookQuery != null && (iSubstitution.CriteriaBook == null || bookQuery.ToLower() != iSubstitution.CriteriaBook.ToLower())) { continue; }

                //If this is equal, we skip (should not happen as we check for it in teh controller however - where no positives replacements are possible, we skip
                if (albumQuery == null && artistQuery == null && genreQuery == null && songQuery == null && bookQuery == null)
                {
                    continue;
                }

                Logger.Log("Found a LearnableSubstitution of guid - " + iSubstitution.ID);

                //OK - we have one, lets do the substitution (as long as it is not NULL)

                history.TrainedAlbum = iSubstitution.TrainedAlbum == "" ? null : iSubstitution.TrainedAlbum;
                // Empty trained values become null, which removes that criterion from the search
                // entirely instead of searching for an empty string.
                history.TrainedArtist = iSubstitution.TrainedArtist == "" ? null : iSubstitution.TrainedArtist;
                history.TrainedGenre = iSubstitution.TrainedGenre == "" ? null : iSubstitution.TrainedGenre;
                history.TrainedSong = iSubstitution.TrainedSong == "" ? null : iSubstitution.TrainedSong;
                history.TrainedBook = iSubstitution.TrainedBook == "" ? null : iSubstitution.TrainedBook;

                history.LearnableSubstitution = iSubstitution.ID;

                // The trained values replace every criterion, including ones the substitution
                // leaves null. The loop does not stop here, so later substitutions are compared
                // against these replaced values, and any further match overrides them again.
                albumQuery = history.TrainedAlbum;
                songQuery = history.TrainedSong;
                artistQuery = history.TrainedArtist;
                genreQuery = history.TrainedGenre;
                bookQuery = history.TrainedBook;
            }

            // Snapshot of the criteria after substitution. Every fuzzy pass restarts from it, and
            // hits are compared with it to detect an exact match. The English pass overwrites it.
            var originalAlbumQuery = albumQuery;
            var originalSongQuery = songQuery;
            var originalArtistQuery = artistQuery;
            var originalGenreQuery = genreQuery;
            var originalBookQuery = bookQuery;

            Logger.Log("Original query: Album = " + (albumQuery == null ? "NULL" : albumQuery) +
                                              " AlbumEN = " + (albumQueryEN == null ? "NULL" : albumQueryEN) +
                                              " Artist = " + (artistQuery == null ? "NULL" : artistQuery) +
                                              " ArtistEN = " + (artistQueryEN == null ? "NULL" : artistQueryEN) +
                                              " Genre = " + (genreQuery == null ? "NULL" : genreQuery) +
                                              " GenreEN = " + (genreQueryEN == null ? "NULL" : genreQueryEN) +
                                              " Song = " + (songQuery == null ? "NULL" : songQuery) +
                                              " SongEN = " + (songQueryEN == null ? "NULL" : songQueryEN) +                                              
                                              " Book = " + (bookQuery == null ? "NULL" : bookQuery) +
                                              " BookEN = " + (bookQueryEN == null ? "NULL" : bookQueryEN) +
                                              " BookChapter = " + (bookChapterQuery));            

            // Whitespace separators for word counting; empty entries are dropped, so 'Jon
            // Spencer' with two spaces still counts as 2 words.
            char[] splitChar = {' ', '\r', '\n'};

            var cleanSearch = false;

            int albumWords = 0;
            int bookWords = 0;
            int artistWords = 0;
            int trackWords = 0;
            int genreWords = 0;

            int maxWords = 0;

            if (albumQuery != null)
            {
                albumWords = albumQuery.Split(splitChar, StringSplitOptions.RemoveEmptyEntries).Length;
            }

            if (bookQuery != null)
            {
                bookWords = bookQuery.Split(splitChar, StringSplitOptions.RemoveEmptyEntries).Length;
            }

            if (artistQuery != null)
            {
                artistWords = artistQuery.Split(splitChar, StringSplitOptions.RemoveEmptyEntries).Length;
            }

            if (songQuery != null)
            {
                trackWords = songQuery.Split(splitChar, StringSplitOptions.RemoveEmptyEntries).Length;
            }

            if (genreQuery != null)
            {
                genreWords = genreQuery.Split(splitChar, StringSplitOptions.RemoveEmptyEntries).Length;
            }

            // Largest word count over album, artist, track and genre; only a value of exactly 2
            // enables the concatenated search in pass 0. Example: artist 'Jon Spencer' (2) and
            // song 'Bellbottoms' (1) give 2.
            maxWords = Math.Max(Math.Max(Math.Max(albumWords, artistWords), trackWords),genreWords);

            // Both term queries are reused as clauses in the fuzzy and the exact queries. The
            // audiobook term either requires or excludes audiobooks.
            TermQuery hiddenQuery = new TermQuery(new Term("hidden", "true")); //hide hidden tracks        
            TermQuery audiobookQuery = new TermQuery(new Lucene.Net.Index.Term("is_audiobook", "true"));

            //We need to do a preliminary fuzzy match here if our searach takes talents or books
            if (albumQuery != null || artistQuery != null || genreQuery != null || songQuery != null || bookQuery != null)
            {
                // Set by the first search that returns any hit. It ends both the pass loop and the
                // language loop, so later, looser passes never run.
                var bAcquired = false;

                // Passes 0 to 2 are a concatenated search, a plain search and a fuzzy search with
                // ~ suffixes. A fourth swap pass is added only for a lone genre or a lone song
                // request.
                var nTestLoops = 3;

                if (genreQuery != null && artistQuery == null && albumQuery == null && songQuery == null && bookQuery == null)
                {
                    //When "Play the genre X" wit no additional information is called, do a final search with a nebulous  query 
                    //highlighting the database match to the request
                    nTestLoops = 4;
                }

                if (genreQuery == null && artistQuery == null && albumQuery == null && songQuery != null && bookQuery == null)
                {
                    //When "Play the song X" wit no additional information is called, do a final search with a nebulous  query 
                    //highlighting the database match to the request
                    nTestLoops = 4;
                }

                // A second pass with the English criteria runs only when some non-empty English
                // value differs from its spoken value, ignoring case. An English value for a
                // criterion with no spoken value does not trigger it.
                int nLanguageLoops = 1;

                if (
                    (albumQueryEN != null && albumQueryEN != "" && albumQuery != null && albumQueryEN.ToLower() != albumQuery.ToLower())
                    ||
                    (songQueryEN != null && songQueryEN != "" && songQuery != null && songQueryEN.ToLower() != songQuery.ToLower())
                    ||
                    (artistQueryEN != null && artistQueryEN != "" && artistQuery != null && artistQueryEN.ToLower() != artistQuery.ToLower())
                    ||
                    (genreQueryEN != null && genreQueryEN != "" && genreQuery != null && genreQueryEN.ToLower() != genreQuery.ToLower())
                    ||
                    (bookQueryEN != null && bookQueryEN != "" && bookQuery != null && bookQueryEN.ToLower() != bookQuery.ToLower())
                    )
                {
                    Logger.Log("We have additional language data therefore we may search twice....");
                    nLanguageLoops = 2;
                }
                                                        

                // Language pass 0 uses the spoken or substituted criteria, pass 1 the English
                // ones.
                for (int nLanguageLoop = 0; nLanguageLoop < nLanguageLoops && !bAcquired; nLanguageLoop++)
                {
                    Logger.Log("Language Loop - " + (nLanguageLoop==0 ? "ORIGINAL" : "TRANSLATED ENGLISH"));

                    if (nLanguageLoop == 1)
                    {
                        // Every criterion is taken from its English argument, so a criterion whose
                        // English value is null or empty is dropped from this pass even when the
                        // spoken one was set.
                        originalAlbumQuery = (albumQueryEN == null || albumQueryEN == "") ? null : albumQueryEN;
                        originalSongQuery = (songQueryEN == null || songQueryEN == "") ? null : songQueryEN;
                        originalArtistQuery = (artistQueryEN == null || artistQueryEN == "") ? null : artistQueryEN;
                        originalGenreQuery = (genreQueryEN == null || genreQueryEN == "") ? null : genreQueryEN;
                        originalBookQuery = (bookQueryEN == null || bookQueryEN == "") ? null : bookQueryEN;
                    }

                    // Within one language pass, the passes run from strictest to loosest and stop
                    // at the first that returns hits.
                    for (int nLoop = 0; nLoop < nTestLoops && !bAcquired; nLoop++)
                    {
                        Logger.Log("Exact loop mode = " + nLoop);

                        var fuzzyTerms = false;
                        var skipLoop = false;

                        // Each pass starts again from the unmodified criteria, undoing any
                        // concatenation or swap from an earlier pass.
                        albumQuery = originalAlbumQuery;
                        songQuery = originalSongQuery;
                        artistQuery = originalArtistQuery;
                        genreQuery = originalGenreQuery;
                        bookQuery = originalBookQuery;

                        switch (nLoop)
                        {
                            case 0:
                                //exact search
                                if (maxWords != 2)
                                {
                                    //we don't bother with an exact search or terms of more or less than 2 words
                                    //since the next phase will take care of this
                                    skipLoop = true;                                
                                }
                                else
                                {
                                    Logger.Log("Concatenating terms...");

                                    //if we are here, we have two words, we join them into one for a stricter search
                                    //like Jon Spencer as JonSpencer
                                    if (albumQuery != null)
                                    {
                                        // All non-null criteria lose their spaces here, not only
                                        // the ones of two words.
                                        albumQuery = originalAlbumQuery.Replace(" ", "");
                                    }
                                    if (songQuery != null)
                                    {
                                        songQuery = originalSongQuery.Replace(" ", "");
                                    }
                                    if (genreQuery != null)
                                    {
                                        genreQuery = originalGenreQuery.Replace(" ", "");
                                    }
                                    if (artistQuery != null)
                                    {
                                        artistQuery = originalArtistQuery.Replace(" ", "");
                                    }                                    
                                    if (bookQuery != null)
                                    {
                                        bookQuery = originalBookQuery.Replace(" ", "");
                                    }
                                }                                
                                fuzzyTerms = false;  
                                break;
                            // Uses the criteria as given, parsed as separate words without fuzzy
                            // markers.
                            case 1:
                                //Fuzzy search
                                fuzzyTerms = false;
                                break;
                            case 2:
                                //Another Fuzzy search, this time with ~ after each term
                                fuzzyTerms = true;
                                break;
                            // Reached only when nTestLoops is 4, that is for a lone genre or a
                            // lone song. The value moves into the artist criterion, so the same
                            // words are looked up as an artist name.
                            case 3:
                                //Another search, this time consider swapping  
                                //some logic like Play the song Jericho will actually bring up a Genre named Jericho
                                if (genreQuery != null)
                                {
                                    Logger.Log("Swapping artist for genre - " + originalGenreQuery);
                                    artistQuery = originalGenreQuery;
                                    genreQuery = null;
                                    fuzzyTerms = false;
                                }
                                else
                                {
                                    Logger.Log("Swapping artist for song - " + originalSongQuery);
                                    artistQuery = originalSongQuery;
                                    songQuery = null;
                                    fuzzyTerms = false;
                                }
                                break;
                        }

                        // A skipped pass builds no query and leaves bAcquired false, so the next
                        // pass runs.
                        if (skipLoop) { continue; }

                        Query albumF = null;
                        Query artistF = null;
                        Query genreF = null;
                        Query songF = null;
                        Query bookF = null;

                        // A trailing space is appended so every word, including the last, is
                        // followed by a space that can become '~ '. Example: 'blue moon' is parsed
                        // as 'blue moon ' normally, or as 'blue~ moon~ ' in pass 2, where ~ makes
                        // each word a fuzzy term. QueryParser joins the words of one field with
                        // its default OR operator.
                        albumF = (albumQuery == null) ? null : new QueryParser(Lucene.Net.Util.Version.LUCENE_30, "album_name", LuceneManager.LuceneAnalyzer).Parse((albumQuery + " ").Replace(" ", fuzzyTerms ? "~ " : " "));
                        artistF = (artistQuery == null) ? null : new QueryParser(Lucene.Net.Util.Version.LUCENE_30, "artist", LuceneManager.LuceneAnalyzer).Parse((artistQuery + " ").Replace(" ", fuzzyTerms ? "~ " : " "));
                        genreF = (genreQuery == null) ? null : new QueryParser(Lucene.Net.Util.Version.LUCENE_30, "genre", LuceneManager.LuceneAnalyzer).Parse((genreQuery + " ").Replace(" ", fuzzyTerms ? "~ " : " "));
                        songF = (songQuery == null) ? null : new QueryParser(Lucene.Net.Util.Version.LUCENE_30, "song", LuceneManager.LuceneAnalyzer).Parse((songQuery + " ").Replace(" ", fuzzyTerms ? "~ " : " "));
                        // Book text is matched against album_name, the same field as albums, and
                        // is narrowed to audiobooks below.
                        bookF = (bookQuery == null) ? null : new QueryParser(Lucene.Net.Util.Version.LUCENE_30, "album_name", LuceneManager.LuceneAnalyzer).Parse((bookQuery + " ").Replace(" ", fuzzyTerms ? "~ " : " "));

                        // Every present criterion is a required clause, so a hit must satisfy all
                        // fields at once.
                        var fuzzyQuery = new BooleanQuery();

                        if (albumF != null)
                        {
                            fuzzyQuery.Add(albumF, Occur.MUST);
                        }
                        if (artistF != null)
                        {
                            fuzzyQuery.Add(artistF, Occur.MUST);
                        }
                        if (genreF != null)
                        {
                            fuzzyQuery.Add(genreF, Occur.MUST);
                        }
                        if (songF != null)
                        {
                            fuzzyQuery.Add(songF, Occur.MUST);
                        }
                        if (bookF != null)
                        {
                            fuzzyQuery.Add(bookF, Occur.MUST);
                        }

                        fuzzyQuery.Add(hiddenQuery, Occur.MUST_NOT); //hide hidden tracks

                        // A book clause restricts the hits to audiobooks; without one, audiobooks
                        // are excluded.
                        if (bookF != null)
                        {
                            fuzzyQuery.Add(audiobookQuery, Occur.MUST);
                            searchAudioBookFlag = true;
                        }
                        else
                        {
                            fuzzyQuery.Add(audiobookQuery, Occur.MUST_NOT);
                        }

                        // Only the ten best hits are examined for an exact match.
                        int nFuzzyResults = 10;
                    
                        // The shared searcher is used only under SharedIndexSearcherLock, here and
                        // in the exact search below.
                        lock (LuceneManager.SharedIndexSearcherLock)
                        {
                            var searcher = LuceneManager.SharedIndexWriterSearcher;
                            {
                                var hits = searcher.Search(fuzzyQuery, nFuzzyResults).ScoreDocs;
                                                                
                                if (hits.Length != 0)
                                {
                                    bAcquired = true;

                                    // Walks the hits from lowest to highest score, overwriting
                                    // each non-null criterion with that hit's stored value. A hit
                                    // equal to the original text stops the walk. Otherwise the
                                    // walk ends at index 0 and leaves the best hit's values.
                                    // Example: for 'beatles' with hits 'The Beatles' (0) and
                                    // 'Beatles Tribute' (1), neither is exact, so 'The Beatles' is
                                    // kept.
                                    for (int i = (hits.Length -1); i >= 0; i--)
                                    {
                                        var doc = searcher.Doc(hits[i].Doc);

                                        // Document.Get returns null for an absent stored field,
                                        // which turns that criterion off for the remaining hits
                                        // and for the rest of the method.
                                        if (albumQuery != null) { albumQuery = doc.Get("album_name"); }
                                        if (bookQuery != null) { bookQuery = doc.Get("album_name"); }
                                        if (artistQuery != null) { artistQuery = doc.Get("artist"); }
                                        if (songQuery != null) { songQuery = doc.Get("song"); }
                                        if (genreQuery != null) { genreQuery = doc.Get("genre"); }

                                        Logger.Log("Fuzzy cleaned query HIT " + i + ", score " + hits[i].Score + " : Album = " + (albumQuery == null ? "NULL" : albumQuery) +
                                                                          " Artist = " + (artistQuery == null ? "NULL" : artistQuery) +
                                                                          " Genre = " + (genreQuery == null ? "NULL" : genreQuery) +
                                                                          " Song = " + (songQuery == null ? "NULL" : songQuery) +
                                                                          " Book = " + (bookQuery == null ? "NULL" : bookQuery));
                                        try
                                        {
                                            // Matches when every non-book criterion still set
                                            // equals its original, ignoring case and surrounding
                                            // spaces, and there is no book; or when the book alone
                                            // equals its original.
                                            if ((
                                                ((albumQuery == null) || ((albumQuery != null && originalAlbumQuery != null && albumQuery.ToLower().Trim() == originalAlbumQuery.ToLower().Trim()))) &&
                                                ((songQuery == null) || ((songQuery != null && originalSongQuery != null && songQuery.ToLower().Trim() == originalSongQuery.ToLower().Trim()))) &&
                                                ((artistQuery == null) || ((artistQuery != null && originalArtistQuery != null && artistQuery.ToLower().Trim() == originalArtistQuery.ToLower().Trim()))) &&
                                                ((genreQuery == null) || ((genreQuery != null && originalGenreQuery != null && genreQuery.ToLower().Trim() == originalGenreQuery.ToLower().Trim()))) &&
                                                (bookQuery == null)
                                                ) || (
                                                (bookQuery != null && originalBookQuery != null && bookQuery.ToLower().Trim() == originalBookQuery.ToLower().Trim())
                                                )
                                            )
                                            {
                                                Logger.Log("Exact match to input found, taking this result");
                                                break;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.Log("Error 5 - " + ex.ToString());
                                        }
                                    }

                                    // Names are assigned in rising priority, each later rule
                                    // overwriting the earlier one: album, artist, genre, then
                                    // album with artist, track, book, and last track with artist.
                                    // Example: song and artist both set give
                                    // PLAYLIST_NAME_TRACKARTIST.
                                    if (albumQuery != null)
                                    {
                                        playlist.Name = string.Format(Translator.Translate("PLAYLIST_NAME_ALBUM", locale), albumQuery);
                                    }
                                    else if (artistQuery != null)
                                    {
                                        playlist.Name = string.Format(Translator.Translate("PLAYLIST_NAME_ARTIST", locale), artistQuery);
                                    }
                                    else if (genreQuery != null)
                                    {
                                        playlist.Name = string.Format(Translator.Translate("PLAYLIST_NAME_GENRE", locale), genreQuery);
                                    }

                                    if (albumQuery != null && artistQuery != null)
                                    {
                                        playlist.Name = string.Format(Translator.Translate("PLAYLIST_NAME_ALBUMARTIST", locale), albumQuery, artistQuery);
                                    }

                                    if (songQuery != null)
                                    {
                                        playlist.Name = string.Format(Translator.Translate("PLAYLIST_NAME_TRACK", locale), songQuery);
                                    }

                                    if (bookQuery != null)
                                    {
                                        playlist.Name = string.Format(Translator.Translate("PLAYLIST_NAME_BOOK", locale), bookQuery);
                                        isBook = true;
                                    }

                                    if (songQuery != null && artistQuery != null)
                                    {
                                        playlist.Name = string.Format(Translator.Translate("PLAYLIST_NAME_TRACKARTIST", locale), songQuery, artistQuery);
                                    }

                                    // The resolved values, not the spoken ones, are stored as what
                                    // was found.
                                    history.FoundAlbum = albumQuery;
                                    history.FoundSong = songQuery;
                                    history.FoundGenre = genreQuery;
                                    history.FoundArtist = artistQuery;
                                    history.FoundBook = bookQuery;
                                    history.FoundPlaylist = null;

                                    // Marks that fuzzy resolution succeeded; without it the exact
                                    // search below is not attempted.
                                    cleanSearch = true;
                                }
                                else
                                {
                                    Logger.Log("Could not find fuzzy match");
                                }
                            }
                        }
                    }
                }
            }
            // Collects track GUIDs in result order, from either the exact search or the
            // whole-library sample.
            List<Guid> songs = new List<Guid>();
            BooleanQuery exactQuery = new BooleanQuery();
            string hashComponents = "";
            if (songQuery != null)
            {
                // Each resolved criterion becomes one required, lowercased TermQuery on its _na
                // field. A track matches only when that field's indexed term equals the whole
                // value, not single words.
                exactQuery.Add(new TermQuery(new Term("song_na", songQuery.ToLower())), Occur.MUST);
            }

            if (albumQuery != null)
            {
                exactQuery.Add(new TermQuery(new Term("album_na", albumQuery.ToLower())), Occur.MUST);
            }

            if (artistQuery != null)
            {
                exactQuery.Add(new TermQuery(new Term("artist_na", artistQuery.ToLower())), Occur.MUST);
            }

            if (genreQuery != null)
            {
                exactQuery.Add(new TermQuery(new Term("genre_na", genreQuery.ToLower())), Occur.MUST);
                // A genre request is always shuffled.
                shuffle = true;
            }

            if (bookQuery != null)
            {
                // Book text is matched on album_na, like albums.
                exactQuery.Add(new TermQuery(new Term("album_na", bookQuery.ToLower())), Occur.MUST);
            }

            // Lowercase values are joined in song, album, artist, genre, book order, each followed
            // by a comma. Example: song 'Hey Jude' and artist 'The Beatles' give 'hey jude,the
            // beatles,'. The same resolved criteria therefore give the same hash, which keys the
            // audiobook bookmark.
            hashComponents = (songQuery != null ? (songQuery.ToLower() + ",") : "") +
                             (albumQuery != null ? (albumQuery.ToLower() + ",") : "") +
                             (artistQuery != null ? (artistQuery.ToLower() + ",") : "") +
                             (genreQuery != null ? (genreQuery.ToLower() + ",") : "") +
                             (bookQuery != null ? (bookQuery.ToLower() + ",") : "");

            string hash = CalculateChecksumAsHash(hashComponents);

            playlist.SearchHash = hash;

            playlist.IsAudioBook = searchAudioBookFlag;

            // Clauses exist only when at least one criterion is still set; an empty query means
            // play everything.
            if (exactQuery.Clauses.Count > 0)
            {
                // Criteria were given but no fuzzy search returned a hit, so the failure is
                // recorded and no playlist is registered.
                if (!cleanSearch)
                {
                    Logger.Log("Found no results - returning");
                    history.Success = 0;
                    PlaylistHistoryController.AddHistory(history);
                    MessageController.AddMessage(new Message(Message.MessageTypes.Hidden, "RESCAN_PLAYLIST_HISTORY"));
                    return null;
                }

                history.CriteriaEverything = false;

                exactQuery.Add(hiddenQuery, Occur.MUST_NOT);

                exactQuery.Add(audiobookQuery, Occur.MUST_NOT);


                lock (LuceneManager.SharedIndexSearcherLock)
                {
                    var searcher = LuceneManager.SharedIndexWriterSearcher;
                    {
                        Sort sorter = null;

                        // Without shuffle, album results follow disc and then track number, book
                        // results add the song title as a last tie-breaker, and other results are
                        // grouped by album first.
                        if (albumQuery != null)
                        {
                            sorter = new Sort(
                                new SortField("discnumber", SortField.INT),
                                new SortField("tracknumber", SortField.INT)
                            );
                        }
                        else if (bookQuery != null)
                        {
                            sorter = new Sort(
                                new SortField("discnumber", SortField.INT),
                                new SortField("tracknumber", SortField.INT),
                                new SortField("song", SortField.STRING, false)
                            );
                        }
                        else
                        { 
                            sorter = new Sort(
                                new SortField("album", SortField.STRING),
                                new SortField("discnumber", SortField.INT),
                                new SortField("tracknumber", SortField.INT)
                            );
                        }

                        //Apply random scores to allow shuffling
                        TopDocs td = null;
                        
                        // Shuffled results ignore the sorter; at most 1000 tracks are returned
                        // either way.
                        if (shuffle)
                        {
                            td = searcher.Search(new RandomScoreQuery(exactQuery), null, 1000); //search the whole library
                        }
                        else
                        {
                            td = searcher.Search(exactQuery, null, 1000, sorter); //search the whole library
                        }

                        var mediaClientID = MediaClientController.GetGuidAsGuid();

                        Logger.Log("Found - " + td.ScoreDocs.Length + " search results out of max of 1000");

                        // Records every match, before the later 500-item cap.
                        history.TrackCount = td.ScoreDocs.Length;

                        if (td.ScoreDocs.Length != 0)
                        {
                            for (int i = 0; i < td.ScoreDocs.Length; i++)
                            {
                                var returned = searcher.Doc(td.ScoreDocs[i].Doc);
                                // Guid.Parse throws on a missing or malformed stored guid, and
                                // that exception leaves this method.
                                var returnedGuid = Guid.Parse(returned.Get("guid"));

                                songs.Add(returnedGuid);
                            }
                        }
                    }
                }
            }
            else //nothing to look for, just play everything we've got
            {
                // Recorded in history so a play-everything request can be told apart from a query.
                history.CriteriaEverything = true;

                int nTrackCount = 0;

                Logger.Log("Copying full library to playlist START");
                playlist.Name = Translator.Translate("EVERYTHING", locale);
                // The reader comes from the shared writer and is disposed when sampling ends.
                using (var reader = Program.ServiceAgent.LuceneManager.SharedIndexWriter.GetReader())
                {
                    if (reader.MaxDoc > 0)
                    {
                        // Every document number from 0 to MaxDoc-1 is ordered by a fresh random
                        // Guid, which gives a random visiting order. Example: MaxDoc 4 might give
                        // 2, 0, 3, 1.
                        var shuffledDocNumbers = Enumerable.Range(0, reader.MaxDoc)
                                      .OrderBy(g => Guid.NewGuid()).ToArray();

                        for (int nLoop = 0; nLoop < shuffledDocNumbers.Length; nLoop++)
                        {
                            // MaxDoc counts deleted slots too, so these numbers must be skipped
                            // before the document is read.
                            if (reader.IsDeleted(shuffledDocNumbers[nLoop]))
                            {
                                continue; //the document has been deleted since the query
                            }

                            var doc = reader.Document(shuffledDocNumbers[nLoop]);

                            // A document is taken only if it has a song field, has no hidden field
                            // at all, and has an is_audiobook field that is absent or 'false'.
                            // These tests check field presence, unlike the hidden term query used
                            // by the searches.
                            if (doc.GetField("song") != null)                            
                            {
                                if (doc.GetField("hidden") == null)
                                {
                                    if (doc.GetField("is_audiobook") == null || doc.GetField("is_audiobook").StringValue == "false")
                                    {
                                        nTrackCount++;
                                        var returnedGuid = Guid.Parse(doc.Get("guid"));
                                        songs.Add(returnedGuid);
                                    }
                                }
                            }

                            // Checked after every document, so sampling stops once 500 tracks are
                            // taken, even if more remain.
                            if (nTrackCount >= 500)
                            {
                                break;
                            }
                        }
                    }
                }

                history.TrackCount = nTrackCount;

                Logger.Log("Copying full library to playlist END - " + nTrackCount + " added");
            }

            // One PlaylistMediaItem is built per chosen track.
            List<PlaylistMediaItem> pmis = new List<PlaylistMediaItem>();

            int count = 0;
            var random = new Random();
            List<Guid> lstMediaItems = null;

            // Caps the playlist; larger result sets are randomly reduced to this size.
            int maxPlaylist = 500;

            // Above the cap, the tracks are put in random order and the first 500 are kept, so the
            // sorted order is lost; at or below the cap, the result order is kept.
            if (songs.Count() > maxPlaylist)
            {
                //Assign scores
                
                lstMediaItems =  songs.OrderBy(y=>rnd.Next()).Take(maxPlaylist).ToList();
            }
            else
            {
                lstMediaItems = songs.ToList();
            }

            foreach (var i in lstMediaItems)
            {
                
                PlaylistMediaItem pmi = new PlaylistMediaItem();
                pmi.ID = Guid.NewGuid();
                pmi.MediaItemID = i;
                pmi.PlaylistID = playlist.ID;
                // PlayOrder is the result order, starting at 0.
                pmi.PlayOrder = count;
                // For audiobooks the random order equals the sequential order, so chapters stay in
                // sequence. Otherwise each item gets a value from 0 to 999, and equal values can
                // occur.
                pmi.PlayOrderRandom = playlist.IsAudioBook ? count : random.Next(1000);  
                

                pmis.Add(pmi);
                count += 1;
            }

            // Registers the playlist and its items under the dictionary's lock; TrackCount is the
            // final item count, at most 500.
            lock (LibraryPlaylistMediaItems)
            {
                playlist.TrackCount = pmis.Count;
                this.LibraryPlaylistMediaItems.Add(playlist, pmis);
            } //Need to monitor possible deadlock here. singleton lock could release before this one....

            // Only a playlist with items is reported as a success and returned.
            if (pmis.Count() > 0)
            {
                // Bookmarks apply only when the resolved criteria include a book.
                if (isBook)
                {
                    try
                    {
                        //Obtain bookmark for this hash - if it is not here, we need to build it
                        var bookmark = BookmarkController.GetBookmark(hash);

                        // There is no bookmark for this hash yet, so a new one is stored and the
                        // playlist starts with none.
                        if (bookmark == null)
                        {
                            bookmark = new Bookmark();
                            Logger.Log("Creating new bookmark GUID = " + bookmark.ID + " for search hash " + hash + "...");
                            bookmark.SearchHash = hash;

                            BookmarkController.AddBookmark(bookmark);
                            playlist.Bookmark = null;
                        }
                        else
                        {
                            Logger.Log("Found existing bookmark GUID = " + bookmark.ID + " for search hash " + hash + "...");
                            bool bClearBookmark = false;

                            // The bookmark is kept only if its current track is still in the index
                            // and its file still exists on disk.
                            var trackID = bookmark.CurrentMediaItemID;

                            MediaItem mi = null;

                            lock (LuceneManager.SharedIndexSearcherLock)
                            {
                                // The lookup goes through the shared index, so it takes the same
                                // searcher lock.
                                mi = LuceneManager.GetMediaItem(trackID);
                            }

                            if (mi == null || !System.IO.File.Exists(mi.FileName))
                            {
                                Logger.Log("Bookmarked track can't be found, clearing bookmark");
                                bClearBookmark = true;
                            }

                            // A stale bookmark is cleared and replaced by a fresh one for the same
                            // hash, so playback starts without a bookmark.
                            if (bClearBookmark)
                            {
                                BookmarkController.ClearBookmark(bookmark.ID);
                                bookmark = new Bookmark();
                                Logger.Log("Recreating bookmark GUID = " + bookmark.ID + " for search hash " + hash + "...");
                                bookmark.SearchHash = hash;

                                BookmarkController.AddBookmark(bookmark);
                                playlist.Bookmark = null;
                            }
                            else
                            {
                                // A valid bookmark is refreshed and attached, so the playlist can
                                // resume from it.
                                bookmark.LastUsed = DateTime.Now;
                                playlist.Bookmark = bookmark;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Bookmark failures are only logged; the playlist is still returned as a
                        // success.
                        Logger.Log("Error creating bookmark - " + ex.ToString());
                    }
                }

                history.Success = 1;
                PlaylistHistoryController.AddHistory(history);
                MessageController.AddMessage(new Message(Message.MessageTypes.Hidden, "RESCAN_PLAYLIST_HISTORY"));
                return playlist;
            }

            // Reached when no tracks were collected, including an empty library in the everything
            // path; the failure is recorded and null is returned.
            history.Success = 0;
            PlaylistHistoryController.AddHistory(history);
            MessageController.AddMessage(new Message(Message.MessageTypes.Hidden, "RESCAN_PLAYLIST_HISTORY"));
            return null;
        }
    }
}
