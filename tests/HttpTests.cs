using System;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;
using ZalriRex.ApplicationServer;

namespace Tests
{
    /// <summary>
    /// The HTTP add-on (024) through the running server: the shipped http.config's domain on the
    /// HTTP channel (Host 127.0.0.1:8088, the domain's host name).
    /// </summary>
    [Collection("server")]
    public class HttpJobTests
    {
        private readonly ServerFixture m_Server;

        public HttpJobTests(ServerFixture server)
        {
            m_Server = server;
        }

        /// <summary>Sends one HTTP/1.0 request (the server closes after the reply).</summary>
        private static string Http(string verb, string path, string body = null, string headers = "")
        {
            return Net.Http(verb, path, headers, body);
        }


        [Fact]
        public void ServiceListServerTimeLaunchAndDefaultApp()
        {
            string services = Http("GET", "/?service");
            Assert.StartsWith("HTTP/1.0 200", services);
            Assert.Contains("<service id=\"files\">http://127.0.0.1:8088/static/</service>", services);
            Assert.Matches(@"\r\n\r\n\d{4}-\d\d-\d\dT.*\r\n\d+\r\n\d+\r\n", Http("GET", "/?servertime"));
            Assert.Contains("location: http://127.0.0.1:8088/static/", Http("GET", "/?launch=files"));
            Assert.Contains("location: http://127.0.0.1:8088/clientcheck/", Http("GET", "/"));
        }

        [Fact]
        public void ServiceListBehindAProxyThatForwardsOnlyTheHost()
        {
            string services = Http("GET", "/?service", headers: "Forwarded: host=proxy.example.org\r\n");
            Assert.Contains("<service id=\"files\">http://proxy.example.org/static/</service>", services);
        }

        [Fact]
        public void SessionEventsLongPollAnswersInTheSameSession()
        {
            string sid = Net.Sid(Http("GET", "/clientcheck/"));
            string events = Http("GET", "/~" + sid + "/clientcheck/__events?fmt=json&to=1");
            Assert.StartsWith("HTTP/1.0 200", events);
            Assert.Contains("Cache-Control: no-cache", events);
            Assert.Equal(sid, Net.Sid(events));
        }

        [Fact]
        public void StaticFilePutGetHeadCopyDelete()
        {
            Assert.StartsWith("HTTP/1.0 204", Http("PUT", "/static/t/a.txt", "hello"));
            Assert.EndsWith("\r\n\r\nhello", Http("GET", "/static/t/a.txt"));
            Assert.Contains("Content-Length: 5", Http("HEAD", "/static/t/a.txt"));
            Assert.StartsWith("HTTP/1.0 200", Http("GET", "/static/?action=copy&src=t/a.txt&dst=t/b.txt"));
            Assert.EndsWith("hello", Http("GET", "/static/t/b.txt"));
            Assert.StartsWith("HTTP/1.0 204", Http("DELETE", "/static/t/b.txt"));
            Assert.StartsWith("HTTP/1.0 404", Http("GET", "/static/t/b.txt"));
        }

        [Fact]
        public void StaticFileGetWithAQueryStringServesTheFile()
        {
            Http("PUT", "/static/t/q.txt", "query");
            Assert.EndsWith("\r\n\r\nquery", Http("GET", "/static/t/q.txt?v=2"));
        }

        [Fact]
        public void ClientCheckPageAndVersionSettings()
        {
            string page = Http("GET", "/clientcheck/", headers: "X-Probe: 42\r\n");
            Assert.Contains("Server version:", page);
            Assert.Contains("x-probe: 42", page);
            Http("PUT", "/static/agent/agent.txt", "module");
            string settings = Http("GET", "/clientcheck/agent?action=versionsettings");
            Assert.Contains("<file name=\"agent.txt\" minVersion=\"1.0.0.0\" maxVersion=\"9.9.9.9\" mandatory=\"true\" fileSize=\"6\" />", settings);
        }

