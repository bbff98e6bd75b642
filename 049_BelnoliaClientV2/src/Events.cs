/*
 * Declares the callback signatures for collection refreshes and agent message, warning and
 * message-box notifications.
 */
namespace Belnolia.ClientV2
{
    public delegate void RefreshCollectionDelegate();

    /// <summary>
    /// Passes the message text together with a separate clipboard string.
    /// </summary>
    public delegate void AgentMessageBoxEventHandler(string message, string clipboard);
    public delegate void AgentMessageEventHandler(string[] info);
    public delegate void AgentWarningEventHandler(string message);
}
