/*
 * Keeps an in-memory, capped history of playlist events keyed by entry ID and persists it to a
 * data file. Each added entry gets the next value of a running index, and callers poll History
 * with the highest index they have seen to get only newer entries. Changes set a stale flag; a
 * one-minute timer started by Init saves only when the flag is set, and Save clears it. Access to
 * the dictionary is guarded by a lock on the class type.
 */
using MyMediaEchoWeb.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;

namespace MyMediaEchoService
{
	public static class PlaylistHistoryController
	{
		// Store the last X number of playlist history items

		static Dictionary<Guid, PlaylistHistory> _History = new Dictionary<Guid, PlaylistHistory>();
		/// <summary>
		/// Created once by Init; Stop disposes it and resets it to null, so a later Init can create
		/// a new one.
		/// </summary>
		static Timer _tmrMain = null;
		/// <summary>
		/// Skips a tick while a previous tick's save is still running.
		/// </summary>
		static bool _inTmrMain = false;
		static int _saveIntervalMs = 60000 * 1;  // Write History every 1 minutes
		static int _maxMessages = 200; // Maximum supported history
		/// <summary>
		/// Next index to hand out; Load raises it past the highest stored index.
		/// </summary>
		static ulong _index = 1;
        /// <summary>
        /// True when the in-memory history differs from the saved file.
        /// </summary>
        static bool stale = false;

		public static void Init()
		{

			Load();

			if (_tmrMain == null)
			{
				_tmrMain = new Timer(_saveIntervalMs);
				_tmrMain.Elapsed += _tmrMain_Elapsed;
				_tmrMain.Start();
			}
		}

		public static List<PlaylistHistory> History(ulong lastindex)
		{
			lock (typeof(PlaylistHistoryController))
			{
				// Strictly greater than, so passing the last index received returns only newer
				// entries and 0 returns everything, in ascending index order. The list is built
				// under the lock so callers can enumerate it freely.
				return _History.Values.Where(x => x.Index > lastindex).OrderBy(y=>y.Index).ToList();
			}
		}

		public static void ClearHistory(Guid id)
		{
			lock (typeof(PlaylistHistoryController))
			{
				if (_History.ContainsKey(id))
				{
                    _History.Remove(id);
                    stale = true;
				}
			}
		}

        public static void ClearAll()
        {
            lock (typeof(PlaylistHistoryController))
            {
                _History.Clear();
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


		private static void _tmrMain_Elapsed(object sender, ElapsedEventArgs e)
		{
			if (_inTmrMain) return;
			try
			{
				_inTmrMain = true;
                if (stale) Save();
                
                return;

				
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

		public static void AddHistory(PlaylistHistory entry)
		{
			lock (typeof(PlaylistHistoryController))
			{
				try
				{
					entry.Index = _index;
					_index++;

					// A duplicate ID makes Add throw; the catch logs it, the entry is not stored,
					// and its index value stays unused.
					_History.Add(entry.ID, entry);

					// Each add removes at most one entry, the one with the lowest index, which
					// holds the count at 200 once full.
					if (_History.Count() > _maxMessages)
					{
						var itemToRemove = _History.Values.OrderBy(y => y.Index).First();
						if (itemToRemove != null)
						{
                            _History.Remove(itemToRemove.ID);
						}
					}
					Logger.Log("Added " + entry.ID + "; " + entry.ToString());
					stale = true;

				}
				catch (Exception e)
				{
					Logger.Log("Error - " + e.ToString());
				}

			}
		}

		public static void Load()
		{
			try
			{
				var path = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.PlaylistHistoryDatafile);

				if (File.Exists(path))
				{
					lock (typeof(PlaylistHistoryController))
					{
						var loaded = PersistanceManager.DeSerializeObject<Dictionary<Guid, PlaylistHistory>>(path);
						if (loaded == null)
						{
							Logger.Log("Cannot load playlist history, resetting...");
							loaded = new Dictionary<Guid, PlaylistHistory>();
							stale = true;
							// Writes the current in-memory history over the unreadable file; the
							// lock is reentrant, so Save can take it again here.
							Save();
						}
                        _History.Clear();
						
						foreach (var id in loaded.Keys)
						{
							// Timestamps earlier than the Unix epoch are raised to it.
							if (loaded[id].TimeStamp < new DateTime(1970, 1, 1))
							{
								loaded[id].TimeStamp = new DateTime(1970, 1, 1);
							}
							_History.Add(id, loaded[id]);
							// Keeps the highest stored index; e.g. stored indexes 3, 9 and 57 with
							// _index at 1 leave it at 57, and the increment below makes it 58.
							if (loaded[id].Index > _index)
							{
								_index = loaded[id].Index;
							}
						}
						_index++;	// Start new message one more than the last known id
                    }

				}
			}
			catch (Exception e)
			{
				Logger.Log("Error - " + e.ToString());
			}

		}

		public static void Save()
		{
			try
			{

				lock (typeof(PlaylistHistoryController))
				{
                    // Save is public, so this check also stops a direct call from writing when
                    // nothing changed.
                    if (!stale) return; // No need to write history
                    var path = Path.Combine(ConfigurationStatic.UserSpecificDirectory, ConfigurationStatic.PlaylistHistoryDatafile);
    
					PersistanceManager.SerializeObject(_History, path);
                    stale = false;

                }
			}
			catch (Exception e)
			{
				Logger.Log("Error - " + e.ToString());
			}
		}
	}
}
