using System.Collections.ObjectModel;

namespace Belnolia.ClientV2
{
    /// <summary>
    /// A supervised item kept in a keyed collection under m_Key (the item id).
    /// </summary>
    public class BaseItemData
    {
        internal string m_Key;

        public BaseItemData()
        {
        }

        public BaseItemData(string key)
        {
            m_Key = key;
        }
    }

    public class AgentDataV2 : BaseItemData
    {
    }

    /// <summary>
    /// Items of the second model, by key.
    /// </summary>
    public class BaseItemCollectionV2<TItem> : KeyedCollection<string, TItem>
        where TItem : BaseItemData
    {
        protected override string GetKeyForItem(TItem item)
        {
            return item.m_Key;
        }
    }
}
