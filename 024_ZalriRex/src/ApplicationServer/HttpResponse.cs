namespace ZalriRex.ApplicationServer
{
    using System;
    using System.IO;

    using System.IO.Compression;

    #region HttpResponse

    /// <summary>
    /// HTTP response packet
    /// </summary>
    /// <remarks>
    /// HttpResponse may or may not be associated with a HTTP request.
    /// The only case when a response is not associated with a request is when Send method
    /// is accessible from behind the ApplicationServer assembly and the intended form of the response message is such that
    /// it may be constructed using the request alone.
    /// </remarks>
    public class HttpResponse : BaseMessage, IHttpResponse
    {
        #region Instance Variables

        /// <summary>
        /// HTTP request associated with this response
        /// </summary>
        protected HttpRequest m_Request;

        #endregion

        #region Construction

        /// <summary>
        /// Constructs a response that is not associated with a request
        /// </summary>
        /// <param name="clientChannel">Client channel</param>
        /// <param name="domainTypeProvider">Registry of domain settings</param>
        public HttpResponse(IClientChannel clientChannel, IDomainTypeProvider domainTypeProvider) 
            : base(clientChannel, domainTypeProvider) 
        {
            // A response without a request has no protocol to copy from, so HTTP/1.1 is assumed.
            m_Protocol = "HTTP/1.1";
            StatusCode = 200;
        }

        /// <summary>
        /// Constructs a response that is explicitly associated with a request
        /// </summary>
        /// <param name="request">HTTP request</param>
        public HttpResponse(HttpRequest request)
            : base(request.ClientChannel, request.Session, request)
        {
            // The protocol is copied from the request because SendDirect closes the connection for
            // "HTTP/1.0".
            m_Protocol = request.Protocol;
            StatusCode = 200;
            m_Request = request;
            m_Session = request.Session;
            m_SessionID = request.SessionID;
            m_DebugLevel = request.DebugLevel;
        }

        /// <summary>
        /// Constructs a response that is explicitly associated with a request with specified status code
        /// </summary>
        /// <param name="request">HTTP request</param>
        /// <param name="statusCode">Response status code</param>
        public HttpResponse(HttpRequest request, int statusCode)
            : base(request.ClientChannel, request.Session, request)
        {
            // Unlike the single-argument constructor, this one does not copy the request's debug
            // level.
            m_Protocol = request.Protocol;
            StatusCode = statusCode;
            m_Request = request;
            m_Session = request.Session;
            m_SessionID = request.SessionID;
        }
    
        #endregion

        #region Public Properties

        /// <summary>
        /// HTTP request associated with this response
        /// </summary>
        public IHttpRequest Request
        {
            get { return m_Request; }
        }

        #endregion

        #region Specific Response Handling Methods
        
        #region Raw Stream
        
        /// <summary>
        /// Get response output stream
        /// </summary>
        /// <returns>Output stream</returns>
        public Stream GetResponseStream()
        {
            return GetResponseStream(m_bChunked, false);
        }

        /// <summary>
        /// Parametrized output stream
        /// </summary>
        /// <param name="chunked">True if chunked encoding is to be used</param>
        /// <param name="compressed">True if compressed output is to be used</param>
        /// <returns>Output stream</returns>
        public Stream GetResponseStream(bool chunked, bool compressed)
        {
            // A prepared response already has its headers and body fixed, so a stream cannot be
            // added to it.
            if (m_bPrepared)
                throw new System.InvalidOperationException("Cannot stream a prepared response");

            if (chunked)
            {
                Stream wrkStream = null;

                // Channels that implement IClientChannel2 get the stream that fills pooled async
                // buffers; other channels get the stream with a fixed-size byte array.
                if (m_ClientChannel is IClientChannel2)
                    wrkStream = new HttpChunkedResponseStream2(this);
                else
                    wrkStream = new HttpChunkedResponseStream(this);

                // Compression is applied only when a request exists and its Accept-Encoding header
                // lists gzip or deflate. The first one listed wins, and quality values are not
                // read.
                if (compressed && Request != null)
                {
                    if (Request.Headers["accept-encoding"] != null)
                    {
                        // Splits on spaces, tabs and commas. A token such as "gzip;q=0" therefore
                        // stays whole and does not match.
                        string[] algorithms = Request.Headers["accept-encoding"].Value.Split(
                            new char[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);

                        foreach (string algorithm in algorithms)
                        {
                            if (algorithm.Equals("gzip", StringComparison.OrdinalIgnoreCase))
                            {
                                wrkStream = new GZipStream(wrkStream, CompressionMode.Compress);
                                Headers.Set(new HttpHeader("Content-Encoding", "gzip"));
                                break;
                            }
                            else if (algorithm.Equals("deflate", StringComparison.OrdinalIgnoreCase))
                            {
                                wrkStream = new DeflateStream(wrkStream, CompressionMode.Compress);
                                Headers.Set(new HttpHeader("Content-Encoding", "deflate"));
                                break;
                            }
                        }
                    }
                }

                // Must prepare the response after the compression was handled and the appropriate header was set
                PrepareChunked();

                // This is only reached if neither chunked stream was created above.
                if (wrkStream == null)
                    wrkStream = new HttpChunkedResponseStream(this);

                return wrkStream;
            }
            else
            {
                Stream wrkStream = null;

                // Same negotiation as the chunked branch, except that the compressor wraps a plain
                // HttpResponseStream.
                if (compressed && Request != null)
                {
                    if (Request.Headers["accept-encoding"] != null)
                    {
                        string[] algorithms = Request.Headers["accept-encoding"].Value.Split(
                            new char[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);

                        foreach (string algorithm in algorithms)
                        {
                            if (algorithm.Equals("gzip", StringComparison.OrdinalIgnoreCase))
                            {
                                wrkStream = new GZipStream(new HttpResponseStream(this), CompressionMode.Compress);
                                Headers.Set(new HttpHeader("Content-Encoding", "gzip"));
                                break;
                            }
                            else if (algorithm.Equals("deflate", StringComparison.OrdinalIgnoreCase))
                            {
                                wrkStream = new DeflateStream(new HttpResponseStream(this), CompressionMode.Compress);
                                Headers.Set(new HttpHeader("Content-Encoding", "deflate"));
                                break;
                            }
                        }
                    }
                }

                // Without negotiated compression, a plain stream is returned and the response is
                // sent on its first Flush or Close.
                if (wrkStream == null)
                    wrkStream = new HttpResponseStream(this);

                return wrkStream;
            }
        }
        
        #endregion

        #region Error Response

        /// <summary>
        /// Marks the response with specified status code, prepares and sends it
        /// </summary>
        /// <param name="statusCode">Status code to send</param>
        public void SendError(int statusCode)
        {
            SendError(statusCode, null);
        }

        /// <summary>
        /// Marks the response with specified status code, assigns specified text string to response body, prepares and sends it
        /// </summary>
        /// <param name="statusCode">Status code to send</param>
        /// <param name="body">Error text to send</param>
        public void SendError(int statusCode, string body)
        {
            // The status is set before encoding, so a failure below can replace it with 500.
            StatusCode = statusCode;
            
            if (!string.IsNullOrEmpty(body))
            {
                try
                {
                    // Uses UTF-8 when no content encoding is set. An unknown encoding name throws,
                    // which makes the reply a 500 with no body.
                    System.Text.Encoding encoding = string.IsNullOrEmpty(m_ContentEncoding) ?
                        System.Text.Encoding.UTF8 : System.Text.Encoding.GetEncoding(m_ContentEncoding);
                    m_RawDataBuffer = encoding.GetBytes(body);
                    m_RawDataBufferPos = m_RawDataBuffer.Length;

                    // A content type that is already set is kept. Otherwise a body starting with
                    // "<html" gets the .html type and anything else gets the .txt type.
                    if (m_Headers["content-type"] == null)
                    {
                        string contentType;

                        if (body.StartsWith("<html", StringComparison.OrdinalIgnoreCase))
                        {
                            contentType = GetHttpString(".html");
                        }
                        else
                        {
                            contentType = GetHttpString(".txt");
                        }

                        if (!string.IsNullOrEmpty(contentType))
                            m_Headers.Add("content-type", contentType);
                    }
                }
                catch (Exception )
                {
                    // The body length drops to zero so that the 500 reply is sent empty.
                    m_RawDataBufferPos = 0;
                    StatusCode = 500;
                }
            }

            Prepare();
            Send();
        }

        #endregion

        #region Buffered Send Of Prepared Response

        /// <summary>
        /// Overwrites any existing Content-Type with the type mapped to the extension. When the
        /// lookup fails or gives nothing, the header is left untouched.
        /// </summary>
        public void SetContentTypeFromExtension(string fileExtension)
        {
            string contentType = null;
            try
            {
                contentType = GetHttpString(fileExtension);
                if (contentType != null && contentType.Length > 0)
                {
                    if (m_Headers["Content-Type"] != null) 
                    {
                        m_Headers["Content-Type"].Value = contentType; // overwrite
                    }
                    else 
                    {
                        m_Headers.Add("Content-Type", contentType);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens the specified file, overriding extension from file 
        /// name with the specified one, sends the file, closes the stream upon completion
        /// </summary>
        /// <param name="fileName">Path to a file to send</param>
        /// <param name="fileExtension">File extension for MIME purposes</param>
        public void SendFile(string fileName, string fileExtension)
        {
            SetContentTypeFromExtension(fileExtension);
            SendFile(fileName);
        }

        /// <summary>
        /// Opens the specified file, sends it, closes the stream upon completion
        /// </summary>
        /// <param name="fileName">Path to a file to send</param>
        public void SendFile(string fileName)
        {
            try
            {
                // A type set earlier, for example through SendFile(fileName, fileExtension), takes
                // precedence over the file name's extension.
                if (m_Headers["Content-Type"] == null)
                {
                    try
                    {
                        string contentType = GetHttpString(Path.GetExtension(fileName));
                        if (contentType != null && contentType.Length > 0)
                            m_Headers.Add("Content-Type", contentType);
                    }
                    catch
                    {
                    }
                }

                // FileShare.Read lets other readers open the file while it is sent. A missing or
                // locked file gives a 500.
                m_RawDataStream = File.Open(fileName, 
                                            FileMode.Open, 
                                            FileAccess.Read, 
                                            FileShare.Read);
            }
            catch (Exception)
            {
                // This only clears the byte buffer length. m_RawDataStream remains whatever it was
                // before the failed open.
                m_RawDataBufferPos = 0;
                StatusCode = 500;
            }

            Prepare();
            Send();
        }

        /// <summary>
        /// Sends the specified text with the appropriate MIME header based on file extension
        /// </summary>
        /// <param name="text">Text to send</param>
        /// <param name="fileExtension">File name extension indicating file type, must 
        /// have a pair in the extensions collection which contains &lt;File extension&gt; and 
        /// &lt;MIME type&gt;. The extensions collection is the Mime/Type node in the webserver.xml 
        /// configuration file.</param>
        public void SendText(string text, string fileExtension)
        {
            SetContentTypeFromExtension(fileExtension);
            SendText(text);
        }

        /// <summary>
        /// Sends the specified text
        /// </summary>
        /// <param name="text">Text to send</param>
        public void SendText(string text)
        {
            try
            {
                System.Text.Encoding encoding = string.IsNullOrEmpty(m_ContentEncoding) ?
                    System.Text.Encoding.UTF8 : System.Text.Encoding.GetEncoding(m_ContentEncoding);
                m_RawDataBuffer = encoding.GetBytes(text);
                m_RawDataBufferPos = m_RawDataBuffer.Length;
            }
            catch (Exception )
            {
                m_RawDataBufferPos = 0;
                StatusCode = 500;
            }

            Prepare();
            Send();
        }

        /// <summary>
        /// Sends the specified array of bytes with the appropriate MIME header based on 
        /// file extension
        /// </summary>
        /// <param name="buffer">Buffer of data to send as response</param>
        /// <param name="length">Length of the buffer in bytes</param>
        /// <param name="fileExtension">File name extension indicating type of file, must 
        /// have a pair in the extensions collection which contains &lt;File extension&gt; and 
        /// &lt;MIME type&gt;. The extensions collection is the Mime/Type node in the webserver.xml 
        /// configuration file</param>
        public void SendBuffer(byte[] buffer, int length, string fileExtension)
        {
            SetContentTypeFromExtension(fileExtension);
            SendBuffer(buffer, length);
        }

        /// <summary>
        /// Sends the specified array of bytes
        /// </summary>
        /// <param name="buffer">Buffer of data to send as response</param>
        /// <param name="length">Length of the buffer in bytes</param>
        public void SendBuffer(byte[] buffer, int length)
        {
            try
            {
                m_RawDataBuffer = buffer;
                // The length is trusted as given and is not checked against buffer.Length.
                m_RawDataBufferPos = length;
            }
            catch (Exception )
            {
                m_RawDataBufferPos = 0;
                StatusCode = 500;
            }

            Prepare();
            Send();
        }

        /// <summary>
        /// Sends the specified array of bytes with the appropriate MIME header based on 
        /// file extension
        /// </summary>
        /// <param name="buffer">Buffer of data to send as response</param>
        /// <param name="fileExtension">File name extension indicating file type, must 
        /// have a pair in the extensions collection which contains &lt;File extension&gt; and 
        /// &lt;MIME type&gt;. The extensions collection is the Mime/Type node in the webserver.xml 
        /// configuration file.</param>
        public void SendBuffer(byte[] buffer, string fileExtension)
        {
            SetContentTypeFromExtension(fileExtension);
            // Setting the content type again in the overload called here has no further effect,
            // since the same extension is used.
            SendBuffer(buffer, buffer.Length, fileExtension);
        }

        /// <summary>
        /// Sends the specified array of bytes
        /// </summary>
        /// <param name="buffer">Buffer of data to send as response</param>
        public void SendBuffer(byte[] buffer)
        {
            // A null buffer throws here, before the try block in the called overload.
            SendBuffer(buffer, buffer.Length);
        }

        #endregion

        #endregion

        #region Abstract Methods Implementation

        /// <summary>
        /// Default response implementation, conditional Send
        /// </summary>
        /// <remarks>
        /// A response without an associated request is sent directly.
        /// Otherwise the already prepared responses queued on the channel are sent first,
        /// and if older responses are still pending, this response is queued behind them.
        /// </remarks>
        public override void Send()
        {
            // Is this a full HTTP request with a physical connection
            if (m_Request == null)
            {
                // This is a response message that is not associated with a request

                // Direct sending (if last response or fake message)
                SendDirect();
            }
            else
            {
                // This response is sent for a normal request, so the request is no longer treated
                // as an event request.
                m_IsEventRequest = false;

                Prepare();
                if (Request.ClientChannel != null)
                {
                    // A channel state exists only after some request on this connection called
                    // SetAsync. Without one, nothing can be waiting, so the response goes out at
                    // once.
                    HttpClientChannelState state = Request.ClientChannel.ClientState as HttpClientChannelState;
                    if (state == null)
                    {
                        // No asynchronicity, direct sending
                        SendDirect();
                    }
                    else
                    {
                        // Asynchronous responses are enabled, apply rules
                        lock (state)
                        {
                            // Get ready to dequeue already prepared SENT responses
                            while (state.Requests.Count > 0)
                            {
                                // Works through the queue from the head. Prepared responses are
                                // sent, event requests are dropped, and the loop stops at the
                                // first request still being worked on, so no later response
                                // overtakes it.
                                IHttpRequest pendingRequest = state.Requests[0];
                                if (pendingRequest.Response.Prepared &&
                                    pendingRequest.Response is HttpResponse)
                                {
                                    ((HttpResponse)pendingRequest.Response).SendDirect();
                                    state.Requests.RemoveAt(0);
                                }
                                else if (pendingRequest.IsEventRequest)
                                {
                                    // The event request is removed even if clearing it throws,
                                    // so the loop always moves on to the next head.
                                    try
                                    {
                                        pendingRequest.Session.ClearEventRequest();
                                    }
                                    catch { }
                                    state.Requests.RemoveAt(0);
                                }
                                else
                                {
                                    break;
                                }
                            }

                            // An async request is already in the queue, and it will be sent when
                            // it reaches the head on a later Send.
                            if (!Request.IsAsync) // Not asynchronous already (with some other thread)
                            {
                                // Older responses are still pending, so this request is queued
                                // behind them through SetAsync instead of being sent now.
                                if (state.Requests.Count > 0)
                                {
                                    // Some asynchronously sent responses are still waiting for sending.
                                    // This response will wait as well.
                                    Request.SetAsync(false);
                                }
                                else
                                {
                                    // No old pending responses
                                    // Direct sending
                                    SendDirect();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends the response, closes the connection if none of the reasons
        /// not to do this exists - like error or protocol version.
        /// </summary>
        public void SendDirect()
        {
            base.Send();

            // Error statuses and HTTP/1.0 replies close the connection after sending. Everything
            // else keeps it open for further requests.
            if (m_StatusCode >= 400 || m_Protocol == "HTTP/1.0")
            {
                m_ClientChannel.Disconnect();
            }
        }

        /// <summary>
        /// Sends already prepared response
        /// </summary>
        public override void SendPrepared()
        {
            // Logging happens only when the debug level is above zero, and any logging failure is
            // swallowed so that it cannot stop the send.
            if (m_DebugLevel > 0)
            {
                try
                {
                    // After a disconnect there is no endpoint, so the client key (or the text
                    // "null") identifies the connection instead.
                    string sessionInfo = m_ClientChannel.ClientEndPoint == null ? "disconnected " + (m_ClientChannel.ClientKey ?? "null") : m_ClientChannel.ClientEndPoint.ToString();
                    IHttpHeader contentLength = m_Headers["content-length"];
                    string contentLengthStr = contentLength == null ? "0" : contentLength.Value;

                    if (Session == null)
                    {
                        Monitoring.Log(sessionInfo + " {" +
                            (string.IsNullOrEmpty(m_SessionID) ? " --- no session identifier ---  " : m_SessionID)
                            + "} " + m_StatusCode + " (" + contentLengthStr + " bytes)", "HttpServer -->", Diagnostics.MonitoringLevel.DetailedDiagnostics);
                    }
                    else
                    {
                        Monitoring.Log(sessionInfo + " [" +
                            Session.SessionID
                            + "] " + m_StatusCode + " (" + contentLengthStr + " bytes)", "HttpServer -->", Diagnostics.MonitoringLevel.DetailedDiagnostics);
                    }
                }
                catch
                {
                }
            }
            base.SendPrepared();
        }

        #endregion

        #region Utility Classes

        /// <summary>
        /// Crude substitute for a stream type, which may be used by the appication code to write to the connected client
        /// </summary>
        protected class HttpResponseStream : Stream
        {
            private HttpResponseStream() 
            {
            }

            internal HttpResponseStream(HttpResponse response)
            {
                m_Response = response;
            }

            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override void Flush()
            {
                // The Interlocked exchange makes sure Send runs only once, even when Flush and
                // Close are both called or race with each other.
                if (System.Threading.Interlocked.Exchange(ref Flushed, 1) == 0)
                    this.m_Response.Send();
            }
            public override long Length
            {
                get { throw new System.NotSupportedException(); }
            }
            public override long Position
            {
                get { throw new System.NotSupportedException(); }
                set { throw new System.NotSupportedException(); }
            }
            public override int Read(byte[] buffer, int offset, int count)
            {
                throw new System.NotSupportedException();
            }
            public override long Seek(long offset, System.IO.SeekOrigin origin)
            {
                throw new System.NotSupportedException();
            }
            public override void SetLength(long value)
            {
                throw new System.NotSupportedException();
            }
            public override void Write(byte[] buffer, int offset, int count)
            {
                this.m_Response.AddRawData(buffer, offset, count);
            }
            public override void Close()
            {
                if (System.Threading.Interlocked.Exchange(ref Flushed, 1) == 0)
                    this.m_Response.Send();
                base.Close();
            }
            private HttpResponse m_Response;
            private int Flushed = 0;
        }

        /// <summary>
        /// Collects small writes into a buffer of up to 1000 bytes and sends each full buffer as
        /// one chunk. Close writes the terminating chunk.
        /// </summary>
        protected class HttpChunkedResponseStream : Stream
        {
            private HttpChunkedResponseStream()
            {
            }

            internal HttpChunkedResponseStream(HttpResponse response)
            {
                m_Response = response;
            }

            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override void Flush()
            {
                lock (this)
                {
                    if (m_Buffer != null && m_BufferPos > 0)
                    {
                        // Send the buffered data as a chunk
                        this.m_Response.SendChunk(m_Buffer, 0, m_BufferPos);
                        m_BufferPos = 0;
                    }
                }
            }
            public override long Length
            {
                get { throw new System.NotSupportedException(); }
            }
            public override long Position
            {
                get { throw new System.NotSupportedException(); }
                set { throw new System.NotSupportedException(); }
            }
            public override int Read(byte[] buffer, int offset, int count)
            {
                throw new System.NotSupportedException();
            }
            public override long Seek(long offset, System.IO.SeekOrigin origin)
            {
                throw new System.NotSupportedException();
            }
            public override void SetLength(long value)
            {
                throw new System.NotSupportedException();
            }
            public override void Write(byte[] buffer, int offset, int count)
            {
                // A write smaller than the buffer is copied into it, flushing first if it would
                // overflow. For example, 600 bytes buffered plus a 500-byte write flushes the 600
                // bytes, then buffers the 500.
                if (count < m_BufferMAXSIZE)
                {
                    if (m_BufferPos + count > m_BufferMAXSIZE)
                        Flush();

                    if (m_Buffer == null)
                        m_Buffer = new byte[m_BufferMAXSIZE];

                    Buffer.BlockCopy(buffer, offset, m_Buffer, m_BufferPos, count);
                    m_BufferPos += count;
                }
                else 
                {
                    // Any buffered bytes are flushed before a large write, so the bytes keep their
                    // order. The large write is then sent as its own chunk without being copied.
                    if (m_BufferPos > 0)
                        Flush();
                    this.m_Response.SendChunk(buffer, offset, count);
                }
            }
            public override void Close()
            {
                // Remaining data must go out before the trailer, because the trailer ends the
                // chunked body.
                Flush();
                this.m_Response.SendChunkTrailer();
                base.Close();
            }
            private HttpResponse m_Response;
            private int m_BufferMAXSIZE = 1000;
            private byte[] m_Buffer = null;
            private int m_BufferPos = 0;
        }

        protected class HttpChunkedResponseStream2 : Stream
        {
            private HttpChunkedResponseStream2()
            {
            }

            internal HttpChunkedResponseStream2(HttpResponse response)
            {
                m_Buffer = null;
                // Twenty bytes of each async buffer are left unused by the payload. Chunk framing
                // presumably uses them, so PacketSize must stay below DataSize.
                PacketSize = ZalriRex.ApplicationServer.AsyncBuffer.DataSize - 20;
                m_Response = response;
                m_Channel2 = (IClientChannel2)m_Response.ClientChannel;
            }

            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }

            public override void Flush()
            {
                lock (this)
                {
                    if (m_Buffer != null)
                    {
                        // First flush the last buffer
                        this.m_Response.SendChunk(m_Buffer);
                        m_Buffer = null;
                    }
                }
            }
            public override long Length
            {
                get { throw new System.NotSupportedException(); }
            }
            public override long Position
            {
                get { throw new System.NotSupportedException(); }
                set { throw new System.NotSupportedException(); }
            }
            public override int Read(byte[] buffer, int offset, int count)
            {
                throw new System.NotSupportedException();
            }
            public override long Seek(long offset, System.IO.SeekOrigin origin)
            {
                throw new System.NotSupportedException();
            }
            public override void SetLength(long value)
            {
                throw new System.NotSupportedException();
            }
            public override void Write(byte[] buffer, int offset, int count)
            {
                // Splits the write into pieces of at most PacketSize bytes. Each full buffer is
                // sent as a chunk and a new one is taken from the channel pool.
                int remaining = count;
                int sinceStart = offset;

                while (remaining > 0)
                {
                    int written = 0;

                    if (m_Buffer == null)
                    {
                        m_Buffer = m_Channel2.PopAsyncBuffer();
                        written = m_Buffer.Fill(m_Channel2, buffer, sinceStart, remaining > PacketSize ? PacketSize : remaining);
                    }
                    else
                    {
                        written = m_Buffer.Append(buffer, sinceStart, m_Buffer.Count + remaining > PacketSize ? PacketSize - m_Buffer.Count : remaining);
                    }
                    // A buffer that fills up, or an append that accepts nothing, is sent at once,
                    // so the next pass starts with a fresh buffer and the loop keeps advancing.
                    if (m_Buffer.Count >= PacketSize || written == 0)
                    {
                        this.m_Response.SendChunk(m_Buffer);
                        m_Buffer = null;
                    }
                    sinceStart += written;
                    remaining -= written;
                }
            }
            public override void Close()
            {
                Flush();
                this.m_Response.SendChunkTrailer();
                base.Close();
            }
            private int PacketSize;
            private HttpResponse m_Response;
            private IClientChannel2 m_Channel2;
            private ZalriRex.ApplicationServer.AsyncBuffer m_Buffer = null;
        }

        #endregion
    }

    #endregion
}
