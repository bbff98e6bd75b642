using System;
using System.Collections;

namespace ZalriRex.Data
{
    /// <summary>
    /// Writes rows to a reporting database: fields and values are parallel lists of column names
    /// and values. A failed call returns a negative number and keeps its exception in
    /// LastException.
    /// </summary>
    public interface IDatalink
    {
        /// <summary>
        /// Connection string of the database.
        /// </summary>
        string ConnectionProperties { get; set; }

        bool DebugActive { get; set; }

        Exception LastException { get; }

        int Insert(IList fields, IList values, string tableName);

        /// <summary>
        /// Inserts the row and returns the identity value it got.
        /// </summary>
        int InsertReturnIdentity(IList fields, IList values, string tableName);

        /// <summary>
        /// Updates the rows the condition selects; the condition is formatted with its arguments
        /// when there are any.
        /// </summary>
        int Update(IList fields, IList values, string tableName, string condition, params object[] conditionArguments);

        void BeginTransaction();

        bool CommitTransaction();
    }
}
