using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;
using ZalriRex.ApplicationServer;

namespace Tests
{
    /// <summary>
    /// The SIP add-on (032) and its controller TortaVik (018) through the running server: the
    /// shipped sip.config domain "local" on the UDP channel sip-udp; phones and agents come from the
    /// admin database in the SQL Server stand-in.
    /// </summary>
    [Collection("server")]
    public class SipJobTests
    {
        public SipJobTests(ServerFixture server)
        {
        }

        /// <summary>
        /// Sends one request from a fresh UDP port (From 100, Call-ID and branch new) and returns
        /// the datagrams received until <paramref name="replies"/> came or 3 s passed.
        /// </summary>
        internal static List<string> Sip(string method, string uri, string headers = "", string body = "", int replies = 1)
        {
            var result = new List<string>();
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                Request(udp, method, "100", uri, headers, body);
                try
                {
                    while (result.Count < replies)
                        result.Add(Receive(udp));
                }
                catch (SocketException)
                {
                }
            }
            return result;
        }

        private static string Server => "sip:127.0.0.1:" + ServerFixture.Port(5060);

        private static string Http(string path) =>
            Net.Http("GET", path);

        [Fact]
        public void OptionsAnswers200WithAllow()
        {
            string reply = Sip("OPTIONS", Server)[0];
            Assert.StartsWith("SIP/2.0 200 OK", reply);
            Assert.Contains("Allow: INVITE,ACK,CANCEL,OPTIONS,BYE,INFO,SUBSCRIBE,NOTIFY,MESSAGE", reply);
            Assert.Contains("Allow-Events: message-summary,refer,presence", reply);
            Assert.Contains(";received=127.0.0.1;rport=", reply);
        }

        [Fact]
        public void RegisterExpiryRulesThenTheControllerRefusesAPhoneTheAdminDoesNotHold()
        {
            string tooShort = Sip("REGISTER", Server, "Expires: 5\r\n")[0];
            Assert.StartsWith("SIP/2.0 423 Interval too brief", tooShort);
            Assert.Contains("Min-Expires: 10", tooShort);
            // The Contact's expires parameter wins over the Expires header.
            Assert.StartsWith("SIP/2.0 423", Sip("REGISTER", Server, "Expires: 60\r\nContact: <sip:100@127.0.0.1:5999>;expires=3\r\n")[0]);
            // Long enough, an hour or more (never too brief), or 0: the registrar asks the controller.
            foreach (string expires in new[] { "60", "3600", "0" })
                Assert.StartsWith("SIP/2.0 500 Not authorized", Sip("REGISTER", Server, "Expires: " + expires + "\r\n")[0]);
        }

        [Fact]
        public void SubscribePresenceGets200AndANotifyOtherPackagesAreRefused()
        {
            List<string> presence = Sip("SUBSCRIBE", Server, "Event: presence\r\nExpires: 60\r\n", replies: 2);
            // over UDP the NOTIFY may come before the 200
            presence.Sort((a, b) => b.StartsWith("SIP/2.0").CompareTo(a.StartsWith("SIP/2.0")));
            Assert.StartsWith("SIP/2.0 200 OK", presence[0]);
            Assert.StartsWith("NOTIFY sip:100@127.0.0.1:", presence[1]);
            Assert.Contains("Subscription-State: active", presence[1]);
            Assert.Contains("Content-Type: application/pidf+xml", presence[1]);
            // TortaVik accepts presence only; an unknown package never reaches it.
            Assert.StartsWith("SIP/2.0 500 Controller rejected", Sip("SUBSCRIBE", Server, "Event: message-summary\r\n")[0]);
            Assert.StartsWith("SIP/2.0 489 Bad Event", Sip("SUBSCRIBE", Server, "Event: foo\r\n")[0]);
            Assert.StartsWith("SIP/2.0 423", Sip("SUBSCRIBE", Server, "Event: presence\r\nExpires: 5\r\n")[0]);
        }

        [Fact]
        public void MessageGets200InfoOutsideADialog481()
        {
            Assert.StartsWith("SIP/2.0 200 OK", Sip("MESSAGE", "sip:200@127.0.0.1:" + ServerFixture.Port(5060), "Content-Type: text/plain\r\n", "a=1\r\nb=2")[0]);
            Assert.StartsWith("SIP/2.0 481", Sip("INFO", "sip:200@127.0.0.1:" + ServerFixture.Port(5060), "Content-Type: application/dtmf-relay\r\n", "Signal=5\r\nDuration=160\r\n")[0]);
        }

