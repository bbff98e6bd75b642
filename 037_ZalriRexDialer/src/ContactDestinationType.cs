namespace ZalriRex
{
    /// <summary>
    /// Kind of a contact destination (e.g. Mobile, Fixe, Unknown); Phone and Number name the
    /// same plain phone number.
    /// </summary>
    public enum ContactDestinationType
    {
        Unknown = 0,
        Fixe = 1,
        Mobile = 2,
        Number = 3,
        Phone = Number,
        Email = 4
    }
}
