using System;
using System.Diagnostics;
using System.Net;
using ZalriRex.ApplicationServer.Configuration;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// A TCP or UDP listener that owns the client channels of its ports.
    /// </summary>
    public interface IIpServer
    {
        bool Listen(ChannelSettings settings);

        void Start();

        void Shutdown();

        IClientChannel CreateClient(EndPoint clientEndPoint, string serverKey);

        IClientChannel DuplicateClient(IClientChannel source);

        bool AddHashCode(byte[] code);

        bool RemoveHashCode(byte[] code);

        void IncrementRequestsReceivedCount();
    }

    /// <summary>
    /// A listener with its UDP keep-alive size: datagrams no longer than it are sent back.
    /// </summary>
    public interface IIpServer2 : IIpServer
    {
        int UdpMaxLoopbackSize { get; set; }
    }

    /// <summary>
    /// A listener that receives and sends through pooled buffers.
    /// </summary>
    public interface IAsyncIpServer
    {
        TraceSource TraceSource { get; set; }

        Pool<AsyncBuffer> AsyncBuffersPool { get; }
    }
}
