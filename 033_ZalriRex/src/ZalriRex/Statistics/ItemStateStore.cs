using System;

namespace ZalriRex.Statistics
    {
    /// <summary>
    /// The supervisor's item state store, kept beside the state machine files. Before an item is
    /// published again, SetPropertyStateIsCall marks it changed, so that its whole state (the
    /// in-call indications included) goes out and the supervision clients start from it.
    /// </summary>
    [Serializable]
    public class ItemStateStore
        {
        private string m_Path;

        public ItemStateStore(string path)
            {
            m_Path = path;
            }

        public void SetPropertyStateIsCall(SupervisionBaseClass item)
            {
            if (item != null)
                item.Update = true;
            }
        }
    }
