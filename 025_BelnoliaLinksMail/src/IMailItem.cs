/*
 * Contract for one mail message as the rest of the code sees it. Only Context, From, Subject,
 * ConversationId and the two bodies can be set through it. The link values, recipient lists,
 * times, attachments and headers are read-only here, so callers fill lists by adding to the
 * returned collections and other values come from the implementation. In BaseMailItem, setting
 * Subject or ConversationId also updates the other.
 */
using System;
using System.Collections.Specialized;
using ZalriRex.Tools.Mail;

namespace Belnolia.Links.Mail
{
    /// <summary />
    public interface IMailItem
    {
        /// <summary />
        IMailContext Context
        {
            get;
            set;
        }

        /// <summary />
        string LinkId
        {
            get;
        }

        /// <summary />
        string LinkTag
        {
            get;
        }

        /// <summary />
        IMailAddress From
        {
            get;
            set;
        }

        /// <summary />
        IMailAddressCollection To
        {
            get;
        }

        /// <summary />
        IMailAddressCollection Cc
        {
            get;
        }

        /// <summary />
        string Subject
        {
            get;
            set;
        }

        /// <summary />
        string ConversationId
        {
            get;
            set;
        }

        /// <summary />
        DateTime SendTime
        {
            get;
        }

        /// <summary />
        DateTime LastModified
        {
            get;
        }

        /// <summary />
        string TextBody
        {
            get;
            set;
        }

        /// <summary />
        string HtmlBody
        {
            get;
            set;
        }

        /// <summary />
        IMailAttachmentCollection Attachments
        {
            get;
        }

        /// <summary />
        NameValueCollection Headers
        {
            get;
        }
    }
}
