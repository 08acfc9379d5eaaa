/*
 * Holds bookmarks in a static in-memory dictionary keyed by bookmark ID and persists them to a
 * data file in the user-specific directory. Every read and write of the dictionary locks on the
 * BookmarkController type. Each change sets a stale flag instead of writing straight away. Init
 * loads the file and starts a timer that calls Save once a minute, and Save writes only when stale
 * is set, then clears it, so several changes within one interval cost one write. Stop halts the
 * timer without saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MyMediaEchoWeb.Models;
using System.IO;
using System.Timers;

namespace MyMediaEchoService
{
    public static class BookmarkController
    {
        static private Dictionary<Guid, Bookmark> _Bookmarks = new Dictionary<Guid, Bookmark>();

        static Timer _tmrMain = null;
        /// <summary>
        /// Set while a timer tick runs. A System.Timers.Timer can raise Elapsed again on another
        /// thread before the previous handler finishes, and such overlapping ticks return at once.
        /// </summary>
        static bool _inTmrMain = false;
        //How often pending changes are written to disk (ms).
        static int _saveIntervalMs = 60000;
        static int _maxMessages = 200;
        static ulong _index = 1;
        public static void Init()
        {
            Load();
            
            // Guarded so a second Init reloads the file but does not start a second timer.
            if (_tmrMain == null)
            {
                _tmrMain = new Timer(_saveIntervalMs);
                _tmrMain.Elapsed += _tmrMain_Elapsed;
                _tmrMain.Start();
            }
        }

        /// <summary>
        /// Returns a new list, so callers can enumerate it outside the lock; the Bookmark objects
        /// in it are the stored ones.
        /// </summary>
        public static List<Bookmark> Bookmarks()
        {
            lock (typeof(BookmarkController))
            {
                return _Bookmarks.Values.ToList();
            }
        }
        public static void ClearBookmark(Guid BookmarkID)
        {
            lock (typeof(BookmarkController))
            {
                // An unknown ID is ignored and does not mark the data stale.
                if (_Bookmarks.ContainsKey(BookmarkID))
                {
                    _Bookmarks.Remove(BookmarkID);
                    stale = true;
                }
            }
        }

        public static void UpdateBookmark(Bookmark bookmark)
        {
            lock (typeof(BookmarkController))
            {
                // Only replaces an existing entry; a bookmark whose ID is not present is dropped
                // rather than added.
                if (_Bookmarks.ContainsKey(bookmark.ID))
                {
                    _Bookmarks[bookmark.ID] = bookmark;
                    stale = true;
                }
            }
        }

        /// <summary>
        /// Gets the first bookmark for the hash (Usually shows the most recent result) or null if not found
        /// </summary>
        /// <param name="hash"></param>
        /// <returns></returns>
        public static Bookmark GetBookmark(string hash)
        {
            lock (typeof(BookmarkController))
            {
                // First is taken in Dictionary enumeration order, which the Dictionary type does
                // not tie to insertion order.
                return _Bookmarks.Values.Where(y => y.SearchHash == hash).FirstOrDefault();
            }
        }
        public static Bookmark GetBookmark(Guid id)
        {
            lock (typeof(BookmarkController))
            {
                if (_Bookmarks.ContainsKey(id))
                {
                    return _Bookmarks[id];
                }
            }
            return null;
        }
        /// <summary>
        /// Empties the dictionary and marks it stale, so the next timer tick or Save overwrites the
        /// file with an empty set.
        /// </summary>
        public static void ClearAll()
        {
            lock (typeof(BookmarkController))
            {
                _Bookmarks.Clear();
                stale = true;
            }
        }
        public static void Stop()
        {
            if (_tmrMain != null)
            {
                _tmrMain.Stop();
                _tmrMain.Dispose();
                _tmrMain = null;
            }
        }
        static void _tmrMain_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (_inTmrMain)
                    return;
                _inTmrMain = true;
                // Save checks stale again under the lock, so a change made after this read is
                // written either now or on the next tick.
                if (stale)
                {
                    Save();
                }
            }
            catch (Exception Ex)
            {
                Logger.Log("Error - " + Ex.ToString());
            }
            finally
            {
                _inTmrMain = false;
            }
        }
        /// <summary>
        /// Shared by all mutators and Save. It is set under the type lock and cleared only after a
        /// write completes, so if the write throws, the flag stays set and the next tick tries
        /// again.
        /// </summary>
        static bool stale = false;

        public static void AddBookmark(Bookmark bookmark)
        {
            lock (typeof(BookmarkController))
            {
                try
                {
                    // A duplicate ID makes Dictionary.Add throw; that is logged, and the existing
                    // bookmark is kept.
                    _Bookmarks.Add(bookmark.ID, bookmark);
                    Logger.Log("Added " + bookmark.ID + "; " + bookmark.ToString());
                    stale = true;
                }
                catch (Exception Ex)
                {
                    Logger.Log("Error - " + Ex.ToString());
                }
            }
        }

        public static void Load()
        {
            try
            {
                string filePath = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.BookmarksDatafile);
                // A missing file leaves the current contents untouched.
                if (System.IO.File.Exists(filePath))
                {
                    lock (typeof(BookmarkController))
                    {
                        var loaded = PersistanceManager.DeSerializeObject<Dictionary<Guid, Bookmark>>(filePath);
                        if (loaded == null)
                        {
                            Logger.Log("Cannot load bookmarks, resetting...");
                            loaded = new Dictionary<Guid, Bookmark>();
                            Save();
                        }
                        // Existing entries are replaced, not merged, with the file's contents.
                        _Bookmarks.Clear();
                        foreach (var item in loaded.Keys)
                            _Bookmarks.Add(item, loaded[item]);
                        _index++;
                    }
                }
            }
            catch (Exception Ex)
            {
                Logger.Log("Error - " + Ex.ToString());
            }
        }

        public static void Save()
        {
            try
            {
                lock (typeof(BookmarkController))
                {
                    // Nothing is written when no change has been made since the last completed
                    // write, and this holds for calls from outside the timer too.
                    if (!stale)
                        return;
                    string FilePath = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.BookmarksDatafile);
                    PersistanceManager.SerializeObject(_Bookmarks, FilePath);
                    stale = false;
                }
            }
            catch (Exception Ex)
            {
                Logger.Log("Error - " + Ex.ToString());
            }
        }
    }
}
