using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using System.Threading;
using Belnolia.Applications;
using Belnolia.Applications.AgentExtensions;
using Xunit;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer;
using ZalriRex.Data;
using ZalriRex.Dispatcher;

namespace Tests
{
    /// <summary>
    /// The agent client (027), sign-on (014) and chat (023) through the running server: with no
    /// SQL Server, AdminAccess holds no agent, so sign-on and login stop at the missing agent;
    /// the system actions and the chat work without one.
    /// </summary>
    [Collection("server")]
    public class ClientJobTests
    {
        private readonly ServerFixture m_Server;

        public ClientJobTests(ServerFixture server)
        {
            m_Server = server;
        }

        private static string Http(string path, string sid = null, string body = null)
        {
            return Net.Http(body == null ? "GET" : "POST", (sid == null ? "" : "/~" + sid) + path,
                body == null ? "" : "Content-Type: application/x-www-form-urlencoded\r\n", body);
        }



        [Fact]
        public void SignOnGivesSettingsAndSaltButNoAgentWithoutAdminData()
        {
            Assert.Equal("<settings options=\"None\"><sendpassword /></settings>", Net.Body(Http("/signon/?action=settings")));
            Assert.Matches("^<Crypto><Salt>[A-Za-z0-9+/=]{24}</Salt></Crypto>$", Net.Body(Http("/signon/?action=authenticate&account=agent1")));
            Assert.StartsWith("HTTP/1.0 403", Http("/signon/?action=authenticate&account=agent1&password=secret"));
            Assert.StartsWith("HTTP/1.0 403", Http("/signon/?action=changePassword&account=agent1&oldPassword=secret&newPassword=new"));
            Assert.StartsWith("HTTP/1.0 400", Http("/signon/?action=bogus"));
        }

        [Fact]
        public void AgentLoginStopsAtTheMissingAgent()
        {
            Assert.Contains("location: http://127.0.0.1:8088/agent/login.htm", Http("/agent/"));
            Assert.Contains("location: http://127.0.0.1:8088/agent/login.htm?status=404", Http("/agent/login.htm", body: "useraccount=agent1&password=secret"));
            Assert.Contains("Invalid user identification", Http("/agent/?action=~login", body: "local\\agent1:secret"));
            Assert.Contains("Agent agent1 not found", m_Server.Output);
        }

        [Fact]
        public void AgentOfTheWebApiLogsInGoesReadyPausesLogsOutAndSignsOn()
        {
            string account = "a" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // the shipped sign-on checks passwords with the directory stand-in (ldapaccounts.txt)
            File.AppendAllText(Path.Combine(m_Server.Folder, "ldapaccounts.txt"), "\n" + account + "=pw\n");
            ApiJobTests.Http("POST", "/api/admin/agents", ApiJobTests.Admin + ApiJobTests.Json, "{\"Account\":\"" + account + "\",\"Password\":\"pw\",\"User\":{\"Id\":\"u\"}}");
            // a client of version 2 (User-Agent NCS/2) has the ready command
            string login = Net.Http("POST", "/agent/login.htm", "User-Agent: NCS/2.0\r\nContent-Type: application/x-www-form-urlencoded\r\n", "useraccount=" + account + "&password=pw");
            Assert.Contains("location: http://127.0.0.1:8088/agent/agent.htm", login);
            string sid = Net.Sid(login);
            Assert.StartsWith("HTTP/1.0 200", Http("/agent/?action=~getstate", sid));
            Assert.StartsWith("HTTP/1.0 200", Http("/agent/?action=ready", sid));
            Assert.StartsWith("HTTP/1.0 200", Http("/agent/?action=pause&__p1=lunch", sid));
            // the client states come back as session events (1: 4 waiting, 3 pause), as they arrive
            string events = "";
            for (int i = 0; i < 5 && !events.Contains("3;lunch"); i++)
                events += Http("/agent/__events?fmt=json&to=1", sid);
            Assert.Contains("[\"1\",\"4\"]", events);
            Assert.Contains("[\"1\",\"3;lunch\"]", events);
            Assert.StartsWith("HTTP/1.0 200", Http("/agent/?action=~logout", sid));
            Assert.StartsWith("HTTP/1.0 404", Http("/agent/?action=~getstate", sid));
            Assert.Contains(" account=\"" + account + "\" />", Http("/signon/?action=authenticate&account=" + account + "&password=pw"));
        }

