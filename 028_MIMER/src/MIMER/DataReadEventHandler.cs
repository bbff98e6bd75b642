/*
 * Callback signature for listeners notified that data was read.
 */
namespace MIMER
{
    public delegate void DataReadEventHandler(object sender, DataReadEventArgs args);
}
