/*
 * Keeps an in-memory, bounded set of messages keyed by their ID, each stamped with an increasing
 * Index so callers can fetch only entries newer than the last one they saw. Every read and change
 * of the dictionary locks on the class type, and each change sets a stale flag. Init loads the
 * saved dictionary from the user-specific data file and then starts a repeating timer whose tick
 * writes the dictionary back only when the flag is set. Init should run before messages are added,
 * because Load clears whatever is in memory.
 */
using MyMediaEchoWeb.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MyMediaEchoService
{
    public static class MessageController
    {
        /// <summary>
        /// Entries are keyed by Message.ID, but age and order come only from Index, never from
        /// dictionary order.
        /// </summary>
        private static Dictionary<Guid, Message> _Messages = new Dictionary<Guid, Message>();
        private static System.Timers.Timer _tmrMain = null;
        static private bool _inTmrMain = false;
        /// <summary>
        /// Period of the save timer, so a change waits up to about this long before the timer
        /// writes it to disk.
        /// </summary>
        static private int _saveIntervalMs = 60000; // 1 minute

        /// <summary>
        /// Each add that pushes the count past this limit removes the entry with the lowest Index,
        /// so 201 entries drop back to 200.
        /// </summary>
        static private int _maxMessages = 200; // after this many messages the oldest make way for the new

        /// <summary>
        /// Next Index to hand out; Load moves it one past the highest saved Index.
        /// </summary>
        static private ulong _index = 1; // unique id which is incremented each time a message is added - for easy record tracking

        /// <summary>
        /// Set by every change and cleared only after a successful Save; timer ticks skip writing
        /// while it is false.
        /// </summary>
        static private Boolean stale = false; // Has something changed?

        public static void Init()
        {
            Load();
            if (_tmrMain == null)
            {
                // A System.Timers.Timer repeats by default, so Elapsed fires every interval until
                // Stop disposes it; the null check keeps a second Init from adding another timer.
                _tmrMain = new System.Timers.Timer(_saveIntervalMs);
                _tmrMain.Elapsed += _tmrMain_Elapsed;
                _tmrMain.Start();
            }
        }

        public static List<Message> Messages(ulong lastindex)
        {
            lock (typeof(MessageController))
            {
                // With stored indexes 3, 7 and 9, a lastindex of 5 returns 7 then 9, and a
                // lastindex of 0 returns everything.
                return _Messages.Values.Where(x => x.Index > lastindex).OrderBy(y => y.Index).ToList(); // all messages greater than lastindex in order
            }
        }

        public static void ClearMessage(Guid MessageID)
        {
            lock (typeof(MessageController))
            {
                if (_Messages.ContainsKey(MessageID))
                {
                    _Messages.Remove(MessageID);
                    stale = true;
                }
            }
        }
        public static void ClearAll()
        {
            lock (typeof(MessageController))
            {
                _Messages.Clear();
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

        static void _tmrMain_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Elapsed fires on a pool thread and can overlap a slow save. This flag makes an
            // overlapping tick return at once, before the finally that clears it.
            if (_inTmrMain) return;
            try
            {
                _inTmrMain = true;
                if (stale) Save();
            }
            catch (Exception ex)
            {
                Logger.Log("Error - " + ex.ToString());
            }
            finally
            {
                _inTmrMain = false;
            }
        }

        public static void AddMessage(Message msg)
        {
            lock (typeof(MessageController))
            {
                try
                {
                    // The index is taken and advanced before the insert, so if Add throws on an ID
                    // already present, the catch logs it and that index number stays unused.
                    msg.Index = _index;
                    _index++;
                    _Messages.Add(msg.ID, msg);
                    if (_Messages.Count > _maxMessages)
                    {
                        // The lowest Index is the earliest added entry, found by sorting the at
                        // most 201 values present at this point.
                        Message oldest = _Messages.Values.OrderBy(y => y.Index).First(); // earliest saved message
                        if (oldest != null) _Messages.Remove(oldest.ID);
                    }
                    Logger.Log("Added " + msg.ID + "; Title:" + msg.Title + "; Description:" + msg.Description);
                    stale = true;
                }
                catch (Exception ex)
                {
                    Logger.Log("Error - " + ex.ToString());
                }
            }
        }

        public static void Load()
        {
            try
            {
                string path = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.MessagesDatafile);
                if (File.Exists(path))
                {
                    lock (typeof(MessageController))
                    {
                        // A C# lock is reentrant, so the Save call below can take the same lock
                        // again on this thread.
                        Dictionary<Guid, Message> loaded = PersistanceManager.DeSerializeObject<Dictionary<Guid, Message>>(path);
                        if (loaded == null)
                        {
                            Logger.Log("Could not load messages data, resetting...");
                            loaded = new Dictionary<Guid, Message>();
                            stale = true;
                            // Save writes the in-memory dictionary as it stands at this point,
                            // replacing the unreadable file.
                            Save(); // re create the file as a new one
                        };
                        _Messages.Clear(); // Prefered to overwriting the original in case of error via exception - preserves in memory data on Load Exception

                        foreach (Guid g in loaded.Keys)
                        {
                            _Messages.Add(g, loaded[g]);
                            // Tracks the highest saved Index; the increment below makes the next
                            // one past it, so a saved maximum of 42 gives 43.
                            if (loaded[g].Index > _index) _index = loaded[g].Index;
                        }
                        _index++;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error - " + ex.ToString());
            }
        }

        public static void Save()
        {
            try
            {
                lock (typeof(MessageController))
                {
                    // Returning here still releases the lock, since lock exits on every path.
                    if (!stale) return;
                    string path = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.MessagesDatafile);
                    PersistanceManager.SerializeObject<Dictionary<Guid, Message>>(_Messages, path);
                    stale = false;
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Error - " + ex.ToString());
            }
        }

    }
}
