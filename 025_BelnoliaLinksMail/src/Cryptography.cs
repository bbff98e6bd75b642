/*
 * Declares an empty internal class with no members.
 */
using System.Security;

namespace Belnolia.Links.Mail
{
    internal class Cryptography
    {
    }
}
