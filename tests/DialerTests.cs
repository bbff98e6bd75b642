using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using Xunit;
using ZalriRex;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Data;
using ZalriRex.Dialer;
using ContactInformation = ZalriRex.Dialer.ContactInformation;

namespace Tests
{
    /// <summary>
    /// The dialer from the start: hosted by DialerApplication, it reads its settings and stops at
    /// the hidden string table (Strings.R), as the README says.
    /// </summary>
    [Collection("server")]
    public class DialerJobTests
    {
        private readonly ServerFixture m_Server;

        public DialerJobTests(ServerFixture server)
        {
            m_Server = server;
        }

        [Fact]
        public void TheDialerIsHostedAndStopsAtTheHiddenStringTable()
        {
            Assert.Contains("at ZalriRex.Dialer.DialerEngine.Start", m_Server.Output);
            Assert.Contains("Hidden string table decoder is not available", m_Server.Output);
            Assert.True(m_Server.Running);
        }

        [Fact]
        public void AScriptSearchRunsItsPagesQueryWithThePostedValue()
        {
            ServerFixture.Sql("master", "CREATE DATABASE ScriptSearch");
            ServerFixture.Sql("ScriptSearch", "CREATE TABLE Contacts (Id nvarchar(10) NULL, LastName nvarchar(20) NULL, HomePhone nvarchar(20) NULL)");
            ServerFixture.Sql("ScriptSearch", "INSERT INTO Contacts (Id, LastName, HomePhone) VALUES ('C1', 'Doe', '0612345678')");
            string page = "<%@ Connection=" + ServerFixture.SqlConnection("ScriptSearch").Replace(' ', '_') + " ConnectionType=sql OneResultPage=one.nsp"
                + " ContactInfoQuery=SELECT_Id,LastName_FROM_Contacts_WHERE_HomePhone=@ContactInfoQuery %>search";
            Assert.Equal("one.nsp", DialerTests.Nsp(new BrateVex(), page, "", "ContactInfoQuery=0612345678"));
            // a page in a subfolder of the script folder
            Assert.Equal("one.nsp", DialerTests.Nsp(new BrateVex(), page, "", "ContactInfoQuery=0612345678", "sub/p.nsp"));
        }
    }

    /// <summary>
    /// The dialer's parts run on their own: an engine over an AdminAccess holding one outbound
    /// activity whose contact list is a SqlContactsProvider on a server that can't be reached.
    /// </summary>
    public class DialerTests
    {
        private const string NoServer = "Data Source=127.0.0.1,1;Initial Catalog=Camp;Connect Timeout=1";
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        private class Log : TraceMonitoring
        {
            public readonly List<string> Lines = new List<string>();
            public Log() { LogLevel = MonitoringLevel.All; }
            protected override void Write(string text, string context, MonitoringLevel level, bool alert) { lock (Lines) Lines.Add(text); }
        }

        private class Settings : DialerSettings
        {
            public Settings(params string[] pairs)
            {
                NameValueCollection values = new NameValueCollection();
                for (int i = 0; i + 1 < pairs.Length; i += 2)
                    values[pairs[i]] = pairs[i + 1];
                Load(values);
                m_DialerConnection = new DBConnectionProperties(NoServer);
            }
        }

        private static DialerEngine Engine(AdminAccess admin, DialerSettings settings)
        {
            DialerEngine engine = new DialerEngine(null, admin, null, null, null, null, null);
            typeof(DialerEngine).GetField("dialerSettings", Any).SetValue(engine, settings);
            typeof(DialerEngine).GetField("dialerStats", Any).SetValue(engine, new DialingStats(null, settings.DialerConnection));
            return engine;
        }

        /// <summary>Activity "OUT1" of campaign "CAMP", its list "L1" on table Contacts_1, as the engine wraps it.</summary>
        private static DialerActivity Activity(Log log, out DialerEngine engine, params string[] settings)
        {
            OutboundActivity act = new OutboundActivity { Id = "OUT1", CampaignId = "CAMP", QueueId = "Q1", State = 1, DataSources = "<DataSources><DataSource id=\"L1\" table=\"Contacts_1\" /></DataSources>" };
            engine = Engine(DataTests.Admin(act, new Campaign { Id = "CAMP", ConnectionString = NoServer, SystemTable = "Sys_1" }), new Settings(settings));
            return new DialerActivity(engine, act, log);
        }

