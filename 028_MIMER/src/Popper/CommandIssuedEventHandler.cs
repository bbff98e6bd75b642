/*
 * Callback signature for listeners notified that a command was issued.
 */
namespace Popper
{
    public delegate void CommandIssuedEventHandler(object sender, CommandIssuedEventArgs args);
}
