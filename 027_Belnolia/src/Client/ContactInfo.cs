using System;

namespace Belnolia.Client
{
    public class ContactInfo : IContactInfo
    {
    }
}
