/*
 * Produces the T-SQL that creates or drops one named index on a table. The column list pairs each
 * field with the ASC or DESC flag at the same position, so the ascending array must be at least as
 * long as the fields array. An index with no fields has no creation statement.
 */
using System;

namespace ZalriRex.Data
{
    class Index
    {
        private string[] m_Fields;
        private bool[] m_Ascending;
        private bool m_Clustered;
        private string m_Table;
        private string m_Name;

        internal Index(string table, string name, string[] fields, bool[] ascending, bool clustered)
        {
            m_Table = table;
            m_Name = name;
            m_Fields = fields;
            m_Ascending = ascending;
            m_Clustered = clustered;
        }

        /// <summary>
        /// For example, fields {"A","B"} with ascending {true,false} give "A ASC,B DESC".
        /// </summary>
        private string Columns
        {
            get
            {
                string[] results = new string[m_Fields.Length];

                for (int i = 0; i < results.Length; i++)
                    if (m_Ascending[i])
                    {
                        results[i] = m_Fields[i] + " ASC";
                    }
                    else
                    {
                        results[i] = m_Fields[i] + " DESC";
                    }

                return string.Join(",", results);
            }
        }

        internal string CreationString
        {
            get
            {
                if (m_Fields.Length != 0)
                    return string.Format("CREATE {0} INDEX {1} ON {2} ({3})", m_Clustered ? "CLUSTERED" : "NONCLUSTERED", m_Name, m_Table, Columns);
                else
                    return null;
            }
        }

        /// <summary>
        /// The drop is guarded by a sysindexes lookup on the index name, so running it when the
        /// index is absent does nothing.
        /// </summary>
        internal string DeletionString
        {
            get
            {
                return string.Format("IF EXISTS(SELECT name FROM sysindexes WHERE name = '{0}') DROP INDEX {0} on {1}", m_Name, m_Table);
            }
        }
    }
}
