/*
 * Mail item read from a message file. The first field read runs Parse, which reads the file at
 * EmlLink with the imported MailMessage parser and copies the bodies, headers, sender, recipients,
 * subject, message id, send date and attachments into the base fields. LinkId returns the
 * Message-ID header, or a generated placeholder when there is none. ForceLinkId parses first so
 * the header value cannot later overwrite the forced id.
 */
using System;
using System.IO;
using ZalriRex.Tools.Mail;

namespace Belnolia.Links.Mail
{
    /// <summary />
    public class EmlMessage : BaseMailItem2
    {
        private string m_MessageId;

        public EmlMessage(IMailContext context) : base(context)
        {
        }

        public override string LinkId
        {
            get
            {
                if (!m_Parsed)
                    Parse();
                // The placeholder, "NoMessageId-" plus the local time in round-trip "o" format, is
                // stored, so later reads return the same value.
                if (m_MessageId == null)
                    m_MessageId = "NoMessageId-" + DateTime.Now.ToString("o");
                return m_MessageId;
            }
        }

        public void ForceLinkId(string linkId)
        {
            if (!m_Parsed)
                Parse();
            m_MessageId = linkId;
        }

        protected override void Parse()
        {
            base.Parse();

            using (MailMessage mail = new MailMessage())
            {
                using (Stream stream = Eml)
                    mail.Parse(stream);

                TextBody = mail.TextContent;
                HtmlBody = mail.HtmlContent;
                Headers = mail.Headers;

                // Every value of a repeated header is handled: each To value adds one address even
                // if it lists several, while From, Subject, Message-ID and Date keep the last
                // value.
                foreach (string header in mail.Headers)
                {
                    string[] values = mail.Headers.GetValues(header);
                    foreach (string value in values)
                    {
                        if (header.Equals("From", StringComparison.OrdinalIgnoreCase))
                        {
                            From = new BaseMailAddress(value);
                        }
                        else if (header.Equals("To", StringComparison.OrdinalIgnoreCase))
                        {
                            To.Add(new BaseMailAddress(value));
                        }
                        else if (header.Equals("Subject", StringComparison.OrdinalIgnoreCase))
                        {
                            // Goes through the Subject setter, so a trailing "[id]" becomes the
                            // ConversationId.
                            Subject = value;
                        }
                        else if (header.Equals("Message-ID", StringComparison.OrdinalIgnoreCase))
                        {
                            m_MessageId = value;
                        }
                        else if (header.Equals("Date", StringComparison.OrdinalIgnoreCase))
                        {
                            // When the full text does not parse, the text before the first '(' is
                            // tried, which drops a trailing comment; if both fail, or '(' is the
                            // first character, SendTime is DateTime.MinValue.
                            DateTime dt = DateTime.MinValue;
                            // sometimes additional text is appended
                            if (!DateTime.TryParse(value, out dt))
                            {
                                int pos = value.IndexOf('(');
                                if (pos > 0)
                                {
                                    DateTime.TryParse(value.Substring(0, pos), out dt);
                                }
                            }
                            SendTime = dt;
                        }
                    }
                }

                foreach (IMailAttachment attachment in mail.Attachments)
                {
                    // Each attachment is rebuilt as a BaseMailAttachment constructed with a fresh
                    // GUID string, its bytes read into memory from the parsed attachment's
                    // ContentLink file; the cast throws InvalidCastException for any other
                    // attachment type.
                    BaseMailAttachment attachment2 = new BaseMailAttachment(Guid.NewGuid().ToString("N"));
                    attachment2.Name = attachment.Name;
                    attachment2.ContentType = attachment.ContentType;
                    attachment2.Disposition = attachment.Disposition;
                    attachment2.Content = File.ReadAllBytes(((BaseMailAttachment)attachment).ContentLink);
                    Attachments.Add(attachment2);
                }
            }

        }
    }
}
