using System;

namespace ZalriRex.Data
{
    /// <summary>
    /// Kind of SQL object: ShortName is its OBJECT_ID type, GlobalName the word of its
    /// CREATE/ALTER and of its extended properties level
    /// </summary>
    public class SqlObjectType
    {
        public static readonly SqlObjectType SqlStoredProcedure = new SqlObjectType("P", "PROCEDURE");
        public static readonly SqlObjectType SqlTableValuedFunction = new SqlObjectType("TF", "FUNCTION");

        private string m_ShortName;
        private string m_GlobalName;

        private SqlObjectType(string shortName, string globalName)
        {
            m_ShortName = shortName;
            m_GlobalName = globalName;
        }

        public string ShortName
        {
            get { return m_ShortName; }
        }

        public string GlobalName
        {
            get { return m_GlobalName; }
        }
    }
}
