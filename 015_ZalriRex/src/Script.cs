using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using ZalriRex.Data;

namespace ZalriRex
{
    /// <summary>
    /// The script of a campaign: its pages and their links, read from the campaign database.
    /// </summary>
    public class Script
    {
        private DBConnectionProperties m_ConnectionProperties;
        private List<ScriptPage> m_Pages = new List<ScriptPage>();

        public Script(DBConnectionProperties connectionProperties)
        {
            m_ConnectionProperties = connectionProperties;
        }

        public List<ScriptPage> Pages { get { return m_Pages; } }

        /// <summary>
        /// Loads the pages, then the links of each page.
        /// </summary>
        public void FillItems()
        {
            List<ScriptPage> pages = new List<ScriptPage>();
            Dictionary<string, ScriptPage> byId = new Dictionary<string, ScriptPage>();
            using (SqlConnection conn = m_ConnectionProperties.CreateConnection())
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand("SELECT Id, Title FROM ScriptPages ORDER BY Id", conn))
                using (SqlDataReader reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        ScriptPage page = new ScriptPage { Id = Convert.ToString(reader["Id"]), Title = reader["Title"] as string };
                        pages.Add(page);
                        byId[page.Id] = page;
                    }
                using (SqlCommand cmd = new SqlCommand("SELECT PageId, Title, TargetPage, Action, ActionParam FROM ScriptLinks ORDER BY PageId, Id", conn))
                using (SqlDataReader reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        ScriptPage page;
                        if (byId.TryGetValue(Convert.ToString(reader["PageId"]), out page))
                            page.Links.Add(new ScriptLink { Title = reader["Title"] as string, TargetPage = Convert.ToString(reader["TargetPage"]),
                                ScriptAction = (ScriptAction)Convert.ToInt32(reader["Action"]), ActionParam = reader["ActionParam"] as string });
                    }
            }
            m_Pages = pages;
        }
    }
}
