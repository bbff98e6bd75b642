using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Belnolia.Api.Supervision.Models;
using Xunit;
using ZalriRex;
using AdminAccess = ZalriRex.Admin.AdminAccess;
using ZalriRex.ApplicationServer;
using ZalriRex.Dispatcher;
using ZalriRex.Recording.Config;

namespace Tests
{
    /// <summary>
    /// Supervision (048), historical supervision (041), the IxlaVel feed (042) and the tickets
    /// controller (050, 011) as the shipped http.config joins them, on the SQL Server stand-in: an
    /// unknown user's IxlaVel lists are empty and its rows are denied by SupCheckFilter.
    /// </summary>
    [Collection("server")]
    public class SupervisionJobTests
    {
        private readonly ServerFixture m_Server;

        public SupervisionJobTests(ServerFixture server)
        {
            m_Server = server;
        }

        internal static string Http(string pathAndQuery, string body = null)
        {
            return Net.Http(body == null ? "GET" : "POST", pathAndQuery, "", body, 15000);
        }

        private static string Body(string reply) => Net.Body(reply).Replace("\r\n", "\n");

        /// <summary>Publishes a supervision item's value array as 033 does (item Supervision, key @@…).</summary>
        private static void Publish(string id, string key, params string[] values)
        {
            Http("/dispatcher?action=add&items=Supervision&id=" + id);
            Http("/dispatcher?action=set&items=Supervision&id=" + id, key + " " + DispatcherJobTests.B64(values) + "\r\n");
        }

        [Fact]
        public void IxlaVelListsAndEnums()
        {
            foreach (string list in new[] { "Agent", "User", "Queue", "Inbound", "Outbound", "Campaign", "Team" })
                Assert.Equal("[]", Body(Http("/ixlavel/?action=get" + list + "List")));
            Assert.Equal("[\"LOGGEDOFF\",\"READY\",\"NOTREADY\",\"ONLINE\",\"WRAPUP\"]", Body(Http("/ixlavel/?action=getUserStateEnum")));
            Assert.StartsWith("[\"NONE\",\"NOTSET\",", Body(Http("/ixlavel/?action=getDialingModeEnum")));
            Assert.Contains("\"UPANDRUNNING\",\"PAUSED\"", Body(Http("/ixlavel/?action=getDialRemarkEnum")));
            Assert.Contains("\"TICKET\"", Body(Http("/ixlavel/?action=getMediaTypeEnum")));
            Assert.Equal("'IxlaVel.config' file reloaded.", Body(Http("/ixlavel/?action=reload")));
        }

        [Fact]
        public void IxlaVelDumpHasTheConfiguredColumnsAndFiltersItemsThroughTheAdminObjects()
        {
            string first = Http("/ixlavel/?action=getSessionId");
            string sid = Regex.Match(first, "sessionid=([0-9a-f]+)").Groups[1].Value;
            Assert.Equal(sid, Body(first));
            string agent = DispatcherJobTests.NewId("a");
            Publish("Agent_" + agent, "@@Parameters", agent, "jdoe", "John", "Doe", "100", "", "", "", "", "True", "", "", "");
            string dump = null, denied = "Could not get object with id " + agent + " and type Agent";
            for (int i = 0; i < 25 && (dump == null || !m_Server.Output.Contains(denied)); i++, Thread.Sleep(200))
                dump = Body(Http("/~" + sid + "/ixlavel/?mode=init&userid=sup1"));   // the item reaches IxlaVel's sink a moment later
            Assert.Equal(6, dump.Split('\n').Count(l => l == "-"));
            Assert.StartsWith("\"id\",\"account\",\"firstname\",\"lastname\",\"pause\",", dump);
            // the agent is unknown to the (empty) admin objects: denied
            Assert.DoesNotContain(agent, dump);
            Assert.Contains(denied, m_Server.Output);
            Assert.Equal("\"id\",\"description\"\n-\n", Body(Http("/~" + sid + "/ixlavel/?filter=team")));
            Assert.Equal("-\n", Body(Http("/~" + sid + "/ixlavel/?filter=team&headers=false")));
        }

