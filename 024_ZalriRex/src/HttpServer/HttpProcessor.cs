/*
 * Routes each HTTP request for one domain to the application named by the first URL path segment,
 * and handles several requests itself along the way. AcceptBodyTransfer resolves the application
 * and checks the verb before a body is read, then caches the settings on the request.
 * ProcessRequest reuses those settings or resolves them again, then looks up the session and logs
 * the request in debug mode. Requests that match no application are served here: root query
 * commands, a default-app redirect or a 404. It then applies CORS, verb and origin checks, sets up
 * the session, checks the referer and either registers a long-poll event request answered later by
 * RespondEventRequest or hands the request to the application. The session master built in the
 * constructor is shared by every request of the domain.
 */
using System;
using System.Xml;
using System.IO;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Data;
using System.Net;
using System.Text;
using System.Threading;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Collections.Specialized;
using System.Reflection;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Formatting;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.HttpServer {
	/// <summary>
	/// One instance per domain: it holds the domain, its settings and the session master that maps
	/// an application session id to its sessions.
	/// </summary>
	public class HttpProcessor : IApplication2 {

		/// <summary>
		/// Shared logger and alert sink for all processors; read once from the AppDomain data slot
		/// named "Monitoring".
		/// </summary>
		private static IMonitoring Monitoring;

		static HttpProcessor() {
			// Errors are swallowed so type initialization cannot fail; the field stays null when
			// the slot is empty or holds an object that does not implement IMonitoring.
			try { Monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring; } catch {}
		}

		/// <summary>
		/// Creates the session master by reflection from the configured SessionType, so that type
		/// needs a public parameterless constructor.
		/// </summary>
		public HttpProcessor(IDomain domain, HttpDomainSettings domainSettings) {

			m_Domain = domain;
			m_DomainSettings = domainSettings;
			m_SessionMaster = Activator.CreateInstance(m_DomainSettings.SessionType) as ISessionMaster;

			// Only masters that also implement ISessionMaster2 receive the per-domain limit on
			// queued events.
			if(m_SessionMaster is ISessionMaster2) {
				((ISessionMaster2)m_SessionMaster).MaxEventsQueueLength = m_DomainSettings.MaxEventsQueueLength;
			}

			// A created object that does not implement ISessionMaster makes the as-cast yield
			// null, and that is reported as a critical alert.
			if(m_SessionMaster == null) {
				Monitoring.Alert(string.Format("HTTP processor for domain {0} is missing session master", m_DomainSettings.Key), MonitoringLevel.Critical);
			}

		}

		#region IApplication

		private IDomain m_Domain;
		private HttpDomainSettings m_DomainSettings;
		private ISessionMaster m_SessionMaster;

		public bool Load(string appID, IApplicationDefinition appDefinition) {
			throw new Exception("The method or operation is not implemented.");
		}

		public bool Start() {
			throw new Exception("The method or operation is not implemented.");
		}

		public bool Unload() {
			throw new Exception("The method or operation is not implemented.");
		}

		public void Add(string key, string value) {
			throw new Exception("The method or operation is not implemented.");
		}

		public void Remove(string key) {
			throw new Exception("The method or operation is not implemented.");
		}

		public string this[string key] {
			get {
				throw new Exception("The method or operation is not implemented.");
			}
			set {
				throw new Exception("The method or operation is not implemented.");
			}
		}

		public string ApplicationID {
			get { throw new Exception("The method or operation is not implemented."); }
		}

		/// <summary>
		/// Returns the domain given to the constructor; its DomainId prefixes some AppDomain data
		/// keys in the service listing.
		/// </summary>
		public IDomain Domain {
			get { return m_Domain;}
		}

		public System.Collections.Specialized.NameValueCollection Settings {
			get { throw new Exception("The method or operation is not implemented."); }
		}

		public virtual bool Authorize(NetworkCredential credential, IHttpSession session) {
			throw new Exception("The method or operation is not implemented.");
		}

		public virtual NetworkCredential GetCredential(string userName, IHttpSession session) {
			throw new Exception("The method or operation is not implemented.");
		}

		#endregion
		#region IApplication2

		public const string SessionCookieName = "zalrirexhttpserversessionid";
		/// <summary>
		/// Splits an event query such as "?fmt=json&amp;seq=5" into "fmt=json" and "seq=5"; the
		/// leading '?' yields an empty entry, which RemoveEmptyEntries drops.
		/// </summary>
		private static char[] m_EventQuerySeparator = new char[] { '?', '&' };

		#region Private Methods
		/// <summary>
		/// Callback handed to the session through SetEventRequest; it writes the events of a
		/// long-poll request in the format stored on the session.
		/// </summary>
		private void RespondEventRequest(IHttpRequest request, IHttpSessionEvent[] sessionEvents) {

			if(request == null) return;

			// Add caching headers
			string date = DateTime.Now.ToString("r");
			// Date and Expires carry the same timestamp, and together with no-cache this keeps
			// clients and proxies from reusing an old poll answer.
			request.Response.Headers.Add("Date", date);
			request.Response.Headers.Add("Cache-Control", "no-cache");
			request.Response.Headers.Add("Expires", date);

			// A null event array is answered with status 200 and no event payload.
			if(sessionEvents == null) {
				request.Reject(200);
				return;
			}

			// Binary layout: a two-byte big-endian event count followed by each event serialized
			// into a pooled formatter.
			if(request.Session.SessionEventFormat == HttpSessionEventFormat.DotNetBinary) {
				request.Response.Headers.Add("Content-Type", "application/octet-stream");

				DataFormatter formatter = DataFormatter.GetFromPool();

				try {

					// The count is clamped to 65535 so it fits in two bytes; for example 300
					// events give 0x012C, written as 0x01 then 0x2C.
					ushort count = (ushort)(sessionEvents.Length > 65535 ? 65535 : sessionEvents.Length);
					formatter.WriteByte((byte)((count & 0xFF00) >> 8));
					formatter.WriteByte((byte)(count & 0x00FF));

					foreach(IHttpSessionEvent sessionEvent in sessionEvents) {
						sessionEvent.Format(HttpSessionEventFormat.DotNetBinary, formatter);
					}

					// Payloads of 300 bytes or more go through the concrete HttpResponse stream;
					// smaller payloads, or other response types, are sent as one buffer.
					if(formatter.Length >= 300 && request.Response is HttpResponse) {
						Stream stream = ((HttpResponse)request.Response).GetResponseStream(false, true);

						stream.Write(formatter.UnderlyingBuffer, 0, (int)formatter.Length);
						stream.Close();
					}
					else {
						request.Response.SendBuffer(formatter.UnderlyingBuffer, (int)formatter.Length);
					}

				}
				finally {
					// The formatter goes back to the pool even when formatting throws, so its
					// buffer must not be touched after this point.
					DataFormatter.ReleaseToPool(formatter);
				}
			}
			else {
				request.Response.Headers.Add("Content-Type", "text/plain");

				// Starts at 512 bytes per event and grows to the next multiple of 5000 above the
				// needed size. For example, with 2 events (1024 bytes) and 1000 bytes used, a
				// 600-byte event needs 1600, giving (1600/5000+1)*5000 = 5000.
				byte[] buffer = new byte[512 * sessionEvents.Length];
				int offBuffer = 0;
				foreach(IHttpSessionEvent sessionEvent in sessionEvents) {
					// The byte count is taken before formatting so the buffer is large enough;
					// Format returns the bytes it wrote, which advances the offset.
					int len = sessionEvent.GetFormattedByteCount(request.Session.SessionEventFormat);
					if(offBuffer + len > buffer.Length) {
						byte[] newBuffer = new byte[((offBuffer + len) / 5000 + 1) * 5000];
						if(offBuffer > 0) Buffer.BlockCopy(buffer, 0, newBuffer, 0, offBuffer);
						buffer = newBuffer;
					}
					offBuffer += sessionEvent.Format(request.Session.SessionEventFormat, buffer, offBuffer);
				}
				// Same 300-byte threshold as the binary branch decides between the response stream
				// and a single buffer send.
				if(offBuffer >= 300 && request.Response is HttpResponse) {
					Stream stream = ((HttpResponse)request.Response).GetResponseStream(false, true);
					stream.Write(buffer, 0, offBuffer);
					stream.Close();
				} else {
					request.Response.SendBuffer(buffer, offBuffer);
				}
			}
		}
		#endregion

		/// <summary>
		/// This method is called for every verb/method with Content-Length > 0 or Content-Type != null or Trasfer-Encodin: chunked
		/// The default implementation rejects the HTTP method is the url does not map to a valid service or the verb is not allowed.
		/// </summary>
		public bool AcceptBodyTransfer(IHttpRequest request) {

			// Only a concrete HttpRequest is checked here; any other request type is accepted
			// without a lookup.
			HttpRequest httpRequest = request as HttpRequest;

			if(httpRequest != null) {
				string appName = string.Empty;
				// The application name is the second path segment without its trailing slash: for
				// "/chat/send" the segments are "/", "chat/", "send", so the name is "chat". A
				// bare "/" yields the empty name.
				if(request.Url.Segments.Length > 1) {
					appName = request.Url.Segments[1];
					int len = appName.Length;
					if(len > 0 && appName[len - 1] == '/')
						appName = appName.Remove(len - 1);
				}
				HttpApplicationSettings appSettings = m_DomainSettings.GetApplicationSettings(appName);

				// An unknown application or a verb it does not allow refuses the body.
				if(appSettings == null || !appSettings.IsAllowedVerb(request.Verb))
					return false;

				// Cached on the request so ProcessRequest can skip the second lookup.
				httpRequest.ApplicationSettings = appSettings;

				// An application that also implements IApplication2 gets the final say on
				// accepting the body.
				if(appSettings.Application is IApplication2) {
					return ((IApplication2)appSettings.Application).AcceptBodyTransfer(request);
				}
			}

			return true;
		}

		/// <summary>
		/// Main entry for every request of the domain; each path below ends by writing a response,
		/// redirecting, rejecting, registering an event request or delegating to the application.
		/// </summary>
		public void ProcessRequest(IHttpRequest request) {

			HttpRequest httpRequest = request as HttpRequest;

			HttpApplicationSettings appSettings = null;
			// Settings cached by AcceptBodyTransfer are reused; otherwise the application is
			// resolved from the URL the same way.
			if(httpRequest != null && httpRequest.ApplicationSettings != null) {
				appSettings = httpRequest.ApplicationSettings;
			}
			else {
				string appName = string.Empty;
				if(request.Url.Segments.Length > 1) {
					appName = request.Url.Segments[1];
					int len = appName.Length;
					if(len > 0 && appName[len - 1] == '/')
						appName = appName.Remove(len - 1);
				}
				appSettings = m_DomainSettings.GetApplicationSettings(appName);
			}

			IHttpSession session = null;

			if(appSettings != null) {
				// An existing session is looked up only for session-based applications when the
				// request carries a session id; the result may still be null and is handled
				// further down.
				if(!appSettings.SessionLess && !string.IsNullOrEmpty(request.SessionID)) {
					session = m_SessionMaster[appSettings.SessionID][request.SessionID];
				}
			}

			// Requests for unknown applications are always logged; known ones are logged only when
			// the application is in debug mode.
			if(appSettings == null || appSettings.DebugMode) {
				if(httpRequest != null && appSettings != null) httpRequest.DebugLevel = appSettings.DebugLevel;

				try {
					// At debug level above 1, the Monitoring lock is held across the multi-line
					// output so one request's lines stay together; the finally block releases it
					// under the same condition.
					if(appSettings != null && appSettings.DebugLevel > 1)
						Monitoring.EnterLock();

					string clientAddr = request.ClientChannel.ClientEndPoint == null ? "disconnected" : request.ClientChannel.ClientEndPoint.ToString();

					if(session == null) {
						Monitoring.Log(clientAddr + " {" + (string.IsNullOrEmpty(request.SessionID) ? " --- no session identifier ---  " : request.SessionID) + "} " + request.Verb + " " + request.RawURL,
						"HttpServer <--", MonitoringLevel.Information);
					}
					else {
						Monitoring.Log(clientAddr + " [" + session.SessionID + "] " + request.Verb + " " + request.RawURL,
						"HttpServer <--", MonitoringLevel.Information);
					}

					if(appSettings != null && appSettings.DebugLevel > 1) {
						for(int i = 0; i < request.Headers.Count; i++) {
							string headerValue = request.Headers[i].Value;
							// Authorization values are masked before header lines are logged.
							if(string.Equals(request.Headers[i].Name, "Authorization", StringComparison.OrdinalIgnoreCase))
								headerValue = "***";
							Monitoring.Log(request.Headers[i].Name + ": " + headerValue, "\t\t", MonitoringLevel.Information);
						}

						if(request.Verb == "POST") {
							// A POST body is logged only if it completes within the wait of 100;
							// it is decoded as UTF-8 and logged line by line with carriage returns
							// removed.
							if(request.WaitForCompletion(100) && request.RawData != null) {
								Monitoring.Log("", "\t\t", MonitoringLevel.Information);
								foreach(string requestLine in System.Text.Encoding.UTF8.GetString(request.RawData).Replace("\r", "").Split('\n'))
									Monitoring.Log(requestLine, "\t\t", MonitoringLevel.Information);
							}
						}
					}
				}
				catch(Exception e) {
					// Logging failures are recorded and do not stop the request.
					Monitoring.Log(e);
				}
				finally {
					if(appSettings != null && appSettings.DebugLevel > 1)
						Monitoring.LeaveLock();
				}
			}

			if(appSettings == null) {

				// Query commands are recognised only on the root path, such as "/?service" or
				// "/?launch=id"; each pair is split at its first '=' only.
				if(request.Url.Segments.Length <= 1 && !string.IsNullOrEmpty(request.Url.Query)) {
					string[] segments = request.Url.Query.Substring(1).Split('&');
					foreach(string segment in segments) {
						string[] query = segment.Split(new char[] { '=' }, 2);
						if(query[0].Equals("service", StringComparison.OrdinalIgnoreCase)) {
							NameValueCollection services = null;
							// "service" without a value lists every service of the domain; with a
							// value, only that service, and only when it exists.
							if(query.Length == 1 || string.IsNullOrEmpty(query[1])) {
								services = m_DomainSettings.GetServices();
							}
							else {
								appSettings = m_DomainSettings.GetApplicationSettingsByServiceId(query[1]);
								if(appSettings != null) {
									services = new NameValueCollection();
									services.Add(query[1], appSettings.ApplicationID);
								}
							}

							if(services != null) {
								request.Response.Headers.Add("Content-Type", "text/xml");

								XmlTextWriter wrXml =
									new XmlTextWriter(request.Response.GetResponseStream(), System.Text.Encoding.UTF8);

								// Writes an XML declaration marked standalone, then a root
								// "services" element carrying the domain key and name.
								wrXml.WriteStartDocument(true);
								wrXml.WriteStartElement("services");

								wrXml.WriteAttributeString("id", m_DomainSettings.Key);
								wrXml.WriteAttributeString("name", m_DomainSettings.Name);

								// Optional values are read from AppDomain data under fixed keys,
								// some prefixed with the domain id. A missing slot or a failed
								// cast only leaves out the attribute, because each block swallows
								// its errors. The product attribute is "EXPRESS" when the flags
								// value is 0 and "NCS" otherwise.
								try {
									object product = AppDomain.CurrentDomain.GetData("6829ac25-11a3-47ee-8911-9000b0719775");
									if(product != null) {
										string name = "NCS";
										int flags = (int)product;
										if(flags == 0)
											name = "EXPRESS";
										wrXml.WriteAttributeString("product", name);
										wrXml.WriteAttributeString("flags", flags.ToString());
									}

									product = AppDomain.CurrentDomain.GetData("AE9DC8CF-70A9-4EB9-ABAD-826F78B91B37");
									if(product != null) {
										wrXml.WriteAttributeString("mode", (string)product);
									}

									product = AppDomain.CurrentDomain.GetData("43DD2D01-7764-4E8B-829A-BE34F0248E72");
									if(product != null) {
										if((bool)product)
											wrXml.WriteAttributeString("demo", "true");
									}

									product = AppDomain.CurrentDomain.GetData(Domain.DomainId + "1C551092-A59B-4ED8-B38D-EF4CE5795A35");
									if(product != null) {
										wrXml.WriteAttributeString("maxCampaigns", ((int)product).ToString());
									}

									product = AppDomain.CurrentDomain.GetData(Domain.DomainId + "21557486-660D-477A-9F5E-8E602EBF78E9");
									if(product != null) {
										wrXml.WriteAttributeString("softphone", "true");
									}

									product = AppDomain.CurrentDomain.GetData(Domain.DomainId + "EF17CEC6-EAD0-4C56-A64D-0AC7837A6C38");
									if(product != null) {
										wrXml.WriteAttributeString("softphoneregistrationdomain", product as string);
									}
								}
								catch { }

								try {
									object product = AppDomain.CurrentDomain.GetData("a28fc234-5071-43a0-a99c-e88e2b9f0b40");
									if(product != null) {
										DateTime validity = (DateTime)product;
										wrXml.WriteAttributeString("validity", validity.ToString("s"));
									}
								}
								catch { }

								try {
									// Each integer slot that is present is appended after a space
									// and the result is trimmed, so values 3 and 7 become "3 7".
									string license = "";

									object val;

									if((val = AppDomain.CurrentDomain.GetData("8cd641ba-dde5-4f42-a760-fb21f5e81773")) != null)
										license += " " + ((int)val).ToString();
									if((val = AppDomain.CurrentDomain.GetData("409ae92b-4de5-40c2-888e-46d056c2dc5f")) != null)
										license += " " + ((int)val).ToString();
									if((val = AppDomain.CurrentDomain.GetData("afa548af-59a1-4205-b15f-24a4331b7f31")) != null)
										license += " " + ((int)val).ToString();
									if((val = AppDomain.CurrentDomain.GetData("e143e5dc-4905-473e-8997-bffaccf4a8e5")) != null)
										license += " " + ((int)val).ToString();
									if((val = AppDomain.CurrentDomain.GetData("b0d5a88f-70f4-47f7-ace3-ac3b58e4617d")) != null)
										license += " " + ((int)val).ToString();
									if((val = AppDomain.CurrentDomain.GetData("40eab658-c5de-4502-8889-c109d2194d2b")) != null)
										license += " " + ((int)val).ToString();
									if((val = AppDomain.CurrentDomain.GetData("69ac5015-05aa-4d2e-839f-1f9ee0a509eb")) != null)
										license += " " + ((int)val).ToString();

									wrXml.WriteAttributeString("license", license.Trim());
								}
								catch { }

								try {
									Version version = Assembly.GetEntryAssembly().GetName().Version;
									wrXml.WriteAttributeString("version", string.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build));
								}
								catch { }

								// Writes one service element per listed id; its text is the
								// absolute root URL of the mapped application.
								foreach(string key in services.AllKeys) {
									wrXml.WriteStartElement("service");
									wrXml.WriteAttributeString("id", key);

									try {
										HttpApplicationSettings settings = m_DomainSettings.GetApplicationSettings(services[key]);
										if(!string.IsNullOrEmpty(settings.ServiceClientType))
											wrXml.WriteAttributeString("clientType", m_DomainSettings.GetApplicationSettings(services[key]).ServiceClientType);
										if(settings.Settings != null) {
											foreach(string setting in settings.Settings.Keys) {
												// Application settings prefixed "service." or
												// "service_" (both 8 characters) become attributes
												// without the prefix, so "service.icon" becomes
												// "icon".
												if(setting.StartsWith("service.", StringComparison.OrdinalIgnoreCase)
													|| setting.StartsWith("service_", StringComparison.OrdinalIgnoreCase)) {
													wrXml.WriteAttributeString(setting.Substring(8), settings.Settings[setting]);
												}
											}
										}
									}
									catch { }

									string forwarded = null;
									try {
										IHttpHeader header = request.Headers["Forwarded"];
										if(header != null)
											forwarded = header.Value;
									}
									catch {
									}

									if(!string.IsNullOrEmpty(forwarded)) {
										string proto = request.Url.Scheme + "://";
										string host = request.Url.Authority;

										string[] pairs = forwarded.Replace(" ", "").Replace("\t", "").Split(';');
										foreach(string pair in pairs) {
											string[] nameValue = pair.Split(new char[] { '=' }, 2);
											if(nameValue.Length == 2) {
												if(nameValue[0].Equals("for", StringComparison.OrdinalIgnoreCase)) {
												}
												else if(nameValue[0].Equals("by", StringComparison.OrdinalIgnoreCase)) {
												}
												else if(nameValue[0].Equals("proto", StringComparison.OrdinalIgnoreCase)) {
													proto = nameValue[1] + "://";
												}
												else if(nameValue[0].Equals("host", StringComparison.OrdinalIgnoreCase)) {
													host = nameValue[1];
												}
											}
										}

										wrXml.WriteString(new Uri(proto + host + "/" + services[key] + "/").ToString());
									}
									else {
										wrXml.WriteString(new Uri(request.Url, "/" + services[key] + "/").ToString());
									}

									wrXml.WriteEndElement();
								}

								wrXml.WriteEndElement();
								wrXml.WriteEndDocument();
								wrXml.Close();
								// The listing is the whole response, so processing ends once the
								// document is closed.
								return;

							}
						}
						else if(query[0].Equals("launch", StringComparison.OrdinalIgnoreCase)) {
							// "launch=id" redirects to the root of the application mapped to that
							// service id; an unknown id falls through to the 404.
							if(query.Length > 1 && !string.IsNullOrEmpty(query[1])) {
								appSettings = m_DomainSettings.GetApplicationSettingsByServiceId(query[1]);
								if(appSettings != null) {
									request.Redirect(new Uri(request.Url, "/" + appSettings.ApplicationID + "/").ToString());
									return;
								}
							}
						}
						else if(query[0].Equals("servertime", StringComparison.OrdinalIgnoreCase)) {
							// Replies with four lines: local time in round-trip format, local
							// ticks, milliseconds since the Unix epoch in UTC, and the tick
							// difference from the client time given in the query. A client one
							// second behind gets "+10000000".
							DateTime sttime = DateTime.Now;
							long utcTime = (sttime.ToUniversalTime().Ticks - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks) / TimeSpan.TicksPerMillisecond;
							long timeDif = 0;
							if(query.Length > 1 && !string.IsNullOrEmpty(query[1])) {
								DateTime time = DateTime.Parse(query[1]);
								timeDif = sttime.Subtract(time).Ticks;
							}
							request.Response.SendText(sttime.ToString("o") + "\r\n" + sttime.Ticks.ToString() +
								"\r\n" + utcTime.ToString() + "\r\n" + (timeDif > 0 ? "+" : "") + timeDif.ToString(), ".txt");
							return;
						}
					}
				}
				else if(!string.IsNullOrEmpty(m_DomainSettings.DefaultApp)) {
					// A DefaultApp value containing "://" after its first character is used as an
					// absolute URL; otherwise it is treated as an application name on this host.
					if(m_DomainSettings.DefaultApp.IndexOf("://") > 0)
						request.Redirect(m_DomainSettings.DefaultApp);
					else
						request.Redirect(new Uri(request.Url, "/" + m_DomainSettings.DefaultApp + "/").ToString());
					return;
				}

				// Still unresolved after the commands and the default app, so the request gets a
				// 404.
				if(appSettings == null) {
					request.Reject((int)HttpStatusCode.NotFound);
					return;
				}
			}

			// A CORS preflight, meaning OPTIONS with Access-Control-Request-Method, is answered
			// here with 200 and never reaches the application. Allow headers are added only when
			// origins are configured and the origin is accepted.
			if(request.Verb.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase)) {
				IHttpHeader header = request.Headers["Access-Control-Request-Method"];
				if(header != null) {
					if(appSettings.AllowedOrigins.Length != 0) {
						// Max-Age is the domain session timeout in seconds, or 120 when that is
						// zero.
						long maxAge = (long)m_DomainSettings.SessionTimeout.TotalSeconds;
						// The Origin header is used first, then Host, and "*" is checked when
						// neither is present.
						IHttpHeader orgn = request.Headers["origin"] ?? request.Headers["host"];

						if(maxAge == 0) maxAge = 120;

						string newOrigin;
						if(appSettings.IsAllowedOrigin(orgn == null ? "*" : orgn.Value, out newOrigin)) {
							IHttpHeader reqHeaders = request.Headers["Access-Control-Request-Headers"];
							request.Response.Headers.Add("Access-Control-Allow-Origin", newOrigin);
							request.Response.Headers.Add("Access-Control-Allow-Methods", string.Join(",", appSettings.AllowedVerbs));
							request.Response.Headers.Add("Access-Control-Allow-Headers", string.Join(",", appSettings.AllowedHeaders));
							request.Response.Headers.Add("Access-Control-Max-Age", maxAge.ToString());
						}
					}

					request.Reject((int)HttpStatusCode.OK);
					return;
				}
			}

			// A disallowed verb gets 405 with an Allow header listing the permitted verbs.
			if(!appSettings.IsAllowedVerb(request.Verb)) {
				request.Response.Headers.Add("Allow", string.Join(",", appSettings.AllowedVerbs));
				request.Reject((int)HttpStatusCode.MethodNotAllowed);
				return;
			}

			string allowedOrigin = null;
			// For ordinary requests, an origin that is not allowed is rejected with 403; an
			// allowed one is echoed back later in Access-Control-Allow-Origin.
			if(appSettings.AllowedOrigins.Length != 0) {
				IHttpHeader orgn = request.Headers["origin"] ?? request.Headers["host"];
				string newOrigin;
				if(appSettings.IsAllowedOrigin(orgn == null ? "*" : orgn.Value, out newOrigin)) {
					allowedOrigin = newOrigin;
				}
				else {
					request.Reject((int)HttpStatusCode.Forbidden);
					return;
				}
			}

			// The application has settings but no instance, so the request gets a 500.
			if(appSettings.Application == null) {
				request.Reject((int)HttpStatusCode.InternalServerError);
				return;
			}

			try {
				{
					IHttpHeader authorizationHeader = request.Headers["authorization"];

					if(authorizationHeader != null) {
						try {

							IAuthenticationApp authenticationApp = null;

							try {
								authenticationApp = m_DomainSettings.GetApplicationSettingsByServiceId("signon").Application as IAuthenticationApp;
							}
							catch(Exception ex) { }

							if(authenticationApp != null) {
								if(request.Session == null && !appSettings.SessionLess) {
								}
							}

						}
						catch(Exception ex) { }
					}
				}

				// With a session id, the session found earlier is used; an unknown id gets a new
				// session only when ReuseSessionId is set. Without an id, a new session is always
				// created.
				if(request.Session == null && !appSettings.SessionLess) {
					if(!string.IsNullOrEmpty(request.SessionID)) {
						request.Session = session;

						if(request.Session == null && appSettings.ReuseSessionId) {
							request.Session = m_SessionMaster[appSettings.SessionID].NewSession(request);
						}
					}
					else {
						request.Session = m_SessionMaster[appSettings.SessionID].NewSession(request);
					}

					// The CORS header is still added so a cross-origin client can read the
					// redirect or 403.
					if(request.Session == null) {
						if(!string.IsNullOrEmpty(allowedOrigin)) {
							request.Response.Headers.Add("Access-Control-Allow-Origin", allowedOrigin);
						}

						if(!string.IsNullOrEmpty(appSettings.RedirectOnSessionExpired)) {
							string url;
							if(appSettings.RedirectOnSessionExpired == ".") {
								int loc = request.RawURL.IndexOf('.');
								if(loc >= 0)
									url = request.RawURL.Substring(0, loc);
								else
									url = request.RawURL;
							}
							else {
								string appName = string.Empty;
								if(request.Url.Segments.Length > 1) {
									appName = request.Url.Segments[1];
									int len = appName.Length;
									if(len > 0 && appName[len - 1] == '/')
										appName = appName.Remove(len - 1);
								}
								url = request.Url.Scheme + "://" + request.Url.Authority + "/" + appName + appSettings.RedirectOnSessionExpired;
							}

							request.Redirect(url);
						}
						else {
							request.Reject((int)HttpStatusCode.Forbidden);
						}
						return;
					}
				}

				if(!string.IsNullOrEmpty(allowedOrigin)) {
					request.Response.Headers.Add("Access-Control-Allow-Origin", allowedOrigin);
				}

				if(request.Session != null) {

					// The referer of a new session is stored as the first referer. Later requests
					// whose referer host fails IsValidDomain are rejected; a missing referer is
					// rejected only when the stored first referer's host is not valid.
					if(appSettings.IsMatchRefererNeeded(request.Verb)) {

						// check the referer domain
						IHttpHeader reference = request.Headers["Referer"];
						if(reference == null) {
							if(request.Session.ContainsKey("__FirstReferer")) {
								string firstReferer = new Uri(request.Session["__FirstReferer"] as string).Authority;
								if(!appSettings.DomainSettings.IsValidDomain(firstReferer)) {
									Monitoring.Log("Missing referer while original is " + (request.Session["__FirstReferer"] as string), "HTTP Processor");
									request.Reject((int)HttpStatusCode.Forbidden);
									return;
								}
							}
						}
						else {
							string refererDomain = new Uri(reference.Value).Authority;
							if(request.Session.IsNewSession) {
								request.Session.Add("__FirstReferer", reference.Value);
								Monitoring.Log("Storing initial referer: " + reference.Value, "HTTP Processor");
							}
							else if(!appSettings.DomainSettings.IsValidDomain(refererDomain)) {
								Monitoring.Log("Invalid referer host: " + refererDomain, "HTTP Processor");
								request.Reject((int)HttpStatusCode.Forbidden);
								return;
							}
						}

					}

					// A non-zero application timeout is applied only to new sessions; every
					// request then refreshes the session's expiry.
					if(request.Session.IsNewSession) {
						if(appSettings.SessionTimeout != TimeSpan.Zero) request.Session.Timeout = appSettings.SessionTimeout;
					}

					request.Session.RefreshTimeout();
				}

				// "/app/__events..." is a long-poll for session events and needs a session; for
				// that path Segments[2] is "__events".
				if(request.Url.Segments.Length > 2 && request.Url.Segments[2].StartsWith("__events", StringComparison.OrdinalIgnoreCase)) {
					if(request.Session == null) {
						request.Reject((int)HttpStatusCode.NotFound, "Application is configured as sessionless");
						return;
					}

					try {

						// The query is lowercased. fmt selects the event format (default Json),
						// seq or sequence sets the starting sequence (default 0) and to sets the
						// request timeout in seconds. Any parse error answers 500 with its
						// message.
						string[] queryParams = request.Url.Query.ToLowerInvariant().Split(m_EventQuerySeparator, StringSplitOptions.RemoveEmptyEntries);
						ulong startingSequence = 0;
						HttpSessionEventFormat format = HttpSessionEventFormat.Json;
						foreach(string paramPair in queryParams) {
							if(paramPair.StartsWith("fmt=")) {
								format = (HttpSessionEventFormat)Enum.Parse(typeof(HttpSessionEventFormat), paramPair.Substring(4), true);
							}
							else if(paramPair.StartsWith("seq=")) {
								startingSequence = Convert.ToUInt64(paramPair.Substring(4));
							}
							else if(paramPair.StartsWith("to=")) {
								request.Timeout = new TimeSpan(0, 0, Convert.ToInt32(paramPair.Substring(3)));
							}
							else if(paramPair.StartsWith("sequence=")) {
								startingSequence = Convert.ToUInt64(paramPair.Substring(9));
							}
						}

						request.Session.SessionEventFormat = format;
						// The response is not written here: the session keeps the request and
						// calls RespondEventRequest when it answers.
						request.Session.SetEventRequest(request, startingSequence, RespondEventRequest);
					}
					catch(Exception ex) {
						request.Reject((int)HttpStatusCode.InternalServerError, ex.Message);
					}
					return;
				}

				{
					if(httpRequest != null) {
						// Domain and application settings are attached so the application can read
						// them from the request.
						httpRequest.DomainSettings = m_DomainSettings;
						httpRequest.ApplicationSettings = appSettings;
					}
					appSettings.Application.ProcessRequest(request);
					// Cleared after the first full request, so the first referer is stored only by
					// a session's first request.
					if(request.Session != null) request.Session.IsNewSession = false;
				}
			}
			catch(Exception ex) {
				// Any exception yields 500; in debug mode the full exception text is sent back
				// inside a small HTML page.
				if(appSettings.DebugMode)
					request.Reject((int)HttpStatusCode.InternalServerError,
						string.Format("<html><head></head><body><h2>{0}</h2></body></html>", ex.ToString()));
				else
					request.Reject((int)HttpStatusCode.InternalServerError, "Server error");
			}
		}

		#endregion
	}
}
