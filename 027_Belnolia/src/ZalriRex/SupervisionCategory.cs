namespace ZalriRex
{
    /// <summary>
    /// Kind of the object a supervisor has selected (the category sent with SupervisionSelect)
    /// </summary>
    public enum SupervisionCategory
    {
        None = 0,
        Agent = 1,
        Media = 2
    }
}
