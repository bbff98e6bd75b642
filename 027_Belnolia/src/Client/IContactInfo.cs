namespace Belnolia.Client
{
    public interface IContactInfo
    {
    }
}
