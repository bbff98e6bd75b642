/*
 * Represents a SIP response and its status line. ResponseStatus parses and rebuilds that line, the
 * status-class checks read its code, and the Status setter keeps the base message's raw query and
 * status code in step. A response built from a request reuses that request's From, Call-ID, CSeq
 * and Via headers. A received one takes its status from the raw first line and its host from the
 * top Via.
 */
using System;

namespace ZalriRex.ApplicationServer
{
	/// <CodeInfo>
	/// Level 8
	/// Type       : Class
	/// Description: Classe permettant de stocker un paquet SIP de type Response
	/// Notes      :
	/// </CodeInfo>
	public class SipResponse : SipMessage
	{
		/// <summary>
		/// Shared instances made with no status, so Status is null on them.
		/// </summary>
		public static SipResponse TimeoutResponse = new SipResponse();
		public static SipResponse FatalTransportErrorResponse = new SipResponse();

		/// <summary>
		/// Représente d'une ligne d'état.
		/// </summary>
		public class ResponseStatus
		{
			public ResponseStatus(){m_Code = 0;m_Description=string.Empty;}
			public ResponseStatus(int code){m_Code = code; m_Description = string.Empty;}
			public ResponseStatus(int code,string description){m_Code = code;m_Description = description;}
			public ResponseStatus(string rawstatus) {Rawstatus = rawstatus;}

			private int m_Code;
			public int Code
			{
				get{return m_Code;}
				set{m_Code = value;}
			}

			private string m_Description;
			public string Description
			{
				get{return m_Description;}
				set{m_Description = value;}
			}

			public string Rawstatus
			{
				get
				{
					return ToString();
				}
				set
				{
					// Splits into at most three parts so the reason phrase keeps its spaces:
					// "SIP/2.0 486 Busy Here" gives 486 and "Busy Here", and "SIP/2.0 200" gives
					// 200 with an empty description. A missing or non-numeric code throws from
					// int.Parse.
					string[] list = value.Split(new char[]{' '}, 3);
					if(list.Length>2)
					{	
						m_Code = int.Parse(list[1]);
						m_Description = list[2];
					}
					else
					{
						m_Code = int.Parse(list[1]);
						m_Description = string.Empty;
					}
				}
			}

			public override string ToString()
			{
				// Gives the code alone when there is no description, e.g. "100".
				if(string.IsNullOrEmpty(m_Description))
				{
					return m_Code.ToString();
				}
				return m_Code + " " + m_Description;
			}
		}
		private ResponseStatus m_Status;

		#region constructor
		public SipResponse() : base(null,null)
		{
			m_IsResponse = true;
		}

		public SipResponse(SipRequest request, ResponseStatus status) : base(null,request)
		{
			m_IsResponse = true;

			this.Status = status;

			m_SipHeaders.From    = request.SipHeaders.From;
			m_SipHeaders.CallID  = request.SipHeaders.CallID;
			m_SipHeaders.CSeq    = request.SipHeaders.CSeq;
			m_SipHeaders.Via     = request.SipHeaders.Via;

            // From, Call-ID, CSeq and Via above are the request's own header objects. To is
            // rebuilt with a new GUID tag unless the request's To already has one or the status is
            // 100; in those cases the request's To is kept unchanged.
            if (request.SipHeaders.To.Parameters.Tag == null && status.Code != 100)
            {
                m_SipHeaders.To = new ToHeader(request.SipHeaders.To, Guid.NewGuid().ToString("N"));
            }
            else
            {
                m_SipHeaders.To = request.SipHeaders.To;
            }
		}

		public SipResponse(IClientChannel channel, IDomainTypeProvider domainTypeProvider) : base(channel,domainTypeProvider)
		{
			m_IsResponse = true;
		}

		public SipResponse(byte[] rawData, IDomainTypeProvider domainTypeProvider) : base(null,domainTypeProvider)
		{
			base.SetRawData(rawData,0, rawData.Length);
		}
		#endregion

		#region properties
		public ResponseStatus Status
		{
			get
			{
				return m_Status;
			}
			set
			{
				m_Status    = value;
				m_RawQuery  = m_Status + " SIP/2.0";
				m_StatusCode= m_Status.Code;
			}
		}

		public bool Is1xx
		{
			get
			{
				return m_Status.Code >= 100 && m_Status.Code < 200;
			}
		}

		public bool Is2xx
		{
			get
			{
				return m_Status.Code >= 200 && m_Status.Code < 300;
			}
		}

		public bool Is3xx
		{
			get
			{
				return m_Status.Code >= 300 && m_Status.Code < 400;
			}
		}

		public bool Is4xx
		{
			get
			{
				return m_Status.Code >= 400 && m_Status.Code < 500;
			}
		}

		public bool Is5xx
		{
			get
			{
				return m_Status.Code >= 500 && m_Status.Code < 600;
			}
		}

		public bool Is6xx
		{
			get
			{
				return m_Status.Code >= 600 && m_Status.Code < 700;
			}
		}

		public bool IsFailure
		{
			get
			{
				// Anything outside 1xx and 2xx counts as a failure, including 3xx and a code of 0:
				// 302 and 486 fail, while 180 does not.
				return (!Is1xx && !Is2xx);
			}
		}
		#endregion

		#region methods and functions
        //In recieving mode, called when the headers are completed to compute fields
		protected override void SetHeadersReceived()
		{
			// After the base step, parses the status from m_RawQuery and takes m_Host from the top
			// Via's host parameter. A missing host is logged as a warning, and Via errors are
			// logged without skipping SetEndHeadersReceived.
			base.SetHeadersReceived();

			m_Status = new ResponseStatus(m_RawQuery);
			try
			{
				if (m_SipHeaders.Via[0].Parameters.Host == null)
				{
					Monitoring.Log(string.Format("Received a response to a request I didn't send! ({0})", m_SipHeaders.Via.ToString()), Diagnostics.MonitoringLevel.Warning);
				}
				else
				{
					m_Host = m_SipHeaders.Via[0].Parameters.Host;
				}
			}
			catch(Exception e)
			{
				Monitoring.Log(e);
			}

			SetEndHeadersReceived();

			Log("<--");
		}

        override protected void PrepareQuery()
		{
			// Writes the status line, e.g. "SIP/2.0 200 OK".
			base.PrepareLine(string.Format("SIP/2.0 {0}", m_Status));
		}

        //Parses the response status line
		override protected void ParseQuery(string rawQuery)
		{
			base.ParseQuery(rawQuery);
		}

		public override void Log(string strPrefix)
		{
            try
            {
                Monitoring.Log(string.Format("{0} Res {1}  {2}  {3}  {4}  {5}", strPrefix, m_ClientChannel.ClientEndPoint.ToString().PadRight(25), m_Status.ToString().PadRight(60), m_SipHeaders.CallID.ToString().PadRight(60), m_SipHeaders.CSeq.ToString(), m_CreatedAt.ToString("HH:mm:ss.fff")), "Packet");
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex);
            }
		}

		override public string ToString()
		{
			return "SIP/2.0 " + this.Status;		
		}
		#endregion
	}
}
