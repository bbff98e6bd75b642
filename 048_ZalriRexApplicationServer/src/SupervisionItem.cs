/*
 * Holds one row of string values and hands out a copy only when it differs from the last one
 * handed out. Update swaps in a fresh copy under a lock, and PublishRawValues checks IsDirty under
 * the same lock before recording and copying the current array.
 */
using System;

namespace ZalriRex.ApplicationServer
{
    public class SupervisionItem
    {
        /// <summary>
        /// A null argument leaves m_RawValues null, so IsDirty stays false and nothing is published
        /// until Update supplies values.
        /// </summary>
        public SupervisionItem(String[] values)
        {
            if (values != null)
            {
                m_LastPublishedValues = null;
                m_RawValues = new String[values.Length];
                Array.Copy(values, m_RawValues, values.Length);
            }
        }
        /// <summary>
        /// Null is ignored and the old values kept; returns this so calls can be chained.
        /// </summary>
        public SupervisionItem Update(String[] values)
        {
            lock (m_SyncObject)
            {
                if (values != null)
                {
                    m_RawValues = new String[values.Length];
                    Array.Copy(values, m_RawValues, values.Length);
                }
            }
            return this;
        }
        /// <summary>
        /// Compares values, not only references: publishing {"a","b"} and then updating with
        /// another {"a","b"} gives equal lengths and equal elements, so the result is false.
        /// </summary>
        private bool IsDirty
        {
            get
            {
                if (m_RawValues == null)
                {
                    return false;
                }
                else if (m_LastPublishedValues == null)
                {
                    return true;
                }
                else if (m_RawValues == m_LastPublishedValues)  // Have the same memory location (points to the same area)
                {
                    return false;
                }
                else if (!(m_LastPublishedValues.Length == m_RawValues.Length))
                {
                    return true;
                }
                else
                {
                    // Check .Length items in both arrays
                    for (int i = 0; i < m_RawValues.Length; i++)
                    {
                        if (m_LastPublishedValues[i] != m_RawValues[i])
                        {
                            return true;
                        }
                    }
                    return false; // Say they are the same
                }
            }
        }
        public String[] PublishRawValues()
        {
            lock (m_SyncObject)
            {
                if (IsDirty)
                {
                    // Keeping the reference works because Update always replaces the array and
                    // never edits it in place.
                    m_LastPublishedValues = m_RawValues;
                    // Create another copy so data can be changed while it's being used
                    String[] retValue = new String[m_RawValues.Length];
                    Array.Copy(m_RawValues, retValue, m_RawValues.Length);
                    return retValue;
                }
            }
            // Null means either nothing has changed since the last publish or no values have been
            // set.
            return null;
        }
        // Member Vars; scope = private
        private String[] m_LastPublishedValues;
        private String[] m_RawValues;
        private object m_SyncObject = new object();
    }
}
