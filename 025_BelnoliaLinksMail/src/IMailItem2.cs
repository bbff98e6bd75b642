/*
 * Adds a backing message file path to a mail item, plus streams for the whole message and its
 * body.
 */
using System.IO;

namespace Belnolia.Links.Mail
{
    /// <summary />
    public interface IMailItem2 : IMailItem
    {
        /// <summary />
        string EmlLink
        {
            get;
            set;
        }

        /// <summary />
        Stream Eml
        {
            get;
        }

        /// <summary />
        Stream EmlBody
        {
            get;
        }
    }
}