        [Fact]
        public void ClientCheckServesAClientFile()
        {
            string page = Http("GET", "/clientcheck/agent/login.htm");
            Assert.StartsWith("HTTP/1.0 200", page);
            Assert.EndsWith(System.IO.File.ReadAllText(System.IO.Path.Combine(m_Server.Folder, "clients", "agent", "login.htm")), page);
        }

        [Fact]
        public void TraceLogsQueryAndBody()
        {
            Assert.StartsWith("HTTP/1.0 200", Http("GET", "/trace/?probe-query"));
            Assert.StartsWith("HTTP/1.0 200", Http("POST", "/trace/", "probe-body"));
            System.Threading.Thread.Sleep(200);
            Assert.Matches("TraceProvider: .* <- probe-query", m_Server.Output);
            Assert.Matches("TraceProvider: .* <- probe-body", m_Server.Output);
        }

        [Fact]
        public void BlackListAddCheckAndRemoveGoThroughTheDatabaseItCreates()
        {
            Assert.Contains("<form enctype=\"multipart/form-data\" method=\"post\">", Http("GET", "/blacklist/"));
            Assert.EndsWith("\r\n\r\n0612345678", Http("GET", "/blacklist/?action=identity&number=0612345678"));
            // the first request builds provider BL1, which creates BlackList_BL1 and its table
            Assert.EndsWith("\r\n\r\n-1", Http("GET", "/blacklist/?action=check&number=0612345678"));
            Assert.StartsWith("HTTP/1.0 200", Http("GET", "/blacklist/?action=add&id=BL1&number=0612345678&level=1"));
            Assert.EndsWith("\r\n\r\n1", Http("GET", "/blacklist/?action=check&number=0612345678"));
            // level 2 on a level 1 number: the table and the cache combine them into 3
            Http("GET", "/blacklist/?action=add&number=0612345678&level=2");
            Assert.Equal(3, ServerFixture.Sql("BlackList_BL1", "SELECT LEVEL FROM BlackList WHERE TEL=@p0", "0612345678"));
            Assert.EndsWith("\r\n\r\n3", Http("GET", "/blacklist/?action=check&number=0612345678"));
            Assert.StartsWith("HTTP/1.0 200", Http("GET", "/blacklist/?action=remove&number=0612345678"));
            Assert.EndsWith("\r\n\r\n-1", Http("GET", "/blacklist/?action=check&number=0612345678"));
            Assert.Null(ServerFixture.Sql("BlackList_BL1", "SELECT LEVEL FROM BlackList WHERE TEL=@p0", "0612345678"));
            Assert.StartsWith("HTTP/1.0 404", Http("GET", "/blacklist/?action=check&id=BL9"));
        }

        [Fact]
        public void ProcessorRoutesByFirstSegmentVerbAndPreflight()
        {
            Assert.Contains("location: http://127.0.0.1:8088/clientcheck/", Http("GET", "/nosuchapp/x"));
            Assert.Contains("Allow: GET,POST", Http("DELETE", "/clientcheck/"));
            string preflight = Http("OPTIONS", "/static/a.txt", headers: "Origin: http://example.org\r\nAccess-Control-Request-Method: PUT\r\n");
            Assert.StartsWith("HTTP/1.0 200", preflight);
            Assert.Contains("Access-Control-Allow-Methods: GET,HEAD,PUT,DELETE", preflight);
            Assert.Contains("Access-Control-Allow-Origin: *", preflight);
        }
    }

    public class HttpFrameworkTests
    {
        /// <summary>A do-nothing stand-in for any interface (the request's client channel and its server).</summary>
        private sealed class Stub : RealProxy
        {
            public Stub(Type type) : base(type) { }
            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                Type type = ((MethodInfo)call.MethodBase).ReturnType;
                object value = type.IsInterface ? new Stub(type).GetTransparentProxy() : type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
                return new ReturnMessage(value, null, 0, call.LogicalCallContext, call);
            }
        }