        [Fact]
        public void InviteIsOfferedToTheControllerWhichRejectsACallerWithoutLocation()
        {
            string sdp = "v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\nm=audio 40000 RTP/AVP 0\r\na=rtpmap:0 PCMU/8000\r\n";
            List<string> replies = Sip("INVITE", "sip:200@127.0.0.1:" + ServerFixture.Port(5060), "Content-Type: application/sdp\r\n", sdp, 2);
            Assert.StartsWith("SIP/2.0 100 Trying", replies[0]);
            Assert.StartsWith("SIP/2.0 486", replies[1]);
            Assert.Matches("To: <sip:200@127.0.0.1>;tag=\\w+", replies[1]);
        }

        /// <summary>Sends a request from the socket as phone <paramref name="user"/> (Call-ID and branch new).</summary>
        private static void Request(UdpClient udp, string method, string user, string uri, string headers, string body)
        {
            int port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            string to = Regex.Replace(uri, ":\\d+$", "");
            byte[] data = Encoding.UTF8.GetBytes(method + " " + uri + " SIP/2.0\r\nVia: SIP/2.0/UDP 127.0.0.1:" + port + ";branch=z9hG4bK" + Guid.NewGuid().ToString("N") + ";rport\r\n"
                + "Max-Forwards: 70\r\nFrom: <sip:" + user + "@127.0.0.1>;tag=" + port + "\r\nTo: <" + to + ">\r\nCall-ID: " + Guid.NewGuid().ToString("N") + "@127.0.0.1\r\n"
                + "CSeq: 1 " + method + "\r\nContact: <sip:" + user + "@127.0.0.1:" + port + ">\r\n" + headers + "Content-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n\r\n" + body);
            udp.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, ServerFixture.Port(5060)));
        }

        /// <summary>Sends a request from the socket as phone <paramref name="user"/>; the next datagram the socket receives.</summary>
        private static string Send(UdpClient udp, string method, string user, string target, string headers, string body = "")
        {
            Request(udp, method, user, target, headers, body);
            return Receive(udp);
        }

        private static string Receive(UdpClient udp)
        {
            udp.Client.ReceiveTimeout = 3000;
            IPEndPoint from = null;
            return Encoding.UTF8.GetString(udp.Receive(ref from));
        }

        [Fact]
        public void PhonesOfTheAdminDatabaseRegisterAndCallEachOtherPresenceLogsAnAgentIn()
        {
            // phones are the user's own rows (no Web API route writes them); a phone needs its address, Register and a location
            ServerFixture.Sql("Admin", "INSERT INTO Phones (Id, Address, LocationId, Register) VALUES ('P300', 'sip:300@127.0.0.1', 'L1', 1), ('P301', 'sip:301@127.0.0.1', 'L1', 1)");
            string account = "s" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // the Web API write reloads the admin objects
            string agent = ApiJobTests.Id(ApiJobTests.Http("POST", "/api/admin/agents", ApiJobTests.Admin + ApiJobTests.Json, "{\"Account\":\"" + account + "\",\"User\":{\"Id\":\"u\"}}"));
            using (var caller = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var callee = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                Assert.StartsWith("SIP/2.0 200 OK", Send(callee, "REGISTER", "301", "sip:301@127.0.0.1", "Expires: 60\r\n"));
                Assert.StartsWith("SIP/2.0 200 OK", Send(caller, "REGISTER", "300", "sip:300@127.0.0.1", "Expires: 60\r\n"));
                Assert.StartsWith("SIP/2.0 200 OK", Send(caller, "SUBSCRIBE", "300", "sip:" + account + "@127.0.0.1", "Event: presence\r\nExpires: 60\r\n"));
                Assert.StartsWith("NOTIFY sip:300@127.0.0.1:", Receive(caller));
                Assert.Contains(agent, Http("/dispatcher/?action=lst&items=Agent"));
                string sdp = "v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\nm=audio 40000 RTP/AVP 0\r\n";
                Assert.StartsWith("SIP/2.0 100 Trying", Send(caller, "INVITE", "300", "sip:301@127.0.0.1", "Content-Type: application/sdp\r\n", sdp));
                Assert.StartsWith("INVITE sip:301@127.0.0.1:" + ((IPEndPoint)callee.Client.LocalEndPoint).Port + " SIP/2.0", Receive(callee));
            }
        }

        [Fact]
        public void ATerminatedNotifyWithoutReasonEndsThePresenceSubscription()
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                int port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
                string call = Guid.NewGuid().ToString("N") + "@127.0.0.1", to = "<sip:127.0.0.1>";
                // one request of the dialog; the datagrams received until two came or 3 s passed, each NOTIFY answered 200
                Func<string, string, List<string>> send = (method, headers) =>
                {
                    byte[] data = Encoding.UTF8.GetBytes(method + " " + Server + " SIP/2.0\r\nVia: SIP/2.0/UDP 127.0.0.1:" + port + ";branch=z9hG4bK" + Guid.NewGuid().ToString("N") + ";rport\r\nMax-Forwards: 70\r\n"
                        + "From: <sip:100@127.0.0.1>;tag=" + port + "\r\nTo: " + to + "\r\nCall-ID: " + call + "\r\nCSeq: " + method.Length + " " + method + "\r\nContact: <sip:100@127.0.0.1:" + port + ">\r\n"
                        + "Event: presence\r\n" + headers + "Content-Length: 0\r\n\r\n");
                    udp.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, ServerFixture.Port(5060)));
                    var replies = new List<string>();
                    try
                    {
                        while (replies.Count < 2)
                        {
                            replies.Add(Receive(udp));
                            if (replies[replies.Count - 1].StartsWith("NOTIFY"))
                            {
                                byte[] ok = Encoding.UTF8.GetBytes("SIP/2.0 200 OK\r\n" + string.Concat(Regex.Matches(replies[replies.Count - 1], "(Via|From|To|Call-Id|CSeq): [^\r]*\r\n").Cast<Match>().Select(m => m.Value)) + "Content-Length: 0\r\n\r\n");
                                udp.Send(ok, ok.Length, new IPEndPoint(IPAddress.Loopback, ServerFixture.Port(5060)));
                            }
                        }
                    }
                    catch (SocketException)
                    {
                    }
                    return replies;
                };
                to = Regex.Match(send("SUBSCRIBE", "Expires: 60\r\n").Find(r => r.StartsWith("SIP/2.0 200")), "\r\nTo: ([^\r]*)").Groups[1].Value;
                // the reason parameter is optional (RFC 6665): the subscription ends all the same
                Assert.Contains(send("NOTIFY", "Subscription-State: terminated\r\n"), r => r.StartsWith("NOTIFY") && r.Contains("Subscription-State: terminated;reason=unknown"));
            }
        }

        [Fact]
        public void SipApplicationDiagnosticAndSettings()
        {
            string diagnostic = Http("/sip/?action=diagnostic");
            Assert.StartsWith("HTTP/1.0 200", diagnostic);
            Assert.Contains("Sip server diagnostic trace generated at", diagnostic);
            Assert.Contains("<td>Conversations</td>", diagnostic);
            string settings = Http("/sip/?action=settings");
            Assert.Contains("ZalriRex.ApplicationServer.TortaVikMaster, CRAppServer", settings);
            Assert.Contains("Cannot get settings", Http("/sip/?action=getsettings&id=none"));
        }

        [Fact]
        public void ControllerIsAServiceOfTheDispatcherAndTakesItsTriggers()
        {
            Assert.Contains("\nSip\r\n", Http("/dispatcher/?action=lst&items=CtiService"));
            Assert.StartsWith("HTTP/1.0 200", Http("/dispatcher/?action=add&items=Resource&id=sipagent"));
            Assert.StartsWith("HTTP/1.0 200", Http("/dispatcher/?action=trigger&items=Resource&id=sipagent&key=@@DoLogin&value=100"));
        }
    }

    /// <summary>SIP header parsing and digest checks, in process.</summary>
    public class SipRulesTests
    {
        [Fact]
        public void HeadersParseInFullAndCompactForm()
        {
            var headers = new SipHeaders();
            headers.AddHeader("v", "SIP/2.0/UDP 10.0.0.1:5070;branch=z9hG4bKabc;received=1.2.3.4;rport=5071");
            headers.AddHeader("Via", "SIP/2.0/TCP proxy.example:5061");
            headers.AddHeader("f", "\"Alice\" <sip:alice@example.com>;tag=1928");
            headers.AddHeader("t", "<sip:bob@example.com:5080;transport=udp>");
            headers.AddHeader("i", "abc@host");
            headers.AddHeader("m", "<sip:alice@10.0.0.1:5070>;expires=120");
            headers.AddHeader("Route", "<sip:p1.example;lr>");
            headers.AddHeader("Expires", "x");
            Assert.Equal(2, headers.Via.Count);
            Assert.Equal("10.0.0.1", headers.Via[0].Host);
            Assert.Equal(5070, headers.Via[0].Port);
            Assert.Equal("z9hG4bKabc", headers.Via[0].Parameters.Branch);
            Assert.Equal("1.2.3.4", headers.Via[0].Parameters.Received);
            Assert.Equal("proxy.example", headers.Via[1].Host);
            Assert.Equal("1928", headers.From.Parameters.Tag);
            Assert.Contains("Alice", headers.From.DisplayName);
            Assert.Equal("alice", headers.From.Uri.User);
            Assert.True(string.IsNullOrEmpty(headers.To.Parameters.Tag));
            Assert.Equal(5080, headers.To.Uri.Port);
            Assert.Equal("udp", headers.To.Uri.Parameters.Transport);
            Assert.Equal("abc@host", headers.CallID.Value);
            Assert.Equal("120", headers.Contact[0].Parameters.Expires);
            Assert.True(headers.Route[0].Uri.Parameters.Lr);
            Assert.Equal(-1, headers.Expires);
        }

        [Fact]
        public void SipUriAndStarContact()
        {
            var uri = new SipURI("sip:bob:pw@Example.COM:5062;transport=tcp");
            Assert.Equal("bob", uri.User);
            Assert.Equal(5062, uri.Port);
            Assert.Equal("tcp", uri.Parameters.Transport);
            Assert.True(new ContactHeader("*").IsStar);
        }

        [Fact]
        public void SdpKeepsAFinalMediaLineWithoutCrlf()
        {
            var sdp = new SessionDescription("v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\nm=audio 40000 RTP/AVP 0");
            Assert.Single(sdp.MediaDescriptions);
            Assert.Contains("m=audio 40000 RTP/AVP 0", sdp.ToString());
        }

        [Fact]
        public void BareUserAtHostWithPortKeepsUserAndHost()
        {
            var uri = new SipURI("alice@example.com:5070");
            Assert.Equal("alice", uri.User);
            Assert.Equal("example.com", uri.Host);
            Assert.Equal(5070, uri.Port);
        }

        [Fact]
        public void ViaWithAHostAloneParses()
        {
            var headers = new SipHeaders();
            headers.AddHeader("Via", "SIP/2.0/UDP proxy.example");
            Assert.Equal("proxy.example", headers.Via[0].Host);
            Assert.Null(headers.Via[0].Parameters.Branch);
        }

        [Fact]
        public void AnActiveNotifyWithoutExpiresBeforeTheSubscribeAnswerMakesTheSubscription()
        {
            var subscribe = new SipRequest((IDomainTypeProvider)null);
            subscribe.RequestLine = new SipRequest.RequestLineInfo(SipRequest.Method.SUBSCRIBE, new SipURI("sip:bob@127.0.0.1"));
            subscribe.SipHeaders.AddHeader("CSeq", "1 SUBSCRIBE");
            subscribe.SipHeaders.AddHeader("Event", "dialog");
            var notify = new SipRequest((IDomainTypeProvider)null);
            notify.SipHeaders.AddHeader("Subscription-State", "active");
            var subscription = new ZalriRex.SipServer.Subscription(null, subscribe, notify);
            Assert.Equal("dialog", subscription.EventClass);
            Assert.True(subscription.ExpireAt <= DateTime.Now);
        }

        /// <summary>An application expecting user 100, password secret, realm 127.0.0.1 (as SipProcessor).</summary>
        private sealed class Realm : IApplication
        {
            public bool Load(string appID, IApplicationDefinition appDefinition) => true;
            public bool Start() => true;
            public bool Unload() => true;
            public void Add(string key, string value) { }
            public void Remove(string key) { }
            public string this[string key] { get => null; set { } }
            public string ApplicationID => "127.0.0.1";
            public IDomain Domain => null;
            public NameValueCollection Settings => null;
            public bool Authorize(NetworkCredential credential, IHttpSession session) => credential.UserName == "100" && credential.Password == "secret";
            public NetworkCredential GetCredential(string userName, IHttpSession session) => userName == "100" ? new NetworkCredential("100", "secret", "127.0.0.1") : null;
            public void ProcessRequest(IHttpRequest request) { }
        }

        [Fact]
        public void DigestChallengeAnswerWrongPasswordAndNonceOfAnotherCall()
        {
            var realm = new Realm();
            Assert.False(DigestAuthentication.ValidateAuthentication(realm, "call1", "REGISTER", "sip:127.0.0.1", null, out string challenge));
            Assert.Matches("^Digest realm=\"127.0.0.1\", nonce=\"[^\"]+\", qop=\"auth\", algorithm=MD5$", challenge);

            string answer = DigestAuthentication.GetClientAuthentication("REGISTER", "sip:127.0.0.1", challenge, new NetworkCredential("100", "secret"));
            Assert.True(DigestAuthentication.ValidateAuthentication(realm, "call1", "REGISTER", "sip:127.0.0.1", answer, out _));
            // The same answer under another method does not hold.
            Assert.False(DigestAuthentication.ValidateAuthentication(realm, "call1", "INVITE", "sip:127.0.0.1", answer, out _));

            string wrong = DigestAuthentication.GetClientAuthentication("REGISTER", "sip:127.0.0.1", challenge, new NetworkCredential("100", "bad"));
            Assert.False(DigestAuthentication.ValidateAuthentication(realm, "call1", "REGISTER", "sip:127.0.0.1", wrong, out string again));
            Assert.DoesNotContain("stale", again);

            Assert.False(DigestAuthentication.ValidateAuthentication(realm, "call2", "REGISTER", "sip:127.0.0.1", answer, out string stale));
            Assert.EndsWith(", stale=true", stale);
        }
    }
}