        [Fact]
        public void SystemActionsAnswerWithoutALogin()
        {
            string connect = Http("/agent/?action=~connect");
            string sid = Net.Sid(connect);
            Assert.Matches("request=connect\r?\nserver=NCS [0-9.]+\r?\nversion=[0-9.]+\r?\nsession=" + sid + "\r?\nculture=", connect);
            Assert.Matches("state=none\r?\nactions=0,0,0 1,0,0", connect);
            Assert.Matches("^\\d{4}-\\d\\d-\\d\\dT[^\r]+\r\n\\d+\r\n\\d+\r\n0\r\n", Net.Body(Http("/agent/?action=~servertime")));
            Assert.Matches("^[0-9a-f]{32}$", Net.Body(Http("/agent/?action=~newguid")));
            Assert.Equal("k1", Net.Body(Http("/agent/?action=~savedata&key=k1&value=a%20b")));
            Assert.Equal("a b", Net.Body(Http("/agent/?action=~loaddata&key=k1")));
            // no add-on function: the chat's take their names from TI.A, the agenda's from AL.A
            Assert.Contains("<h2>Add-on functions</h2>", Http("/agent/?action=~systemstate"));
            Assert.StartsWith("HTTP/1.0 404", Http("/agent/?action=~getstate", sid));
            Assert.Contains("Unknown action", Http("/agent/?action=~bogus", sid));
            Assert.Contains("Unknown action", Http("/agent/?action=pause", sid));
            Assert.StartsWith("HTTP/1.0 200", Http("/agent/__events?fmt=json&to=1", sid));
            Assert.StartsWith("HTTP/1.0 200", Http("/agent/?action=~logout", sid));
        }

        [Fact]
        public void CallbacksAgendaShowsTheCallbacksOfTheActivity()
        {
            // The campaign's database and its procedure are the user's own: nothing in the tree creates them.
            string activity = "cb" + Guid.NewGuid().ToString("N").Substring(0, 8);
            ServerFixture.Sql("master", "CREATE DATABASE CallbacksData");
            ServerFixture.Sql("CallbacksData", "CREATE TABLE Callbacks (SDInternal__id__ nvarchar(32) NULL, SDTargetHandler nvarchar(50) NULL, SDDialStartDate datetime NULL, SDDialEndDate datetime NULL)");
            ServerFixture.Sql("CallbacksData", "INSERT INTO Callbacks VALUES ('c1', 'A1', @p0, @p1)", new DateTime(2026, 12, 14, 10, 0, 0), new DateTime(2026, 12, 14, 10, 15, 0));
            ServerFixture.Sql("CallbacksData", "CREATE PROCEDURE GetTargetedCallbacksEx" + activity + " @start datetime, @end datetime, @includeAllActivities bit, @agent nvarchar(50) AS SELECT * FROM Callbacks");
            ServerFixture.Sql("Admin", "INSERT INTO Campaigns (Id, Description, ConnectionString, State) VALUES (@p0, 'callbacks', @p1, 0)", activity + "c", ServerFixture.SqlConnection("CallbacksData"));
            ServerFixture.Sql("Admin", "INSERT INTO InboundActivities (Id, CampaignId, Description, State) VALUES (@p0, @p1, 'callbacks', 0)", activity, activity + "c");
            ApiJobTests.Http("POST", "/api/admin/teams", ApiJobTests.Admin + ApiJobTests.Json, "{\"Description\":\"reload\"}");     // an admin write reloads the admin objects
            string agenda = Net.Body(Http("/agent/?action=~getinfo&__p1=10&__p2=" + activity + "&__p3=&__p4=2026-12-14T00:00:00&__p5=2026-12-15T00:00:00"));
            // the 10:00 slot holds the callback (4: busy), the next is free
            Assert.Contains(",'10:00,4,0,','10:15,0,0,',", agenda);
        }