        [Fact]
        public void SupervisionUpsertsABufferedDispatchAndIxlaVelShowsItToASupervisorWithRights()
        {
            string sup = Guid.NewGuid().ToString("N"), agent = Guid.NewGuid().ToString("N");
            ServerFixture.Sql("Admin", "INSERT INTO Agents (Id, Account, SupervisorRights, State) VALUES (@p0, 'sup', 1, 1)", sup);
            ServerFixture.Sql("Admin", "INSERT INTO Agents (Id, Account, FirstName, LastName, SupervisorRights, State) VALUES (@p0, 'jdoe', 'John', 'Doe', 0, 1)", agent);
            // a Web API admin write reloads the admin objects (else AdminAccess reloads every 60 s)
            Net.Http("POST", "/api/admin/teams", ApiJobTests.Admin + ApiJobTests.Json, "{\"Description\":\"reload\"}");
            Assert.Contains("{\"id\":\"" + agent + "\",\"entryId\":\"jdoe\",\"description\":\"John Doe\"}", Body(Http("/ixlavel/?action=getAgentList&userid=" + sup)));
            Assert.Equal("[]", Body(Http("/ixlavel/?action=getAgentList&userid=" + agent)));     // no supervisor rights

            Assert.StartsWith("HTTP/1.0 200", Http("/supervision/"));
            Publish("Agent_" + agent, "@@Parameters", agent, "jdoe", "John", "Doe", "100", "", "", "", "", "True", "", "", "");
            string dump = "";
            for (int i = 0; i < 25 && !dump.Contains(agent); i++, Thread.Sleep(200))
                dump = Body(Http("/ixlavel/?mode=init&filter=agent&headers=false&userid=" + sup));
            Assert.StartsWith("\"" + agent + "\",\"jdoe\",\"John\",\"Doe\",", dump);
            object account = null;
            for (int i = 0; i < 10 && account == null; i++, Thread.Sleep(500))
            {
                // the end of a buffer, as the supervisor's timer item announces it
                Http("/dispatcher?action=trigger&items=Supervision&id=033746BA3B754C63ABDF4E872BAED03C&key=@@BufferDispatched");
                account = ServerFixture.Sql("Supervision", "SELECT Account FROM Agents WHERE Id=@p0", agent);
            }
            Assert.Equal("jdoe", account);
            Assert.Equal(true, ServerFixture.Sql("Supervision", "SELECT Active FROM Agents WHERE Id=@p0", agent));
        }

        [Fact]
        public void HistoricalSupervisionFillsTheRangeTablesFromReportingUpToTheLastReset()
        {
            Assert.Equal("'TELBEVEXHistoricalSupervision.config' file reloaded.", Body(Http("/historicalsupervision/?action=reload")));
            // Nothing in the tree creates the reporting tables: the test makes those the shipped queries read.
            string agent = Guid.NewGuid().ToString("N");
            ServerFixture.Sql("master", "CREATE DATABASE Reporting");
            ServerFixture.Sql("Reporting", "CREATE TABLE LogEvent (LogId nvarchar(50) NULL, DateTimeValue datetime NULL)");
            ServerFixture.Sql("Reporting", "CREATE TABLE AgentState (AgentId char(32) NULL, DateTimeValue datetime NULL, Duration int NULL)");
            ServerFixture.Sql("Reporting", "CREATE TABLE [Queue] (QueueId char(32) NULL, DateTimeValue datetime NULL, Abandoned bit NULL, Duration int NULL)");
            ServerFixture.Sql("Reporting", "CREATE TABLE Contacts (ActivityId char(32) NULL, CampaignId char(32) NULL, DateTimeValue datetime NULL, Duration int NULL)");
            ServerFixture.Sql("Reporting", "INSERT INTO LogEvent (LogId, DateTimeValue) VALUES ('StateMachineReset', @p0)", new DateTime(2026, 12, 1, 12, 0, 0));
            foreach (string[] state in new[] { new[] { "08", "10" }, new[] { "09", "20" }, new[] { "13", "40" } })
                ServerFixture.Sql("Reporting", "INSERT INTO AgentState (AgentId, DateTimeValue, Duration) VALUES (@p0, @p1, @p2)", agent, new DateTime(2026, 12, 1, int.Parse(state[0]), 0, 0), int.Parse(state[1]));
            // no reset after the start: no range
            Assert.Equal("-", Body(Http("/historicalsupervision/?from=20261201130000")));
            string range = Body(Http("/historicalsupervision/?from=20261201000000"));
            Assert.Equal("\"AgentId\",\"States\",\"Duration\"\n\"" + agent + "\",2,30\n-\n\"QueueId\",\"Received\",\"Abandoned\",\"Duration\"\n-\n"
                + "\"ActivityId\",\"Contacts\",\"Duration\"\n-\n\"ActivityId\",\"Contacts\",\"Duration\"\n-\n\"CampaignId\",\"Contacts\",\"Duration\"\n-\n", range);
            // the same range again: read from the tables its TimeKeys row numbers
            Assert.Equal(range, Body(Http("/historicalsupervision/?from=20261201000000")));
            Assert.Equal(1, ServerFixture.Sql("HistoricalSupervision", "SELECT COUNT(*) FROM TimeKeys"));
        }

