/*
 * Keeps an in-memory set of records keyed by ID, capped at a maximum count, and writes it to a
 * file under the user directory on a timer. Add, Update, Delete and DeleteAll change the set under
 * a lock on the instance and raise the stale flag. The timer calls Save only while that flag is
 * set, and Save clears it. Each added record gets an increasing Index, so callers can poll
 * History(lastindex) for newer entries. Load runs from the constructor, so the index counter
 * resumes after the highest index found in the file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MyMediaEchoWeb.Models;

namespace MyMediaEchoService
{
  public class GenericController<T> where T:Record
  {
    private Dictionary<Guid, T> _History = new Dictionary<Guid, T>();
    private System.Timers.Timer _tmrMain;
    private int _saveIntervalMs = 60000;
    private int _maxMessages = 200; 
    private bool _inTmrMain = false;
    /// <summary>
    /// Next Index to hand out; starts at 1 and is moved past the highest loaded Index by Load.
    /// </summary>
    private ulong _index = 1;
    private bool stale = false;
    private string _persistanceFile = "";

    public GenericController(int maxMessages, string persistanceFile)
    {
      _maxMessages = maxMessages;
      _persistanceFile = persistanceFile;
      Init();
    }

    void Init()
    {
      Load();

      if (_tmrMain == null)
      {
        _tmrMain = new System.Timers.Timer(_saveIntervalMs);
        _tmrMain.Elapsed += _tmrMain_Elapsed;
        _tmrMain.Start();
      }
    }

    public List<T> History()
    {
      return History(0);
    }

    /// <summary>
    /// Returns records with Index strictly above lastindex in ascending order, so passing the last
    /// Index a caller saw yields only newer records; History() passes 0.
    /// </summary>
    public List<T> History(ulong lastindex)
    {
      lock (this)
      {
        return _History.Values
          .Where(x => x.Index > lastindex)
          .OrderBy(y => y.Index)
          .ToList();
      }
    }

    /// <summary>
    /// Replaces an existing record, keeping its old ID, Index or TimeStamp when the new value
    /// leaves them unset (empty Guid, 0, or a date before 1970). Throws KeyNotFoundException when
    /// the id is not present.
    /// </summary>
    public void Update(Guid id, T newValue)
    {
      lock (this)
      {
        if (_History.ContainsKey(id))
        {
          if (newValue.ID == Guid.Empty)
          {
            // cloning values that may need to be preserved
            newValue.ID = _History[id].ID;
          }
          if (newValue.Index == 0)
          {
            // cloning values that may need to be preserved
            newValue.Index = _History[id].Index;
          }
          if (newValue.TimeStamp < new DateTime(1970, 1, 1))
          {
            newValue.TimeStamp = _History[id].TimeStamp;
          }


          _History[id] = newValue;
          stale = true;
        }
        else
        {
          throw new KeyNotFoundException("Record " + id.ToString() + " was not found so could not be updated.");
        }
      }

    }

    public void Delete(Guid id)
    {
      lock (this)
      {
        if (_History.ContainsKey(id))
        {
          _History.Remove(id);
          stale = true;
        }
      }
    }

    public void DeleteAll()
    {
      lock (this)
      {
        _History.Clear();
        stale = true;
      }
    }

    public void Stop()
    {
      if (_tmrMain != null)
      {
        _tmrMain.Stop();
        _tmrMain.Dispose();
        _tmrMain = null;
      }
    }

    void _tmrMain_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
      // Skips a tick while the previous one is still saving.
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
        _inTmrMain = false ;
      }
    }

    /// <summary>
    /// A record without an ID gets a fresh Guid before it is stored; Index and TimeStamp are always
    /// overwritten.
    /// </summary>
    public void Add(T record)
    {
      if (record.ID == Guid.Empty) record.ID = Guid.NewGuid();

      lock (this)
      {
        try
        {
          record.Index = _index; // store in index
          _index++;
          record.TimeStamp = DateTime.Now;

          // Dictionary.Add throws on a duplicate ID; that exception is caught and logged below,
          // and the record is not stored.
          _History.Add(record.ID, record);

          int count = _History.Count();
          // Example: with _maxMessages 200, the 201st record pushes the count to 201, so the
          // lowest-Index record is removed. The new record has the highest Index, so it stays. A
          // limit of 0 or less disables trimming.
          if (_maxMessages > 0 && count > _maxMessages)
          {
            // find oldest item
            var oldest = _History.Values.OrderBy(y => y.Index).First();
            if (oldest != null) _History.Remove(oldest.ID);
          }

          Logger.Log("Added " + record.ID + "; " + record.ToString());

          stale = true;
        }
        catch (Exception ex)
        {
          Logger.Log("Error - " + ex.ToString());
        }
      }
    }

    public void Load()
    {
      try
      {
        var fname = Path.Combine(ConfigurationStatic.UserSpecificDirectory, _persistanceFile);
        if (File.Exists(fname))
        {
          // load from file
          lock (this)
          {
            var loaded = PersistanceManager.DeSerializeObject<Dictionary<Guid, T>>(fname);
            // A file that deserializes to null is replaced at once by an empty saved set.
            if (loaded == null)
            {
              Logger.Log("Cannot load playlist history, resetting...");
              loaded = new Dictionary<Guid, T>();
              stale = true;
              Save();
            }

            _History.Clear();
            foreach (var key in loaded.Keys)
            {
              if (loaded[key].TimeStamp < new DateTime(1970,1,1)) loaded[key].TimeStamp = DateTime.Now; 
              _History.Add(key, loaded[key]);
              // Example: loaded Index values 5 and 9 leave _index at 9, and the increment below
              // makes the next Add use 10.
              if (loaded[key].Index > _index) _index = loaded[key].Index;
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

    public void Save()
    {
      try
      {
        lock (this)
        {
          if (!stale) return;

          var fname = Path.Combine(ConfigurationStatic.UserSpecificDirectory, _persistanceFile);
          PersistanceManager.SerializeObject(_History, fname);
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