        [Fact]
        public void ChatConversationReachesItsMembersAndItsTranscript()
        {
            string started = Http("/chat/?action=new&name=Ann&text=hi");
            string ann = Net.Sid(started), conversation = Net.Body(started).Substring("conversation=".Length);
            string bob = Net.Sid(Http("/chat/?action=join&conversation=" + conversation + "&name=Bob&agent=agent1&text=hello"));
            Assert.StartsWith("HTTP/1.0 409", Http("/chat/?action=join&conversation=" + conversation, bob));
            Http("/chat/?action=say&conversation=" + conversation + "&text=how%20are%20you", ann);
            Assert.Equal("1\t2\t0\tAnn\thi\r\n2\t2\t3\tBob\thello\r\n3\t2\t0\tAnn\thow are you\r\n", Net.Body(Http("/chat/?action=history&conversation=" + conversation, bob)));
            Assert.Contains("[\"chat\",\"" + conversation + "\",\"3\",\"2\",\"Ann\",\"how are you\"]", Http("/chat/__events?fmt=json&to=1", bob));
            Http("/chat/?action=leave&conversation=" + conversation + "&text=bye", bob);
            Assert.StartsWith("HTTP/1.0 404", Http("/chat/?action=say&conversation=" + conversation + "&text=x", bob));
            Http("/chat/?action=leave&conversation=" + conversation, ann);
            Assert.StartsWith("HTTP/1.0 404", Http("/chat/?action=join&conversation=" + conversation));
            string[] transcript = File.ReadAllLines(Path.Combine(m_Server.Folder, conversation + ".chat"));
            Assert.Equal(new[] { "2\t\tAnn\thi", "2\tagent1\tBob\thello", "2\t\tAnn\thow%20are%20you", "1\tagent1\tBob\tbye", "1\t\tAnn\t" },
                transcript.Select(l => l.Substring(l.IndexOf('\t') + 1)));
        }
    }

    /// <summary>
    /// ClientApp (027), its sign-on (014) and the chat (023) in process: the applications are
    /// given a domain holding a MainDispatcher and an AdminAccess whose agents came through its
    /// own Load, and get their requests as the server hands them over (HttpRequest.ProcessFromPool)
    /// </summary>
    public class ClientAppTests
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>The client's connection: keeps what is sent, signals the close after a reply.</summary>
        private sealed class Channel : RealProxy
        {
            public readonly MemoryStream Sent = new MemoryStream();
            public readonly ManualResetEvent Closed = new ManualResetEvent(false);
            private object m_State;

