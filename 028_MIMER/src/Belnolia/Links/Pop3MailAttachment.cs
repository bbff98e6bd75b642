/*
 * Gives each attachment a fresh GUID as its identifier when constructed.
 */
using System;
using ZalriRex.Tools.Mail;

namespace Belnolia.Links
{
    public class Pop3MailAttachment : BaseMailAttachment
    {
        private string _AttachmentId;


        public Pop3MailAttachment()
        { 
            Guid guid = Guid.NewGuid(); 
            // Format D gives 32 hex digits in hyphen-separated groups.
            _AttachmentId =guid.ToString("D"); 
        }
        public override string AttachmentId
        {
            get { return _AttachmentId; }
        }
    }
}
