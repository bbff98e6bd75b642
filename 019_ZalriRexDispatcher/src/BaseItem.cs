/*
 * Records dispatcher operations as a byte stream in a pooled DataFormatter, and supplies two
 * read-only holders: one for an item and one for a key/value pair set on an item. Each batch
 * record starts with a record-type byte and an item-type byte, then the serialized item id, then
 * fields that depend on the operation. The formatter is taken from the pool in the constructor and
 * goes back to the pool through Dispose, Execute or the finalizer. Once it is gone, every
 * recording method throws ObjectDisposedException.
 */
using System;
using ZalriRex.ApplicationServer.Formatting;

namespace ZalriRex.Dispatcher
{
    #region BaseDispatcherBatch
    public class BaseDispatcherBatch : IDispatcherBatch, IDisposable
    {
        /// <summary>
        /// Null once the formatter has gone back to the pool; every recording method checks this
        /// first.
        /// </summary>
        internal DataFormatter Formatter;
        private bool m_Disposed;

        protected BaseDispatcherBatch()
        {
            Formatter = DataFormatter.GetFromPool();
        }

        /// <summary>
        /// Returns the formatter to the pool if the batch is collected while still holding it.
        /// </summary>
        ~BaseDispatcherBatch()
        {
            if (Formatter != null)
            {
                DataFormatter.ReleaseToPool(Formatter);
                Formatter = null;
            }
        }

        public void AddItem(DispatcherItemTypes item, string itemId)
        {
            if (Formatter == null) throw new ObjectDisposedException("BaseDispatcherBatch");
            Formatter.WriteByte((byte)BatchRecordTypes.ItemAdd);
            Formatter.WriteByte((byte)item);
            Formatter.Serialize(itemId);
            return;
        }

        public void RemoveItem(DispatcherItemTypes item, string itemId)
        {
            if (Formatter == null) throw new ObjectDisposedException("BaseDispatcherBatch");
            Formatter.WriteByte((byte)BatchRecordTypes.ItemRemove);
            Formatter.WriteByte((byte)item);
            Formatter.Serialize(itemId);
            return;
        }

        /// <summary>
        /// Layout after the id: a DataSetTypes.Set tag, then the key, then the value.
        /// </summary>
        public void SetItemData(DispatcherItemTypes item, string itemId, string key, object value)
        {
            if (Formatter == null) throw new ObjectDisposedException("BaseDispatcherBatch");
            Formatter.WriteByte((byte)BatchRecordTypes.ItemDataSet);
            Formatter.WriteByte((byte)item);
            Formatter.Serialize(itemId);
            Formatter.WriteByte((byte)DataSetTypes.Set);
            Formatter.Serialize(key);
            Formatter.Serialize(value);
            return;
        }

        /// <summary>
        /// The pair count is written as a single byte, so key must hold 1 to 255 entries; 300 keys
        /// throws. value is indexed by the same positions, so it needs at least key.Length
        /// elements. A single pair is written in the plain Set layout, so the stream does not
        /// depend on which overload was used.
        /// </summary>
        public void SetItemData(DispatcherItemTypes item, string itemId, string[] key, object[] value)
        {
            if (Formatter == null) throw new ObjectDisposedException("BaseDispatcherBatch");
            int cnt = key.Length;
            if ((cnt < 1) || (cnt > 255))
                throw new InvalidOperationException("Array must be between 1 and 255 elements long");
            if (cnt == 1)
            {
                SetItemData(item, itemId, key[0], value[0]);
                return;
            }
            Formatter.WriteByte((byte)BatchRecordTypes.ItemDataSet);
            Formatter.WriteByte((byte)item);
            Formatter.Serialize(itemId);
            Formatter.WriteByte((byte)DataSetTypes.SetMultiple);
            // After the SetMultiple tag and this count byte, each pair repeats the Set tag. For
            // two keys that gives SetMultiple, 2, Set, k0, v0, Set, k1, v1.
            Formatter.WriteByte((byte)cnt);
            for (int i = 0; i < cnt; i++)
            {
                Formatter.WriteByte((byte)DataSetTypes.Set);
                Formatter.Serialize(key[i]);
                Formatter.Serialize(value[i]);
            }
            return;
        }

        /// <summary>
        /// Uses the same layout as a single data set, with triggerId in the key slot and parameters
        /// in the value slot.
        /// </summary>
        public void TriggerItem(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            if (Formatter == null) throw new ObjectDisposedException("BaseDispatcherBatch");
            Formatter.WriteByte((byte)BatchRecordTypes.ItemTrigger);
            Formatter.WriteByte((byte)item);
            Formatter.Serialize(itemId);
            Formatter.WriteByte((byte)DataSetTypes.Set);
            Formatter.Serialize(triggerId);
            Formatter.Serialize(parameters);
            return;
        }

        /// <summary>
        /// A batch only records operations, so it cannot return a result.
        /// </summary>
        public object ExecuteItem(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            throw new NotSupportedException("Cannot execute from batch");
        }

        /// <summary>
        /// Here this only releases the formatter and reports false. Any later recording call
        /// throws.
        /// </summary>
        public virtual bool Execute()
        {
            Dispose();
            return false;
        }

        /// <summary>
        /// Calling this twice is harmless: the second call finds a null formatter and does nothing.
        /// </summary>
        public void Dispose()
        {
            if (Formatter != null)
            {
                DataFormatter.ReleaseToPool(Formatter);
                Formatter = null;
            }
            return;
        }
    }
    #endregion

    #region BaseDispatcherItem
    public class BaseDispatcherItem : IDispatcherItem
    {
        private DispatcherItemTypes m_ItemType;
        private string m_ItemId;

        internal BaseDispatcherItem(DispatcherItemTypes itemType, string itemId)
        {
            m_ItemType = itemType;
            m_ItemId = itemId;
            return;
        }

        public DispatcherItemTypes ItemType { get { return m_ItemType; } }
        public string ItemId { get { return m_ItemId; } }
    }
    #endregion

    #region BaseDispatcherData
    /// <summary>
    /// Item returns this same object, so a data entry also serves as the item it belongs to.
    /// </summary>
    public class BaseDispatcherData : IDispatcherItem, IDispatcherData
    {
        private DispatcherItemTypes m_ItemType;
        private string m_ItemId;
        private string m_Key;
        private object m_Value;

        internal BaseDispatcherData(DispatcherItemTypes itemType, string itemId, string key, object value)
        {
            m_ItemType = itemType;
            m_ItemId = itemId;
            m_Key = key;
            m_Value = value;
            return;
        }

        public DispatcherItemTypes ItemType { get { return m_ItemType; } }
        public string ItemId { get { return m_ItemId; } }
        public IDispatcherItem Item { get { return this; } }
        public string Key { get { return m_Key; } }
        public object Value { get { return m_Value; } }
    }
    #endregion
}
