#define TRACE
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Diagnostics;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.ApplicationServer
{
    public class ClientChannel : IClientChannel2
    {
        static ZalriRex.ApplicationServer.Diagnostics.IMonitoring Monitoring;
        static System.Security.Cryptography.MD5CryptoServiceProvider m_MD5;

        internal static TraceSource TraceClientChannel;
        internal static TraceSwitch ChannelTraceSwitch;

        static ZalriRex.ApplicationServer.Pool<SocketAsyncEventArgs> AsyncSendArgsPool;

        static ZalriRex.Tools.Diagnostics.PerformanceCounter ClientQueueLengthCounter;
        static ZalriRex.Tools.Diagnostics.PerformanceCounter AsyncSendArgsAllocatedCounter;
        static ZalriRex.Tools.Diagnostics.PerformanceCounter AsyncSendArgsFreeCounter;
        static ZalriRex.Tools.Diagnostics.PerformanceCounter AsyncSendArgsPushCounter;
        static ZalriRex.Tools.Diagnostics.PerformanceCounter AsyncSendArgsPopCounter;

        /// <summary>
        /// Each step has its own try, so one failure does not skip the others. A failed step leaves
        /// its field null.
        /// </summary>
        static ClientChannel()
        {
            try
            {
                AsyncSendArgsPool = new ZalriRex.ApplicationServer.Pool<SocketAsyncEventArgs>();
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message, "ClientChannel Pool");
            }

            try
            {
                m_MD5 = new MD5CryptoServiceProvider();
                m_MD5.Initialize();
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message, "ClientChannel MD5");
            }

            try
            {
                TraceClientChannel = new TraceSource("ZalriRex.ApplicationServer.ClientChannel", SourceLevels.Off);
                ChannelTraceSwitch = new TraceSwitch("ZalriRex.ApplicationServer.ClientChannel.TraceData", "");
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message, "ClientChannel Trace");
            }

            try
            {
                Monitoring = System.AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message, "ClientChannel monitoring");
            }

            try
            {
                // setup performance counters for this client channel

                Diagnostics.PerformanceCounters.AsyncChannelCounters.Bind(typeof(ClientChannel));

                // These assignments run after Bind. If the pool failed to build, they throw into
                // the outer catch.
                AsyncSendArgsPool.AllocatedItemsCounter = AsyncSendArgsAllocatedCounter;
                AsyncSendArgsPool.FreeItemsCounter = AsyncSendArgsFreeCounter;
                AsyncSendArgsPool.PushCounter = AsyncSendArgsPushCounter;
                AsyncSendArgsPool.PopCounter = AsyncSendArgsPopCounter;

                if (ClientQueueLengthCounter != null)
                {
                    try
                    {
                        // The queue length counter is shared by all channels and reset to 0 once
                        // per type load.
                        ClientQueueLengthCounter.RawValue = 0;
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine((e.InnerException ?? e).ToString(), "ClientChannel counters");
            }
        }

        #region Class members

        protected IIpServer m_Server;
        protected IAsyncIpServer m_AsyncServer;
        protected IClientChannelGroup m_ClientChannelGroup;
        protected Socket m_Socket;
        protected Socket m_OutSocket;
        protected EndPoint m_ServerEndPoint;
        protected EndPoint m_ClientEndPoint;
        protected string m_ClientKey;
        protected DateTime m_LastActivity;
        protected ZalriRex.ApplicationServer.Configuration.ChannelSettings m_Settings;
        protected object m_ServerState;
        protected object m_ClientState;
        protected bool m_PrivateSocket;
        protected bool m_Disconnected;
        protected int m_LineReceived = 0;
        /// <summary>
        /// m_LineReceived counts the valid bytes held, not the buffer length. The buffer starts
        /// empty so the first partial line allocates it.
        /// </summary>
        protected byte[] m_LineBuffer = new byte[0];

        /// <summary>
        /// A value of 0 in either field means the separator or terminator is not known yet.
        /// </summary>
        protected byte m_LineLastSeparator = 0;
        protected byte m_LineTerminator = 0;

        protected BaseMessage m_ActiveRequest;
        protected byte[] m_ActiveHashCode;
        protected ILineProcessor m_LineProcessor;

        /// <summary>
        /// The head of this queue is the buffer being sent right now. It is dequeued only when its
        /// send completes. An empty queue therefore means no send is in flight, and the next Send
        /// must start one. A null entry marks a requested close.
        /// </summary>
        protected Queue<AsyncBuffer> m_AsyncSendQueue;

        #endregion

        #region Public members

        public ClientChannel(IIpServer server, IClientChannelGroup clientChannelGroup, Socket socket, Socket outSocket, EndPoint serverEndPoint, EndPoint clientEndPoint, ZalriRex.ApplicationServer.Configuration.ChannelSettings channelSettings, object serverState)
        {
            try
            {
                m_Server = server;
                m_ClientChannelGroup = clientChannelGroup;
                m_Socket = socket;
                // With no separate out socket, replies go out through the receiving socket.
                // Disconnect closes m_OutSocket on its own only when it differs.
                m_OutSocket = outSocket == null ? socket : outSocket;
                m_ServerEndPoint = serverEndPoint;
                m_ClientEndPoint = clientEndPoint;
                m_LastActivity = DateTime.UtcNow;
                m_Settings = channelSettings;
                m_ServerState = serverState;
                m_AsyncServer = m_Server as IAsyncIpServer;
                if (m_AsyncServer != null && m_AsyncServer.TraceSource == null) m_AsyncServer.TraceSource = ClientChannel.TraceClientChannel;

                if (socket.SocketType == SocketType.Dgram)
                {
                    // UDP does not have persistant channels - each new datagram arriving from a brand
                    // new IP endpoint is a "new channel" 

                    m_PrivateSocket = false;
                }
                else
                {
                    // TCP "accept" sockets are unique to this endpoint

                    m_PrivateSocket = true;
                }
                if (m_ClientEndPoint == null)
                {
                    m_ClientEndPoint = socket.RemoteEndPoint;
                }

                // The key is the endpoint's text. It outlives m_ClientEndPoint, which Disconnect
                // nulls, and trace messages fall back to it.
                m_ClientKey = m_ClientEndPoint.ToString();

                try
                {
                    // Failures here are only logged, and the channel is still built. Type of
                    // service is set only when configured as non-zero.
                    m_Socket.Blocking = false;
                    m_OutSocket.Blocking = false;
                    if (channelSettings.ToS != 0) m_OutSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.TypeOfService, channelSettings.ToS);
                }
                catch (Exception e)
                {
                    Monitoring.Log(e);
                }

                TraceClientChannel.TraceEvent(TraceEventType.Information, 101, "Client channel at {0} from {1} created", 
                    m_ServerEndPoint.ToString(), m_ClientEndPoint.ToString());

                if (m_Settings.LineProcessorType != null)
                {
                    try
                    {
                        // If this fails, ProcessFullLine tries again when a line matches no
                        // protocol.
                        m_LineProcessor = Activator.CreateInstance(m_Settings.LineProcessorType, new object[] { this }) as ILineProcessor;
                    }
                    catch (Exception e)
                    {
                        Monitoring.Log(e);
                    }
                }

                try
                {
                    // Each constructed channel counts once here. Disconnect undoes it once,
                    // guarded by m_Disconnected.
                    m_Settings.ClientCounterIncrement();
                }
                catch
                {
                }
            }
            catch (Exception e)
            {
                Monitoring.Log(e, "ClientChannel");
                throw e;
            }
        }

        ~ClientChannel()
        {
            // On an async channel this takes the queued-close path rather than closing at once.
            if (!m_Disconnected) Disconnect();
        }

        public IIpServer Server
        {
            get { return m_Server; }
        }
        public IClientChannelGroup ClientChannelGroup
        {
            get { return m_ClientChannelGroup; }
        }
        public Socket Socket
        {
            get
            {
                return m_Socket;
            }
        }
        public Socket OutSocket
        {
            get
            {
                return m_OutSocket;
            }
        }
        public EndPoint ServerEndPoint
        {
            get
            {
                return m_ServerEndPoint;
            }
        }
        public EndPoint ClientEndPoint
        {
            get
            {
                return m_ClientEndPoint;
            }
        }
        public string ClientKey
        {
            get { return m_ClientKey; }
        }
        public DateTime LastActivity
        {
            get
            {
                return m_LastActivity;
            }
        }
        public object ServerState
        {
            get
            {
                return m_ServerState;
            }
        }
        public object ClientState
        {
            get
            {
                return m_ClientState;
            }
            set
            {
                m_ClientState = value;
            }
        }
        public bool ConnectionLess
        {
            get
            {
                try
                {
                    // After Disconnect nulls m_Socket this throws, and the answer falls back to
                    // m_PrivateSocket.
                    return m_Socket.SocketType == SocketType.Dgram;
                }
                catch
                {
                }
                return !m_PrivateSocket;
            }
        }

        /// <summary>
        /// Called by the request log in the event that deserialization of the output fails.
        /// </summary>
        internal void RequestCompleted()
        {
            m_ActiveRequest = null;
            m_ActiveHashCode = null;
        }

        protected void ProcessFullLine(byte[] buffer, int offset, int count)
        {
            // Only a zero-length line at offset 0 on UDP counts here, as when a datagram begins
            // with a terminator. It drops the current datagram's hash so an identical datagram is
            // not rejected as a duplicate later.
            if (offset == 0 && count == 0 && m_Settings.Udp)
            {
                // this is a retransmit request

                m_Server.RemoveHashCode(m_ActiveHashCode);
            }
            else
            {
                try
                {
                    string line = string.Empty;
                    if (m_ActiveRequest == null)
                    {
                        // this line might be a request header

                        try
                        {
                            line = Encoding.UTF8.GetString(buffer, offset, count);

                            // note some formats use //commands - avoid this confusion by trimming first and then splitting to remove extra
                            // spaces

                            string[] lineParts = line.TrimEnd().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                            if (lineParts.Length > 0)
                            {
                                // get the settings for this protocol

                                bool isResponse = false;

                                ZalriRex.ApplicationServer.Configuration.OriginValidation originValidation;
                                // Lookup order: the last word first, as in a request line "GET /x
                                // HTTP/1.1". Then the first word, as in a response line "HTTP/1.1
                                // 200 OK", which marks a response. Then the "*" wildcard.
                                ZalriRex.ApplicationServer.Configuration.ProtocolSettings protocolSettings = 
                                    m_Settings.GetProtocolSettings(lineParts[lineParts.Length - 1], m_ClientEndPoint, out originValidation);
                                if (protocolSettings == null)
                                {
                                    protocolSettings = m_Settings.GetProtocolSettings(lineParts[0], m_ClientEndPoint, out originValidation);

                                    if (protocolSettings != null) isResponse = true;
                                }

                                if (protocolSettings == null)
                                {
                                    protocolSettings = m_Settings.GetProtocolSettings("*", m_ClientEndPoint, out originValidation);  // wildcard
                                }

                                // get a new request handler for this protocol and let it make the rest of the 'brain'

                                if (protocolSettings != null)
                                {
                                    if (isResponse)
                                    {
                                        // this is a response - do not perform the RequestValidator as it does not apply. allow only client certificate validation to apply.

                                        // note wildcards do not handle client responses.

                                        m_ActiveRequest = Activator.CreateInstance(protocolSettings.ResponseHandlerType, new object[] { this, protocolSettings }) as BaseMessage;
                                    }
                                    else
                                    {
                                        // validate the request path from the header line before the request handler is created
                                        if (protocolSettings.PathValidator != null)
                                        {
                                            // The second word of the header line is validated
                                            // before any handler exists. If Validate throws,
                                            // m_ActiveRequest stays null and the channel is
                                            // disconnected below.
                                            protocolSettings.PathValidator.Validate(lineParts[1]);
                                        }

                                        m_ActiveRequest = Activator.CreateInstance(protocolSettings.RequestHandlerType, new object[] { this, protocolSettings }) as BaseMessage;
                                    }

                                    m_ActiveRequest.ProtocolSettings = protocolSettings;
                                    m_ActiveRequest.OriginValidation = originValidation;
                                    // Carries the UDP datagram hash into the request. It is null
                                    // for TCP.
                                    m_ActiveRequest.HashCode = m_ActiveHashCode;
                                }
                                else
                                {
                                    // No protocol matched: the line goes to the line processor,
                                    // created here if construction failed earlier. The return
                                    // skips tracing and AddLine.
                                    if (m_LineProcessor == null)
                                    {
                                        if (m_Settings.LineProcessorType != null)
                                        {
                                            try
                                            {
                                                m_LineProcessor = Activator.CreateInstance(m_Settings.LineProcessorType, new object[] { this }) as ILineProcessor;
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }
                                    if (m_LineProcessor != null)
                                    {
                                        m_LineProcessor.ProcessLine(line);
                                        return;
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Monitoring.Log(e);
                        }

                        // Also reached when decoding or handler creation threw, since the catch
                        // above only logs.
                        if (m_ActiveRequest == null)
                        {
                            // The input stream is not a valid request. We need to discard the connection rather than
                            // incrementally read it forever. 

                            Disconnect();
                            return;
                        }
                    }
                    else
                    {
                        // if we do not have a current request attach initial request data then attach the raw
                        // text to the line parser

                        line = Encoding.UTF8.GetString(buffer, offset, count);
                    }

                    if (ChannelTraceSwitch.TraceInfo) ClientChannel.TraceClientChannel.TraceData(TraceEventType.Verbose, 201, line);

                    m_ActiveRequest.AddLine(line);

                    // After the request reports completion, the next line is read as a new header.
                    if (m_ActiveRequest.Completed)
                    {
                        m_ActiveRequest = null;
                        m_ActiveHashCode = null;
                    }
                }
                catch (Exception e)
                {
                    Monitoring.Log(e);
                }
            }
        }

        /// <summary>
        /// Splits incoming bytes into lines ended by NUL, CR or LF. A partial line is kept in
        /// m_LineBuffer across calls. While the active request wants raw bytes (NeedRawData), input
        /// bypasses the line split.
        /// </summary>
        public virtual void ProcessIncomingData(byte[] buffer, int offset, int count)
        {
            lock (this)
            {
                m_LastActivity = DateTime.UtcNow;
            }

            if (m_Settings.Udp)
            {
                // perform a hash code test for this 

                lock (m_MD5)
                {
                    m_ActiveHashCode = m_MD5.ComputeHash(buffer, offset, count);
                }

                // AddHashCode returning false means the server already holds this exact datagram's
                // hash. The whole datagram is dropped before any parsing.
                if (!m_Server.AddHashCode(m_ActiveHashCode))
                {
                    ClientChannel.TraceClientChannel.TraceEvent(TraceEventType.Information, 210, "Duplicate packet discarded");
                    return;
                }
            }

            // we are filling a line delimited by a CR or LF or by a null. First inspect incoming buffer to see if 
            // we have received a completion signal. We have to accumulate the data for the line, so we accumulate in
            // 128 byte boundaries.

            // Note that ProcessFullLine() will call Monitoring.Log() for exceptions and will not shut down the
            // client on an exception so that a transitory problem in  processing an earlier request on the same channel
            // does not shut down servicing for all subsequent requests.

            while (count > 0) 
            {
                // Example: NeedRawData 100, 30 bytes held in the line buffer, 200 bytes arriving.
                // left = min(230, 100) = 100. The 30 held bytes go first, then 70 from the input,
                // leaving count = 130 for the next pass of the loop.
                if (m_ActiveRequest != null && m_ActiveRequest.NeedRawData != 0 && count > 0)
                {
                    // we have a current request that is based on an explicit binary data count and we cannot
                    // keep the data in the line buffer, must feed it to the current request

                    int left = m_LineReceived + count;
                    if (left > m_ActiveRequest.NeedRawData) left = m_ActiveRequest.NeedRawData;
                    
                    if (m_LineReceived > 0)
                    {
                        m_ActiveRequest.SetRawData(m_LineBuffer, 0, m_LineReceived);
                        left -= m_LineReceived;
                    }

                    if (left > 0)
                    {
                        m_ActiveRequest.SetRawData(buffer, offset, left);
                        offset += left;
                        count -= left;
                    }

                    if (m_ActiveRequest.Completed)
                    {
                        #region Log the incoming request data

                        if (ChannelTraceSwitch.TraceVerbose) ClientChannel.TraceClientChannel.TraceData(TraceEventType.Verbose, 201, Encoding.UTF8.GetString(m_ActiveRequest.RawData));

                        #endregion
                        
                        m_ActiveRequest = null;
                        m_ActiveHashCode = null;
                    }
                }
                else
                {
                    // we need to process the input stream through the line delimiter or do a raw data scan
                    // for the current request

                    // find the offset of the last separator char in the input buffer

                    int last = 0;
                    int limit = offset + count;

                    // The scan stops at the first terminator, and the outer loop handles the rest.
                    // last ends as the bytes consumed, including the terminator.
                    for (int c = offset; c < limit; c++)
                    {
                        if (buffer[c] == 0)
                        {
                            // a null char is always a terminator

                            last = c - offset;
                            if (m_LineReceived > 0)
                            {
                                if (last > 0)
                                {
                                    if (m_LineBuffer.Length < m_LineReceived + last)
                                    {
                                        // the line buffer must grow - always grow in 128 byte steps

                                        int s = (((m_LineReceived + last) / 128) + 1) * 128;

                                        byte[] b = new byte[s];
                                        System.Buffer.BlockCopy(m_LineBuffer, 0, b, 0, m_LineReceived);
                                        m_LineBuffer = b;
                                    }

                                    System.Buffer.BlockCopy(buffer, offset, m_LineBuffer, m_LineReceived, last);
                                    m_LineReceived += last;
                                }
                                ProcessFullLine(m_LineBuffer, 0, m_LineReceived);
                                m_LineReceived = 0;
                            }
                            else
                            {
                                ProcessFullLine(buffer, offset, last);
                            }
                            last++;
                            break;
                        }
                        else if (buffer[c] == 10 || buffer[c] == 13)
                        {
                            bool is10_13Terminator = false;

                            // m_LineTerminator 0 means the convention is not learned yet. The
                            // first CR or LF seen ends the line and is remembered in
                            // m_LineLastSeparator. If the next separator is the same byte, that
                            // byte becomes the terminator and the remembered one is cleared.
                            if (m_LineTerminator == 0)
                            {
                                is10_13Terminator = true;
                                if (m_LineLastSeparator == 0)
                                {
                                    m_LineLastSeparator = buffer[c];
                                }
                                else
                                {
                                    // The second separator differs from the first, as in CR then
                                    // LF. It becomes the terminator and m_LineLastSeparator keeps
                                    // the first byte, so later lines can strip it. last = 1 drops
                                    // only this one byte, which in a CR LF pair sits right at
                                    // offset.
                                    if (buffer[c] != m_LineLastSeparator)
                                    {
                                        // Not ideal, need heuristic change of algorithm, upoon detecting specific protocols

                                        m_LineTerminator = buffer[c];
                                        last = 1;
                                        break;
                                    }

                                    m_LineTerminator = m_LineLastSeparator;
                                    m_LineLastSeparator = 0;
                                }
                            }
                            else if (buffer[c] == m_LineTerminator)
                            {
                                is10_13Terminator = true;
                            }

                            if (is10_13Terminator)
                            {
                                // a CR or LF is the line terminator - process any line that we have built 
                                // need to expand the line buffer

                                last = c - offset;
                                if (m_LineReceived > 0)
                                {
                                    if (last > 0)
                                    {
                                        if (m_LineBuffer.Length < m_LineReceived + last)
                                        {
                                            // the line buffer must grow - always grow in 128 byte steps

                                            // the (n/b)*b syntax rounds it up to a 128 boundary IF it is not already

                                            int s = (((m_LineBuffer.Length + last) / 128) + 1) * 128; // aggressively less re-allocs

                                            byte[] b = new byte[s];

                                            if (m_LineReceived > 0) System.Buffer.BlockCopy(m_LineBuffer, 0, b, 0, m_LineReceived);

                                            m_LineBuffer = b;
                                        }

                                        System.Buffer.BlockCopy(buffer, offset, m_LineBuffer, m_LineReceived, last);
                                        m_LineReceived += last;
                                    }

                                    // With CR LF learned, m_LineLastSeparator still holds CR. A
                                    // line split as "abc\r" then "\n" gets its trailing CR removed
                                    // here before processing.
                                    if (m_LineBuffer[m_LineReceived - 1] == m_LineLastSeparator) m_LineReceived--;  // dump the useless LF or CR on the end
                                    ProcessFullLine(m_LineBuffer, 0, m_LineReceived);
                                    m_LineReceived = 0;
                                }
                                else
                                {
                                    // The same CR strip for a line held entirely in this buffer:
                                    // "abc\r\n" is processed as "abc".
                                    if (c > offset && buffer[c - 1] == m_LineLastSeparator)
                                    {
                                        // This is a CR/LF sequenced pair and we need to remove the extra terminator

                                        ProcessFullLine(buffer, offset, last - 1);
                                    }
                                    else
                                    {
                                        ProcessFullLine(buffer, offset, last);
                                    }
                                }
                                last++;
                                break;
                            }
                        }
                    }

                    // last is at least 1 whenever a terminator was found, because it counts the
                    // terminator itself. 0 means none was found, so everything left is appended to
                    // the pending line.
                    if (last > 0)
                    {
                        // advance the offset and reduce the count by the amount we processed out

                        offset += last;
                        count -= last;
                    }
                    else
                    {
                        // attach the entire contents of the input buffer to the line

                        if (m_LineBuffer.Length < m_LineReceived + count)
                        {

                            // the line buffer must grow - always grow in 128 byte steps

                            int s = (((m_LineBuffer.Length + count) / 128) + 1) * 128;

                            byte[] b = new byte[s];
                            if (m_LineReceived > 0) System.Buffer.BlockCopy(m_LineBuffer, 0, b, 0, m_LineReceived);
                            m_LineBuffer = b;
                        }

                        System.Buffer.BlockCopy(buffer, offset, m_LineBuffer, m_LineReceived, count);
                        m_LineReceived += count;
                        count = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Every caller shown holds the channel lock. Null close markers are dropped without
        /// touching the pool or the counter.
        /// </summary>
        private void ClearSendQueue()
        {
            if (m_AsyncSendQueue != null)
            {
                if (!m_Disconnected)
                {
                    ClientChannel.TraceClientChannel.TraceEvent(TraceEventType.Warning, 214, "Clearing send queue on a connected client");
                }

                while (m_AsyncSendQueue.Count > 0)
                {
                    AsyncBuffer b = m_AsyncSendQueue.Dequeue();
                    if (b != null)
                    {
                        m_AsyncServer.AsyncBuffersPool.Push(b);
                        if (ClientQueueLengthCounter != null)
                        {
                            // assume no performance counter increment

                            try
                            {
                                ClientQueueLengthCounter.Decrement();
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
        }

        public virtual void Send(byte[] buffer, int offset, int count)
        {
            int left = count;
            lock (this)
            {
                if (m_ClientEndPoint == null)
                {
                    ClientChannel.TraceClientChannel.TraceEvent(TraceEventType.Information, 110, "No client endpoint when trying to send on client channel at {0} from {1}", 
                        m_ServerEndPoint == null ? "null" : m_ServerEndPoint.ToString(), m_ClientEndPoint != null ? m_ClientEndPoint.ToString() : (m_ClientKey ?? "null"));
                    return;
                }

                if (m_AsyncServer != null)
                {
                    // asynchronous send

                    bool hasSendInProgress = false;
                    int packets = 0;

                    try
                    {
                        if (m_AsyncSendQueue == null) m_AsyncSendQueue = new Queue<AsyncBuffer>();

                        // An empty queue means no send is in flight, so this call must start one.
                        // Otherwise the completion of the current head picks up the new buffers.
                        if (m_AsyncSendQueue.Count == 0) hasSendInProgress = true;

                        while (left > 0)
                        {
                            AsyncBuffer a = m_AsyncServer.AsyncBuffersPool.Pop();

                            try
                            {
                                // Fill returns how many bytes it took. Large input is split over
                                // as many pool buffers as it needs.
                                int n = a.Fill(this, buffer, offset, left);
                                offset += n;
                                left -= n;

                                m_AsyncSendQueue.Enqueue(a);
                                packets++;

                                if (ClientQueueLengthCounter != null)
                                {
                                    // assume no performance counter increment

                                    try
                                    {
                                        ClientQueueLengthCounter.Increment();
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            catch
                            {
                                // On failure the buffer just popped goes back to the pool. Buffers
                                // already queued stay and are still sent.
                                m_AsyncServer.AsyncBuffersPool.Push(a);
                                throw;  
                            }
                        }

                        ClientChannel.TraceClientChannel.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 202, "Added {0} bytes to output queue in {1} buffers, new send is {2}, queue size is {3}", 
                            count, packets, hasSendInProgress, m_AsyncSendQueue.Count);

                        // if we started with an empty queue, then we also popped the semaphore to "wake up"
                        // the client channel completion handler

                        if (hasSendInProgress) AsyncSendCompleted(this, null);
                    }
                    catch (Exception e)
                    {
                        Monitoring.Log(e);
                        Disconnect(false);
                    }
                    return;
                }
            }

            // send this buffer - the input to some servers (REST) is not split into single line send calls.

            while (left > 0)
            {
                // This may tie up the server's main thread - users may choose to use QuickSend operation to
                // avoid locking on long sends
                bool simpleLock = this.m_Settings.QuickSend;
                // Without QuickSend, each chunk is sent under the channel lock, so Disconnect
                // cannot close the socket mid-send. Monitor is reentrant, so the nested lock
                // (this) below still works.
                if (!simpleLock)
                {
                    // note we also lock on the ClientChannel to protect against another thread
                    // disconnecting this socket while we are trying to send to it
                    System.Threading.Monitor.Enter(this);
                }
                try
                {
                    // 500000 microseconds is 0.5 s. A socket that is not writable by then is only
                    // logged, and the send is still attempted.
                    if (!m_OutSocket.Poll(500000, SelectMode.SelectWrite))
                    {
                        ClientChannel.TraceClientChannel.TraceEvent(TraceEventType.Warning, 111, "Slow uplink detected to {0}", m_ClientEndPoint.ToString());
                        Monitoring.Log("Slow uplink detected to " + m_ClientEndPoint.ToString());
                    }
                    int sent = m_OutSocket.SendTo(buffer, offset, left, SocketFlags.None, m_ClientEndPoint);
                    offset += sent;
                    left -= sent;
                    lock (this)
                    {
                        m_LastActivity = DateTime.UtcNow;
                    }
                }
                catch (SocketException e)
                {
                    // 10035 is the Winsock would-block code. The same remaining bytes are retried
                    // after 100 ms, with the channel lock released in the finally.
                    if (e.ErrorCode == 10035) /* would block */
                    {
                        ClientChannel.TraceClientChannel.TraceEvent(TraceEventType.Warning, 112, "Would block on send to {0}", 
                            m_ClientEndPoint == null ? "null" : m_ClientEndPoint.ToString());
                        System.Threading.Thread.Sleep(100);
                    }
                    else
                    {
                        // Setting left to 0 ends the loop. Disconnect nulls m_OutSocket, so the
                        // loop must not run again.
                        left = 0;
                        Monitoring.Log(e);

                        lock (this)
                        {
                            Disconnect(false);
                        }
                    }
                }
                catch (Exception e)
                {
                    left = 0;
                    Monitoring.Log(e);

                    lock (this)
                    {
                        Disconnect(false);
                    }
                }
                finally
                {
                    if (!simpleLock)
                    {
                        // release the lock we aquired above
                        System.Threading.Monitor.Exit(this);
                    }
                }
            }
        }

        /// <summary>
        /// Completion handler for queued sends; called with a null event argument to start sending the queue
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        static void AsyncSendCompleted(object sender, SocketAsyncEventArgs e)
        {
            ClientChannel c;
            AsyncBuffer a;

            if (e == null)
            {
                a = null;  // do not dequeue 
                c = (ClientChannel)sender;
            }
            else
            {
                ClientChannel.TraceClientChannel.TraceEvent(TraceEventType.Verbose, 203, "Done one {0} buffer", sender == null ? "" : "async");

                // we completed our attempt to send the bytes - first remove this completed buffer from the queue

                a = (AsyncBuffer)e.UserToken;
                c = (ClientChannel)a.Owner;
            }

            // Locking the channel serialises completions with Send and Disconnect, which enqueue
            // under the same lock.
            lock (c)
            {
                if (a != null)
                {
                    // note that the last item to send may be null - this is a signal to disconnect the remaining queue contents and anything remaining to send

                    try
                    {
                        // This removes the head, which is the buffer a that was peeked and sent.
                        // If Disconnect already cleared the queue, Dequeue throws and lands in the
                        // catch below.
                        c.m_AsyncSendQueue.Dequeue();
                        c.m_AsyncServer.AsyncBuffersPool.Push(a);
                        a = null;
                        if (ClientQueueLengthCounter != null)
                        {
                            // assume no performance counter increment

                            try
                            {
                                ClientQueueLengthCounter.Decrement();
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                        // may happen on a reply and close - need to flush 

                        if (!c.m_Disconnected)
                        {
                            ClientChannel.TraceClientChannel.TraceEvent(TraceEventType.Error, 221, "Send queue underflow");
                            Monitoring.Log("Client channel send queue underflow");
                        }
                    }
                }

                // After a disconnect, pending completions only return their args and clear
                // whatever is still queued.
                if (c.m_Disconnected)
                {
                    // we were closed and still had pending calls - we need to ignore all pending calls

                    ClientChannel.TraceClientChannel.TraceEvent(TraceEventType.Verbose, 212, "Trying to send to a disconnected channel");
                    if (e != null) AsyncSendArgsPool.Push(e);
                    c.ClearSendQueue();
                    return;
                }

                if (e != null)
                {
                    // determine if this is an abnormal termination

                    try
                    {
                        // Zero bytes sent or any socket error is treated as a closed connection.
                        // The rest of the queue is dropped by Disconnect.
                        if (e.BytesTransferred <= 0 || e.SocketError != SocketError.Success)
                        {
                            ClientChannel.TraceClientChannel.TraceEvent(TraceEventType.Information, 213, "Connection closed on async send with {0} bytes sent ({1})", e.BytesTransferred, e.SocketError.ToString());

                            c.Disconnect(false);
                            AsyncSendArgsPool.Push(e);
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        Monitoring.Log(ex);
                    }
                }

                if (c.m_AsyncSendQueue.Count > 0)
                {
                    // peek at the next buffer element to send

                    a = c.m_AsyncSendQueue.Peek();

                    // a NULL buffer object indicates that we need to close the connection when this byte queue
                    // reaches the NULL marker, flushing any remap queue at the server level

                    if (a == null)
                    {
                        ClientChannel.TraceClientChannel.TraceEvent(TraceEventType.Information, 214, "Soft disconnect requested to {0}",
                            c.m_ClientEndPoint != null ? c.m_ClientEndPoint.ToString() : (c.m_ClientKey ?? "null"));
                        c.Disconnect(false);

                        if (e != null) AsyncSendArgsPool.Push(e);
                        return;
                    }

                    if (e == null)
                    {
                        e = AsyncSendArgsPool.Pop();
                        // A pooled args object keeps its UserToken when pushed back. A non-null
                        // token therefore means the handler is already attached, and attaching
                        // again would run it twice per completion.
                        if (e.UserToken == null) e.Completed += AsyncSendCompleted;
                    }

                    e.UserToken = a;
                    e.SetBuffer(a.Data, 0, a.Count);
                    try
                    {
                        // When SendAsync returns false, the Completed event is not raised, so the
                        // handler is called directly. Each synchronous completion recurses once
                        // for the next queued buffer.
                        if (!c.m_OutSocket.SendAsync(e)) AsyncSendCompleted(null, e); // async operation completed synchronously
                    }
                    catch (Exception ex)
                    {
                        ClientChannel.TraceClientChannel.TraceEvent(TraceEventType.Error, 222, "Async send exception ({0})", ex.Message);

                        // An exception is turned into a failed completion so the error branch
                        // above disconnects and returns the args to the pool.
                        e.SocketError = SocketError.Fault;
                        AsyncSendCompleted(null, e);
                    }
                    return;
                }

                // The queue has drained and no send is in flight. The next Send sees an empty
                // queue and kicks again.
                if (e != null) AsyncSendArgsPool.Push(e);
            }
        }

        public virtual void Disconnect()
        {
            Disconnect(true);
        }
        private void Disconnect(bool logical)
        {
            lock (this)
            {
                if (logical && m_AsyncServer != null)
                {
                    // on an async channel, we are asked to close the channel when all input is processed. a closed channel
                    // is a client with a null send buffer (not an empty buffer, a null reference)

                    if (m_AsyncSendQueue == null) m_AsyncSendQueue = new Queue<AsyncBuffer>();

                    // A null entry is appended, not an empty buffer. The socket closes only after
                    // everything queued ahead of it is sent.
                    bool bStartSend = m_AsyncSendQueue.Count == 0;
                    m_AsyncSendQueue.Enqueue(null);

                    // if we started with an empty queue, then we also popped the semaphore to "wake up"
                    // the client channel completion handler

                    if (bStartSend) AsyncSendCompleted(this, null);
                    return;
                }

                // Only TCP sockets belong to one channel. A UDP socket is shared, so it stays
                // open.
                if (m_Socket != null && m_PrivateSocket)
                {
                    try { m_Socket.Shutdown(SocketShutdown.Both); }
                    catch { }

                    try
                    {
                        m_Socket.Close();
                    }
                    catch (Exception e)
                    {
                        Monitoring.Log(e);
                    }

                    if (m_OutSocket != m_Socket)
                    {
                        try { m_OutSocket.Shutdown(SocketShutdown.Both); }
                        catch { }

                        try
                        {
                            m_OutSocket.Close();
                        }
                        catch
                        {
                        }
                    }
                }

                if (m_LineProcessor != null)
                {
                    try
                    {
                        ((IDisposable)m_LineProcessor).Dispose();
                    }
                    catch
                    {
                    }
                    m_LineProcessor = null;
                }

                // The client counter is decremented once, however many times Disconnect runs.
                if (!m_Disconnected)
                {
                    m_Disconnected = true;
                    try
                    {
                        m_Settings.ClientCounterDecrement();
                    }
                    catch
                    {
                    }
                }

                ClearSendQueue();

                ClientChannel.TraceClientChannel.TraceEvent(TraceEventType.Information, 102, "Client channel at {0} from {1} removed", 
                    m_ServerEndPoint == null ? "null" : m_ServerEndPoint.ToString(), m_ClientEndPoint == null ? "null" : m_ClientEndPoint.ToString());
                // With these nulled, later Send calls return early at the client endpoint check.
                m_Socket = null;
                m_OutSocket = null;
                m_ClientEndPoint = null;
            }
        }
        #endregion

        #region Private members

        public string ChannelSettingsKey
        {
            get
            {
                return ((ZalriRex.ApplicationServer.Configuration.BaseSettings)m_Settings).Key;
            }
        }

        public bool SecureCookies
        {
            get
            {
                return m_Settings.SecureCookies;
            }
        }
        public bool HttpOnlyCookies
        {
            get
            {
                return m_Settings.HttpOnlyCookies;
            }
        }

        #endregion

        #region IAsyncClientChannel Members

        public IAsyncIpServer AsyncServer
        {
            get { return m_AsyncServer; }
        }

        /// <summary>
        /// The caller must hold the channel lock. firstSend true means the caller must kick the
        /// queue after enqueuing. False is returned for a disconnected channel, and nothing is
        /// queued then.
        /// </summary>
        protected bool PrepareToSend(out bool firstSend)
        {
            firstSend = false;
            if (m_ClientEndPoint == null)
            {
                ClientChannel.TraceClientChannel.TraceEvent(TraceEventType.Information, 110, "No client endpoint when trying to send on client channel at {0} from {1}",
                    m_ServerEndPoint == null ? "null" : m_ServerEndPoint.ToString(), m_ClientEndPoint != null ? m_ClientEndPoint.ToString() : (m_ClientKey ?? "null"));
                return false;
            }

            if (m_AsyncSendQueue == null) m_AsyncSendQueue = new Queue<AsyncBuffer>();
            if (m_AsyncSendQueue.Count == 0) firstSend = true;

            return !m_Disconnected;
        }

        public TraceSource TraceSource
        {
            get { return m_AsyncServer == null ? null : m_AsyncServer.TraceSource; }
        }

        TraceSwitch TraceSwitch
        {
            get { return ClientChannel.ChannelTraceSwitch; }
        }

        public AsyncBuffer PopAsyncBuffer()
        {
            return m_AsyncServer.AsyncBuffersPool.Pop();
        }
        public void PushAsyncBuffer(AsyncBuffer buffer)
        {
            m_AsyncServer.AsyncBuffersPool.Push(buffer);
        }
        /// <summary>
        /// The queue owns the buffer after this call and returns it to the pool once sent or
        /// cleared. On a false return before enqueuing, the caller still owns it.
        /// </summary>
        public bool Send(AsyncBuffer buffer)
        {
            lock (this)
            {
                bool firstSend;
                if (!PrepareToSend(out firstSend)) return false;

                try
                {
                    m_AsyncSendQueue.Enqueue(buffer);

                    if (ClientQueueLengthCounter != null)
                    {
                        // assume no performance counter increment

                        try
                        {
                            ClientQueueLengthCounter.Increment();
                        }
                        catch
                        {
                        }
                    }

                    ClientChannel.TraceClientChannel.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 202, "Added {0} bytes to output queue in {1} buffers, new send is {2}, queue size is {3}",
                        buffer.Count, 1, firstSend, m_AsyncSendQueue.Count);

                    // if we started with an empty queue, then we also popped the semaphore to "wake up"
                    // the client channel completion handler

                    if (firstSend) AsyncSendCompleted(this, null);
                }
                catch (Exception e)
                {
                    Monitoring.Log(e);
                    Disconnect(false);
                }
                return !m_Disconnected;
            }
        }
        public bool Send(AsyncBuffer[] buffers)
        {
            lock (this)
            {
                bool firstSend;
                if (!PrepareToSend(out firstSend)) return false;

                try
                {
                    int packets = 0;
                    int bytes = 0;

                    for (int c = 0; c < buffers.Length; c++)
                    {
                        m_AsyncSendQueue.Enqueue(buffers[c]);
                        packets++;
                        bytes += buffers[c].Count;
                    }
                    // One counter update covers every buffer queued in this call.
                    if (ClientQueueLengthCounter != null)
                    {
                        // assume no performance counter increment

                        try
                        {
                            ClientQueueLengthCounter.IncrementBy(packets);
                        }
                        catch
                        {
                        }
                    }

                    ClientChannel.TraceClientChannel.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 202, "Added {0} bytes to output queue in {1} buffers, new send is {2}, queue size is {3}",
                        bytes, packets, firstSend, m_AsyncSendQueue.Count);

                    // if we started with an empty queue, then we also popped the semaphore to "wake up"
                    // the client channel completion handler

                    if (firstSend) AsyncSendCompleted(this, null);
                }
                catch (Exception e)
                {
                    Monitoring.Log(e);
                    Disconnect(false);
                }
                return !m_Disconnected;
            }
        }
        public bool Send(IEnumerable<AsyncBuffer> buffers)
        {
            lock (this)
            {
                bool firstSend;
                if (!PrepareToSend(out firstSend)) return false;

                try
                {
                    int packets = 0;
                    int bytes = 0;

                    foreach (AsyncBuffer b in buffers)
                    {
                        m_AsyncSendQueue.Enqueue(b);
                        packets++;
                        bytes += b.Count;
                    }

                    if (ClientQueueLengthCounter != null)
                    {
                        // assume no performance counter increment

                        try
                        {
                            ClientQueueLengthCounter.IncrementBy(packets);
                        }
                        catch
                        {
                        }
                    }

                    ClientChannel.TraceClientChannel.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 202, "Added {0} bytes to output queue in {1} buffers, new send is {2}, queue size is {3}",
                        bytes, packets, firstSend, m_AsyncSendQueue.Count);

                    // if we started with an empty queue, then we also popped the semaphore to "wake up"
                    // the client channel completion handler

                    if (firstSend) AsyncSendCompleted(this, null);
                }
                catch (Exception e)
                {
                    Monitoring.Log(e);
                    Disconnect(false);
                }
                return !m_Disconnected;
            }
        }
        #endregion
    }
}