        [Fact]
        public void SupervisionAppListensFromTheStart()
        {
            // preloaded: started before the channels open, so items published before any request reach it
            string output = m_Server.Output;
            Assert.InRange(output.IndexOf("Supervision: Starting..."), 0, output.IndexOf(" initializing at 127.0.0.1:" + ServerFixture.Port(8088)));
        }

        [Fact]
        public void TicketsControllerRegistersItsProviderAndServesItsTestPage()
        {
            Assert.Contains("?action=test&add&activity=ACT1\">Add ticket</A>", Body(Http("/ticketController/?action=test&activity=ACT1")));
            Assert.Contains("C7476D0D0D194771849028A672ED559B\n", Body(Http("/dispatcher?action=lst&items=Service")));
            Assert.Contains("ticketcontroller/Tickets/Belnolia.Client.Admin.TicketProviderConfig", Body(Http("/dispatcher?action=get&items=Service&id=e543cba8d8d64293a14ebc703f47ee45&key=C7476D0D0D194771849028A672ED559B&fmt=text")));
            Assert.StartsWith("<HTML>Ticket does not exist<br>", Body(Http("/ticketController/?action=test&activity=ACT1&delete&id=nope")));
            // no admin objects: the activity is unknown
            Assert.Contains("NullReferenceException", Body(Http("/ticketController/?action=test&activity=ACT1&add")));
        }
    }

    /// <summary>The rules behind the supervision jobs, run in the test process.</summary>
    public class SupervisionRuleTests
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly Assembly Server = typeof(SupervisionHttpApplication).Assembly;

        private static object Call(object target, Type type, string name, params object[] args) =>
            type.GetMethods(Any).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(target, args);

        // ---- models ----

        [Theory]
        [InlineData("AgentGlobalInformation", "Agent")]
        [InlineData("AgentDescription", "AgentRealTime")]
        [InlineData("AgentSupervisionHistory", "AgentHistory")]
        [InlineData("Queue", "Queue")]
        [InlineData("QueueRealTime", "QueueRealTime")]
        [InlineData("QueueHistory", "QueueHistory")]
        [InlineData("Inbound", "Inbound")]
        [InlineData("InboundRealTime", "InboundRealTime")]
        [InlineData("InboundHistory", "InboundHistory")]
        [InlineData("Outbound", "Outbound")]
        [InlineData("OutboundRealTime", "OutboundRealTime")]
        [InlineData("OutboundHistory", "OutboundHistory")]
        [InlineData("CampaignDescription", "Campaign")]
        [InlineData("TeamDescription", "Team")]
        public void ModelDataMemberOrderIsThePublishedOrder(string published, string model)
        {
            // 033 publishes its non-peak DispatcherSerializableField properties in declaration order
            Type source = Server.GetType("ZalriRex.Statistics." + published, true);
            int count = source.GetProperties().Count(p => p.GetCustomAttributes(typeof(ZalriRex.Supervision.DispatcherSerializableFieldAttribute), true)
                .Cast<ZalriRex.Supervision.DispatcherSerializableFieldAttribute>().Any(a => !a.PeakValue));
            int[] orders = Server.GetType("Belnolia.Api.Supervision.Models." + model, true).GetProperties()
                .Select(p => p.GetCustomAttribute<DataMemberAttribute>()).Where(d => d != null).Select(d => d.Order).OrderBy(o => o).ToArray();
            Assert.Equal(Enumerable.Range(0, orders.Length), orders);
            Assert.Equal(count, orders.Length);
        }

