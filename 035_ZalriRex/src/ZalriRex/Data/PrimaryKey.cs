/*
 * Produces the T-SQL that adds or drops a table's primary key constraint, which is named PK_
 * followed by the key passed in. The table-only constructor makes an empty key, for which
 * CreationString returns null. Each field is paired with the ascending flag at the same position.
 * The constraint is added WITH NOCHECK.
 */
namespace ZalriRex.Data
{
    internal class PrimaryKey
    {
        string[] m_Fields;
        bool[] m_Ascending;
        bool m_Clustered;

        string m_Table;

        internal PrimaryKey(string table)
        {
            m_Fields = new string[] { };
            m_Ascending = new bool[] { };
            m_Clustered = false;
            m_Table = table;
        }

        internal PrimaryKey(string table, string[] fields, bool[] ascending, bool clustered)
        {
            m_Table = table;
            m_Fields = fields;
            m_Ascending = ascending;
            m_Clustered = clustered;
        }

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

        /// <summary>
        /// Returns the stored array itself, not a copy.
        /// </summary>
        internal string[] Fields
        {
            get
            {
                return m_Fields;
            }
        }

        internal string CreationString(string key)
        {
            if (m_Fields.Length != 0)
                return string.Format("ALTER TABLE {0} WITH NOCHECK ADD CONSTRAINT PK_{1} PRIMARY KEY {2} ({3})",
                    m_Table, key, m_Clustered ? "CLUSTERED" : "NONCLUSTERED", Columns);
            else
                return null;
        }

        /// <summary>
        /// Unlike creation, this always returns a statement, even for an empty key.
        /// </summary>
        internal string DeletionString(string key)
        {
            return string.Format("ALTER TABLE {0} DROP CONSTRAINT PK_{1}", m_Table, key);
        }
    }
}
