/*
 * Builds a Contact for a call from the dispatcher's language field alone, returning null when the
 * dispatcher has no data for the id.
 */
using Belnolia.Api.Realtime.Models;
using System.Data.SqlTypes;
using ZalriRex.Dispatcher;

namespace Belnolia.Api.Realtime
{
    public class RealtimeContactApi : IRealtimeContactApi
    {
        protected ApiApplication m_ApiApp;

        public RealtimeContactApi(ApiApplication apiApplication)
        {
            m_ApiApp = apiApplication;
        }

        public Contact GetContact(string contactId)
        {
            object[] objectdata = m_ApiApp.Dispatcher.GetItemData(DispatcherItemTypes.Call, contactId, new string[] { "@@Language" });
            if (objectdata == null)
                return null;
            Contact contact = new Contact();
            contact.ContactId = contactId;
            // A non-string value in the field leaves Language null rather than failing.
            contact.Language = objectdata[0] as string;
            return contact;
        }
    }
}