        private sealed class Request : HttpRequest
        {
            public Request() : base((IClientChannel)new Stub(typeof(IClientChannel)).GetTransparentProxy(), null)
            {
                if (Monitoring == null) Monitoring = new ZalriRex.ApplicationServer.Diagnostics.NullMonitoring();
            }
        }

        private sealed class Poll : BaseMessage
        {
            public Poll() : base(null, null) { }
            protected override void PrepareQuery() { }
            protected override bool AcceptBodyTransfer() => true;
            protected override void SetHeadersReceived() { }
        }

        private sealed class App : BaseApplication
        {
            public App() { m_AppID = "app"; }
            public override NetworkCredential GetCredential(string userName, IHttpSession session) =>
                userName == "agent" ? new NetworkCredential("agent", "secret") : null;
            public override bool Authorize(NetworkCredential credential, IHttpSession session) => true;
        }

        [Fact]
        public void HttpRequestTakesTheSessionFromATildePath()
        {
            var r = new Request();
            foreach (string line in new[] { "GET /~abc123/app/page?x=1 HTTP/1.1", "Host: LocalHost:8088", "" })
                r.AddLine(line);
            Assert.Equal("abc123", r.SessionID);
            Assert.Equal("/app/page?x=1", r.RawURL);
            Assert.Equal("app/", r.Url.Segments[1]);
            Assert.Equal("?x=1", r.Url.Query);
            Assert.Equal("localhost:8088", r.Host);
        }

        [Fact]
        public void SessionEventsGoToTheHeldEventRequestAsJson()
        {
            var session = new HttpSession("s1", "app", null, 10);
            IHttpSessionEvent[] got = null;
            session.SetEventRequest(new Poll(), 0, (r, e) => got = e);
            Assert.Null(got);
            session.AddEvent(new BaseSessionEvent("state", 3, "a\"b"));
            var buffer = new byte[256];
            int n = got[0].Format(HttpSessionEventFormat.Json, buffer, 0);
            Assert.Equal("[\"state\",\"3\",\"a\\\"b\"]\r\n", Encoding.UTF8.GetString(buffer, 0, n));
        }

        [Fact]
        public void DigestChallengeAnsweredByTheClientSideIsAccepted()
        {
            var app = new App();
            string challenge;
            Assert.False(DigestAuthentication.ValidateAuthentication(app, (IHttpSession)null, "GET", "/app/", null, out challenge));
            Assert.StartsWith("Digest realm=\"app\", nonce=", challenge);
            string answer = DigestAuthentication.GetClientAuthentication("GET", "/app/", challenge, new NetworkCredential("agent", "secret"));
            string wrong = DigestAuthentication.GetClientAuthentication("GET", "/app/", challenge, new NetworkCredential("agent", "nope"));
            Assert.True(DigestAuthentication.ValidateAuthentication(app, (IHttpSession)null, "GET", "/app/", answer, out challenge));
            Assert.Null(challenge);
            Assert.False(DigestAuthentication.ValidateAuthentication(app, (IHttpSession)null, "GET", "/app/", wrong, out challenge));
            Assert.NotNull(challenge);
        }

        [Fact]
        public void StaticFilePlaceholderTakesTheQueryValueAsText()
        {
            string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(folder);
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "p.htm"), "<input value='<!--[name]-->'>");
            // the server's own texts (status lines), which BasePacket takes from the entry assembly
            typeof(BasePacket).GetField("m_HttpResourceManager", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, new System.Resources.ResourceManager("CRAppServer.http", typeof(BasePacket).Assembly));
            var r = new Request();
            foreach (string line in new[] { "GET /app/p.htm?name=O'Brien HTTP/1.1", "Host: localhost", "" })
                r.AddLine(line);
            r.Session = new HttpSession("s1", "app", null, 10);
            new ZalriRex.ApplicationServer.Applications.StaticFilesProcessor(folder, "specificext='.htm'").ProcessRequest(r);
            Assert.StartsWith("<input value='O&#39;Brien'>", Encoding.UTF8.GetString(((BasePacket)r.Response).RawData));
        }
    }
}
