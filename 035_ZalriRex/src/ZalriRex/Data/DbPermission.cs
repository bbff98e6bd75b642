using System;

namespace ZalriRex.Data
{
    /// <summary>
    /// Database permissions; the name of each single flag is the word of its GRANT. Spellings of
    /// one permission share its value, the SQL word declared last (the name Enum.ToString gives).
    /// </summary>
    [Flags]
    public enum DbPermission
    {
        None = 0,
        Read = 0x1,
        TableReadOnly = Read,
        select = Read,
        Select = Read,
        Insert = 0x2,
        Update = 0x4,
        Delete = 0x8,
        Call = 0x10,
        ProcedureExecution = Call,
        execute = Call,
        EXECUTE = Call,
        Execute = Call,
        Create = 0x20,
        Creation = Create,
        Alter = Create,
        Write = Insert | Update | Delete,
        TableReadWrite = Select | Write,
        admin = Select | Write | Alter,
        All = TableReadWrite | Execute | Alter
    }
}
