using System;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    ///  IxlaVelItem
    /// </summary>
    public class IxlaVelItem
    {
        private string[] m_RawValues;
        private object m_SyncObject = new object();

        /// <summary>
        /// IxlaVelItem Constructor
        /// </summary>
        /// <param name="values">new raw values</param>
        public IxlaVelItem(string[] values)
        {
            // copy values
            if (values != null)
            {
                // The array is copied so later changes by the caller to its own array do not alter
                // the stored values.
                m_RawValues = new string[values.Length];
                Array.Copy(values, m_RawValues, values.Length);
            }
        }
        /// <summary>
        /// Updates the raw value collection;
        /// </summary>
        /// <param name="values">new raw values</param>
        public IxlaVelItem Update(string[] values)
        {
            lock (m_SyncObject)
            {
                // update
                if (values != null)
                {
                    // A null argument leaves the previous values in place; a fresh array replaces
                    // the old one, so any copy handed out earlier keeps its contents.
                    m_RawValues = new string[values.Length];
                    Array.Copy(values, m_RawValues, values.Length);
                }

                return this;
            }
        }
        /// <summary>
        /// Determines is the item is dirty
        /// </summary>
        private bool IsDirty(string[] lastPublishedValues)
        {
            if (m_RawValues == null)
                return false; // not initialized

            if (lastPublishedValues == null)
                return true; // initialized, but not published

            // Only PublishRawValues hands out arrays, and those are always fresh copies, so this
            // matches only when the caller passes a reference to the stored array itself.
            if (m_RawValues == lastPublishedValues)
                return false; // no change (for same array object)

            if (lastPublishedValues.Length != m_RawValues.Length)
                return true; // array size has changed

            for (int position = 0; position < m_RawValues.Length; position++)
            {
                // Strings are compared by value, so equal text in different string objects does
                // not count as a change.
                if (lastPublishedValues[position] != m_RawValues[position])
                    return true;
            }

            return false;
        }
        /// <summary>
        /// Publishes the raw values
        /// </summary>
        /// <param name="forcePublishAll">flag to force publishing.</param>
        /// <param name="lastPublishedValues">copy of last published values</param>
        /// <returns>copy of raw values</returns>
        public string[] PublishRawValues(bool forcePublishAll, string[] lastPublishedValues)
        {
            lock (m_SyncObject)
            {
                // With a force flag, anything already initialised is published; with no values
                // yet, IsDirty returns false, so m_RawValues is never null below.
                if ((forcePublishAll && m_RawValues != null) || IsDirty(lastPublishedValues))
                {
                    string[] values = new string[m_RawValues.Length];
                    Array.Copy(m_RawValues, values, m_RawValues.Length);

                    return values;
                }
            }

            // Null means there is nothing new to publish, and also covers an item that was never
            // given values.
            return null;
        }
    }
}
