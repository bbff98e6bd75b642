using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// One client connection (or UDP peer) of a channel: what requests and responses read and write.
    /// </summary>
    public interface IClientChannel
    {
        IIpServer Server { get; }

        IClientChannelGroup ClientChannelGroup { get; }

        Socket Socket { get; }

        Socket OutSocket { get; }

        EndPoint ServerEndPoint { get; }

        EndPoint ClientEndPoint { get; }

        string ClientKey { get; }

        DateTime LastActivity { get; }

        object ServerState { get; }

        object ClientState { get; set; }

        bool ConnectionLess { get; }

        string ChannelSettingsKey { get; }

        bool SecureCookies { get; }

        bool HttpOnlyCookies { get; }

        void ProcessIncomingData(byte[] buffer, int offset, int count);

        void Send(byte[] buffer, int offset, int count);

        void Disconnect();
    }

    /// <summary>
    /// A client channel that sends pooled buffers of its asynchronous server.
    /// </summary>
    public interface IClientChannel2 : IClientChannel
    {
        IAsyncIpServer AsyncServer { get; }

        TraceSource TraceSource { get; }

        AsyncBuffer PopAsyncBuffer();

        void PushAsyncBuffer(AsyncBuffer buffer);

        bool Send(AsyncBuffer buffer);

        bool Send(AsyncBuffer[] buffers);

        bool Send(IEnumerable<AsyncBuffer> buffers);
    }

    /// <summary>
    /// The clients a server thread polls together.
    /// </summary>
    public interface IClientChannelGroup
    {
        IIpServer Server { get; }

        int Count { get; }

        void Add(IClientChannel client);

        void Remove(IClientChannel client);

        void Shutdown();
    }

    /// <summary>
    /// Handles the lines of a channel whose settings name a line processor type; it is created
    /// with the channel as its argument.
    /// </summary>
    public interface ILineProcessor : IDisposable
    {
        void ProcessLine(string line);
    }

    /// <summary>
    /// Tells which domain type (its settings key) a request is for.
    /// </summary>
    public interface IDomainTypeProvider
    {
        string DomainType { get; }
    }

    /// <summary>
    /// Event ids the asynchronous servers trace with.
    /// </summary>
    public enum ProcessingEvents
    {
        ConnectionClosed = 1
    }

    /// <summary>
    /// The record marker of a UDP dump stream: what follows the marker byte.
    /// </summary>
    public enum StreamVersion : byte
    {
        AddressSpecified = 1
    }
}
