namespace ZalriRex.Admin
{
    /// <summary>
    /// State of an admin object, as held in its State column: an object is in use from Ready on
    /// </summary>
    public enum ObjectState
    {
        Inactive = 0,
        Ready = 1
    }
}
