namespace Belnolia.Api.ContextData.Models
{
    /// <summary>
    /// How a search filter matches records: on given fields, or on the id, name, first name or
    /// phone at once.
    /// </summary>
    public enum FilterTypes
    {
        Fields,
        IdOrNameOrFirstnameOrPhone
    }
}
