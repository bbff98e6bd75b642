using System;
using System.Collections.Specialized;
using System.IO;
using Belnolia.Links.Mail;
using System.Text;
using MIMER.RFC822;
using MIMER.RFC2045;
using MIMER.RFC2183;

namespace ZalriRex.Tools.Mail
{
    /// <summary>
    /// A parsed mail: its top-level headers, the text and html bodies (the text parts that are not
    /// attachments, appended in order) and the other parts as attachments, each written to a
    /// temporary file (ContentLink) that Dispose removes.
    /// </summary>
    public class MailMessage : IDisposable
    {
        private NameValueCollection m_Headers = new NameValueCollection();
        private BaseMailAttachmentCollection m_Attachments = new BaseMailAttachmentCollection();
        private string m_TextContent;
        private string m_HtmlContent;

        public NameValueCollection Headers
        {
            get { return m_Headers; }
        }

        public string TextContent
        {
            get { return m_TextContent; }
        }

        public string HtmlContent
        {
            get { return m_HtmlContent; }
        }

        public IMailAttachmentCollection Attachments
        {
            get { return m_Attachments; }
        }

        public void Parse(Stream stream)
        {
            MimeMailMessage message = (MimeMailMessage)new MailReader().Read(ref stream, null);
            foreach (Field field in message.Fields)
                m_Headers.Add(field.Name, field.Body);
            LoadContent(message);
        }

        private void LoadContent(IMultipartEntity entity)
        {
            foreach (IEntity part in entity.BodyParts)
            {
                if (part is IMultipartEntity)
                {
                    LoadContent((IMultipartEntity)part);
                    continue;
                }
                ContentTypeField type = null;
                ContentDispositionField disposition = null;
                string contentId = null;
                foreach (Field field in part.Fields)
                {
                    if (field is ContentTypeField)
                        type = (ContentTypeField)field;
                    else if (field is ContentDispositionField)
                        disposition = (ContentDispositionField)field;
                    else if (field.Name.Equals("Content-ID", StringComparison.OrdinalIgnoreCase))
                        contentId = field.Body;
                }
                bool isAttachment = disposition != null && disposition.Disposition.Equals("attachment", StringComparison.OrdinalIgnoreCase);
                bool isText = type == null || type.Type.Equals("text", StringComparison.OrdinalIgnoreCase);
                if (isText && !isAttachment && (type == null || type.SubType.Equals("plain", StringComparison.OrdinalIgnoreCase) || type.SubType.Equals("html", StringComparison.OrdinalIgnoreCase)))
                {
                    Encoding enc = Encoding.UTF8;
                    try
                    {
                        if (type != null && !string.IsNullOrEmpty(type.Parameters["charset"]))
                            enc = Encoding.GetEncoding(type.Parameters["charset"]);
                    }
                    catch { }
                    string text = enc.GetString(part.Body ?? new byte[0]);
                    if (type != null && type.SubType.Equals("html", StringComparison.OrdinalIgnoreCase))
                        m_HtmlContent = (m_HtmlContent ?? "") + text;
                    else
                        m_TextContent = (m_TextContent ?? "") + text;
                }
                else
                {
                    BaseMailAttachment attachment = new BaseMailAttachment(Guid.NewGuid().ToString("N"));
                    // a nameless inline part is named by its Content-ID, as the html body refers to it (cid:)
                    attachment.Name = (disposition != null ? disposition.Parameters["filename"] : null) ?? (type != null ? type.Parameters["name"] : null) ?? contentId;
                    attachment.ContentType = type != null ? type.Type + "/" + type.SubType : "text/plain";
                    attachment.Disposition = isAttachment ? MailAttachmentDispositionType.Attachment : MailAttachmentDispositionType.Inline;
                    attachment.ContentLink = Path.GetTempFileName();
                    File.WriteAllBytes(attachment.ContentLink, part.Body ?? new byte[0]);
                    m_Attachments.Add(attachment);
                }
            }
        }

        public void Dispose()
        {
            foreach (BaseMailAttachment attachment in m_Attachments)
            {
                try
                {
                    File.Delete(attachment.ContentLink);
                }
                catch { }
            }
        }
    }
}