        private static Contact Dialed(ActivityEngine engine, params DialDisconnectionReason[] reasons)
        {
            Contact contact = new Contact(engine, new ContactInformation { ContactId = "C1" }, "L1");
            for (int i = 0; i < reasons.Length; i++)
            {
                contact.AddDialedDestination("010" + i);
                contact.DialResult(reasons[i]);
            }
            return contact;
        }

        /// <summary>Stands in for an interface: answer's value, else a stand-in or the default.</summary>
        private sealed class Stand : RealProxy
        {
            private readonly Func<string, object[], object> m_Answer;
            public Stand(Type type, Func<string, object[], object> answer) : base(type) { m_Answer = answer; }
            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                Type type = ((MethodInfo)call.MethodBase).ReturnType;
                object value = m_Answer(call.MethodName, call.Args) ?? (type.IsInterface ? new Stand(type, (n, a) => null).GetTransparentProxy()
                    : type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null);
                return new ReturnMessage(value, null, 0, call.LogicalCallContext, call);
            }
        }

        /// <summary>BrateVex serves page p.nsp (its text given) for ?query, POSTing body when given; where it redirected, or null.</summary>
        internal static string Nsp(BrateVex app, string page, string query, string body, string name = "p.nsp")
        {
            string folder = Path.Combine(Path.GetTempPath(), "nsp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, name)));
            File.WriteAllText(Path.Combine(folder, name), page);
            typeof(BrateVex).GetField("m_StaticFilesPath", Any).SetValue(app, folder);
            if (ZalriRex.ApplicationServer.BaseApplication.Monitoring == null)
                typeof(ZalriRex.ApplicationServer.BaseApplication).GetField("m_Monitoring", Any).SetValue(null, new NullMonitoring());
            string redirect = null;
            var session = new ZalriRex.ApplicationServer.HttpSession("s1", "script", null, 10);
            var request = new Stand(typeof(ZalriRex.ApplicationServer.IHttpRequest), (n, a) => n == "get_Url" ? new Uri("http://127.0.0.1/script/" + name + query) : n == "get_Session" ? session
                : n == "get_Verb" ? (body == null ? "GET" : "POST") : n == "get_RawData" && body != null ? Encoding.UTF8.GetBytes(body) : n == "WaitForCompletion" ? (object)true
                : n == "Redirect" ? redirect = (string)a[0] : null);
            app.ProcessRequest((ZalriRex.ApplicationServer.IHttpRequest)request.GetTransparentProxy());
            Directory.Delete(folder, true);
            return redirect;
        }

        private static object Field(object o, string name)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, Any | BindingFlags.DeclaredOnly);
                if (f != null)
                    return f.GetValue(o);
            }
            return null;
        }

        [Fact]
        public void RulesPickTheWorstReasonAndTheListsProcedureForIt()
        {
            Log log = new Log();
            DialerEngine main;
            ActivityEngine engine = new ActivityEngine(Activity(log, out main, "noAnswerRule", "DoNotRetry;0;0;0"), null, main);
            DialerRules rules = new DialerRules(engine);

            // busy wins over no answer: the default rule for busy is "retry at" in 10 minutes
            var result = rules.ContactNotReached(Dialed(engine, DialDisconnectionReason.NoAnswer, DialDisconnectionReason.Busy));
            Assert.Equal(DialDisconnectionReason.Busy, result.DisconectReason);
            Assert.Equal("0101", result.Destination);
            Assert.Contains(log.Lines, l => l.StartsWith("While executing InternalSetRetryAtCAMP"));

            // the settings' rule for no answer replaces the default
            rules.ContactNotReached(Dialed(engine, DialDisconnectionReason.NoAnswer));
            Assert.Contains(log.Lines, l => l.StartsWith("While executing InternalSetDoNotRetryCAMP"));

            // too many congestions: do not retry, whatever the reason
            Contact congested = Dialed(engine, DialDisconnectionReason.Congestion);
            congested.CongestionCount = 3;
            Assert.Equal(DialDisconnectionReason.ConsoleSimulatorInvalid, rules.ContactNotReached(congested).DisconectReason);
        }

        [Fact]
        public void TriggersOnADialReachTheListThroughItsActivity()
        {
            Log log = new Log();
            DialerEngine engine;
            ActivityEngine activity = new ActivityEngine(Activity(log, out engine), null, engine);
            ((SortedList<string, ActivityEngine>)Field(engine, "activityEngines")).Add("OUT1", activity);
            ((SortedList<string, Contact>)Field(activity, "dialing")).Add("D1", Dialed(activity));

            // @@DialerRetryAtRequest and @@DialerDoNotRetryRequest, as the dispatcher hands them on
            engine.OnContactRetryAtRequested(ZalriRex.Dispatcher.DispatcherItemTypes.Contact, "D1", "@@DialerRetryAtRequest", new object[] { ContactState.DialResultBusy, DateTime.Now.AddHours(1), 0, "A1" });
            engine.OnContactDoNotRetryRequested(ZalriRex.Dispatcher.DispatcherItemTypes.Contact, "D1", "@@DialerDoNotRetryRequest", new object[] { "A1", ContactState.Qualified });
            // a do-not-retry given by an agent takes the list's agent procedure
            Assert.Equal(new[] { "InternalSetRetryAtCAMP", "InternalSetDoNotRetryAgentCAMP" }, log.Lines.Where(l => l.StartsWith("While executing")).Select(l => l.Split(' ', ':')[2]));
        }

        [Fact]
        public void DialingGroupsJoinAgentsAndActivitiesThroughTheirQueues()
        {
            AdminAccess admin = DataTests.Admin(
                new ZalriRex.Admin.Agent { Id = "A1", State = 1 }, new ZalriRex.Admin.Agent { Id = "A2", State = 1 }, new ZalriRex.Admin.Agent { Id = "A3", State = 1 },
                new Team { Id = "T1" }, new Queue { Id = "Q1", State = 1 },
                new AgentTeam { Id = "AT1", AgentId = "A1", TeamId = "T1", BaseLevel = 1 }, new AgentTeam { Id = "AT2", AgentId = "A2", TeamId = "T1", BaseLevel = 1 },
                new TeamCrossPoint { Id = "X1", TeamId = "T1", QueueId = "Q1", BaseLevel = 1 },
                new OutboundActivity { Id = "OUT1", QueueId = "Q1", State = 1, DialMode = (int)DialingMode.Predictive },
                new OutboundActivity { Id = "OUT2", QueueId = "Q2", State = 1, DialMode = (int)DialingMode.Progressive });
            DialerEngine engine = Engine(admin, new Settings());
            var agents = (SortedList<string, ZalriRex.Dialer.Agent>)Field(engine, "agents");
            foreach (string id in new[] { "A1", "A2", "A3" })
                agents.Add(id, new ZalriRex.Dialer.Agent(id, engine) { Teams = id == "A3" ? new string[0] : new[] { "T1" } });

            var groups = (List<AdminDialingGroup>)typeof(DialerEngine).GetMethod("RecomputeAdminDialingGroups", Any).Invoke(engine, null);

            // the agents of Q1 dial OUT1; progressive OUT2 dials without agents; A3 reaches no activity
            Assert.Equal(new[] { "OUT1:A1,A2", "OUT2:" }, groups.Select(g => string.Join(",", g.Activities.Select(a => a.Id)) + ":" + string.Join(",", g.Agents.Select(a => a.Id))));
        }

        [Fact]
        public void AGroupCountsItsReadyAgentsThenPredictsDialsOrLocksThem()
        {
            foreach (bool predictive in new[] { true, false })
            {
                OutboundActivity out1 = new OutboundActivity { Id = "OUT1", CampaignId = "CAMP", QueueId = "Q1", State = 1, Lines = 1, DialMode = (int)DialingMode.Predictive, DataSources = "<DataSources><DataSource id=\"L1\" table=\"Contacts_1\" /></DataSources>" };
                AdminAccess admin = DataTests.Admin(out1, new Campaign { Id = "CAMP", ConnectionString = NoServer }, new Queue { Id = "Q1", State = 1 }, new Team { Id = "T1" },
                    new ZalriRex.Admin.Agent { Id = "A1", State = 1 }, new ZalriRex.Admin.Agent { Id = "A2", State = 1 },
                    new AgentTeam { Id = "AT1", AgentId = "A1", TeamId = "T1", BaseLevel = 1 }, new AgentTeam { Id = "AT2", AgentId = "A2", TeamId = "T1", BaseLevel = 1 },
                    new TeamCrossPoint { Id = "X1", TeamId = "T1", QueueId = "Q1", BaseLevel = 1 });
                DialerEngine engine = Engine(admin, new Settings("neverNeedsProgressive", predictive.ToString()));
                ((SortedList<string, ActivityEngine>)Field(engine, "activityEngines")).Add("OUT1", new ActivityEngine(new DialerActivity(engine, out1, new Log()), null, engine));
                var agents = (SortedList<string, ZalriRex.Dialer.Agent>)Field(engine, "agents");
                var pool = (SortedList<string, ZalriRex.Dialer.Agent>)typeof(DialerEngine).GetField("unaffectedAgents", Any).GetValue(null);
                foreach (string id in new[] { "A1", "A2" })
                {
                    agents[id] = new ZalriRex.Dialer.Agent(id, engine) { Teams = new[] { "T1" }, State = AgentState.Ready, LockingAllowed = true };
                    pool[id] = agents[id];
                }
                var adminGroup = ((List<AdminDialingGroup>)typeof(DialerEngine).GetMethod("RecomputeAdminDialingGroups", Any).Invoke(engine, null)).Single();
                DialerGroup group = new DialerGroup(adminGroup, engine);
                group.CheckAdminConformity();
                DialerDiagnostics diag = new DialerDiagnostics(group.Id);

                if (predictive)
                {
                    group.DoWork(null, 10, diag);
                    Assert.True(diag.IsNonMixedModePredictive);
                    // 2 dials predicted for 2 ready agents, cut to the activity's 1 line; the list has no record for it
                    Assert.Equal(2, diag.DialPrediction);
                    Assert.True(diag.LimitedByLinesRestriction);
                    Assert.True(diag.LimitedByAmountOfDialableRecords);
                }
                else
                {
                    // a list not yet drawn dials progressively: the ready agents are locked first, through the dispatcher
                    Assert.Throws<TypeInitializationException>(() => group.DoWork(null, 10, diag));
                    Assert.True(diag.IsNeedingProgressive);
                }
                Assert.Equal(new[] { 2, 2, 0 }, new[] { diag.AgentsTotal, diag.AgentsReady, diag.AgentsLocked });
            }
        }

        [Fact]
        public void AProgressiveDialEndingOnLineBusyGivesItsLineBack()
        {
            OutboundActivity out1 = new OutboundActivity { Id = "OUT1", CampaignId = "CAMP", QueueId = "Q1", State = 1, DialMode = (int)DialingMode.Progressive, DataSources = "<DataSources><DataSource id=\"L1\" table=\"Contacts_1\" /></DataSources>" };
            DialerEngine engine = Engine(DataTests.Admin(out1, new Campaign { Id = "CAMP", ConnectionString = NoServer }), new Settings());
            Log log = new Log();
            ActivityEngine activity = new ActivityEngine(new DialerActivity(engine, out1, log), null, engine);
            // placed as DialLocked places a progressive dial: listed, and its line counted
            Contact contact = new Contact(activity, new ContactInformation { ContactId = "C1" }, "L1") { DialId = "D1" };
            ((SortedList<string, Contact>)Field(activity, "dialing")).Add("D1", contact);
            activity.LinesInUseIncrement("D1");
            try
            {
                activity.DialingTerminated(contact, DialDisconnectionReason.LineBusy, null);
            }
            catch (TypeInitializationException)
            {
                // the list's update stops at the hidden strings
            }
            Assert.Equal(0, activity.LinesInUse);
            // a second ending of the removed dial only logs: no rules, agent unlock or status write run again
            int logged = log.Lines.Count;
            activity.DialingTerminated(contact, DialDisconnectionReason.LineBusy, null);
            Assert.Equal(0, activity.LinesInUse);
            Assert.DoesNotContain(log.Lines.Skip(logged), l => l.StartsWith("While executing"));
        }

        [Fact]
        public void TheSqlListBuildsItsRetrievalAndProceduresUpToTheConnection()
        {
            DialerEngine engine;
            IContactsDataSource ds = Activity(new Log(), out engine).ContactsDataSources[0];
            Assert.IsType<SqlContactsProvider>(ds);
            var retrieval = (System.Data.SqlClient.SqlCommand)Field(ds, "m_RetrievalCommand");
            Assert.Contains("from Sys_1 SD  WHERE (0=0)", retrieval.CommandText);
            Assert.Equal("InternalSetCallbackCAMP", ((System.Data.IDbCommand)Field(ds, "m_SetCallbackCommand")).CommandText);

            // the parameters a retry is sent with
            ds.GetType().GetMethod("PrepareSetRetryAt", Any).Invoke(ds, new object[] { "C1", ContactState.DialResultBusy, new DateTime(2026, 12, 14), 0, null, true });
            var p = ((System.Data.SqlClient.SqlCommand)Field(ds, "m_SetRetryAtCommand")).Parameters;
            Assert.Equal((int)ContactState.DialResultBusy, p["@state"].Value);
            Assert.Equal("C1", p["@id"].Value);
            Assert.Equal(1, p["@increaseDialed"].Value);

            // no server: nothing is drawn
            Assert.All(ds.GetNextContacts(5, MediaType.Phone, "OUT1"), Assert.Null);
        }

        [Fact]
        public void TheSqlListLocksTheDrawnContactsOnlyWhateverTheirState()
        {
            DialerEngine engine;
            IContactsDataSource ds = Activity(new Log(), out engine).ContactsDataSources[0];
            ds.GetType().GetMethod("PrepareLock", Any).Invoke(ds, new object[] { new object[] { "C1", "C2" } });
            // a fresh contact's NULL state is locked too, and only the drawn contacts are
            Assert.Matches(@"where \(State<>\d+ or State is null\) and " + Field(ds, "m_FieldContactId") + @" in \(@id0,@id1\)$", ((System.Data.IDbCommand)Field(ds, "m_LockCommand")).CommandText);
        }

        [Fact]
        public void TheSqlListCountsItsDialableContactsAgainAndAgain()
        {
            OutboundActivity act = new OutboundActivity { Id = "OUT1", CampaignId = "CAMP", QueueId = "Q1", State = 1,
                DataSources = "<DataSources><DataSource id=\"L1\" table=\"Contacts_1\"><UserSortOrders><Part FieldName=\"Name\" /></UserSortOrders></DataSource></DataSources>" };
            DialerEngine engine = Engine(DataTests.Admin(act, new Campaign { Id = "CAMP", ConnectionString = NoServer, SystemTable = "Sys_1" }), new Settings());
            IContactsDataSource ds = new DialerActivity(engine, act, new Log()).ContactsDataSources[0];
            MethodInfo prepare = ds.GetType().GetMethod("PrepareDialableCount", Any);
            for (int i = 0; i < 2; i++)
            {
                prepare.Invoke(ds, new object[] { MediaType.None, "OUT1" });
                foreach (string cmd in new[] { "m_DialiableNowCountCmd", "m_DialiableNextHourCountCmd" })
                    Assert.StartsWith("select count(*)  from Contacts_1 CD ", ((System.Data.IDbCommand)Field(ds, cmd)).CommandText);
            }
        }

        [Fact]
        public void TheSqlListWithADescriptionSelectsTheSystemColumnsUnderTheNamesItReads()
        {
            OutboundActivity act = new OutboundActivity { Id = "OUT1", CampaignId = "CAMP", QueueId = "Q1", State = 1,
                DataSources = "<DataSources><DataSource id=\"L1\" table=\"Contacts_1\"><description>Name</description></DataSource></DataSources>" };
            DialerEngine engine = Engine(DataTests.Admin(act, new Campaign { Id = "CAMP", ConnectionString = NoServer, SystemTable = "Sys_1" }), new Settings());
            string select = ((System.Data.IDbCommand)Field(new DialerActivity(engine, act, new Log()).ContactsDataSources[0], "m_RetrievalCommand")).CommandText;
            Assert.Contains("SD.DialingModeOverride as SDDialingModeOverride, SD.VoicemailResource as SDVoicemailResource,", select);
            // no copied field: the description column is followed by the system columns, with no empty item between
            Assert.Contains("CD.[Name] as [CDName], SD.DialEndDate", select);
        }

        [Fact]
        public void TheSalesforceListReadsAndLocksCampaignMembers()
        {
            string data = Path.Combine(Path.GetTempPath(), "sf-" + Guid.NewGuid().ToString("N") + ".xml");
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(DialerTests).Assembly.Location), "..", "..", "stubs", "Salesforce", "salesforce-data.xml"), data);
            XmlDocument config = new XmlDocument();
            config.LoadXml("<c><Credentials Login=\"dialer@example.com\" Password=\"dialer\" /><Fields Status=\"Status__c\" PriorityField=\"Priority__c\" /></c>");
            var sf = new ZalriRex.Dialer.SFContactsProvider();
            sf.Initialize("SF", data, "701000000000001AAA", config.DocumentElement.ChildNodes, new NameValueCollection());

            // the batch has the asked size, filled from the start
            ContactInformation[] contacts = sf.GetNextContacts(10, MediaType.Phone, "OUT1").Where(c => c != null).ToArray();
            Assert.Equal(new[] { "00v000000000001AAA", "00v000000000002AAA" }, contacts.Select(c => c.ContactId));
            Assert.Equal("+3220000001", contacts[0].GetDestination(0).Destination);
            // handed out, they are not drawn again
            Assert.All(sf.GetNextContacts(10, MediaType.Phone, "OUT1"), Assert.Null);
            File.Delete(data);
        }

        [Fact]
        public void ManualDialsAreCountedPerLocationAndStopAtTheHiddenStrings()
        {
            ManualEngine manual = new ManualEngine(Engine(DataTests.Admin(), new Settings()));
            var client = (DialerEngine.DialerClient)FormatterServices.GetUninitializedObject(typeof(DialerEngine.DialerClient));
            manual.RequestDial("D1", client, "0102", MediaType.Phone, "Q1", null, "manual", null, "CUST", null, "LOC", false, "agent1");

            Assert.Throws<TypeInitializationException>(() => manual.Distribute(new StringBuilder()));
            Assert.Equal(1, manual.LinesInUse("LOC"));
            Assert.Equal(0, manual.LinesInUse(null));
        }

        [Fact]
        public void ContactsConvertToTheApiModelAndBack()
        {
            // (a destination's media is converted by name; under Mono ZalriRex.MediaType's three
            // zero names spoil that name, so the contact goes out without destinations here)
            ContactInformation ci = new ContactInformation { ContactId = "C1", CustomerId = "CUST", ActivityId = "OUT1", ExpectedProfit = 3 };
            var model = ci.ToApiModel(null, DataTests.Admin(new OutboundActivity { Id = "OUT1", CampaignId = "CAMP" }));
            Assert.Equal(new object[] { "C1", "CUST", "CAMP", 3 }, new object[] { model.InternalId, model.CustomerId, model.CampaignId, model.ExpectedProfit });

            model.Destinations.Add(new Belnolia.Api.Models.ContactDestination { Address = "021", Media = Belnolia.Api.Models.MediaType.Phone, Cost = 2,
                AddressType = Belnolia.Api.Models.ContactAddressType.Fixed | Belnolia.Api.Models.ContactAddressType.Professional });
            ci.UpdateFromApiModel(model);
            ContactDestination back = ci.GetDestination(0);
            Assert.Equal(new object[] { "021", ContactDestinationType.Fixe, ContactDestinationRole.Professional, 2, MediaType.Phone }, new object[] { back.Destination, back.Type, back.Role, back.Cost, back.Media });
        }

        [Fact]
        public void TransitionsKeepTheLastSamplesAndGiveReadyProbabilities()
        {
            Transitions.MaxSamples = 5;
            Transitions t = new Transitions(new DBConnectionProperties(NoServer));
            for (int i = 0; i < 7; i++)
                t.Add(new Transition("T" + i, "A1", MediaType.Phone, "", i % 2 == 0, 10, 20 + i));
            Transitions.MaxSamples = 25;
            // the 2 samples pushed out were never written: dropped from the inserts, not deleted
            Assert.Equal(5, ((List<Transition>)Field(t, "m_ToAdd")).Count);
            Assert.Empty((List<string>)Field(t, "m_ToDelete"));
            // kept T2..T6 (wrap-ups 22..26); ending in (21, 25): T2 and T4 ready, T3 not
            Assert.Equal(0.4f, t.ReadyProbabilityFromWrapup(21, 4));
            Assert.Equal(0f, new Transitions(null).ReadyProbabilityFromWrapup(21, 4));
        }

        [Fact]
        public void ScriptPagesReplaceTheirTags()
        {
            ScriptPage page = new ScriptPage { Id = "2", Title = "Offer" };
            page.Links.Add(new ScriptLink { Title = "Next", TargetPage = "3", ScriptAction = ScriptAction.NAVIGATE });
            MethodInfo replace = typeof(BrateVex).GetMethod("ReplaceTags", Any);
            string html = (string)replace.Invoke(new BrateVex(), new object[] { "<h1><%=CurrentPage.Title%></h1><%=CurrentPage.ListLinks%>[<%=General.Hostname%>]", page, null, new Uri("http://h/script/p.nsp?AcId=OUT1"), "OUT1", false, "", "host", null });
            Assert.Equal("<h1>Offer</h1><UL>\r\n<LI><A href=\"/script/p.nsp?AcId=OUT1&amp;PgId=3\">Next</A>\n</UL>\r\n[host]".Replace("\r\n", Environment.NewLine), html);

            // the base data page fills the contact's row and the qualification given
            System.Data.DataTable row = new System.Data.DataTable();
            row.Columns.Add("Name");
            row.Rows.Add("Doe & Co");
            System.Data.IDataReader reader = row.CreateDataReader();
            reader.Read();
            replace = typeof(CrBaseDataScript).GetMethod("ReplaceTags", Any);
            html = (string)replace.Invoke(new CrBaseDataScript(), new object[] { "<%=Data.Name%>|<%=General.UrlParameters%>|<%=Qualification.Description%>", reader, null, "", "?AcId=OUT1", null, null, "Sale" });
            Assert.Equal("Doe &amp; Co|?AcId=OUT1|Sale", html);
        }

        [Fact]
        public void ScriptPagesCallOnlyTheirScriptsHttpCallLinks()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var asked = new List<string>();
            new System.Threading.Thread(() =>
            {
                try
                {
                    while (true)
                        using (var client = listener.AcceptTcpClient())
                        {
                            var reader = new StreamReader(client.GetStream());
                            lock (asked) asked.Add(reader.ReadLine().Split(' ')[1]);
                            while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                            byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: 2\r\n\r\nok");
                            client.GetStream().Write(answer, 0, answer.Length);
                        }
                }
                catch { }
            }) { IsBackground = true }.Start();
            string crm = "http://127.0.0.1:" + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            ScriptPage page = new ScriptPage { Id = "2", Title = "Offer" };
            page.Links.Add(new ScriptLink { Title = "Tell", TargetPage = "2", ScriptAction = ScriptAction.HTTPCALL, ActionParam = crm + "/crm?title=<%=CurrentPage.Title%>" });
            Script script = new Script(null);
            script.Pages.Add(page);
            BrateVex app = new BrateVex();
            typeof(BrateVex).GetField("m_Scripts", Any).SetValue(app, new SortedList<string, Script> { { "OUT1", script } });
            foreach (string url in new[] { page.Links[0].ActionParam, crm + "/other" })
                Nsp(app, "page", "?AcId=OUT1&PgId=2&RequireHttpCall=" + Uri.EscapeDataString(url), null);
            listener.Stop();
            Assert.Equal(new[] { "/crm?title=Offer" }, asked);
        }

        [Fact]
        public void UpdatesAndHistoryEndAtTheCampaignDatabase()
        {
            XmlDocument fields = new XmlDocument();
            fields.LoadXml("<FieldsConfig><FieldConfig Name=\"Name\" /></FieldsConfig>");
            AdminAccess admin = DataTests.Admin(new OutboundActivity { Id = "OUT1", CampaignId = "CAMP", State = 1 }, new Campaign { Id = "CAMP", ConnectionString = NoServer, FieldsConfig = fields });
            StringWriter trace = new StringWriter();
            var listener = new System.Diagnostics.TextWriterTraceListener(trace);
            System.Diagnostics.Trace.Listeners.Add(listener);
            try
            {
                UpdateHelper update = new UpdateHelper(admin);
                update.AddUpdatedField("Name", "x");
                update.ApplyUpdate("OUT1", "C1", null);
                Assert.Contains("CrBaseDataScript: System.Data.SqlClient.SqlException", trace.ToString());

                // the history of a customer: an empty answer when its database can't be read
                Assert.Equal("", ContactHistory.getHistory(NoServer, "CAMP", "CUST"));
            }
            finally
            {
                System.Diagnostics.Trace.Listeners.Remove(listener);
            }
        }
    }
}
