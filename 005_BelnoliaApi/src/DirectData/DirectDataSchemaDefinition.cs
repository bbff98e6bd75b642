using System;
using System.Collections.Generic;

namespace Belnolia.Api
{
    /// <summary>
    /// The columns of a campaign's user table.
    /// </summary>
    [Serializable]
    public class DirectDataSchemaDefinition
    {
        [Serializable]
        public class DirectDataColumnDefinition
        {
            public string ColumnName { get; set; }
            public string DataType { get; set; }
            public int MaxLength { get; set; }
            public bool IsNullable { get; set; }
            public bool IsUnique { get; set; }
            public string DefaultValue { get; set; }
        }

        public DirectDataSchemaDefinition(string tableName, IEnumerable<DirectDataColumnDefinition> columns)
        {
            TableName = tableName;
            Columns = columns;
        }

        public string TableName { get; private set; }

        public IEnumerable<DirectDataColumnDefinition> Columns { get; private set; }
    }
}
