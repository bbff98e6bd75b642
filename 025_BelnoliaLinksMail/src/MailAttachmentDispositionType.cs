namespace Belnolia.Links.Mail
{
    /// <summary>
    /// How a part is shown: inside the body or as a separate file.
    /// </summary>
    public enum MailAttachmentDispositionType
    {
        Inline,
        Attachment,
    }
}
