/*
 * Holds one HTTP message, request or response, that is either parsed from incoming lines and body
 * bytes or built up and written out over a client channel. On receive, AddLine takes the start
 * line and then the header lines. The blank line decides, from chunked state, transfer-encoding or
 * content-length, how much body SetRawData must still accept before SetCompleted marks the packet
 * done and wakes any WaitForCompletion callers. On send, Prepare or PrepareChunked writes the
 * start line (through the subclass's PrepareQuery), the headers, the cookies and a blank line into
 * a growable send buffer. Send, SendPrepared, SendChunk and SendRawStream then push that buffer
 * and any body stream to the channel. Receive-side state changes happen under lock(this); on the
 * send side only PrepareHeaders and PrepareBody take that lock.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Collections.Specialized;
using System.Reflection;
using System.Resources;
using System.Globalization;
using ZalriRex.Tools.Collections;
using ZalriRex.ApplicationServer.Diagnostics;

using ZalriRex.ApplicationServer;

namespace ZalriRex.ApplicationServer
{
	#region Packetized

	/// <summary>
	/// Subclasses implement PrepareQuery, which Prepare and PrepareChunked call first so the start
	/// line lands ahead of the headers in the send buffer.
	/// </summary>
	public abstract class BasePacket : IHttpPacket2
	{
		protected IClientChannel m_ClientChannel = null;
		/// <summary>
		/// Body bytes still expected: a positive count for content-length bodies, 0 when no more
		/// body is due, and -1 in chunked mode, where NeedRawData reports m_CurrentChunkSize
		/// instead.
		/// </summary>
		protected int				m_NeedRawData = 0;
		/// <summary>
		/// The buffer can be larger than the data it holds, so the body length is
		/// m_RawDataBufferPos, not m_RawDataBuffer.Length.
		/// </summary>
		protected byte[]			m_RawDataBuffer = null;
		protected int				m_RawDataBufferPos = 0;
		/// <summary>
		/// When set, received body bytes go here instead of m_RawDataBuffer, and on send
		/// SendRawStream copies this stream to the channel after the prepared bytes.
		/// </summary>
		protected Stream			m_RawDataStream = null;
		protected bool				m_bPrepared = false;
		protected bool				m_bChunked = false;
		protected bool				m_Completed = false;
		/// <summary>
		/// Taken from m_EventsPool only when a WaitForCompletion caller actually has to block;
		/// m_CompletedEventRef counts the callers sharing it, so the last one to leave returns it
		/// to the pool.
		/// </summary>
		protected ManualResetEvent	m_CompletedEvent = null;
		protected int				m_CompletedEventRef = 0;
		protected bool				m_CompletedRequeue = false;
		/// <summary>
		/// Counts chunks. On the send side, -1 means the prepared headers have not gone out yet, so
		/// the first SendChunk or SendChunkTrailer flushes them.
		/// </summary>
		protected int				m_LastChunk = -1;
		protected int				m_CurrentChunkSize = 0;
		protected string			m_RawQuery = null;
		protected string			m_RawURL = null;
		protected string			m_Verb = null;
		protected int				m_StatusCode = 0;
		protected bool				m_IsResponse = false;
		protected string			m_Protocol = null;
		protected string			m_ContentEncoding = Encoding.UTF8.WebName;
		protected DateTime			m_CreationTime = DateTime.UtcNow;
		protected HttpServerTransferMode m_TransferMode;

		protected HttpCookies			m_Cookies	  = new HttpCookies();
		protected HttpHeaders			m_Headers     = new HttpHeaders();
		protected NameValueCollection	m_Parameters  = new NameValueCollection();
		
		public const string				SessionCookieName = "zalrirexhttpserversessionid";
		protected string				m_SessionID	  = null;
		protected IHttpSession			m_Session	  = null;
		protected int					m_DebugLevel = 0;
		/// <summary>
		/// Starts true. A "Connection: close" header clears it except on connectionless channels,
		/// and the public setter can only clear it.
		/// </summary>
		protected bool					m_PersistentConnection = true;
		protected byte[]				m_HashCode = null;
		/// <summary>
		/// Header being collected; it stays pending so that folded continuation lines can be
		/// appended before AddHeader stores it.
		/// </summary>
		private string					m_CurrentHeaderName = null;
		private string					m_CurrentHeaderValue = null;
		/// <summary>
		/// Number of prepared bytes at the front of m_SendBuffer, which Prepare grows in steps of
		/// 512 bytes.
		/// </summary>
		private int						m_SendBufferPos = 0;  // might not start with 0
		private byte[]					m_SendBuffer = new byte[0];
		private bool					m_HandleAfterCompletion = false;
		/// <summary>
		/// When UseTempFile is set before the first body bytes arrive, AddRawData writes the body
		/// to a temp file whose name is kept here so Dispose can delete it.
		/// </summary>
		private bool					m_UseTempFile = false;
		private string					m_TempFileName = null;

		/// <summary>
		/// One pool of ManualResetEvent objects shared by every packet, registered once in the
		/// static constructor.
		/// </summary>
		protected static PooledObjectType	m_EventsPool;

		protected static IMonitoring	Monitoring;

		/// <summary>
		/// CR LF written after each chunk's data.
		/// </summary>
		private static readonly byte[]  ChunkEnd = { 13, 10 };

		public static readonly string ServerVersion;

		#region Resources

		private static ResourceManager	m_HttpResourceManager = null;
		#endregion

		protected abstract void PrepareQuery();

		/// <summary>
		/// Each step is guarded separately, so a missing resource set or entry assembly does not
		/// stop the type from loading.
		/// </summary>
		static BasePacket()
		{
			try { m_HttpResourceManager = new ResourceManager("CRAppServer.http", Assembly.GetEntryAssembly()); }
			catch { } // Not a big deal
			m_EventsPool = ObjectPool.Global.RegisterType(typeof(ManualResetEvent),"Reset",false);
			#pragma warning disable 8603
			try { Monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring; } catch { }
			#pragma warning restore 8603
			try
			{
				string entryAssemblyFullName = Assembly.GetEntryAssembly().FullName;
				object[] attributes = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), true);
				string appVersionStr = entryAssemblyFullName.Substring(entryAssemblyFullName.IndexOf("Version=") + 8);
				ServerVersion = "NCS " + appVersionStr.Substring(0,appVersionStr.IndexOf(','));
			}
			catch
			{
                try
                {
                    ServerVersion = "NCS";
                }
                catch
                {
                    
                }
				
			}
		}

		public static ResourceManager HttpResourceManager
		{
			get { return m_HttpResourceManager; }
		}

		/// <summary>
		/// Each GetHttpString overload returns an empty string rather than null when the resource
		/// has no entry; the int overloads use the decimal text as the key, so 404 looks up "404".
		/// </summary>
		public static string GetHttpString(string name, CultureInfo culture)
		{
			string m = HttpResourceManager.GetString(name, culture);
			return (m == null ? String.Empty : m);
		}

		public static string GetHttpString(string name)
		{
			string m = HttpResourceManager.GetString(name);
			return (m == null ? String.Empty : m);
		}

		public static string GetHttpString(int name, CultureInfo culture)
		{
			string m = HttpResourceManager.GetString(name.ToString(), culture);
			return (m == null ? String.Empty : m);
		}
		
		public static string GetHttpString(int name)
		{
			string m = HttpResourceManager.GetString(name.ToString());
			return (m == null ? String.Empty : m);
		}

		#endregion
		#region Environment

		public BasePacket(IClientChannel clientChannel)
		{
			m_ClientChannel = clientChannel;
		}

		/// <summary>
		/// The session ID is copied from the session when one is given, so PrepareHeaders can write
		/// it back as a cookie.
		/// </summary>
		public BasePacket(IClientChannel clientChannel, IHttpSession session)
		{
			m_ClientChannel = clientChannel;
			m_Session = session;
			if (m_Session != null) m_SessionID = m_Session.SessionID; 
		}

		/// <summary>
		/// Delegates to Dispose, which closes the body stream and deletes any temp file; Dispose
		/// guards itself, so this work happens at most once.
		/// </summary>
		~BasePacket()
		{
			Dispose();
		}

		#endregion
		#region Body transfer mechanism

		/// <summary>
		/// AddLine throws "Body transfer refused" when a body is announced and this returns false,
		/// so any subclass that takes request bodies must override it.
		/// </summary>
		protected virtual bool AcceptBodyTransfer()
		{
			return false;
		}

		/// <summary>
		/// Picks the destination for incoming body bytes: an existing stream, a temp file opened on
		/// the first call when UseTempFile is set, or otherwise the growable in-memory buffer.
		/// </summary>
		public virtual void AddRawData(byte[] buffer, int offset, int count)
		{
			if (m_RawDataStream == null)
			{
				if (m_UseTempFile)
				{
					m_TempFileName = Path.GetTempFileName();
					m_RawDataStream = new FileStream(m_TempFileName, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
				}
			}
			if (m_RawDataStream != null)
			{
				m_RawDataStream.Write(buffer, offset, count);
			}
			else
			{
				if (m_RawDataBuffer == null)
				{
					// Size by the data actually received; the buffer grows as more arrives
					m_RawDataBuffer = new byte[count];
				}
				else
				{
					if (m_RawDataBufferPos+count > m_RawDataBuffer.Length)
					{
						// Rounds the needed size up to the next multiple of 256: position 300 plus
						// count 100 gives (400>>8)+1 = 2, shifted to 512 (+ binds tighter than
						// <<).
						int newLen = ((m_RawDataBufferPos+count) >> 8) + 1 << 8;
						// Grows toward the remaining body length, capped at double the current
						// size. With length 400 full, count 100 and m_NeedRawData 5000, the
						// rounded size is 512, expected is 5400, doubling gives 800, and since 800
						// > 512 the new buffer is 800. In chunked mode m_NeedRawData is -1, so
						// count is used.
						long expected = (long)m_RawDataBufferPos + (m_NeedRawData > count ? m_NeedRawData : count);
						long grown = Math.Min((long)m_RawDataBuffer.Length * 2, expected);
						if (grown > newLen && grown <= int.MaxValue) newLen = (int)grown;
						// Logs only at the step where the buffer first reaches 16384 bytes, not on
						// every later growth.
						if (newLen >= 16384 && m_RawDataBuffer.Length < 16384) Monitoring.Log("Warning: long request body received - "+(RawURL ?? "")); 
						byte[] newData = new byte[newLen];
						Buffer.BlockCopy(m_RawDataBuffer, 0, newData, 0, m_RawDataBufferPos);
						m_RawDataBuffer = newData;
					}
				}
				Buffer.BlockCopy(buffer, offset, m_RawDataBuffer, m_RawDataBufferPos, count);
				m_RawDataBufferPos += count;
			}
		}

		/// <summary>
		/// Counts one received request on the server once the blank line has ended the headers;
		/// AddLine calls it before deciding whether to accept a body.
		/// </summary>
		protected virtual void SetHeadersReceived()
		{
			m_ClientChannel.Server.IncrementRequestsReceivedCount();
		}

		/// <summary>
		/// Hook run when the blank line after the zero-size chunk and any trailer headers arrives,
		/// just before the packet is completed.
		/// </summary>
		protected virtual void AdditionalHeadersReceived()
		{
		}

		#endregion
		#region IHttpPacket Members

		public bool Chunked
		{
			get { return m_bChunked; }
		}

		public Stream RawDataStream
		{
			get
			{
				return m_RawDataStream;
			}
			set
			{
				m_RawDataStream = value;
			}
		}

		#endregion
		#region Completed

		/// <summary>
		/// Closes the receive stream so a temp file is complete, then sets the flag and signals the
		/// event under the same lock that WaitForCompletion uses, so a waiter cannot check
		/// m_Completed and then miss the signal.
		/// </summary>
		protected virtual void SetCompleted()
		{
			lock (this)
			{
				// Close stream (if any)
				if (m_RawDataStream != null)
				{
					m_RawDataStream.Close();
					m_RawDataStream = null;
				}
				m_Completed = true;
				if (m_CompletedEvent != null)
				{
					m_CompletedEvent.Set();
				}
			}
		}

		public bool WaitForCompletion(TimeSpan timeout)
		{
			// The TimeSpan is cast to whole milliseconds; a value beyond int range overflows the
			// cast.
			return WaitForCompletion((int)timeout.TotalMilliseconds);
		}

		/// <summary>
		/// A timeout of 0 only polls. Otherwise the call borrows or shares the pooled event, waits
		/// outside the lock so SetCompleted can take it, and then returns m_Completed. The result
		/// is true if completion happened within the timeout, and -1 waits without limit.
		/// </summary>
		public bool WaitForCompletion(int timeout)
		{
			lock (this)
			{
				if (m_Completed) return true;
				if (timeout == 0) return false;
				if (m_CompletedEvent == null) 
				{
					m_CompletedEvent = m_EventsPool.GetObject(true) as ManualResetEvent;
					m_CompletedEventRef = 1;
				}
				else
				{
					m_CompletedEventRef++;
				}
			}
			m_CompletedEvent.WaitOne(timeout, true);
			lock (this)
			{
				if (--m_CompletedEventRef == 0)
				{
					m_EventsPool.ReleaseObject(m_CompletedEvent);
					m_CompletedEvent = null;
				}
				return m_Completed;
			}
		}

		#endregion

		protected void DropCurrentHeader()
		{
			m_CurrentHeaderName = null;
			m_CurrentHeaderValue = null;
		}

		/// <summary>
		/// A null name is ignored, which covers the blank line arriving with no header pending.
		/// Cookie headers are split on ';' into separate cookies, and the session cookie also sets
		/// m_SessionID from the text before any further ';'. Accept values are stored as a
		/// comma-separated list, and other headers are stored as given.
		/// </summary>
		public virtual void AddHeader(string headerName, string headerValue)
		{
			if (headerName == null) return;
			if (headerName.Equals("cookie", StringComparison.OrdinalIgnoreCase))
			{
				string[] cks;
				cks = headerValue.Split(';');
				for (int i=0;i<cks.Length;i++)
				{
					string cookieline = cks[i].Trim();
					if (cookieline.Length > 0)
					{
						HttpCookie newCookie = new HttpCookie(cookieline);
						m_Cookies.Add(newCookie);
						if (newCookie.CookieName.Equals(SessionCookieName, StringComparison.OrdinalIgnoreCase))
						{
							m_SessionID = newCookie.CookieValue.Split(';')[0].Trim(); // ignore all meta-data here for now
						}
					}
				}
			}
			else if (headerName.Equals("connection", StringComparison.OrdinalIgnoreCase))
			{
				if (headerValue.Trim().Equals("close", StringComparison.OrdinalIgnoreCase)) m_PersistentConnection = false;
				if (!m_PersistentConnection && m_ClientChannel != null && m_ClientChannel.ConnectionLess) // In connectionless channel connection should always be good
				{
					Monitoring.Log("Connectionless channels are always persistent");
					m_PersistentConnection = true;
				}
			}
			else if (headerName.Equals("accept", StringComparison.OrdinalIgnoreCase))
			{
                // MS HttpWebRequest can send in two accept headers
                m_Headers.Add(headerName, new HttpHeaderListValue(headerValue, ',', false));
			}
			else
			{
				m_Headers.Add(headerName, headerValue);
			}
		}

		/// <summary>
		/// Line-driven receive state machine. The first non-empty line is the start line, and parse
		/// errors there are logged rather than thrown. Later lines are headers, chunk-size lines or
		/// the blank line that ends a section.
		/// </summary>
		public void AddLine(string lineData)
		{
			lock (this)
			{
				if (m_RawQuery == null && lineData.Length > 0)
				{
					try
					{
						ParseQuery(lineData);
					}
					catch (Exception e)
					{
						Monitoring.Log(e);
					}
				}
				else
				{
					if (lineData.Length == 0)
					{
						// Stores the last pending header before the blank line decides the body
						// framing.
						AddHeader(m_CurrentHeaderName, m_CurrentHeaderValue);
						DropCurrentHeader();
						// Prepare for body transfer
						if (m_bChunked)
						{
							if (m_NeedRawData == 0) // Zero length request (old protocol)
							{
								try
								{
									AdditionalHeadersReceived();
								}
								catch (Exception e)
								{
									Monitoring.Log(e);
								}
								SetCompleted();
							}
						}
						else
						{
							IHttpHeader h = ContentLength;
							IHttpHeader h2 = ((HttpHeaders)m_Headers)["transfer-encoding"];
							// Transfer-encoding is checked before Content-Length, so a chunked
							// header wins when both are present; a refusal here throws out of
							// AddLine.
							if (h2 != null && h2.Value.ToLower() == "chunked")
							{
								m_bChunked = true;
								m_LastChunk = -1;
								m_NeedRawData = -1;
								SetHeadersReceived();
								if (!AcceptBodyTransfer()) throw(new Exception("Body transfer refused"));
							}
							else if (h != null)
							{
								try
								{
									// A non-numeric or out-of-range length, or a refused body (the
									// throw below is caught here as well), is logged, and the
									// packet completes with no body.
									int val = Convert.ToInt32(h.Value);
									m_NeedRawData = val;
									m_RawDataBuffer = null;
									m_RawDataBufferPos = 0;
									SetHeadersReceived();
									// A length of 0 or less completes the packet at once.
									if (val > 0)
									{
										if (!AcceptBodyTransfer())
										{
											throw(new Exception("Body transfer refused"));
										}
									}
									else
									{
										SetCompleted();
									}
								}
								catch (Exception e)
								{
									Monitoring.Log(e);
									m_NeedRawData = 0;
									SetCompleted();
								}
							}
							else
							{
								// Neither length nor chunking given, so no body is expected.
								m_NeedRawData = 0;
								SetHeadersReceived();
								SetCompleted();
							}
						}
					}
					else
					{
						if (m_bChunked && m_NeedRawData != 0)
						{
							// Reads the hex size before any extension, so "1A;name=x" gives 26.
							// Size 0 ends the body: m_NeedRawData becomes 0, later lines are taken
							// as trailer headers, and the next blank line completes the packet.
							m_LastChunk++;
							// Should fail if not hexa
							m_CurrentChunkSize = int.Parse(lineData.Split(new char[] {' ', '\t', ';'}, StringSplitOptions.RemoveEmptyEntries)[0], NumberStyles.HexNumber);
							if (m_CurrentChunkSize == 0)
							{
								m_NeedRawData = 0;
								if (m_RawDataStream != null) 
								{
									m_RawDataStream.Close();
									m_RawDataStream = null;
								}
							}
						}
						else
						{
							// A line starting with a space or tab continues the previous header's
							// value.
							if ((lineData[0] == ' ' || lineData[0] == '\t') && m_CurrentHeaderName != null)
							{
								m_CurrentHeaderValue += lineData.TrimStart();
							}
							else
							{
								if (m_CurrentHeaderName != null) 
								{
									try
									{
										AddHeader(m_CurrentHeaderName, m_CurrentHeaderValue);
									}
									catch (Exception e)
									{
										Monitoring.Log(e);
									}
									DropCurrentHeader();
								}
								// Splits on the first colon only, so "Host: a:80" keeps the value
								// "a:80". Names are lowercased, and lines without a colon are
								// dropped.
								string[] sd = lineData.Trim().Split(new char[] {':'}, 2);
								if (sd.Length == 2)
								{
								    m_CurrentHeaderName = sd[0].Trim().ToLower();
								    m_CurrentHeaderValue = sd[1].TrimStart();
								}
							}
						}
                    }
				}
			}
		}
		protected virtual IHttpHeader ContentLength
		{
			get { return m_Headers["content-length"]; }
		}

		/// <summary>
		/// Splits into at most three tokens. "HTTP/1.1 404 Not Found" is a response: Protocol
		/// "HTTP/1.1", Verb and StatusCode 404, RawURL "NOT FOUND". "GET /~abc/page HTTP/1.1" is a
		/// request with session "abc" and RawURL "/page". "/~abc" gives session "abc" and URL "/",
		/// while "/~/x" leaves the session as it was and gives URL "/x".
		/// </summary>
		protected virtual void ParseQuery(string rawQuery)
		{
			// See that it is a query or response
			string[] qs = rawQuery.Split(new char[] {' ', '\t'}, 3);
			// Response or Request
			m_RawQuery = rawQuery;
			if (qs[0].IndexOf('/') > 0)
			{
				m_IsResponse = true;
				m_Protocol = qs[0].ToUpper();
				if (qs.Length > 1)
				{
					m_Verb = qs[1].ToUpper();
					try
					{
						// A non-numeric status token leaves m_StatusCode at 0.
						m_StatusCode = Convert.ToInt32(m_Verb);
					}
					catch
					{
					}
					if (qs.Length > 2)
					{
						m_RawURL = qs[2].ToUpper();
					}
				}
			}
			else
			{
				m_IsResponse = false;
				m_Verb = qs[0].ToUpper();
				if (qs.Length > 1)
				{
					if (qs[1].StartsWith("/~"))
					{
						int index = qs[1].IndexOf('/',1);
						if (index > 0)
						{
							if (index > 2) m_SessionID = qs[1].Substring(2, index - 2);
							m_RawURL = qs[1].Substring(index);
						}
						else
						{
							m_SessionID = qs[1].Substring(2);
							m_RawURL = "/";
						}
					}
					else
					{
						m_RawURL = qs[1];
					}
					if (qs.Length > 2)
					{
						m_Protocol = qs[2].ToUpper();
					}
				}
			}
		}
		#region IHttpPacket Interface


		public int NeedRawData
		{
			get
			{
				lock (this)
				{
					// In chunked mode this reports the bytes left in the current chunk.
					return (m_NeedRawData < 0 ? m_CurrentChunkSize : m_NeedRawData);
				}
			}
		}

		public bool Completed
		{
			get
			{
				lock (this)
				{
					return m_Completed;
				}
			}
		}
		public byte[] HashCode
		{
			get { return m_HashCode; }
			set { m_HashCode = value; }
		}

		/// <summary>
		/// With fixed-length bodies, the packet completes when the count reaches exactly 0. With
		/// chunked bodies only the current chunk's remainder shrinks, and completion waits for the
		/// zero-size chunk and the blank line after it.
		/// </summary>
		public void SetRawData(byte[] buffer, int offset, int count)
		{
			lock (this)
			{
				AddRawData(buffer, offset, count);
				if (m_bChunked)
				{
					m_CurrentChunkSize -= count;
				}
				else
				{
					m_NeedRawData -= count;
					if (m_NeedRawData == 0)
					{
						SetCompleted();
					}
				}
			}
		}

		/// <summary>
		/// The array may be longer than the body; only the first m_RawDataBufferPos bytes are data.
		/// </summary>
		public byte[] RawData
		{
			get { return m_RawDataBuffer; }
			set { m_RawDataBuffer = value; }
		}
		#endregion
		#region IHttpPacket Members

		protected void Prepare(byte[] data, int offset, int count)
		{
			// Grows to the next multiple of 512 above the need: position 0 and count 600 give
			// (600/512+1)*512 = 1024.
			int s = m_SendBufferPos+count;
			if (s > m_SendBuffer.Length)
			{
				// Larger buffer needed
				byte[] buf = new byte[(s/512 + 1)*512];
				if (m_SendBufferPos > 0) Buffer.BlockCopy(m_SendBuffer, 0, buf, 0, m_SendBufferPos);
				m_SendBuffer = buf;
			}
			Buffer.BlockCopy(data, offset, m_SendBuffer, m_SendBufferPos, count);
			m_SendBufferPos += count;
		}

		protected void Prepare(string data)
		{
			// Reserves the worst-case UTF-8 size, then advances only by the bytes actually
			// written.
			int sl = Encoding.UTF8.GetMaxByteCount(data.Length);
			int s = m_SendBufferPos+sl;
			if (s > m_SendBuffer.Length)
			{
				// Larger buffer needed
				byte[] buf = new byte[(s/512 + 1)*512];
				if (m_SendBufferPos > 0) Buffer.BlockCopy(m_SendBuffer, 0, buf, 0, m_SendBufferPos);
				m_SendBuffer = buf;
			}
			m_SendBufferPos += Encoding.UTF8.GetBytes(data,0,data.Length,m_SendBuffer,m_SendBufferPos);
		}

		protected void PrepareLine(string data)
		{
			Prepare(data);
			Prepare("\r\n"); // Important part
		}

		protected virtual void PrepareHeaders()
		{
			lock (this)
			{
				if (m_RawDataBufferPos > 0 || m_RawDataStream != null)
				{
					if (m_Headers["content-type"] == null)
					{
						HttpHeader hv = new HttpHeader("Content-Type", "text/plain");
						hv.ValueSeparator = ';';
						if (!String.IsNullOrEmpty(m_ContentEncoding)) hv.Add("charset="+m_ContentEncoding);
						else hv.Add("charset=utf-8"); // Add UTF-8
						m_Headers.Add(hv);
					}
					else
					{
						IHttpHeader ch = m_Headers["Content-Type"];
						if (ch.Value.StartsWith("text/", StringComparison.OrdinalIgnoreCase))
						{
							bool found = false;
							foreach (HttpHeaderValue hc in m_Headers["Content-Type"])
							{
								if (hc.Value.StartsWith("charset=", StringComparison.OrdinalIgnoreCase))
								{
									found = true;
									break;
								}
							}
							if (!found)
							{
								try { ((HttpHeader)ch).ValueSeparator = ';'; } catch { }
								if (!String.IsNullOrEmpty(m_ContentEncoding)) ch.Add("charset="+m_ContentEncoding);
								else ch.Add("charset=utf-8");
							}
						}
					}
				}

				// Write out headers
				if (m_bChunked)
				{
					if (m_Headers["content-length"] != null) m_Headers.Remove("content-length");
					m_Headers.Set(new HttpHeader("Transfer-Encoding", "chunked"));
				}
				else
				{
					if (m_RawDataStream != null)
					{
						// The length comes from Length or, failing that, from seeking to the end
						// and back. A result of 0 or less, including -1 when both fail, drops the
						// stream and sends Content-Length 0.
						long streamLen = -1;
						try
						{
							streamLen = m_RawDataStream.Length;
						}
						catch
						{
							try
							{
								streamLen = m_RawDataStream.Seek(0,SeekOrigin.End);
								m_RawDataStream.Seek(0,SeekOrigin.Begin);
							}
							catch
							{
							}
						}
						if (streamLen <= 0) 
						{
							try
							{
								m_RawDataStream.Close();
							}
							catch
							{
							}
							m_RawDataStream = null;
							m_Headers.Set(new HttpHeader("Content-Length", "0"));
						}
						else
						{
							m_Headers.Set(new HttpHeader("Content-Length", streamLen.ToString()));
						}
					}
					else if (m_RawDataBufferPos > 0 || m_Headers["content-length"] == null) // a HEAD reply keeps the length it was given
					{
						m_Headers.Set(new HttpHeader("Content-Length", m_RawDataBufferPos.ToString()));
					}
				}

				for (int i = 0; i < m_Headers.Count; i++)
				{
					PrepareLine(m_Headers[i].Name+": "+m_Headers[i].Value);
				}

				bool isMyResponse = false;
				if (this is IHttpResponse)
				{
					isMyResponse = true;
					// Not part of originating request
					bool isSecure = false;
					bool isHttpOnly = false;
					if (m_ClientChannel != null)
					{
						isSecure = m_ClientChannel.SecureCookies;
						isHttpOnly = m_ClientChannel.HttpOnlyCookies;
					}

					// Responses to OPTIONS, or with no request URL, get no session cookie.
					// Otherwise the path is the first two URL segments, so "/app/page" yields
					// "/app", and fewer than two segments give "/". An empty session ID writes an
					// expired cookie instead.
					if (!((IHttpResponse)this).Request.Verb.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase) && ((IHttpResponse)this).Request.Url != null)
					{
						if (!String.IsNullOrEmpty(m_SessionID))
						{
							PrepareLine("Set-Cookie: zalrirexhttpserversessionid="+m_SessionID+";Path="+(((IHttpResponse)this).Request.Url.Segments.Length >= 2 ? (((IHttpResponse)this).Request.Url.Segments[0]+((IHttpResponse)this).Request.Url.Segments[1]).TrimEnd(new char[1] {'/'}) : "/")+(isSecure ? ";secure" : String.Empty)+(isHttpOnly ? ";httponly" : String.Empty));
						}
						else
						{
							PrepareLine("Set-Cookie: zalrirexhttpserversessionid=\"\";Path="+(((IHttpResponse)this).Request.Url.Segments.Length >= 2 ? (((IHttpResponse)this).Request.Url.Segments[0]+((IHttpResponse)this).Request.Url.Segments[1]).TrimEnd(new char[1] {'/'}) : "/")+";Max-Age=0;Expires=01-Jan-1970 00:00:00 GMT"+(isSecure ? ";secure" : String.Empty)+(isHttpOnly ? ";httponly" : String.Empty));
						}
					}
				}
				for (int i = 0; i < m_Cookies.Count; i++)
				{
					IHttpCookie cook = m_Cookies[i];
					// In a response the session cookie is skipped here (name compared
					// case-sensitively), since it was already written above.
					if (cook != null && (!isMyResponse || !cook.CookieName.Equals(SessionCookieName))) PrepareLine("Set-Cookie: "+cook.Value);
				}
			}
		}

		/// <summary>
		/// Only the in-memory body goes into the send buffer; a body stream is sent afterwards by
		/// SendRawStream.
		/// </summary>
		public virtual void PrepareBody()
		{
			// Might not be the best solution... - it returns to the buffer being grained into 4k chunks
			// instead of being compressed etc
			lock (this)
			{
				if (m_RawDataBufferPos > 0) Prepare(m_RawDataBuffer, 0, m_RawDataBufferPos);
			}
		}

		/// <summary>
		/// m_bPrepared makes repeated calls do nothing until UnPrepare. Order matters: start line,
		/// headers, blank line, body. Chunked is cleared so a packet received chunked is resent
		/// with Content-Length framing.
		/// </summary>
		public virtual void Prepare()
		{
			{
				if (!m_bPrepared)
				{
					m_bPrepared = true;
					m_bChunked = false; // E.g. webserver resending a request
					PrepareQuery();
					PrepareHeaders();
					PrepareLine("");
					PrepareBody();
				}
			}
		}

		/// <summary>
		/// Builds only the head; the body must follow through SendChunk or SendRawStream and end
		/// with SendChunkTrailer.
		/// </summary>
		public virtual void PrepareChunked()
		{
			{
				if (!m_bPrepared)
				{
					m_bChunked = true;
					m_bPrepared = true;
					PrepareQuery();
					PrepareHeaders();
					PrepareLine("");
				}
			}
		}

		/// <summary>
		/// Discards the prepared bytes but keeps the array, so a later Prepare reuses it.
		/// </summary>
		public virtual void UnPrepare()
		{
			m_SendBufferPos = 0;
			m_bPrepared = false;
			m_bChunked = false;
		}

		public bool Prepared
		{
			get { return m_bPrepared; }
			protected set { m_bPrepared = value; }
		}

		/// <summary>
		/// Errors are logged, not thrown. On connectionless channels m_SendBufferPos is kept, so
		/// the prepared bytes remain in the buffer.
		/// </summary>
		public virtual void SendPrepared()
		{
			try
			{
				{
					if (m_SendBufferPos > 0)
					{
						m_ClientChannel.Send(m_SendBuffer, 0, m_SendBufferPos);
						if (!m_ClientChannel.ConnectionLess) m_SendBufferPos = 0;
					}
				}
			}
			catch (Exception e)
			{
				Monitoring.Log(e);
			}
		}

		/// <summary>
		/// Overwrites the send buffer from position 0 with the hex size line, the data and CR LF. A
		/// count of 300 gives "12C\r\n" (5 bytes) + 300 + 2 = 307 bytes. The 16 spare bytes cover
		/// the size line and the terminator.
		/// </summary>
		public virtual void SendChunk(byte[] buffer, int offset, int count)
		{
			{
				if (m_LastChunk == -1)
				{
					// First chunk - prepare headers & body
					Monitoring.Log("Sending first chunk");
					SendPrepared();
					m_LastChunk = 0;
				}
				string h = count.ToString("X")+"\r\n";
				m_LastChunk++;
				if (count+16 > m_SendBuffer.Length)
				{
					m_SendBuffer = new byte[((count+16)/512+1)*512];
				}
				int bytesWritten = Encoding.ASCII.GetBytes(h, 0, h.Length, m_SendBuffer, 0);
				Buffer.BlockCopy(buffer, offset, m_SendBuffer, bytesWritten, count);
				m_SendBuffer[count+bytesWritten] = 13;
				m_SendBuffer[count+bytesWritten+1] = 10;
				m_ClientChannel.Send(m_SendBuffer, 0, count+bytesWritten+2);
			}
		}

		/// <summary>
		/// Writes the size line in place at the front of the async buffer and appends CR LF. It
		/// throws if these would exceed AsyncBuffer.DataSize, and the channel must implement
		/// IClientChannel2.
		/// </summary>
		public virtual void SendChunk(AsyncBuffer buffer)
		{
			if (m_LastChunk == -1)
			{
				// First chunk - prepare headers & body
				Monitoring.Log("Sending first chunk");
				SendPrepared();
				m_LastChunk = 0;
			}
			string h = buffer.Count.ToString("X")+"\r\n";
			int pref = Encoding.ASCII.GetByteCount(h);
			m_LastChunk++;
			if (buffer.Count+pref+ChunkEnd.Length <= AsyncBuffer.DataSize)
			{
				buffer.Insert(null, 0, pref);
				Encoding.ASCII.GetBytes(h, 0, h.Length, buffer.Data, 0);
				buffer.Append(ChunkEnd,0,ChunkEnd.Length);
			}
			else
			{
				throw(new Exception("AsyncBuffer already full"));
			}
			((IClientChannel2)m_ClientChannel).Send(buffer);
		}

		// Serverside
		public virtual void SendChunkTrailer()
		{
			{
				if (m_LastChunk == -1)
				{
					SendPrepared();
					m_LastChunk = 0;
				}
				Monitoring.Log("Sending chunk trailer");
				string trailerData = "0\r\n\r\n";
				byte[] td = Encoding.UTF8.GetBytes(trailerData);
				m_ClientChannel.Send(td,0,td.Length);
			}
		}

		/// <summary>
		/// Copies the body stream to the channel. Unchunked packets on an async server use pooled
		/// async buffers until Fill returns 0 or Send fails, and the current buffer is always
		/// pushed back. Otherwise the stream is read in DataSize blocks that are sent as chunks or
		/// raw bytes. Errors are logged, and the stream is closed and dropped either way.
		/// </summary>
		public virtual void SendRawStream()
		{
			try
			{
				if (m_RawDataStream != null)
				{
					if (!m_bChunked && m_ClientChannel is IClientChannel2 && ((IClientChannel2)m_ClientChannel).AsyncServer != null)
					{
						IClientChannel2 c2 = (IClientChannel2)m_ClientChannel;
						AsyncBuffer b = c2.PopAsyncBuffer();
						try
						{
							for (int l; (l = b.Fill(c2, m_RawDataStream)) > 0; b = c2.PopAsyncBuffer())
							{
								if (!c2.Send(b))
								{
									break;
								}
							}
						}
						finally
						{
							c2.PushAsyncBuffer(b);
						}

					}
					else
					{
					
						byte[] buf = new byte[AsyncBuffer.DataSize];
						int readed;
						while ((readed = m_RawDataStream.Read(buf, 0, buf.Length)) > 0)
						{
							if (m_bChunked)
							{
								SendChunk(buf, 0, readed);
							}
							else
							{
								m_ClientChannel.Send(buf, 0, readed);
							}
						}
					}
					if (m_bChunked)
					{
						SendChunkTrailer();
					}
				}
			}
			catch (Exception e)
			{
				Monitoring.Log(e);
			}
			// Close and throw away datastream
			if (m_RawDataStream != null)
			{
				try { m_RawDataStream.Close(); }
				catch { }
				m_RawDataStream = null;
			}
		}

		/// <summary>
		/// Full send in order: build the head and in-memory body if not yet prepared, send them,
		/// then stream any body stream.
		/// </summary>
		public virtual void Send()
		{
			Prepare();
			SendPrepared();
			SendRawStream();
		}

		/// <summary>
		/// Each AddCookie overload only adds to m_Cookies; PrepareHeaders later writes every cookie
		/// as a Set-Cookie line.
		/// </summary>
		public IHttpCookie AddCookie(string name, string value)
		{
			HttpCookie c = new HttpCookie(name, value);
			m_Cookies.Add(c);
			return c;
		}

		public IHttpCookie AddCookie(string name, string value, string path)
		{
			HttpCookie c = new HttpCookie(name, value);
			c.Path = path;
			m_Cookies.Add(c);
			return c;
		}

		public IHttpCookie AddCookie(string name, string value, string path, string domain)
		{
			HttpCookie c = new HttpCookie(name, value);
			c.Path = path; c.Domain = domain;
			m_Cookies.Add(c);
			return c;
		}

		public IHttpCookie AddCookie(string name, string value, string path, string domain, DateTime expires)
		{
			HttpCookie c = new HttpCookie(name, value);
			c.Path = path; c.Domain = domain; c.Expires = expires;
			m_Cookies.Add(c);
			return c;
		}

		/// <summary>
		/// The field starts as "utf-8", so the Content-Encoding header is consulted only after it
		/// was set to null. An unknown encoding is logged and reported as utf-8 without being
		/// cached, so it is looked up and logged again on each read. The setter mirrors the value
		/// into the header, and null removes it.
		/// </summary>
		public virtual string ContentEncoding
		{
			get
			{
				lock (this)
				{
					if (m_ContentEncoding == null)
					{
						IHttpHeader h = m_Headers["content-encoding"];
						if (h == null) return Encoding.UTF8.WebName;
						try { m_ContentEncoding = Encoding.GetEncoding(h.Value).WebName; }
						catch { Monitoring.Log(String.Format("Unknown encoding '{0}'",h.Value), MonitoringLevel.Warning); }
						if (m_ContentEncoding == null) return Encoding.UTF8.WebName;
					}
					return m_ContentEncoding;
				}
			}
			set
			{
				m_ContentEncoding = value;
				if (m_ContentEncoding == null) m_Headers.Remove("content-encoding");
				else m_Headers.Set(new HttpHeader("content-encoding", m_ContentEncoding));
			}
		}

		public string RawURL
		{
			get { return m_RawURL; }
			set { m_RawURL = value; }
		}

		public string Verb
		{
			get { return m_Verb; }
			set { m_Verb = value; }
		}

		public int StatusCode
		{
			get { return m_StatusCode; }
			// Marks the packet as a response and fills Verb with the number and RawURL with the
			// reason text from the resources, e.g. 404 uses the key "404", or an empty string if
			// missing.
			set
			{
				m_IsResponse = true;
				m_StatusCode = value;
				m_Verb = value.ToString();
				m_RawURL = GetHttpString(m_Verb);
			}
		}

		/// <summary>
		/// Throws unless a subclass overrides it.
		/// </summary>
		public virtual Uri Url
		{
			get { throw(new NotImplementedException()); }
		}

		public DateTime CreationTime
		{
			get { return m_CreationTime; }
		}
		public string QueryString
		{
			get { return m_RawQuery; }
			set { m_RawQuery = value; }
		}
		public IHttpCookiesCollection Cookies
		{
			get { return m_Cookies; }
		}
		public NameValueCollection Parameters
		{
			get { return m_Parameters; }
		}
		public string SessionID
		{
			get { return m_SessionID; }
		}

		public IHttpSession Session
		{
			get { return m_Session; }
			// A null session sets the ID to an empty string, which makes PrepareHeaders send an
			// expired session cookie.
			set
			{
				m_Session = value;
				if (m_Session != null) 
				{
					m_SessionID = m_Session.SessionID;
				}
				else 
				{
					m_SessionID = String.Empty;
				}
			}
		}

		public IHttpHeadersCollection Headers
		{
			get { return m_Headers; }
		}

		public IClientChannel ClientChannel
		{
			get { return m_ClientChannel; }
			set { m_ClientChannel = value; }
		}

		public string Protocol
		{
			get { return m_Protocol; }
		}


		public bool DebugMode
		{
			get { return m_DebugLevel > 0; }
			// Setting true raises the level to at least 1 without lowering a higher one; false
			// resets it to 0.
			set { if (value) { if (m_DebugLevel < 1) m_DebugLevel = 1; } else { m_DebugLevel = 0; } }
		}

		public int DebugLevel
		{
			get { return m_DebugLevel;  }
			set { m_DebugLevel = value; }
		}

		public bool PersistentConnection
		{
			get { return m_PersistentConnection; }
			// The value is ignored; any assignment sets it to false.
			set { m_PersistentConnection = false; } // can only be set to false
		}

		public HttpServerTransferMode TransferMode
		{
			get { return m_TransferMode; }
			set { m_TransferMode = value; }
		}

		public bool HandleAfterCompletion
		{
			get { return m_HandleAfterCompletion; }
			set { m_HandleAfterCompletion = value; }
		}

		public bool UseTempFile
		{
			get { return m_UseTempFile; }
			// Takes effect only if set before the first body bytes arrive, while no stream exists
			// yet.
			set { m_UseTempFile = value; }
		}

		public string TempFileName
		{
			get { return m_TempFileName; }
		}

		/// <summary>
		/// Interlocked.Exchange lets only the first call, from code or the finalizer, close the
		/// stream and delete the temp file; delete errors are ignored.
		/// </summary>
		public void Dispose()
		{
			if (Interlocked.Exchange(ref m_Disposed, 1) == 0)
			{
				GC.SuppressFinalize(this);
				if (m_RawDataStream != null)
				{
					m_RawDataStream.Close();
					m_RawDataStream = null;
				}
				if (!String.IsNullOrEmpty(m_TempFileName))
				{
					try
					{
						File.Delete(m_TempFileName);
					}
					catch
					{
					}
				} 
			}
		}

		/// <summary>
		/// 0 until Dispose has run, then 1.
		/// </summary>
		private int m_Disposed = 0;
	}

	#endregion
}
