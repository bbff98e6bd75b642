/*
 * Keeps values sorted by key, each with an absolute expiry time. Entries added with a sliding
 * window move their expiry forward on every successful read. Expired entries are only dropped when
 * they are read. Every access locks the cache instance, and keys must be comparable with each
 * other for the SortedList.
 */
using System;
using System.Collections.Generic;
using System.Resources;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Collections;
using System.Net.Sockets;

namespace ZalriRex.Tools.Collections
{
	public class Cache
	{		
		static Cache()
		{			
		}
	
		private SortedList<IComparable,Cache.CacheItem> m_Cache = new SortedList<IComparable,Cache.CacheItem>();
		
		public Cache()
		{
		}
		
		public Cache(bool noDefaultCleaningThread)
		{
		}

		/// <summary>
		/// Adding an existing key replaces the old entry instead of throwing.
		/// </summary>
		protected void Add(CacheItem item)
		{
			lock(this) {
				if(m_Cache.ContainsKey(item.Key)) {
					Remove(item.Key);
				}
				m_Cache.Add(item.Key,item);
			}
		}
				                		
		public void Add(IComparable key, object value, TimeSpan slidingExpiration)
		{
			Add(new CacheItem(key,value,slidingExpiration));
		}
		
		public void Add(IComparable key, object value, DateTime absoluteExpiration)
		{
			Add(new CacheItem(key,value,absoluteExpiration));
		}
		
		/// <summary>
		/// Returns the removed value, or null when the key is absent; a stored null value also
		/// yields null.
		/// </summary>
		public object Remove(IComparable key)
		{
			lock(this) {
				CacheItem item;
				if(!m_Cache.TryGetValue(key, out item) || item == null)
					return null;
					
				m_Cache.Remove(key);
				return item.Value;
			}			
		}
		
		/// <summary>
		/// Returns null for a missing or expired key. For a sliding item, a read at 12:00 with a
		/// 10-minute window moves its expiry to 12:10.
		/// </summary>
		public object this[IComparable key]
		{
			get
			{
				lock(this) {
					CacheItem item;
					DateTime now = DateTime.Now;
					if(!m_Cache.TryGetValue(key, out item) || item == null)
						return null;
						
					// The test uses <=, so an entry whose expiry equals the current time counts as
					// expired.
					if(item.AbsoluteExpiration <= now) {
						Remove(key);
						return null;
					}
					
					if(item.SlidingExpiration != TimeSpan.Zero) {
						item.AbsoluteExpiration = now.Add(item.SlidingExpiration);
					}
					
					return item.Value;
				}			
			}
		}
		
		protected class CacheItem
		{
			public IComparable Key;
			public object Value;
			public List<CacheItem> Dependencies;
			public TimeSpan SlidingExpiration;
			public DateTime AbsoluteExpiration;
			
			public CacheItem(IComparable key, object value, TimeSpan slidingExpiration)
			{
				Key = key;
				Value = value;
				SlidingExpiration = slidingExpiration;
				// A sliding item first expires one window after it is created.
				AbsoluteExpiration = DateTime.Now.Add(slidingExpiration);
			}

			public CacheItem(IComparable key, object value, DateTime absoluteExpiration)
			{
				Key = key;
                Value = value;
				// A zero sliding window marks the item as absolute, so reads never extend it.
				SlidingExpiration = TimeSpan.Zero;
				AbsoluteExpiration = absoluteExpiration;
			}
		}		
	}	
}
