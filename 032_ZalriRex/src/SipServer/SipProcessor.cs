/*
 * Connects a SIP user-agent core (UACore) to the transport layer. Received messages are queued to
 * a receiver thread whose callback, ProcessReceive, corrects the Via and Contact data from the
 * real source endpoint, filters or challenges them in PreProcess, and hands them to a matching
 * client transaction or to the core. Outgoing messages enter through ProcessRequest or Process.
 * These send 100 responses straight away, put matching BYE, CANCEL and initial INVITE requests on
 * a delayed queue with a sleep time, and queue the rest for the sender pool. ProcessSend then
 * picks the destination and channel, rewrites private SDP addresses and sends. A NAT table is
 * filled from REGISTER requests that arrive with rport and is read by CheckNat before each request
 * is sent; all threads share it under a lock on the table itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Threading;
using System.Net;
using System.Runtime.CompilerServices;

using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Tools.Threading;

namespace ZalriRex.SipServer {
	/// <summary>
	/// Acts as the application object for the SIP server, and also serves as the credential source
	/// handed to DigestAuthentication.
	/// </summary>
	public class SipProcessor : IApplication2, IApplication {
		/// <summary>
		/// Per-server settings used for channel lookup, sent-by checks, contact replacement, MTU
		/// and the BYE/CANCEL/INVITE delay filters; most other settings are read through
		/// m_Core.Settings.
		/// </summary>
		SipServerSettings m_ServerSettings = null;
		IDomain m_Domain = null;
		/// <summary>
		/// Shared by every instance and set once by the static constructor. It stays null if the
		/// AppDomain has no "Monitoring" entry, and the instance constructor logs through it right
		/// away.
		/// </summary>
		static internal IMonitoring Monitoring = null;
		/// <summary>
		/// Backing store for the IApplication2 string key/value members.
		/// </summary>
		SortedList m_Data = new SortedList();
		/// <summary>
		/// Normal outgoing path, built with TransportLayerSenderThreads workers that all run
		/// ProcessSend.
		/// </summary>
		SequentialHandler m_QueueSender = null;
        /// <summary>
        /// Outgoing path for delayed messages; its items are object[] pairs of message and sleep
        /// time, which ProcessSend unpacks.
        /// </summary>
        QueueProcessingThread m_DelayedQueueSender = null;
		QueueProcessingThread m_QueueReceiver = null;
        /// <summary>
        /// NAT table that maps the "host:port" a REGISTER advertised in its top Via to the
        /// "address:port" it really came from. ProcessReceive writes it, while CheckNat and
        /// TraceInfo read it, each under lock(m_Mappings).
        /// </summary>
        SortedList<string, string> m_Mappings = new SortedList<string,string>(); 
		UACore m_Core = null;

        /// <summary>
        /// Reads the shared monitoring object from AppDomain data; any failure is swallowed and
        /// leaves Monitoring null.
        /// </summary>
        static SipProcessor() {
            try {
                Monitoring = System.AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring;
            } catch { }
        }

		/// <summary>
		/// Builds the core before the queues, because each queue's counter comes from the core.
		/// Then it starts the receiver and delayed sender threads and publishes the core in the
		/// domain under "UACore".
		/// </summary>
		public SipProcessor(IDomain domain, SipServerSettings settings) {
			m_ServerSettings= settings;
			m_Domain = domain;
			Monitoring.Log(string.Format("Starting sip processor {0}", m_ServerSettings.Key));
            m_Core = new UACore(this, m_ServerSettings);
			// Received messages are handled on a single processing thread at above-normal
			// priority, with ProcessReceive as the callback.
			m_QueueReceiver = new QueueProcessingThread(new WaitCallback(ProcessReceive), "Transport layer receiver queue processing pool", ThreadPriority.AboveNormal);
            m_QueueReceiver.QueueCounter = m_Core.SipTransportReceiverCounter;
			m_QueueReceiver.Start();
            m_QueueSender = new SequentialHandler(m_ServerSettings.TransportLayerSenderThreads, "Transport layer sender queue processing pool", new WaitCallback(ProcessSend), ThreadPriority.AboveNormal);
            m_QueueSender.QueueCounter = m_Core.SipTransportSenderCounter;
            m_DelayedQueueSender = new QueueProcessingThread(new WaitCallback(ProcessSend), "Transport layer delayed sender queue processing pool", ThreadPriority.AboveNormal);
            m_DelayedQueueSender.QueueCounter = m_Core.SipTransportDelayedSenderCounter;
            m_DelayedQueueSender.Start();
			// Replaces any core already registered under "UACore", so the latest processor's core
			// wins.
			if (m_Domain["UACore"] == null)
				m_Domain.Add("UACore", m_Core);
			else 
				m_Domain["UACore"] = m_Core;
		}

        /// <summary>
        /// Rewrites a request's destination to the NAT-mapped endpoint recorded from an earlier
        /// REGISTER. Mode 1 applies the mapping only when the devices list knows the destination as
        /// a resource, mode 2 applies it to any destination, and any other mode leaves sendPrm
        /// unchanged.
        /// </summary>
        void CheckNat(SipRequest.SendingParam sendPrm)
        {
            string key,
                newEndpoint;
            if (m_Core.Settings.NatMappingMode == 1)
            {
                key = string.Format("{0}:{1}", sendPrm.Address, sendPrm.Port);
                if (m_Core.Devices.IsResource(key))
                {
                    // The lookup is locked because receiver threads can add or overwrite entries
                    // at the same time; only the read is inside the lock.
                    lock (m_Mappings)
                        m_Mappings.TryGetValue(key, out newEndpoint);
                    // TryGetValue leaves newEndpoint null when there is no entry, so unmapped
                    // destinations are kept.
                    if (!string.IsNullOrEmpty(newEndpoint))
                    {
                        sendPrm.FromString(newEndpoint);
                    }
                }
            }
            else if (m_Core.Settings.NatMappingMode == 2)
            {
                key = string.Format("{0}:{1}", sendPrm.Address, sendPrm.Port);
                lock (m_Mappings)
                    m_Mappings.TryGetValue(key, out newEndpoint);
                if (!string.IsNullOrEmpty(newEndpoint))
                {
                    sendPrm.FromString(newEndpoint);
                }
            }
        }

		/// <summary>
		/// Runs on the receiver thread for each queued incoming message. Requests get their top Via
		/// and Contact patched from the socket endpoint, pass PreProcess, may update the NAT table,
		/// and go to the core. Responses are checked for our sent-by and routed to their client
		/// transaction. Every exception is caught and logged, so one bad message doesn't stop the
		/// queue.
		/// </summary>
		void ProcessReceive(object obj) {
			try {
				if (obj.GetType() == typeof(SipRequest)) {
					SipRequest request = obj as SipRequest;
                    string viaHost = request.SipHeaders.Via[0].Host;
                    IPAddress viaIpAddress = null;
                    bool viaIpAddressSet = IPAddress.TryParse(viaHost, out viaIpAddress);
					string rport = request.SipHeaders.Via[0].Parameters.Rport;
                    int actualPort = 0;
                    IPEndPoint clientEndpoint = null;
                    string natOldEndpoint = null;
                    string natNewEndpoint = null;
                    if (request.ClientChannel.ClientEndPoint as IPEndPoint != null)
                    {
                        clientEndpoint = (IPEndPoint)request.ClientChannel.ClientEndPoint as IPEndPoint;
                        if (!(rport == null && IPAddress.TryParse(viaHost, out viaIpAddress) && clientEndpoint.Address.Equals(viaIpAddress)))
                        {
                            actualPort = clientEndpoint.Port;
                            request.SipHeaders.Via[0].Parameters.Received = clientEndpoint.Address.ToString();
                        }
                    }

                    // rport is filled only when the client asked for it (an rport parameter is
                    // present) and a source port was recorded above.
                    if (rport != null && actualPort != 0)
                    {
                        request.SipHeaders.Via[0].Parameters.Rport = actualPort.ToString();
                        // request processed through Nat
                        if (m_Core.Settings.NatMappingMode > 0)
                        {
                            if (request.RequestLine.Method == SipRequest.Method.REGISTER)
                            {
                                int port = request.SipHeaders.Via[0].Port;
                                natOldEndpoint = request.SipHeaders.Via[0].Host + ":" + (port > 0 ? port : 5060);
                                natNewEndpoint = clientEndpoint.Address + ":" + clientEndpoint.Port;
                            }
                        }
                    }

                    // When the settings mark the first Contact's host for replacement, the Contact
                    // is pointed at the observed source address and port, so later requests to
                    // this contact reach it. A "*" Contact is skipped.
                    if (request.SipHeaders.Contact.Count > 0 && !request.SipHeaders.Contact[0].IsStar && m_ServerSettings.NeedContactReplacement(request.SipHeaders.Contact[0].Uri.Host) && clientEndpoint != null)
                    {
                        try
                        {
                            request.SipHeaders.Via[0].Parameters.Received = clientEndpoint.Address.ToString();
                            request.SipHeaders.Via[0].Parameters.Rport = clientEndpoint.Port.ToString();
                        }
                        catch { }
                        request.SipHeaders.Contact[0].Uri.Host = clientEndpoint.Address.ToString();
                        request.SipHeaders.Contact[0].Uri.Port = clientEndpoint.Port;
					}

					// Rejected requests (a challenge, 400, 416 or 420 already queued by
					// PreProcess) are dropped here, before any NAT mapping is recorded for them.
					if (!PreProcess(request)) {
						request.RemoveHash();
						return;
					}

                    // The mapping is stored only after PreProcess has accepted the request. An
                    // existing key is always overwritten, but a new key is added only when old and
                    // new endpoints differ, which keeps requests without NAT out of the table.
                    if (natOldEndpoint != null && natNewEndpoint != null)
                    {
                        lock (m_Mappings)
                        {
                            if (m_Mappings.ContainsKey(natOldEndpoint))
                            {
                                m_Mappings[natOldEndpoint] = natNewEndpoint;
                            }
                            else
                            {
                                if (!natOldEndpoint.Equals(natNewEndpoint))
                                    m_Mappings.Add(natOldEndpoint, natNewEndpoint);
                            }
                        }
                    }

                    m_Core.Process(request);
                
				} else if (obj.GetType() == typeof(SipResponse)) {
					SipResponse response = obj as SipResponse;
                    // Responses get the same Contact replacement as requests, taking the address
                    // and port from the channel's endpoint.
                    if (response.SipHeaders.Contact.Count > 0 && !response.SipHeaders.Contact[0].IsStar && m_ServerSettings.NeedContactReplacement(response.SipHeaders.Contact[0].Uri.Host) && response.ClientChannel.ClientEndPoint != null)
                    {
                        response.SipHeaders.Contact[0].Uri.Host = ((IPEndPoint)response.ClientChannel.ClientEndPoint).Address.ToString();
                        response.SipHeaders.Contact[0].Uri.Port = ((IPEndPoint)response.ClientChannel.ClientEndPoint).Port;
                    }
					if (!PreProcess(response)) {
						response.RemoveHash();
						return;
					}
					// A response whose top Via sent-by is not one of this server's is discarded
					// without any reply.
					if (!m_ServerSettings.IsSentBy(response.SipHeaders.Via[0].SentBy)) {
						response.RemoveHash();
						Monitoring.Log(string.Format("Silently discarding message due to invalid sent-by via parameter ({0})", response.SipHeaders.Via[0].SentBy));
						return;
					}
                    // A matching client transaction takes the response first; the core sees it
                    // only when no transaction matches.
                    SipClientTransaction transaction = m_Core.GetMatchingTransaction(response);
                    if (transaction != null) {
                        transaction.Process(response);
                    } else
					    m_Core.Process(response);					
				} else {
					Monitoring.Log("Invalid SipMessage type received while processing in transport layer");
				}
			} catch(Exception e) {
				Monitoring.Log(e);
			}
		}

		/// <summary>
		/// Sends one outgoing message on a sender thread. sign collects one letter per step
		/// reached, and on an exception it is logged with the error, which shows how far the send
		/// got. A request's destination comes from SendParams after NAT mapping. A response's
		/// destination comes from the initial request's connection for TCP, SCTP or TLS, and
		/// otherwise from the top Via's received, rport, port and host.
		/// </summary>
		void ProcessSend(object obj) {
            StringBuilder sign = new StringBuilder();
			try {
                int sleepTime = 0;
                // Items from the delayed queue arrive as { message, sleep time }, and the wrapper
                // is removed before the type checks.
                if (obj is object[])
                {
                    sleepTime = (int)(obj as object[])[1];
                    obj = (obj as object[])[0];
                }
                if (obj.GetType() == typeof(SipRequest))
                {
                    sign.Append("A");
                    SipRequest request = obj as SipRequest;
                    // For outgoing requests, PreProcess resolves SendParams from a loose Route or
                    // the request URI. A bad transport or ttl value in the Route makes Enum.Parse
                    // or int.Parse throw, and the exception ends up in the catch below.
                    if (!PreProcess(request))
                        return;
                    ChannelSettings settings = m_ServerSettings.GetChannel(request.SendParams.Channel);
                    sign.Append("B");
                    ManipulateSdp(request, request.SendParams.StringAddress, settings);
                    // A Via is added if missing so that the Via[0] accesses below have an entry to
                    // work on.
                    if (request.SipHeaders.Via.Count == 0)
                    {
                        sign.Append("C");
                        request.SipHeaders.Via.Insert(0, new ViaHeader());
                    }

                    // Large requests are marked TCP in the Via. With PathMTU 1500 the limit is
                    // 1700, so a 1750-byte request switches; with no PathMTU set the limit is
                    // 1300. The sent-by is filled from the channel only on the other branch.
                    if ((m_ServerSettings.PathMTU > 0 && request.Size > m_ServerSettings.PathMTU + 200) ||                    
                        (m_ServerSettings.PathMTU <= 0 && request.Size > 1300))                       
                    {
                        sign.Append("D");
                        request.SipHeaders.Via[0].Protocol = Protocol.TCP;
                    }
                    else {
                        if (m_Core.Settings.IgnorePublic)
                            request.SipHeaders.Via[0].SentBy = settings.PrivateSentBy;
                        else
                            request.SipHeaders.Via[0].SentBy = settings.PublicSentBy;
                    }
                    sign.Append("E");
                    // A request without a branch in its top Via is not sent; it is logged and
                    // dropped.
                    if (string.IsNullOrEmpty(request.SipHeaders.Via[0].Parameters.Branch))
                    {
                        Monitoring.Log("No branch parameter in Via[0] while processing send in transport layer", MonitoringLevel.ImportantErrors);
                        return;
                    }

                    // Broadcast or zero addresses in the Via are only logged with the send
                    // parameters, and the request is still sent.
                    if (request.SipHeaders.Via[0].Host.Equals("255.255.255.255") || 
                        request.SipHeaders.Via[0].Host.Equals("0.0.0.0") ||
                        request.SipHeaders.Via[0].SentBy.StartsWith("255.255.255.255") ||
                        request.SipHeaders.Via[0].SentBy.StartsWith("0.0.0.0"))
                    {
                        Monitoring.Log(string.Format("Invalid Via detected...{0}", request.SipHeaders.Via[0]), "TransportLayer");
                        Monitoring.Log(string.Format("SendParams {0}", request.SendParams.ToString()), "TransportLayer");
                    }

                    sign.Append("F");
                    // The NAT mapping is applied after the Via is finished and before any delay,
                    // so the delayed send uses the mapped destination.
                    CheckNat(request.SendParams);
                    sign.Append("G");
                    // Only delayed-queue items have a sleep time, and the sleep blocks that
                    // queue's single thread, so it holds back every delayed message queued after
                    // it.
                    if (sleepTime > 0)
                    {
                        Thread.Sleep(sleepTime);
                    }
                    request.Send(request.SendParams.Address, request.SendParams.Port, settings);
                }
                else if (obj.GetType() == typeof(SipResponse))
                {
                    sign.Append("H");
                    SipResponse response = obj as SipResponse;
                    if (!PreProcess(response))
                        return;
                    sign.Append("I");
                    ChannelSettings settings = null;     
                    // For connection-based transports, the response is sent back over the
                    // connection the initial request came in on. Only when that channel is gone is
                    // a new send made to the received address at the Via port, or 5060 if the port
                    // is 0.
                    if (response.SipHeaders.Via[0].Protocol == Protocol.TCP ||
                        response.SipHeaders.Via[0].Protocol == Protocol.SCTP ||
                        response.SipHeaders.Via[0].Protocol == Protocol.TLS) {
                        sign.Append("J");
                        // Without a server transaction there is no initial request to take a
                        // connection from, so the response is only logged and never sent.
                        SipServerTransaction serverTransaction = response.Transaction as SipServerTransaction;
                        if (serverTransaction != null) {
                            sign.Append("K");
                            if (serverTransaction.InitialRequest.ClientChannel != null)
                                response.Send(serverTransaction.InitialRequest.ClientChannel);	
                            else {
                                sign.Append("L");
                                settings = m_Core.GetBestChannel(null, false);
                                sign.Append("M");
                                ManipulateSdp(response, response.SipHeaders.Via[0].Parameters.Received, settings);
                                sign.Append("N");
                                if (response.SipHeaders.Via[0].Port != 0)
                                    response.Send(response.SipHeaders.Via[0].Parameters.Received, response.SipHeaders.Via[0].Port, settings);
                                else
                                    response.Send(response.SipHeaders.Via[0].Parameters.Received, 5060, settings);
                            }
                        }
                        else {
                            Monitoring.Log("Could not retrieve sip server transaction associated with the response while trying to send a response", "TransportLayer", MonitoringLevel.ImportantErrors);
                        }
                    }
                    else
                    if (response.SipHeaders.Via[0].Parameters.Maddr != null) { }
                    else if (response.SipHeaders.Via[0].Parameters.Received != null) {
                        sign.Append("O");
                        SipServerTransaction serverTransaction = response.Transaction as SipServerTransaction;
                        if (serverTransaction != null) {
                            sign.Append("P");
                            // The channel the request arrived on is preferred, so the reply leaves
                            // through the same local channel; the best channel is used only when
                            // that lookup gives nothing.
                            if (serverTransaction.InitialRequest.ClientChannel != null)
                                settings = m_Core.Settings.GetChannel(serverTransaction.InitialRequest.ClientChannel.ChannelSettingsKey);
                        }                        
                        if (settings == null)
                            settings = m_Core.GetBestChannel(null, true);
                        sign.Append("Q");
                        ManipulateSdp(response, response.SipHeaders.Via[0].Parameters.Received, settings);
                        int rport = 0;
                        sign.Append("R");
                        if (response.SipHeaders.Via[0].Parameters.Rport != null && int.TryParse(response.SipHeaders.Via[0].Parameters.Rport, out rport))
                            response.Send(response.SipHeaders.Via[0].Parameters.Received, rport, settings);
                        else if (response.SipHeaders.Via[0].Port != 0)
                            response.Send(response.SipHeaders.Via[0].Parameters.Received, response.SipHeaders.Via[0].Port, settings);
                        else
                            response.Send(response.SipHeaders.Via[0].Parameters.Received, 5060, settings);
                    }
                    else {
                        sign.Append("S");
                        SipServerTransaction serverTransaction = response.Transaction as SipServerTransaction;
                        if (serverTransaction != null) {
                            sign.Append("T");
                            if (serverTransaction.InitialRequest.ClientChannel != null)
                                settings = m_Core.Settings.GetChannel(serverTransaction.InitialRequest.ClientChannel.ChannelSettingsKey);
                        }
                        if (settings == null)
                            settings = m_Core.GetBestChannel(null, true);
                        sign.Append("U");
                        // With no received parameter, the top Via's host and port are the
                        // destination, and 5060 is used for port 0.
                        ManipulateSdp(response, response.SipHeaders.Via[0].Host, settings);
                        sign.Append("V");
                        if (response.SipHeaders.Via[0].Port != 0)
                            response.Send(response.SipHeaders.Via[0].Host, response.SipHeaders.Via[0].Port, settings);
                        else
                            response.Send(response.SipHeaders.Via[0].Host, 5060, settings);
                    }
				}
				else {
					Monitoring.Log("Invalid SipMessage type received while processing in transport layer");
				}
				return;
			}
			catch(Exception e) {
				Monitoring.Log(e, "TransportLayer");
                Monitoring.Log(string.Format("ProcessSend signature {0}", sign.ToString()), "TransportLayer");
			}
		}

		/// <summary>
		/// Decides whether a request goes on (true) or stops (false). Received requests may be
		/// answered here with 401, 400, 416 or 420, and the response is put on the outgoing path
		/// through Process. Outgoing requests always return true after their SendParams are set,
		/// keeping any channel chosen beforehand.
		/// </summary>
		bool PreProcess(SipRequest request) {
            if (request.IsReceived)
            {
                bool authed = false;
                string challenge = null;
                // Digest checks apply only when an Authentication setting exists, the method is
                // REGISTER or INVITE, and the source endpoint is not trusted; all other requests
                // skip to the method and URI checks.
                if (!string.IsNullOrEmpty(m_Core.Settings.Authentication) &&
                    (request.RequestLine.Method == SipRequest.Method.REGISTER || request.RequestLine.Method == SipRequest.Method.INVITE) &&
                    m_Core.Settings.IsTrusted(request.ClientChannel.ClientEndPoint as IPEndPoint) == false)
                {
                    
                    // Here authed == true means a 401 will be sent. That happens when there is no
                    // Authorization header, when it isn't a Digest header, or when
                    // ValidateAuthentication returns false. The request passes only when
                    // ValidateAuthentication returns true.
                    if (request.SipHeaders.Authorization != null && !string.IsNullOrEmpty(request.SipHeaders.Authorization.Value)) {
                        string authCmd = request.SipHeaders.Authorization.Value;
                        if (authCmd.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase)) {                        
                            if (DigestAuthentication.ValidateAuthentication((IApplication)this, request.SipHeaders.CallID.Value, request.RequestLine.Method.ToString(), request.RequestLine.URI.CanonicalForm, authCmd, out challenge))
                            {
                                authed = false;
                            }
                            else
                            {
                                authed = true;
                            }
                        }
                        else {
                            authed = true;
                        }
                    }
                    else {
                        authed = true;
                    }
                }
                if (authed)
                {
                    // If validation didn't produce a challenge (for example, no header was sent),
                    // one is generated by calling ValidateAuthentication with a null header.
                    if (string.IsNullOrEmpty(challenge))
                        DigestAuthentication.ValidateAuthentication((IApplication)this, request.SipHeaders.CallID.Value, request.RequestLine.Method.ToString(), request.RequestLine.URI.CanonicalForm, null, out challenge);

                    SipResponse response = new SipResponse(request, new SipResponse.ResponseStatus(401, "Authentication required"));
                    response.SipHeaders.WWWAuthenticate = new WWWAuthenticateHeader(challenge);
                    Process(response);
                    return false;
                }
                else if (request.RequestLine.Method == SipRequest.Method.NONE)
                {
                    SipResponse response = new SipResponse(request, new SipResponse.ResponseStatus(400, "Unsupported method"));
                    Process(response);
                    return false;
                }
                else {
                    if (!request.RequestLine.URI.IsValid)
                    {
                        SipResponse response = new SipResponse(request, new SipResponse.ResponseStatus(416));
                        Process(response);
                        return false;
                    }
                    // Any non-empty Require header is answered with 420, whatever option it names.
                    if (request.SipHeaders.Require != null && !string.IsNullOrEmpty(request.SipHeaders.Require.Value))
                    {
                        SipResponse response = new SipResponse(request, new SipResponse.ResponseStatus(420));
                        Process(response);
                        return false;
                    }
                    
                    return true;
                }
            }
            else {
                string channelSetting = null;
                if (request.SendParams!=null)
                    channelSetting = request.SendParams.Channel;
				// The first Route wins when it is a loose route (lr). Its host and port (5060 if
				// unset) become the destination, and its transport and ttl parameters are parsed
				// when present.
				if (request.SipHeaders.Route.Count > 0 && request.SipHeaders.Route[0].Uri.Parameters != null && request.SipHeaders.Route[0].Uri.Parameters.Lr) {
					string host = request.SipHeaders.Route[0].Uri.Host;
					int port= request.SipHeaders.Route[0].Uri.Port;
					if (request.SipHeaders.Route[0].Uri.Parameters != null && request.SipHeaders.Route[0].Uri.Parameters.Transport != null && request.SipHeaders.Route[0].Uri.Parameters.Ttl != null) {
						Protocol protocol = (Protocol)Enum.Parse(typeof(Protocol), request.SipHeaders.Route[0].Uri.Parameters.Transport, true);
						request.SendParams = new SipRequest.SendingParam(request.SipHeaders.Route[0].Uri.Host, (port > 0 ? port : 5060), protocol, int.Parse(request.SipHeaders.Route[0].Uri.Parameters.Ttl));
					}
					else if (request.SipHeaders.Route[0].Uri.Parameters != null && request.SipHeaders.Route[0].Uri.Parameters.Transport != null) {
						Protocol protocol = (Protocol)Enum.Parse(typeof(Protocol), request.SipHeaders.Route[0].Uri.Parameters.Transport, true);
                        request.SendParams = new SipRequest.SendingParam(request.SipHeaders.Route[0].Uri.Host, (port > 0 ? port : 5060), protocol);
					}
					else {
						request.SendParams = new SipRequest.SendingParam(request.SipHeaders.Route[0].Uri.Host, (port > 0 ? port : 5060));
					}
				}
				else if (request.SendParams == null || request.SendParams.Address == IPAddress.None) {
					request.SendParams = new SipRequest.SendingParam(request.RequestLine.URI.Host, (request.RequestLine.URI.Port > 0 ? request.RequestLine.URI.Port : 5060), request.RequestLine.URI.Parameters.Transport);
				}
                // The channel saved before SendParams was replaced is copied back, so a channel
                // chosen by the caller survives route resolution.
                if (channelSetting != null)
                    request.SendParams.Channel = channelSetting;
                return true;
			}
		}
		
		/// <summary>
		/// Received responses are dropped when they are the shared fatal-transport-error or timeout
		/// responses (compared by reference), or when they carry more than one Via. Outgoing
		/// responses always pass.
		/// </summary>
		bool PreProcess(SipResponse response) {
			if (response.IsReceived) {
				if (response == SipResponse.FatalTransportErrorResponse) {
					return false;
				}
				else if (response == SipResponse.TimeoutResponse) {
					return false;
				}
				else if (response.SipHeaders.Via.Count > 1) {
					Monitoring.Log("Dropping response because more than 1 via is present!");
					return false;
				}
					
				return true;
			}
			else {
				return true;
			}
		}
		/// <summary>
		/// Requests get SDP address rewriting only for INVITE and ACK with a body.
		/// </summary>
		void ManipulateSdp(SipRequest request, string address, ChannelSettings settings) {
			if (request.Body != null && ( request.RequestLine.Method == SipRequest.Method.INVITE ||  request.RequestLine.Method == SipRequest.Method.ACK))
                ManipulateSdp((SipMessage)request, address, settings);
		}

		void ManipulateSdp(SipResponse response, string address, ChannelSettings settings) {
			if (response.Body != null) 
                ManipulateSdp((SipMessage)response, address, settings);
		}

        /// <summary>
        /// Leaves the SDP alone when the destination counts as private for this channel. Otherwise
        /// every session-level and media-level connection address that is private is replaced with
        /// the channel's private address (if IgnorePublic) or its public address. The body is
        /// replaced only after the whole rewrite succeeds, so any parse error is logged and the
        /// original body stays.
        /// </summary>
        void ManipulateSdp(SipMessage message, string address, ChannelSettings settings)
        {
            try
            {
                if (settings.IsPrivate(address))
                    return;
                SessionDescription sdp = new SessionDescription(message.Body);
                for (int i = 0; i < sdp.ConnectionInformation.Length; i++)
                {
                    if (settings.IsPrivate(sdp.ConnectionInformation[i].ConnectionAddress))
                    {
                        if (m_Core.Settings.IgnorePublic)
                            sdp.ConnectionInformation[i].ConnectionAddress = settings.PrivateAddress.ToString();
                        else
                            sdp.ConnectionInformation[i].ConnectionAddress = settings.PublicAddress.ToString();
                    }
                }
                for (int i = 0; i < sdp.MediaDescriptions.Length; i++)
                {
                    for (int j = 0; j < sdp.MediaDescriptions[i].ConnectionInformation.Length; j++)
                    {
                        if (settings.IsPrivate(sdp.MediaDescriptions[i].ConnectionInformation[j].ConnectionAddress))
                        {
                            if (m_Core.Settings.IgnorePublic)
                                sdp.MediaDescriptions[i].ConnectionInformation[j].ConnectionAddress = settings.PrivateAddress.ToString();
                            else
                                sdp.MediaDescriptions[i].ConnectionInformation[j].ConnectionAddress = settings.PublicAddress.ToString();
                        }
                    }
                }
                message.Body = sdp.ToBytes();
            }
            catch (Exception e)
            {
                Monitoring.Log(e, "Sdp manipulation");
            }
        }

        /// <summary>
        /// Shows the NAT mode and the current mapping table as an HTML fragment, one row per
        /// old→new endpoint pair. It holds the lock while reading so the rows form one consistent
        /// snapshot.
        /// </summary>
        public string TraceInfo
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("<H2>NAT mode:{0}</H2>", m_Core.Settings.NatMappingMode);
                sb.Append("<TABLE>");
                lock (m_Mappings)
                {
                    for (int i = 0; i < m_Mappings.Count; i++)
                    {
                        sb.AppendFormat("<TR><TD>{0}</TD><TD>{1}</TD></TR>", m_Mappings.Keys[i], m_Mappings.Values[i]);
                    }
                }
                sb.Append("</TABLE>");
                return sb.ToString();
            }
        }

		#region IApplication2 Members
		public virtual bool Load(string appID, IApplicationDefinition appDefinition) {
			return true;
		}

		public virtual bool Start() {
            return true;
		}

		/// <summary>
		/// Stops the delayed sender and receiver threads, then stops the core with 30000 as its
		/// argument.
		/// </summary>
		public virtual bool Unload() {
            m_DelayedQueueSender.Stop();
            m_QueueReceiver.Stop();
            m_Core.Stop(30000);
			return true;
		}

		/// <summary>
		/// Uses the non-generic SortedList, so adding a key that already exists throws.
		/// </summary>
		public virtual void Add(string key, string value) {
			m_Data.Add(key, value);
		}

		public virtual void Remove(string key) {
			m_Data.Remove(key);
		}

		/// <summary>
		/// A missing key reads as null, and setting a key adds it or replaces its value.
		/// </summary>
		public virtual string this[string key] {
			get {
				return (string)m_Data[key];
			}
			set {
				m_Data[key] = value;
			}
		}
		#endregion

		#region IApplication Members

		public string ApplicationID {
			get {
				// The application id is the core's FredOutgoingHostName setting, the same value
				// GetCredential puts in a credential's Domain.
				return m_Core.Settings.FredOutgoingHostName;
			}
		}

		public IDomain Domain {
			get {throw new Exception("The method or operation is not implemented.");}
		}

        public NameValueCollection Settings
        {
			get {throw new Exception("The method or operation is not implemented.");}
		}

		/// <summary>
		/// Accepts only a credential whose domain equals FredOutgoingHostName and whose
		/// "user:password" string equals the Authentication setting exactly.
		/// </summary>
		public virtual bool Authorize(System.Net.NetworkCredential credential, IHttpSession session) {
            if (credential != null && credential.Domain.Equals(m_Core.Settings.FredOutgoingHostName) && string.Format("{0}:{1}", credential.UserName, credential.Password).Equals(m_Core.Settings.Authentication))
                return true;
            return false;
		}

		/// <summary>
		/// Builds the credential from the "user:password" Authentication setting. Only the first
		/// two colon-separated parts are used, so "alice:pw:x" gives the password "pw". A user name
		/// that doesn't match, or a setting without a colon, returns null.
		/// </summary>
		public virtual System.Net.NetworkCredential GetCredential(string userName, IHttpSession session) { 
			if (userName == null)
				return null;
			NetworkCredential ret = new NetworkCredential();
            string basepass = m_Core.Settings.Authentication;
			string[] parts = basepass.Split(':');
            if (parts.Length < 2)
                return null;
			string username = parts[0];
			string password = parts[1];
			if (!userName.Equals(username))
				return null;
            ret.Domain = m_Core.Settings.FredOutgoingHostName;
			ret.UserName = userName;
			ret.Password = password;
			return ret;
		}

		/// <summary>
		/// Entry point for messages from the hosting server, routed exactly as in Process. Received
		/// messages go to the receiver queue. Outgoing 100 responses are sent at once on the
		/// caller's thread. A BYE, CANCEL or initial INVITE whose URI matches its configured
		/// filter, with a positive delay, goes to the delayed queue. Everything else goes to the
		/// sender pool.
		/// </summary>
		public void ProcessRequest(IHttpRequest request) {
			SipMessage message = request as SipMessage;
			if (message == null) {
				Monitoring.Log("Invalid SIP request type");
				return;
			}
			if (message.IsReceived) {
				SipRequest sipRequest = message as SipRequest;
				m_QueueReceiver.Enqueue(message);
			} else {
				// Provisional 100 responses skip all queues, so they aren't held up behind other
				// outgoing messages.
				if (message.GetType() == typeof(SipResponse) && ((SipResponse)message).Status.Code == 100)
                    ProcessSend(message);
				else {
                    if (message is SipRequest) {
                        SipRequest request2 = message as SipRequest;
                        // The delay value travels with the message and is later used by
                        // ProcessSend as the Thread.Sleep time before sending.
                        if (request2.RequestLine.Method == SipRequest.Method.BYE && m_ServerSettings.ByeDelay > 0 &&
                            m_ServerSettings.ByeDelayFilter != null && m_ServerSettings.ByeDelayFilter.IsMatch(request2.RequestLine.URI.ToString())) {
                            m_DelayedQueueSender.Enqueue(new object[] { message, m_ServerSettings.ByeDelay });
                            return;
                        }
                        else if (request2.RequestLine.Method == SipRequest.Method.CANCEL && m_ServerSettings.CancelDelay > 0 &&
                            m_ServerSettings.CancelDelayFilter != null && m_ServerSettings.CancelDelayFilter.IsMatch(request2.RequestLine.URI.ToString())) {
                            m_DelayedQueueSender.Enqueue(new object[] { message, m_ServerSettings.CancelDelay });
                            return;
                        }
                        else if (request2.RequestLine.Method == SipRequest.Method.INVITE && request2.IsInitial && m_ServerSettings.InviteDelay > 0 &&
                            m_ServerSettings.InviteDelayFilter != null && m_ServerSettings.InviteDelayFilter.IsMatch(request2.RequestLine.URI.ToString())) {
                            m_DelayedQueueSender.Enqueue(new object[] { message, m_ServerSettings.InviteDelay });
                            return;
                        }
                    }
					m_QueueSender.Enqueue(message);
				}
			}
		}

		/// <summary>
		/// Internal counterpart of ProcessRequest, used by this class (for example, for PreProcess
		/// rejections) to feed messages into the same receive and send routing.
		/// </summary>
		internal void Process(SipMessage message) {
			if (message.IsReceived) {
				SipRequest request = message as SipRequest;
				m_QueueReceiver.Enqueue(message);
			} else {
				// A 100 response is sent right away on the calling thread, so this call returns
				// only after ProcessSend has finished.
				if (message.GetType() == typeof(SipResponse) && ((SipResponse)message).Status.Code == 100) {
					ProcessSend(message);
                }
                else {
                    if (message is SipRequest)
                    {
                        SipRequest request2 = message as SipRequest;
                        if (request2.RequestLine.Method == SipRequest.Method.BYE && m_ServerSettings.ByeDelay > 0 &&
                            m_ServerSettings.ByeDelayFilter != null && m_ServerSettings.ByeDelayFilter.IsMatch(request2.RequestLine.URI.ToString()))
                        {
                            m_DelayedQueueSender.Enqueue(new object[] { message, m_ServerSettings.ByeDelay });
                            return;
                        }
                        else if (request2.RequestLine.Method == SipRequest.Method.CANCEL && m_ServerSettings.CancelDelay > 0 &&
                            m_ServerSettings.CancelDelayFilter != null && m_ServerSettings.CancelDelayFilter.IsMatch(request2.RequestLine.URI.ToString()))
                        {
                            m_DelayedQueueSender.Enqueue(new object[] { message, m_ServerSettings.CancelDelay });
                            return;
                        }
                        else if (request2.RequestLine.Method == SipRequest.Method.INVITE && request2.IsInitial && m_ServerSettings.InviteDelay > 0 &&
                            m_ServerSettings.InviteDelayFilter != null && m_ServerSettings.InviteDelayFilter.IsMatch(request2.RequestLine.URI.ToString()))
                        {
                            m_DelayedQueueSender.Enqueue(new object[] { message, m_ServerSettings.InviteDelay });
                            return;
                        }
                    }
                    m_QueueSender.Enqueue(message);
                }
			}
		}
		#endregion

        /// <summary>
        /// Always returns true, so every request body is accepted for transfer.
        /// </summary>
        public bool AcceptBodyTransfer(IHttpRequest request)
        {
            return true;
        }

	}
}
