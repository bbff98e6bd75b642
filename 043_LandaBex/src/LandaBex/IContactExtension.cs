/*
 * Declares one hook an extension implements to handle a new contact.
 */
using Belnolia.Client;
using Belnolia.Reporting;

namespace LandaBex
{
    public interface IContactExtension
    {
        bool NewContact(ContactInfo cInfo);
    }

}