            public Channel(Type type = null) : base(type ?? typeof(IClientChannel)) { }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                Type type = ((MethodInfo)call.MethodBase).ReturnType;
                object value = type.IsInterface ? new Channel(type).GetTransparentProxy() : type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
                switch (call.MethodName)
                {
                    case "Send": if (call.ArgCount == 3) lock (Sent) Sent.Write((byte[])call.Args[0], (int)call.Args[1], (int)call.Args[2]); break;
                    case "Disconnect": Closed.Set(); break;
                    case "get_ClientEndPoint": value = new IPEndPoint(IPAddress.Loopback, 40000); break;
                    case "get_ClientState": value = m_State; break;
                    case "set_ClientState": m_State = call.Args[0]; break;
                }
                return new ReturnMessage(value, null, 0, call.LogicalCallContext, call);
            }
        }

        private sealed class Request : HttpRequest
        {
            public Request(IClientChannel channel) : base(channel, null)
            {
                if (Monitoring == null) Monitoring = new ZalriRex.ApplicationServer.Diagnostics.NullMonitoring();
            }
        }

        private sealed class Echo : IExtensionFunction
        {
            public string Name => "EchoTwice";
            public ExtensionParameter[] Parameters => new[] { new ExtensionParameter(SimpleDataType.String, "text"), new ExtensionParameter(SimpleDataType.Int, "n") };
            public object Invoke(IHttpSession session, IAgentInfo agentInfo, object[] parameters) =>
                new object[] { agentInfo.AgentID, parameters[0], (int)parameters[1] * 2, new DateTime(1970, 1, 1, 0, 0, 1, DateTimeKind.Utc) };
        }

        static ClientAppTests()
        {
            typeof(BaseApplication).GetField("m_Monitoring", Any).SetValue(null, new ZalriRex.ApplicationServer.Diagnostics.NullMonitoring());
            // the server's own texts (status lines), which BasePacket takes from the entry assembly
            typeof(BasePacket).GetField("m_HttpResourceManager", Any).SetValue(null, new System.Resources.ResourceManager("CRAppServer.http", typeof(BasePacket).Assembly));
        }

        private static AdminAccess Agents()
        {
            var encrypt = new AdminAccess(new DBConnectionProperties(""));
            return DataTests.Admin(
                new Agent { Id = "A1", Account = "agent1", Password = encrypt.EncryptPassword("secret"), State = 1, TeamId = "T1" },
                new Agent { Id = "A2", Account = "agent2", Password = encrypt.EncryptPassword("two"), State = 1, TeamId = "T1" },
                new Team { Id = "T1" },
                new AgentTeam { Id = "AT1", AgentId = "A1", TeamId = "T1" },
                new AgentTeam { Id = "AT2", AgentId = "A2", TeamId = "T1" });
        }

        private static T Start<T>(T app, IDomain domain, params string[] settings) where T : BaseApplication
        {
            typeof(BaseApplication).GetField("m_Domain", Any).SetValue(app, domain);
            for (int i = 0; i + 1 < settings.Length; i += 2)
                app.Add(settings[i], settings[i + 1]);
            Assert.True(app.Start());
            return app;
        }

        private static IDomain NewDomain(AdminAccess admin, IDispatcher dispatcher)
        {
            IDomain domain = Domains.GetDomain("client" + Guid.NewGuid().ToString("N"), true);
            domain.Add("AdminAccess", admin);
            domain.Add("Dispatcher", dispatcher);
            return domain;
        }

        /// <summary>One HTTP/1.0 request handed to the application as the server does; the reply as sent.</summary>
        private static string Http(IApplication app, IHttpSession session, string url, string body = null)
        {
            var channel = new Channel();
            var r = new Request((IClientChannel)channel.GetTransparentProxy()) { Session = session, Application = app };
            r.AddLine((body == null ? "GET " : "POST ") + url + " HTTP/1.0");
            r.AddLine("Host: 127.0.0.1:8088");
            if (body != null) r.RawData = Encoding.UTF8.GetBytes(body);
            r.AddLine("");
            Assert.True(channel.Closed.WaitOne(5000), "no reply to " + url);
            lock (channel.Sent) return Encoding.UTF8.GetString(channel.Sent.ToArray());
        }


        /// <summary>The session's events up to the one that holds <paramref name="expected"/> (they come asynchronously).</summary>
        private static string Events(IHttpSession session, string expected)
        {
            string events = "";
            for (int i = 0; i < 50 && !events.Contains(expected); i++, Thread.Sleep(100))
                events += Events(session);
            return events;
        }

        private static string Events(IHttpSession session)
        {
            IHttpSessionEvent[] got = null;
            var channel = new Channel();
            session.SetEventRequest(new Request((IClientChannel)channel.GetTransparentProxy()), 0, (r, e) => got = e);
            session.ClearEventRequest();
            var sb = new StringBuilder();
            foreach (IHttpSessionEvent e in got ?? new IHttpSessionEvent[0])
            {
                var buffer = new byte[e.GetFormattedByteCount(HttpSessionEventFormat.Json)];
                sb.Append(Encoding.UTF8.GetString(buffer, 0, e.Format(HttpSessionEventFormat.Json, buffer, 0)));
            }
            return sb.ToString();
        }

        private static ClientApp Client(MainDispatcher dispatcher, AdminAccess admin, params string[] settings)
        {
            var app = new ClientApp(null, null);
            // as Load takes it from filesPath
            typeof(ClientApp).GetField("m_StaticFilesPath", Any).SetValue(app, Path.GetFullPath("clients/agent"));
            typeof(ClientApp).GetField("m_StaticFilesSettings", Any).SetValue(app, "cachecontrol='no-cache'");
            return Start(app, NewDomain(admin, dispatcher), new[] { "loginFile", "login.htm", "agtFile", "agent.htm", "supFile", "supervisor.htm", "defaultFile", "agent.htm" }.Concat(settings).ToArray());
        }

        private static HttpSession Login(ClientApp app, string identification, string roles = "Agent")
        {
            var session = new HttpSession(Guid.NewGuid().ToString("N"), "agent", null, 100);
            Assert.StartsWith("HTTP/1.0 200", Http(app, session, "/agent/?action=~login", identification + "\r\nroles=" + roles));
            return session;
        }

        [Fact]
        public void AgentLogsInTakesCommandsAndLogsOut()
        {
            var dispatcher = new MainDispatcher();
            var available = new System.Collections.Concurrent.BlockingCollection<string>();
            dispatcher.RegisterEventSink(DispatcherItemTypes.Agent, DispatcherEventTypes.Trigger, DispatcherDataModes.Data, null, (sink, e, key, value) =>
            {
                if (key == "@@Available")
                    available.Add(e.SourceId + ":" + string.Join(",", ((IEnumerable<AgentMediaAvailability>)value).Select(a => a.Available)));
                return null;
            });
            ClientApp app = Client(dispatcher, Agents(), "forceV2", "true");

            // the login page's form, then the client's own login
            var page = new HttpSession("p1", "agent", null, 100);
            Assert.Contains("location: http://127.0.0.1:8088/agent/login.htm?status=404", Http(app, page, "/agent/login.htm", "useraccount=agent1&password=wrong"));
            Assert.Contains("location: http://127.0.0.1:8088/agent/agent.htm", Http(app, page, "/agent/login.htm", "useraccount=agent1&password=secret&roles=Agent"));
            Assert.Contains("Invalid user identification", Http(app, new HttpSession("p2", "agent", null, 100), "/agent/?action=~login", "local\\agent1:wrong"));
            HttpSession session = Login(app, "local\\agent1:secret"), other = Login(app, "local\\agent2:two");
            Assert.Equal("agent1", dispatcher.GetItemData(DispatcherItemTypes.Agent, "A1", "@@Account"));
            Assert.Equal(new[] { "T1" }, dispatcher.GetItemData(DispatcherItemTypes.Agent, "A1", "@@Teams"));
            Assert.StartsWith("HTTP/1.0 200", Http(app, session, "/agent/?action=~getstate"));
            Events(session);

            // ready and pause go to the dispatcher and come back as the session's client state (1: 4 waiting, 3 pause)
            Assert.StartsWith("HTTP/1.0 200", Http(app, session, "/agent/?action=ready"));
            Assert.Equal("A1:True,True,True", available.Take());
            Assert.Contains("[\"1\",\"4\"]", Events(session, "[\"1\",\"4\"]"));
            Assert.StartsWith("HTTP/1.0 200", Http(app, session, "/agent/?action=PAUSE&__p1=lunch"));
            Assert.Equal("A1:False,False,False", available.Take());
            Assert.Contains("[\"1\",\"3;lunch\"]", Events(session, "[\"1\",\"3;lunch\"]"));

            // a message to another agent's session
            Assert.StartsWith("HTTP/1.0 200", Http(app, session, "/agent/?action=~sendmessage", "agent2\r\nhello"));
            Assert.Equal("[\"9\",\"0,A1,,A2,,hello\"]\r\n", Events(other, "hello"));
            Assert.StartsWith("HTTP/1.0 404", Http(app, session, "/agent/?action=~sendmessage", "nobody\r\nhello"));

            Assert.StartsWith("HTTP/1.0 200", Http(app, session, "/agent/?action=~logout"));
            Assert.StartsWith("HTTP/1.0 404", Http(app, session, "/agent/?action=~getstate"));
        }

        [Fact]
        public void CommandsGoByTheirCodesNameAndV1ClientsLackTheV2Ones()
        {
            ClientApp app = Client(new MainDispatcher(), Agents());
            HttpSession session = Login(app, "local\\agent1:secret");
            Assert.StartsWith("HTTP/1.0 200", Http(app, session, "/agent/?action=waitforcall"));
            Assert.Contains("The given key 'Ready' was not present in the dictionary.", Http(app, session, "/agent/?action=ready"));
            Assert.Contains("Requested value 'bogus' was not found.", Http(app, session, "/agent/?action=bogus"));
            Assert.Contains("Unknown action", Http(app, session, "/agent/?action=~bogus"));
        }

        [Fact]
        public void ExtensionFunctionsAreCalledByName()
        {
            ClientApp app = Client(new MainDispatcher(), Agents());
            HttpSession session = Login(app, "local\\agent1:secret");
            var echo = new Echo();
            app.RegisterExtensionFunction(echo);
            Assert.Equal(string.Join(Environment.NewLine, "A1", "hi", "42", "1000"), Net.Body(Http(app, session, "/agent/?action=EchoTwice", "hi\r\n21")));
            app.UnregisterExtensionFunction(echo);
            Assert.Contains("Requested value 'echotwice' was not found.", Http(app, session, "/agent/?action=echotwice"));

            // the chat's own functions take their names from TI.A: ChatApp starts without them
            app.Domain.Add("AgentSessionManager", app);
            Start(new ChatApp(null, null), app.Domain);
        }

        [Fact]
        public void SupervisorsGetTheSourcesTheirRightsAllow()
        {
            var dispatcher = new MainDispatcher();
            var encrypt = new AdminAccess(new DBConnectionProperties(""));
            AdminAccess admin = DataTests.Admin(
                new Agent { Id = "S1", Account = "sup1", Password = encrypt.EncryptPassword("s"), State = 1, SupervisorRights = 1, SupGroupKey = "G1" },
                new Agent { Id = "A1", Account = "agent1", State = 1, GroupKey = "G1.T1" },
                new Agent { Id = "A2", Account = "agent2", State = 1, GroupKey = "G2.T1" });
            ClientApp app = Client(dispatcher, admin);

            // sources published before the supervisor comes are kept (SupInfoCache) and sent to it
            // with the next change, when the loop has events to hand out
            dispatcher.AddItem(DispatcherItemTypes.Cluster, "Agent_A1", null);
            dispatcher.AddItem(DispatcherItemTypes.Cluster, "Agent_A2", null);
            dispatcher.SetItemData(DispatcherItemTypes.Cluster, "Agent_A1", "@@Parameters", new[] { "A1", "Ann" });
            dispatcher.SetItemData(DispatcherItemTypes.Cluster, "Agent_A2", "@@Parameters", new[] { "A2", "Bob" });
            Thread.Sleep(500);
            HttpSession sup = Login(app, "local\\sup1:s", "Supervisor");
            dispatcher.SetItemData(DispatcherItemTypes.Cluster, "Agent_A1", "@@Remarks", new[] { "late" });
            dispatcher.SetItemData(DispatcherItemTypes.Cluster, "Agent_A2", "@@Remarks", new[] { "early" });
            Thread.Sleep(500);
            string events = Events(sup);
            Assert.Contains("[\"5\",\"Agent_A1,A1,Ann\"]\r\n[\"4\",\"Agent_A1,@@Remarks,late\"]", events);
            Assert.DoesNotContain("Agent_A2", events);

            // the filter itself: sources without a type, or of an unknown one, are not filtered
            object state = sup["agent"];
            MethodInfo isAllowed = typeof(ClientApp).Assembly.GetType("Belnolia.Applications.SupCheckFilter").GetMethod("IsAllowed", new[] { typeof(AdminAccess), state.GetType(), typeof(string), typeof(string) });
            Func<string, string, bool> allowed = (source, info) => (bool)isAllowed.Invoke(null, new object[] { admin, state, source, info });
            Assert.True(allowed("Agent_A1", "@@Remarks"));
            Assert.True(allowed("Agent_A2", "@@State"));   // only restriction levels are filtered
            Assert.False(allowed("Agent_A2", null));
            Assert.False(allowed("Team_T9", null));
            Assert.True(allowed("Cluster", null));
            Assert.True(allowed("Bogus_X", null));
        }

        [Fact]
        public void DigestAuthenticationExpectsTheAgentsStoredPassword()
        {
            AdminAccess admin = Agents();
            ClientApp app = Client(new MainDispatcher(), admin);
            var session = new HttpSession("d1", "agent", null, 100);
            string challenge, again;
            Assert.False(DigestAuthentication.ValidateAuthentication(app, session, "GET", "/agent/", null, out challenge));
            Func<string, bool> digest = password => DigestAuthentication.ValidateAuthentication(app, session, "GET", "/agent/",
                DigestAuthentication.GetClientAuthentication("GET", "/agent/", challenge, new NetworkCredential("agent1", password)), out again);
            Assert.False(digest("agent1"));
            Assert.True(digest(admin.GetAgent("A1").Password));
        }

        [Fact]
        public void ASupervisorsViewRestrictionHidesAnInformationLevel()
        {
            var encrypt = new AdminAccess(new DBConnectionProperties(""));
            AdminAccess admin = DataTests.Admin(
                new Agent { Id = "S1", Account = "sup1", Password = encrypt.EncryptPassword("s"), State = 1, SupervisorRights = 1 },
                new Agent { Id = "A1", Account = "agent1", State = 1 },
                new ViewRestriction { Id = "R1", UserId = "S1", TargetType = (int)RestrictionTargetType.Agent, TargetId = "A1", InformationLevel = (int)RestrictionInformationLevel.RemarkOnly });
            HttpSession sup = Login(Client(new MainDispatcher(), admin), "local\\sup1:s", "Supervisor");
            object state = sup["agent"];
            MethodInfo isAllowed = typeof(ClientApp).Assembly.GetType("Belnolia.Applications.SupCheckFilter").GetMethod("IsAllowed", new[] { typeof(AdminAccess), state.GetType(), typeof(string), typeof(string) });
            Assert.True((bool)isAllowed.Invoke(null, new object[] { admin, state, "Agent_A1", null }));
            Assert.False((bool)isAllowed.Invoke(null, new object[] { admin, state, "Agent_A1", "@@Remarks" }));
        }

        [Fact]
        public void SignOnChecksPasswordsWithTheDirectoryStandIn()
        {
            AdminAccess admin = Agents();
            IDomain domain = NewDomain(admin, new MainDispatcher());
            var app = Start(new LdapAuthenticationApp(domain, null), domain, "authMode", "DS", "contextType", "Domain", "domain", "local");
            var session = new HttpSession("s1", "signon", null, 100);
            Assert.Equal("<AgentLogin><agent id=\"A1\" account=\"agent1\" /></AgentLogin>", Net.Body(Http(app, session, "/signon/?action=authenticate&account=agent1&password=secret")));
            Assert.StartsWith("HTTP/1.0 403", Http(app, session, "/signon/?action=authenticate&account=agent1&password=bad"));
            // agent2 is not in ldapaccounts.txt
            Assert.StartsWith("HTTP/1.0 403", Http(app, session, "/signon/?action=authenticate&account=agent2&password=two"));
            Assert.StartsWith("HTTP/1.0 403", Http(app, session, "/signon/?action=changePassword&account=agent1&oldPassword=bad&newPassword=n"));
            Assert.StartsWith("HTTP/1.0 204", Http(app, session, "/signon/?action=changePassword&account=agent1&oldPassword=secret&newPassword=n%20w"));
            Assert.Equal(admin.EncryptPassword("n w"), admin.GetAgent("A1").Password);
        }

        [Fact]
        public void QualificationsBecomeApiActionsWithTheirCallbackWindow()
        {
            var q = new Qualification { Id = "Q1", Action = (int)Belnolia.Api.Models.QualificationActionType.Callback, Delay = 90, Positive = 1 };
            var action = q.ToApiModel("Q1", "memo", "202612141030", "0612345678", "A2", 60);
            Assert.Equal(new DateTime(2026, 12, 14, 10, 30, 0), action.CallbackStartTime);
            Assert.Equal(new DateTime(2026, 12, 14, 11, 30, 0), action.CallbackEndTime);
            Assert.Equal(TimeSpan.FromSeconds(90), action.RetryDelay);
            Assert.Equal("A2", action.CallbackTargetAgent);
            Assert.Equal(new DateTime(2026, 12, 24, 8, 0, 0), q.ToApiModel("Q1", null, "2026-12-24 08:00", null, null, 30).CallbackStartTime);
        }
    }

    /// <summary>
    /// ChatConversation's rules on its own (no application: no transcript, no session events)
    /// </summary>
    public class ChatConversationTests
    {
        [Fact]
        public void MembersJoinOnceAndTheHistoryFlagsTheReader()
        {
            ChatConversation c = ChatConversation.NewConversation(null);
            var heard = new List<string>();
            Assert.True(c.AddMember("s1", "Ann", null, "hi", null, true));
            Assert.True(c.AddMember("s2", "Bob", "A1", null, (id, e) => heard.Add(e.EventType + ":" + e.Content + ":" + e.Flags), true));
            Assert.False(c.AddMember("s2", "Bob"));
            c.Say(c.GetMember("s2"), 0, "hello");
            c.Say(c.GetMember("s2"), 0, "hello again");   // a sequence already seen is not said twice
            c.Say(c.GetMember("s1"), -1, "fine");
            Assert.Equal(new[] { "Say:hello:2", "Say:fine:0" }, heard);
            // own lines 1, an agent's 2
            Assert.Equal(new[] { "1:Say:hi:1", "2:Say:hello:2", "3:Say:fine:1" }, c.GetMyHistory("s1", 0).Select(e => e.EventIndex + ":" + e.EventType + ":" + e.Content + ":" + e.Flags));
            Assert.Equal(new[] { 3 }, c.GetMyHistory("s2", 2).Select(e => e.EventIndex));
            // another member's poll leaves the flags of the events already handed to this one
            ChatEvent[] mine = c.GetMyHistory("s1", 0);
            c.GetMyHistory("s2", 0);
            Assert.Equal(new[] { 1, 2, 1 }, mine.Select(e => e.Flags));
            Assert.Null(c.GetMyHistory("s3", 0));
            Assert.Null(c.GetMyHistory("s1", 3));
            c.RemoveMember(c.GetMember("s1"), "bye");
            Assert.Equal("Leave:bye:0", heard.Last());
            Assert.Same(c, ChatConversation.GetConversation(c.ConversationId));
            ChatConversation.DisposeConversation(c.ConversationId);
            Assert.Null(ChatConversation.GetConversation(c.ConversationId));
        }

        [Fact]
        public void AWaitingConversationIsActivatedByTheNextMember()
        {
            ChatConversation c = ChatConversation.NewConversation(null);
            c.AddMember("s1", "Ann");
            c.SetWaitMessage("please wait");
            Assert.True(c.IsWaiting);
            c.AddMember("s2", "Bob", "A1", null, null, true);
            Assert.False(c.IsWaiting);
            Assert.Equal(new[] { "Wait:please wait", "Wait:", "Activate:please wait" }, c.GetMyHistory("s2", 0).Select(e => e.EventType + ":" + e.Content));
            var copy = ChatConversation.NewConversation(null);
            Assert.Equal(3, copy.CopyHistory(c));
            ChatConversation.DisposeConversation(c.ConversationId);
            ChatConversation.DisposeConversation(copy.ConversationId);
        }
    }
}