        [Fact]
        public void ConversionHelperDefaultsToNoScaling()
        {
            Assert.Equal(1, new ConversionHelperAttribute().Denominator);
            Assert.Null(new ConversionHelperAttribute().Enum);
            Assert.Contains(Server.GetTypes().Where(t => t.Namespace == "Belnolia.Api.Supervision.Models").SelectMany(t => t.GetProperties()),
                p => p.GetCustomAttribute<ConversionHelperAttribute>() != null);
        }

        // ---- IxlaVel ----

        [Fact]
        public void IxlaVelItemPublishesOnlyChanges()
        {
            var item = new IxlaVelItem(null);
            Assert.Null(item.PublishRawValues(true, null));
            string[] first = item.Update(new[] { "a", "b" }).PublishRawValues(false, null);
            Assert.Equal(new[] { "a", "b" }, first);
            Assert.Null(item.PublishRawValues(false, first));
            Assert.Equal(first, item.PublishRawValues(true, first));        // mode=init
            item.Update(null);
            Assert.Null(item.PublishRawValues(false, first));
            Assert.Equal(new[] { "a", "c" }, item.Update(new[] { "a", "c" }).PublishRawValues(false, first));
        }

        [Fact]
        public void FieldHelpersFollowTheShippedConfig()
        {
            var doc = new XmlDocument();
            doc.Load(Path.Combine(Path.GetDirectoryName(typeof(SupervisionRuleTests).Assembly.Location), "..", "..", "config", "IxlaVel.config"));
            var app = new IxlaVelHttpApplication(null, null);
            var agents = (FieldHelper[])Call(app, app.GetType(), "SettingsChangedHelper", doc, "Agent");
            Assert.Equal("account,firstname,lastname,pause,state,statestart,voicestate,handled,positive", string.Join(",", agents.Select(f => f.Path)));
            Assert.Equal(typeof(Agent), agents[0].Type);
            Assert.Equal(1, agents[0].Index);                                // Agent.Account is DataMember 1
            Assert.True(agents[0].IsPositive);
            FieldHelper sum = ((FieldHelper[])Call(app, app.GetType(), "SettingsChangedHelper", doc, "Inbound")).Last();
            Assert.Equal("notabandoned", sum.Path);
            Assert.Equal(new[] { true, false }, sum.Fields.Select(f => f.IsPositive));
            Assert.Equal(7, sum.ComputeDelegate(sum.Fields, new object[] { 10, 3 }));
            Assert.Empty((FieldHelper[])Call(app, app.GetType(), "SettingsChangedHelper", doc, "Bogus"));
        }

