using System.Net.Mail;

namespace Belnolia.Links.Mail
{
    /// <summary />
    public interface IMailContext
    {
        /// <summary />
        IMailProvider Provider { get; }

        /// <summary />
        string ContextId { get; }

        /// <summary />
        string Description { get; }

        /// <summary />
        IMailAddress PrimaryAddress { get; }

        /// <summary />
        IMailAddressCollection ContextAddresses { get; }

        /// <summary />
        bool SendMessage(MailMessage message);
    }
}
