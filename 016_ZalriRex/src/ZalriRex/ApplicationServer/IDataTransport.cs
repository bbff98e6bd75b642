namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// A layer between a client channel's socket and its packet processing (e.g. SSL)
    /// </summary>
    public interface IDataTransport
    {
        void ChannelOpened();

        int SendData(byte[] data, int offset, int count);

        void ProcessData(byte[] data, int offset, int count);
    }
}
