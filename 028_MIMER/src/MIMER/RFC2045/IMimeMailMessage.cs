/*
 * Extends a mail message with keyed body texts, attachments, nested messages and alternate views,
 * and converts to a System.Net.Mail message.
 */
using System.Collections.Generic;
using System.Net.Mail;

namespace MIMER.RFC2045
{
    public interface IMimeMailMessage : IMailMessage
    {
        IDictionary<string, string> Body { get; set; }
        IList<IAttachment> Attachments { get; set; }
        IList<IMimeMailMessage> Messages { get; set; }
        IList<AlternateView> Views { get; set; }

        MailMessage ToMailMessage();
    }
}
