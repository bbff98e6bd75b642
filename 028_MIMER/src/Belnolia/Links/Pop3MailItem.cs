/*
 * Represents a POP3 message as a mail item. Its link identity is the message ID, and its link tag
 * is the message file. Only code in the same assembly can set either value, so both stay null
 * until that code assigns them.
 */
using Belnolia.Links.Mail;

namespace Belnolia.Links
{
    public class Pop3MailItem : BaseMailItem
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string _MessageId;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string _MessageFile;

        /// <summary>
        /// Hands the base a null context, so only the public constructor yields an item with a real
        /// context.
        /// </summary>
        private Pop3MailItem()
            : base(null)
        {
            //even default contructors should be private when using CRLink
        }

        public Pop3MailItem(IMailContext context)
            : base(context)
        {
        }

        #region Properties
        public string MessageId
        {
            get { return _MessageId; }
            internal set { _MessageId = value; }
        }
        public string MessageFile
        {
            get { return _MessageFile; }
            internal set { _MessageFile = value; }
        }
        #endregion

        #region ICRLinkAwareMessageItem Members

        /// <summary>
        /// Reads through MessageId, so it follows any later internal reassignment.
        /// </summary>
        public override string LinkId
        {
            get { return MessageId; }
        }

        public override string LinkTag
        {
            get { return MessageFile; }
        }

        #endregion
    }
}
