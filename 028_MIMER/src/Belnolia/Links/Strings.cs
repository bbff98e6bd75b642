namespace Belnolia.Links
{
    /// <summary>
    /// Names of the provider's global settings and the title of its status section.
    /// </summary>
    internal static class Strings
    {
        internal const string MessageIdMode = "MessageIdMode";
        internal const string AttachmentsFolder = "AttachmentsFolder";
        internal const string HtmlStatusSectionProvider = "<h2>POP3 accounts</h2>";
    }
}
