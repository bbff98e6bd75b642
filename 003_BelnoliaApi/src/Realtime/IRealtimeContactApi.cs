/*
 * Fetches a contact by id from the realtime API.
 */
using Belnolia.Api.Realtime.Models;
namespace Belnolia.Api.Realtime
{
    public interface IRealtimeContactApi
    {
        Contact GetContact(string contactId);
    }
}
