/*
 * Backs a mail item with a message file. Assigning EmlLink clears the parsed flag so the next
 * field read parses again, and Eml opens that file for reading with read sharing, leaving disposal
 * of the stream to the caller.
 */
using System.IO;
using ZalriRex.Tools.Mail;

namespace Belnolia.Links.Mail
{
    /// <summary />
    public abstract class BaseMailItem2 : BaseMailItem, IMailItem2
    {
        protected string m_EmlLink;
        protected bool m_WriteEmlBody = true;
        protected string m_EmlBodyExtension = ".body.mhtml";

        public BaseMailItem2(IMailContext context) : base(context)
        {
        }

        public string EmlLink
        {
            get
            {
                return m_EmlLink;
            }
            set
            {
                m_EmlLink = value;
                m_Parsed = false;
            }
        }

        public Stream Eml
        {
            get
            {
                return File.Open(m_EmlLink, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
        }

        public Stream EmlBody
        {
            get
            {
                // Derives a companion path from EmlLink, e.g. "msgs/a.eml" gives
                // "msgs/a.body.mhtml", and runs Parse when that file is absent.
                string bodyfile = System.IO.Path.Combine(Path.GetDirectoryName(m_EmlLink), Path.GetFileNameWithoutExtension(m_EmlLink) + m_EmlBodyExtension);

                if (!File.Exists(bodyfile))
                {
                    if (!m_Parsed)
                        Parse();
                }
                return File.Open(m_EmlLink, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
        }

    }
}
