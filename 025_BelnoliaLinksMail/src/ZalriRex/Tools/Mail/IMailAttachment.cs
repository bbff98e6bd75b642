using System.Collections.Generic;
using Belnolia.Links.Mail;

namespace ZalriRex.Tools.Mail
{
    /// <summary />
    public interface IMailAttachment
    {
        string AttachmentId { get; }

        string Name { get; set; }

        string ContentType { get; set; }

        MailAttachmentDispositionType Disposition { get; set; }

        byte[] Content { get; set; }
    }

    /// <summary />
    public interface IMailAttachmentCollection : IList<IMailAttachment>
    {
    }
}
