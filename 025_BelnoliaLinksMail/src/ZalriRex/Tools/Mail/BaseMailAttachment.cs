using System.Collections.Generic;
using System.IO;
using Belnolia.Links.Mail;

namespace ZalriRex.Tools.Mail
{
    /// <summary>
    /// An attachment held in memory (Content) or in a file (ContentLink); reading Content of a
    /// file-backed attachment reads the file.
    /// </summary>
    public class BaseMailAttachment : IMailAttachment
    {
        private string m_AttachmentId;
        private string m_Name;
        private string m_ContentType;
        private MailAttachmentDispositionType m_Disposition;
        private byte[] m_Content;
        private string m_ContentLink;

        public BaseMailAttachment()
        {
        }

        public BaseMailAttachment(string attachmentId)
        {
            m_AttachmentId = attachmentId;
        }

        public virtual string AttachmentId
        {
            get { return m_AttachmentId; }
        }

        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        public string ContentType
        {
            get { return m_ContentType; }
            set { m_ContentType = value; }
        }

        public MailAttachmentDispositionType Disposition
        {
            get { return m_Disposition; }
            set { m_Disposition = value; }
        }

        public byte[] Content
        {
            get
            {
                if (m_Content == null && m_ContentLink != null)
                    return File.ReadAllBytes(m_ContentLink);
                return m_Content;
            }
            set { m_Content = value; }
        }

        /// <summary>
        /// Path of the file holding the decoded content.
        /// </summary>
        public string ContentLink
        {
            get { return m_ContentLink; }
            set { m_ContentLink = value; }
        }
    }

    /// <summary />
    public class BaseMailAttachmentCollection : List<IMailAttachment>, IMailAttachmentCollection
    {
    }
}
