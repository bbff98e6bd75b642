namespace Belnolia.Api
{
    /// <summary>
    /// Marks the controllers of the Belnolia Web API.
    /// </summary>
    public interface IApiInterface
    {
    }
}