        /// <summary>An interface answered by a function of the member name (others: default values, stubs).</summary>
        private sealed class Fake : RealProxy
        {
            private readonly Func<string, object[], object> m_Answer;
            public Fake(Type type, Func<string, object[], object> answer = null) : base(type) { m_Answer = answer ?? ((n, a) => null); }
            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                Type type = ((MethodInfo)call.MethodBase).ReturnType;
                object value = m_Answer(call.MethodName, call.Args) ?? (type.IsInterface ? new Fake(type).GetTransparentProxy()
                    : type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null);
                return new ReturnMessage(value, null, 0, call.LogicalCallContext, call);
            }
        }

        [Fact]
        public void IxlaVelSendsTheFullRowOnInitThenOnlyChangedColumns()
        {
            var app = new IxlaVelHttpApplication(null, null);
            app.GetType().GetField("m_AdminAccess", Any).SetValue(app, DataTests.Admin(
                new ZalriRex.Admin.Agent { Id = "S1", SupervisorRights = 1, State = 1 }, new ZalriRex.Admin.Agent { Id = "A1", State = 1 }));
            app.GetType().GetField("m_ConfigFile", Any).SetValue(app, Path.Combine(Path.GetDirectoryName(typeof(SupervisionRuleTests).Assembly.Location), "..", "..", "config", "IxlaVel.config"));
            Call(app, app.GetType(), "LoadConfigFile");
            Action<string, string[]> publish = (key, values) => Call(app, app.GetType(), "DispatcherSupItem_Changed", DispatcherItemTypes.Request, "Agent_A1", key, values);
            var session = new HttpSession("s1", "ixlavel", null, 10);
            Func<string, string> poll = query =>
            {
                string sent = null;
                var response = new Fake(typeof(IHttpResponse), (n, a) => { if (n == "SendText") sent = (string)a[0]; return null; });
                var request = new Fake(typeof(IHttpRequest), (n, a) => n == "get_Session" ? session : n == "get_SessionID" ? "s1"
                    : n == "get_Url" ? new Uri("http://127.0.0.1/ixlavel/?" + query) : n == "get_Response" ? response.GetTransparentProxy() : (object)null);
                app.ProcessRequest((IHttpRequest)request.GetTransparentProxy());
                session.IsNewSession = false;
                return sent.Replace("\r\n", "\n");
            };
            publish("@@Parameters", new[] { "A1", "jdoe", "John", "D%27Arc%2C%20Jr", "100", "", "", "", "", "True", "P1", "Lunch", "" });
            const string header = "\"id\",\"account\",\"firstname\",\"lastname\",\"pause\",\"state\",\"statestart\",\"voicestate\",\"handled\",\"positive\"\n";
            // 033 escapes its values; the CSV carries them URI-encoded in quotes
            Assert.Equal(header + "\"A1\",\"jdoe\",\"John\",\"D'Arc%2C%20Jr\",\"Lunch\",,,,,\n-\n", poll("mode=init&filter=agent&userid=S1"));
            Assert.Equal(header + "-\n", poll("filter=agent"));
            publish("@@Parameters", new[] { "A1", "jdoe", "John", "D%27Arc%2C%20Jr", "100", "", "", "", "", "True", "", "", "" });
            Assert.Equal("\"A1\",,,,\"\",,,,,\n-\n", poll("filter=agent&headers=false"));
            // another user: his own rights apply
            Assert.Equal("-\n", poll("mode=init&filter=agent&headers=false&userid=A1"));
        }

        [Fact]
        public void CsvValuesAreUriEncodedInQuotes()
        {
            Assert.Equal("\"a%20b%2C%22c%22%3Bd\"", Call(null, typeof(IxlaVelHttpApplication), "EncapsulateInQuotes", "a b,\"c\";d"));
            Assert.Equal("a b,\"c\";d", Call(null, typeof(IxlaVelHttpApplication), "DecapsulateInQuotes", "\"a%20b%2C%22c%22%3Bd\""));
        }

        [Fact]
        public void SupCheckFilterShowsWhatTheSupervisorsGroupReaches()
        {
            AdminAccess admin = DataTests.Admin(
                new ZalriRex.Admin.Agent { Id = "S1", SupervisorRights = 1, SupGroupKey = "G1", State = 1 },
                new ZalriRex.Admin.Agent { Id = "A1", GroupKey = "G1.x", State = 1 },
                new ZalriRex.Admin.Agent { Id = "A2", GroupKey = "G2", State = 1 },
                new ZalriRex.Admin.Agent { Id = "N1", GroupKey = "G1", State = 1 });
            Type filter = Server.GetType("ZalriRex.ApplicationServer.SupCheckFilter", true);
            var session = new HttpSession("s1", "app", null, 10);
            session["AgentID"] = "S1";
            Func<string, bool> allowed = id => (bool)Call(null, filter, "IsAllowed", admin, session, id);
            Assert.True(allowed("Agent_A1"));
            Assert.True(allowed("Supervisors_A1"));
            Assert.False(allowed("Agent_A2"));
            Assert.False(allowed("Agent_Nobody"));
            Assert.True(allowed("NoPrefix"));
            Assert.True(((SortedDictionary<string, bool>)session["AllowedViews"])["Agent_A1*"]);
            // a user without supervisor rights sees nothing
            session["AgentID"] = "N1";
            session.Remove("AllowedViews");
            Assert.False(allowed("Agent_A1"));
        }

        [Fact]
        public void SupCheckFilterAppliesTheViewRestrictionsOfAnInformationLevel()
        {
            AdminAccess admin = DataTests.Admin(
                new ZalriRex.Admin.Agent { Id = "S1", SupervisorRights = 1, State = 1 },
                new ZalriRex.Admin.Agent { Id = "A1", State = 1 },
                new ZalriRex.Admin.ViewRestriction { Id = "R1", UserId = "S1", TargetType = (int)ZalriRex.Admin.RestrictionTargetType.Agent, TargetId = "A1", InformationLevel = (int)ZalriRex.Admin.RestrictionInformationLevel.RemarkOnly });
            var session = new HttpSession("s1", "app", null, 10);
            session["AgentID"] = "S1";
            MethodInfo isAllowed = Server.GetType("ZalriRex.ApplicationServer.SupCheckFilter", true).GetMethod("IsAllowed", new[] { typeof(AdminAccess), typeof(IHttpSession), typeof(string), typeof(string) });
            Assert.True((bool)isAllowed.Invoke(null, new object[] { admin, session, "Agent_A1", "@@Parameters" }));
            // the remarks of A1 are denied to S1
            Assert.False((bool)isAllowed.Invoke(null, new object[] { admin, session, "Agent_A1", "@@Remarks" }));
        }

        [Fact]
        public void SupCheckFilterReachesActivitiesByTheirPrefixes()
        {
            AdminAccess admin = DataTests.Admin(
                new ZalriRex.Admin.Agent { Id = "S1", SupervisorRights = 1, SupGroupKey = "G1", State = 1 },
                new ZalriRex.Admin.InboundActivity { Id = "I1", GroupKey = "G1", State = 1 },
                new ZalriRex.Admin.OutboundActivity { Id = "O1", GroupKey = "G1", State = 1 });
            var session = new HttpSession("s1", "app", null, 10);
            session["AgentID"] = "S1";
            Type filter = Server.GetType("ZalriRex.ApplicationServer.SupCheckFilter", true);
            // IxlaVel's lists and the supervision item ids
            foreach (string id in new[] { "INBOUND_I1", "OUTBOUND_O1", "Inbound_I1", "Outbound_O1" })
                Assert.True((bool)Call(null, filter, "IsAllowed", admin, session, id), id);
        }

        [Fact]
        public void AKeylessUpdateOfTheSupervisorsTimerItemEndsTheBuffer()
        {
            const string timer = "033746BA3B754C63ABDF4E872BAED03C";
            var dispatcher = new MainDispatcher();
            var triggers = new List<string>();
            var sink = new DispatcherClient(dispatcher, DispatcherItemTypes.Supervision, DispatcherEventTypes.All, DispatcherDataModes.Buffered);
            sink.ItemTriggered += (type, id, trigger, p) => { lock (triggers) triggers.Add(id + " " + trigger); };
            var publisher = new ZalriRex.Supervision.DispatcherPublisher(new DispatcherClient(dispatcher));
            publisher.StartProcessing();
            publisher.AddToQueue(new ZalriRex.Supervision.DispatcherPublisherArg(timer, DispatcherItemTypes.Supervision, ZalriRex.Supervision.DisptacherAction.Add));
            publisher.AddToQueue(new ZalriRex.Supervision.DispatcherPublisherArg(timer, DispatcherItemTypes.Supervision, ZalriRex.Supervision.DisptacherAction.Update));
            for (int i = 0; i < 50 && triggers.Count == 0; i++)
                Thread.Sleep(20);
            lock (triggers)
                Assert.Equal(new[] { timer + " @@BufferDispatched" }, triggers.ToArray());
        }

        [Fact]
        public void UnloadStopsTheSupervisionThreadAndLeavesTheDispatcherAndAStartResumesThem()
        {
            if (typeof(BaseApplication).GetField("m_Monitoring", Any).GetValue(null) == null)
                typeof(BaseApplication).GetField("m_Monitoring", Any).SetValue(null, new ZalriRex.ApplicationServer.Diagnostics.NullMonitoring());
            var dispatcher = new MainDispatcher();
            var sinks = (ICollection)typeof(MainDispatcher).GetField("m_EventSinks", Any).GetValue(dispatcher);
            var app = new SupervisionHttpApplication(null, null);
            typeof(BaseApplication).GetField("m_Domain", Any).SetValue(app, new Fake(typeof(IDomain), (n, a) => n == "get_Item" ? dispatcher : null).GetTransparentProxy());
            Func<Thread> thread = () => (Thread)typeof(ZalriRex.Tools.Threading.ControlledThread).GetField("m_Thread", Any).GetValue(app.GetType().GetField("m_SupervisionThread", Any).GetValue(app));
            for (int i = 0; i < 2; i++)
            {
                Assert.True(app.Start());
                Assert.True(thread().IsAlive);
                Assert.Equal(1, sinks.Count);
                Assert.True(app.Unload());
                Assert.True(thread().Join(2000));
                Assert.Equal(0, sinks.Count);
            }
        }

        // ---- tickets ----

        [Fact]
        public void TicketsAreEnqueuedThroughTheAcdAndDequeuedWhenRemoved()
        {
            TicketsController.Monitoring = new ZalriRex.ApplicationServer.Diagnostics.NullMonitoring();
            AdminAccess admin = DataTests.Admin(new ZalriRex.Admin.InboundActivity { Id = "T1", Media = (int)MediaType.Ticket, QueueId = "Q1", CampaignId = "C1", State = 1 });
            var dispatcher = new MainDispatcher();
            var triggers = new List<string>();
            var sink = new DispatcherClient(dispatcher, DispatcherItemTypes.Contact, DispatcherEventTypes.All, DispatcherDataModes.Data);
            sink.ItemTriggered += (type, id, trigger, p) => { lock (triggers) triggers.Add(trigger); };
            var controller = new TicketsController(admin, dispatcher);

            string added = controller.TestAdd("T1");
            string id = controller.GetTickets(null).Single();
            Assert.Matches("^Ticket Id:" + id + " Queued \\(.+\\) created$", added);
            Assert.Equal("Q1", sink.GetItemData(DispatcherItemTypes.Contact, id, "@@Queue"));
            Assert.Equal(MediaType.Ticket, sink.GetItemData(DispatcherItemTypes.Contact, id, "@@Media"));
            Assert.Equal("C7476D0D0D194771849028A672ED559B", sink.GetItemData(DispatcherItemTypes.Contact, id, "@@ControllerId"));
            // a second ticket of the same activity waits behind the queued one, whose queue entry is updated
            controller.TestAdd("T1");
            string next = controller.GetTickets(null).Single(t => t != id);
            Assert.Equal(TicketState.ToHandle, TicketOf(controller, next).State);
            // removing the queued one: it dies, the next is enqueued, a dequeue updates the queue
            Assert.EndsWith(" will be removed", controller.TestRemove(id));
            Assert.Equal(TicketState.Dead, TicketOf(controller, id).State);
            Thread.Sleep(200);
            // the dispatcher's notification pool runs triggers of different contacts in parallel,
            // so the next one's enqueue and the removed one's dequeue come in either order
            lock (triggers)
            {
                Assert.Equal(new[] { "@@Enqueue", "@@Update", "@@StatEvent" }, triggers.Take(3));
                Assert.Equal(new[] { "@@Dequeue", "@@Enqueue" }, triggers.Skip(3).OrderBy(t => t));
            }
        }

        private static Ticket TicketOf(TicketsController controller, string id) =>
            ((Tickets)typeof(TicketsController).GetField("m_Tickets", Any).GetValue(controller)).GetTicket(id);

        // ---- recording profiles (029) ----

        [Fact]
        public void OldTransferSettingsMoveIntoTheServerLists()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<ProfileData><VoiceServerList><TransferProfileData><Host>kept</Host></TransferProfileData></VoiceServerList>"
                + "<TransferCcIp><string>h1</string><string>h2</string></TransferCcIp><TransferCcUser>u</TransferCcUser><TransferCcType>Http</TransferCcType>"
                + "<TransferOfficeIp><string>o1</string></TransferOfficeIp><TransferOfficeRequestTimeOut>30</TransferOfficeRequestTimeOut></ProfileData>");
            var profile = new Profile { FileName = file };
            Assert.True(profile.Load());
            File.Delete(file);
            Assert.Equal(new[] { "kept", "h1", "h2" }, profile.Data.VoiceServerList.Select(s => s.Host));
            Assert.All(profile.Data.VoiceServerList.Skip(1), s => { Assert.Equal("u", s.User); Assert.Equal(TransferProfileData.Types.Http, s.Type); Assert.Equal(TransferProfileData.Medias.Voice, s.Media); });
            Assert.Equal(30, profile.Data.OfficeServerList.Single().RequestTimeOut);
            Assert.Equal(TransferProfileData.Types.Ftp, profile.Data.OfficeServerList.Single().Type);
            Assert.Empty(profile.Data.TransferCcIp);
            Assert.Empty(profile.Data.TransferOfficeIp);
            Assert.True(new Profile().Load());                                // no file: nothing to move
        }
    }
}
