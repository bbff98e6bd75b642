namespace Lansavik.ZalriRex.Data
{
    /// <summary>
    /// Field numbers of the contact tables' own columns, the slots of db_Contact.m_Values.
    /// </summary>
    public enum ContactFields
    {
        Cc = 0,
        Subject = 1,
        HoldTime = 2
    }
}
