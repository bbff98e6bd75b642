/*
 * Base mail item that holds every field in memory and fills it lazily. Each getter except Context
 * first calls the virtual Parse once, guarded by m_Parsed, so a subclass can load fields from its
 * source on first read; setters only store values. The conversation id travels as a trailing
 * "[id]" tag in the subject, and setting Subject or ConversationId rewrites the other to match.
 * To, Cc and Attachments are created empty on first access.
 */
using System;
using System.Collections.Specialized;
using ZalriRex.Tools.Mail;

namespace Belnolia.Links.Mail
{
    /// <summary />
    public class BaseMailItem : IMailItem
    {
        private IMailContext m_Context;
        private IMailAddress m_From;
        private IMailAddressCollection m_To;
        private IMailAddressCollection m_Cc;
        private IMailAttachmentCollection m_Attachments;
        private string m_Subject;
        private string m_ConversationId;
        /// <summary>
        /// Both stay DateTime.MinValue until assigned.
        /// </summary>
        private DateTime m_SendTime;
        private DateTime m_LastModified;
        private string m_TextBody;
        private string m_HtmlBody;
        /// <summary>
        /// Starts empty, so Headers is non-null until a caller or subclass assigns another
        /// collection.
        /// </summary>
        private NameValueCollection m_Headers = new NameValueCollection();

        /// <summary>
        /// Values stored through setters before the first read may be replaced when that read runs
        /// a subclass's Parse; clearing the flag makes the next read parse again.
        /// </summary>
        protected bool m_Parsed;

        /// <summary>
        /// Private, so every instance, subclasses included, is built through the constructor that
        /// takes a context.
        /// </summary>
        private BaseMailItem() { }

        public BaseMailItem(IMailContext context)
        {
            m_Context = context;
        }

        /// <summary />
        protected virtual void Parse()
        {
            // Overrides call this first so the flag is already set while they fill fields through
            // getters such as To, which would otherwise re-enter Parse.
            m_Parsed = true;
        }

        /// <summary />
        public IMailContext Context
        {
            get
            {
                return m_Context;
            }
            set
            {
                m_Context = value;
            }
        }

        /// <summary />
        public virtual string LinkId
        {
            get
            {
                if (!m_Parsed)
                    Parse();
                // Runs Parse but yields null; a subclass overrides this to return a real id.
                return null;
            }
        }

        /// <summary />
        public virtual string LinkTag
        {
            get
            {
                if (!m_Parsed)
                    Parse();
                return null;
            }
        }

        /// <summary />
        public IMailAddress From
        {
            get
            {
                if (!m_Parsed)
                    Parse();
                return m_From;
            }
            set
            {
                m_From = value;
            }
        }

        /// <summary />
        public IMailAddressCollection To
        {
            get
            {
                if (!m_Parsed)
                    Parse();
                // Created on first access so parsers and callers can Add without a null check.
                if (m_To == null)
                    m_To = new BaseMailAddressCollection();
                return m_To;
            }
        }

        /// <summary />
        public IMailAddressCollection Cc
        {
            get
            {
                if (!m_Parsed)
                    Parse();
                if (m_Cc == null)
                    m_Cc = new BaseMailAddressCollection();
                return m_Cc;
            }
        }

        /// <summary />
        public IMailAttachmentCollection Attachments
        {
            get
            {
                if (!m_Parsed)
                    Parse();
                if (m_Attachments == null)
                    m_Attachments = new BaseMailAttachmentCollection();
                return m_Attachments;
            }
        }

        /// <summary />
        public string Subject
        {
            get
            {
                if (!m_Parsed)
                    Parse();
                return m_Subject;
            }
            set
            {
                // The value is stored first; then the last '[' with a later ']' decides the id. A
                // non-empty existing id that differs throws, otherwise the bracketed text becomes
                // the id. With no '[' and an id already set, the tag is appended, e.g. id "42" and
                // "Hello " give "Hello [42]". A '[' with no later ']' changes nothing, and a null
                // value throws at LastIndexOf.
                m_Subject = value;
                // update subject when it is set
                int start = m_Subject.LastIndexOf('[');
                if (start >= 0)
                {
                    int end = m_Subject.IndexOf(']', start);
                    if (end >= 0)
                    {
                        // real end, get id inside
                        string id = m_Subject.Substring(start + 1, end - (start + 1));
                        if (!string.IsNullOrEmpty(m_ConversationId) && m_ConversationId != id)
                        {
                            // Thrown after m_Subject already holds the new value, so the subject
                            // keeps the conflicting tag.
                            throw new Exception("Subject cannot change an existing conversation id");
                        }
                        else
                            m_ConversationId = id;
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(m_ConversationId))
                    {
                        m_Subject = m_Subject.TrimEnd(' ') + " [" + m_ConversationId + "]";
                    }
                }
            }
        }

        /// <summary />
        public string ConversationId
        {
            get
            {
                if (!m_Parsed)
                    Parse();
                return m_ConversationId;
            }
            set
            {
                // Cuts the subject at its last '[' when a ']' follows, dropping that tag and
                // anything after it, then appends the new id: "Re: Order [7]" with id "9" becomes
                // "Re: Order" and then "Re: Order [9]". A null or empty id only strips the tag,
                // and an empty subject becomes "[9]". This writes m_Subject directly, so the
                // Subject setter's checks do not run.
                m_ConversationId = value;
                // update subject when id is set
                if (!string.IsNullOrEmpty(m_Subject))
                {
                    // strip out old conversation id (if any)
                    int start = m_Subject.LastIndexOf('[');
                    if (start >= 0)
                    {
                        int end = m_Subject.IndexOf(']', start);
                        if (end >= 0)
                        {
                            m_Subject = m_Subject.Substring(0, start).TrimEnd(' ');
                        }
                    }
                }
                if (!string.IsNullOrEmpty(m_ConversationId))
                {
                    if (!string.IsNullOrEmpty(m_Subject))
                        m_Subject = m_Subject + " [" + m_ConversationId + "]";
                    else
                        m_Subject = "[" + m_ConversationId + "]";
                }
            }
        }

        /// <summary />
        public DateTime SendTime
        {
            get
            {
                if (!m_Parsed)
                    Parse();
                return m_SendTime;
            }
            set
            {
                m_SendTime = value;
            }
        }

        /// <summary />
        public DateTime LastModified
        {
            get
            {
                if (!m_Parsed)
                    Parse();
                return m_LastModified;
            }
            set
            {
                m_LastModified = value;
            }
        }

        /// <summary />
        public string TextBody
        {
            get
            {
                if (!m_Parsed)
                    Parse();
                return m_TextBody;
            }
            set
            {
                m_TextBody = value;
            }
        }

        /// <summary />
        public string HtmlBody
        {
            get
            {
                if (!m_Parsed)
                    Parse();
                return m_HtmlBody;
            }
            set
            {
                m_HtmlBody = value;
            }
        }

        /// <summary />
        public NameValueCollection Headers
        {
            get
            {
                if (!m_Parsed)
                    Parse();
                return m_Headers;
            }
            set
            {
                m_Headers = value;
            }
        }
    }
}
