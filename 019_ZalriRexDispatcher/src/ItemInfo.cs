/*
 * Holds the named values of one dispatcher item, together with a lock count and a deletion timer.
 * Values live in a key-sorted dictionary guarded by locking on that dictionary. Each value is
 * tagged as either opaque bytes or an ordinary object, and each getter refuses a value with the
 * other tag. Lock and Unlock adjust the count and restart the timer. Once the item is marked
 * deleted and holds no locks, OutOfTime reports true after 60 seconds without lock activity,
 * unless the item is persistent.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ZalriRex.Dispatcher
{
  /// <summary>
  /// Tags a stored value so the plain and opaque getters can each reject the other kind.
  /// </summary>
  internal class ValueInfo
  {
    public bool IsOpaque;
    public object Value;

    public ValueInfo(bool isOpaque, object value)
    {
      IsOpaque = isOpaque;
      Value = value;
    }
  }

  internal class ItemInfo
  {
    bool m_Persistent = false;
    private bool m_Deleted = false;
    private DateTime m_LockTime;
    private int m_LockCount;
    public string ItemId;
    public DispatcherItemTypes Item;
    public EventSink OwnerSink;
    private SortedDictionary<string,ValueInfo> m_Values;

    public ItemInfo(DispatcherItemTypes item, string itemId, EventSink ownerSink)
    {
      // Initialize things
      ItemId = itemId;
      Item = item;
      OwnerSink = ownerSink;
      m_Values = new SortedDictionary<string, ValueInfo>();
      m_LockTime = DateTime.Now;
      m_LockCount = 0;
    }
    public ItemInfo(DispatcherItemTypes item, string itemId, EventSink ownerSink, bool persistent): this(item, itemId, ownerSink)
    {
      m_Persistent = persistent;
    }

    public int Lock()
    {
      m_LockTime = DateTime.Now;
      // Every Lock and Unlock resets the timer, so the 60-second grace period counts from the last
      // change. Returns the new count.
      return Interlocked.Increment(ref m_LockCount);
    }

    public int Unlock()
    {
      m_LockTime = DateTime.Now;
      return Interlocked.Decrement(ref m_LockCount);
    }

    public bool Deleted
    {
      get
      {
        return m_Deleted;
      }
      set
      {
        if(value==true)
        {
          // Only the first change to deleted clears persistence and, when no locks are held,
          // starts the timer. For example, an item deleted at 0s while locked and unlocked at 30s
          // becomes out of time after 90s.
          if(m_Deleted==false)
          {
            m_Deleted = true;
            m_Persistent = false;
            if(m_LockCount==0)
              m_LockTime = DateTime.Now;
          }
        }
        else
        {
          m_Deleted = false;
          m_LockTime = DateTime.Now;
        }
      }
    }

    public bool Persistent
    {
      get 
      {
        return m_Persistent;
      }
      set
      {
        m_Persistent = value;
      }
    }

    public int LockCount
    {
      get
      {
        return m_LockCount;
      }
    }

    public bool OutOfTime
    {
      get
      {
        if(m_Persistent)
          return false;
        if(m_Deleted==true && m_LockCount==0)
          return (DateTime.Now.Subtract(m_LockTime).TotalSeconds > 60);
        return false;
      }
    }

    public void SetData(string dataKey, object dataValue)
    {
      lock(m_Values)
      {
        // Replaces any existing entry. AddData instead keeps the first value set for a key.
        if(m_Values.ContainsKey(dataKey))
          m_Values.Remove(dataKey);
        m_Values.Add(dataKey, new ValueInfo(false,dataValue));
      }
    }

    public void AddData(string dataKey, object dataValue)
    {
      lock(m_Values)
      {
        if(!m_Values.ContainsKey(dataKey))
          m_Values.Add(dataKey, new ValueInfo(false,dataValue));
      }

    }

    public void SetOpaqueData(string dataKey, byte[] dataValue)
    {
      lock(m_Values)
      {
        if(m_Values.ContainsKey(dataKey))
          m_Values.Remove(dataKey);
        m_Values.Add(dataKey, new ValueInfo(true,dataValue));
      }
    }

    public bool GetData(string dataKey, out object dataValue)
    {
      lock(m_Values)
      {
        ValueInfo vi = null;
        // A missing key and an opaque entry both yield false with null.
        if( !m_Values.TryGetValue(dataKey,out vi) || vi.IsOpaque)
        {
          dataValue = null;
          return false;
        }
        dataValue = vi.Value;
        return true;
      }
    }

    public bool GetOpaqueData(string dataKey, out byte[] dataValue)
    {
      lock(m_Values)
      {
        ValueInfo vi = null;
        if( !m_Values.TryGetValue(dataKey,out vi) || !vi.IsOpaque)
        {
          dataValue = null;
          return false;
        }
        dataValue = (byte[])vi.Value;
        return true;
      }
    }

    public IDispatcherData[] ListData()
    {
      lock(m_Values)
      {
        IDispatcherData[] ret = new IDispatcherData[m_Values.Count];
        int index = 0;
        foreach(KeyValuePair<string, ValueInfo> kvp in m_Values)
        {
          // Includes opaque entries too, in key order.
          ret[index++] = new BaseDispatcherData(Item, ItemId, kvp.Key, kvp.Value.Value);
        }
        return ret;
      }
    }
    public object[] ListData(string[] keys)
    {
      lock(m_Values)
      {
        object[] ret = new object[keys.Length];
        for(int index = 0; index<keys.Length; index++)
        {
          ValueInfo vi;
          // Results line up with keys by index. A missing key and a stored null both give null.
          if(m_Values.TryGetValue(keys[index],out vi))
            ret[index] = vi.Value;
          else
            ret[index] = null;
        }
        return ret;
      }
    }

  }
}
