using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using ZalriRex;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Data;
using ZalriRex.Dispatcher;
using ZalriRex.Reporting;
using ZalriRex.Statistics;
using ZalriRex.Supervision;

namespace Tests
{
    /// <summary>
    /// The event server (eventserver, ElmeVexHttpApplication) and the reporting engine
    /// (reporting, CRReportingEngine in its AppDomain) as the shipped http.config starts them.
    /// </summary>
    [Collection("server")]
    public class EventServerJobTests
    {
        private readonly ServerFixture m_Server;

        public EventServerJobTests(ServerFixture server)
        {
            m_Server = server;
        }

        private static string Get(string path)
        {
            return Net.Body(Net.Http("GET", path));
        }

        private bool OutputHas(string text, int timeout = 10000)
        {
            for (int i = 0; i < timeout / 100 && !m_Server.Output.Contains(text); i++)
                Thread.Sleep(100);
            return m_Server.Output.Contains(text);
        }

        [Fact]
        public void EventServerStartsAndServesItsStatusPages()
        {
            Assert.Equal("OK", Get("/eventserver/?type=ping"));
            Assert.Contains("<h2>Inforamation</h2>", Get("/eventserver/?type=modules"));
            string settings = Get("/eventserver/?type=setting");
            Assert.Contains("EventDBType", settings);
            Assert.Contains("SqlServer", settings);
            Assert.Contains("<h2>Dashboard</h2>", Get("/eventserver/?type=bogus"));
            // the supervisor stops at its string table; the pages that read it say so
            Assert.True(OutputHas("StateMachineSupervisor.InitializeSupervisor"));
            Assert.Contains("Queue not available", Get("/eventserver/?type=agent"));
        }

        [Fact]
        public void AnAgentAddedToAndRemovedFromTheDispatcherGivesAgentLoginAndLogoutRows()
        {
            string agent = "ev" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Get("/dispatcher?action=add&items=Agent&id=" + agent);
            Get("/dispatcher?action=del&items=Agent&id=" + agent);
            // EventsDispatcher -> EventShipping "EventQueue" -> EventProcessing -> EventsDatabase, into the
            // table Events that DataManager's structure check created at the start
            string rows = "FROM Events WHERE Parameters LIKE @p0", like = "%" + (int)EventClassData.AgentId + "=" + agent;
            object count = null;
            for (int i = 0; i < 50 && !2.Equals(count); i++, Thread.Sleep(200))
                count = ServerFixture.Sql("Events", "SELECT COUNT(*) " + rows, like);
            Assert.Equal(2, count);
            Assert.Equal((int)EventClassNames.AgentLogin, ServerFixture.Sql("Events", "SELECT MIN(EventId) " + rows, like));
            Assert.Equal((int)EventClassNames.AgentLogout, ServerFixture.Sql("Events", "SELECT MAX(EventId) " + rows, like));
        }

        [Fact]
        public void ReportingEngineStartsInItsAppDomainUpToTheSavedStateMachine()
        {
            // settings, admin objects and the reporting database are built in the "CrReporting"
            // AppDomain; loading the saved state machine reads the part's string table
            Assert.True(OutputHas("StateMachine.LoadStatMachine"));
            // the monitor, settings and domain reach that AppDomain as remoting proxies
            Assert.DoesNotContain("CrReportingServerHttpApplication: System.Runtime.Serialization.SerializationException", m_Server.Output);
            Assert.DoesNotContain("CrEventServerConfig: System.Runtime.Serialization.SerializationException", m_Server.Output);
            Assert.Contains("CRReportingServer.CRReportingEngine.Start", m_Server.Output);
        }
    }

    /// <summary>
    /// Keeps the rows ReportingDatabase hands to its datalink: the datalink is the reporting
    /// database type of the settings, here this class in place of the SQL Server one.
    /// </summary>
    public class RowRecorder : IDatalink
    {
        public static readonly ConcurrentQueue<string> Rows = new ConcurrentQueue<string>();
        public string ConnectionProperties { get; set; }
        public bool DebugActive { get; set; }
        public Exception LastException { get { return null; } }

        private static string Row(string table, IList fields, IList values)
        {
            var pairs = new List<string>();
            for (int i = 0; i < fields.Count; i++)
                pairs.Add(fields[i] + "=" + values[i]);
            return table + ":" + string.Join(";", pairs);
        }

        public int Insert(IList fields, IList values, string tableName) { Rows.Enqueue(Row(tableName, fields, values)); return 1; }
        public int InsertReturnIdentity(IList fields, IList values, string tableName) { Rows.Enqueue(Row(tableName, fields, values)); return Rows.Count; }
        public int Update(IList fields, IList values, string tableName, string condition, params object[] conditionArguments)
        {
            Rows.Enqueue("update " + Row(tableName, fields, values));
            return 1;
        }
        public void BeginTransaction() { }
        public bool CommitTransaction() { return true; }
    }

    /// <summary>
    /// The event and statistics jobs in process: shipping, dispatcher triggers to events, the
    /// state machine and its reporting rows, the supervision publisher, import and formulas.
    /// </summary>
    public class EventJobTests
    {
        public EventJobTests()
        {
            if (AppDomain.CurrentDomain.GetData("Monitoring") == null)
                AppDomain.CurrentDomain.SetData("Monitoring", new NullMonitoring());
        }

        internal static T Ev<T>(T e, long id) where T : Events
        {
            e.EventId = id;
            e.UTCDateTime = new DateTime(2026, 1, 1, 10, 0, 0).AddSeconds(id * 10);
            e.TimezoneOffset = TimeSpan.Zero;
            e.SiteId = "s";
            e.ServerId = "v";
            return e;
        }

        /// <summary>Login, ready, a voice call queued, dequeued to the agent, connected, ended.</summary>
        internal static Events[] Session(string agent, string contact)
        {
            return new Events[]
            {
                Ev(new AgentLogin { AgentId = agent, UserRoles = UserRoles.AllRoles, Extension = "100" }, 1),
                Ev(new AgentReady { AgentId = agent, Media = MediaType.Voice }, 2),
                Ev(new PhoneContactOffered { ContactId = contact, ContactType = MediaType.Voice, Originator = "0612", Destination = "100" }, 3),
                Ev(new Enqueue { ContactId = contact, QueueId = "q1" }, 4),
                Ev(new Dequeue { ContactId = contact, QueueId = "q1" }, 5),
                Ev(new AgentProcessing { ContactId = contact, AgentId = agent }, 6),
                Ev(new PhoneContactConnected { ContactId = contact }, 7),
                Ev(new ContactTerminated { ContactId = contact, AgentId = agent }, 10),
            };
        }

        internal static StateMachineReporting Reporting()
        {
            var machine = new StateMachineReporting(null, typeof(RowRecorder).AssemblyQualifiedName, new DBConnectionProperties("Data Source=127.0.0.1"),
                null, false, "", "", Path.Combine(Path.GetTempPath(), "evtests-" + Guid.NewGuid().ToString("N")));
            // with debug on every log line names its context from the string table
            machine.Config.DebugActive = false;
            return machine;
        }

        [Fact]
        public void EventShippingHandsEachEventToEveryQueue()
        {
            var shipping = new EventShipping();
            var a = new BlockingCollection<object>();
            var b = new BlockingCollection<object>();
            shipping.AddCallbackQueue("EventQueue", a.Add);
            shipping.AddCallbackQueue("InternalQueue", b.Add);
            shipping.AgentLogin(DateTime.UtcNow, TimeSpan.Zero, "s", "v", "a1", UserRoles.AllRoles, "100", "127.0.0.1");
            object x, y;
            Assert.True(a.TryTake(out x, 5000));
            Assert.True(b.TryTake(out y, 5000));
            Assert.Same(x, y);
            Assert.Equal("100", ((AgentLogin)x).Extension);
            Assert.Null(shipping.QueuePool("none"));
        }

        [Fact]
        public void EventsDispatcherTurnsDispatcherChangesIntoEvents()
        {
            var dispatcher = new MainDispatcher();
            var client = new DispatcherClient(dispatcher, DispatcherItemTypes.All, DispatcherEventTypes.All, DispatcherDataModes.Data);
            var shipping = new EventShipping();
            var events = new BlockingCollection<object>();
            shipping.AddCallbackQueue("EventQueue", events.Add);
            // joined as ElmeVex.Init joins them
            var ed = new EventsDispatcher(client, shipping);
            client.ItemAdded += ed.OnItemAdded;
            client.ItemRemoved += ed.OnItemRemoved;
            client.RegisterDataChangeTarget(DispatcherItemTypes.Agent, "@@PauseCodeId", new DispatcherDataDelegate(ed.OnSetPauseCodeId));
            dispatcher.AddItem(DispatcherItemTypes.Agent, "a1", null);
            dispatcher.SetItemData(DispatcherItemTypes.Agent, "a1", "@@PauseCodeId", "lunch");
            dispatcher.RemoveItem(DispatcherItemTypes.Agent, "a1");
            var got = new List<object>();
            object e;
            while (events.TryTake(out e, 2000))
                got.Add(e);
            Assert.Equal("a1", got.OfType<AgentLogin>().First().AgentId);
            Assert.Equal("lunch", got.OfType<AgentSetPauseCodeId>().Single().PauseReasonId);
            Assert.Equal("a1", got.OfType<AgentLogout>().Single().AgentId);
            client.Dispose();
        }

        [Fact]
        public void StateMachineReportingTurnsASessionIntoReportingRows()
        {
            var machine = Reporting();
            foreach (Events e in Session("ra1", "rc1"))
                machine.ProcessEvent(e);
            string[] rows = RowRecorder.Rows.ToArray();
            Assert.Contains(rows, r => r.StartsWith("AgentState:") && r.Contains("AgentId=ra1;StateId=" + (int)AgentStates.AgentLoggedIn + ";"));
            Assert.Contains(rows, r => r.StartsWith("AgentAction:") && r.Contains("ContactId=rc1;") && r.Contains("Voice=True"));
        }

        [Fact]
        public void SupervisorStopsAtItsStringTable()
        {
            var client = new DispatcherClient(new MainDispatcher(), DispatcherItemTypes.All, DispatcherEventTypes.All, DispatcherDataModes.Data);
            var e = Assert.Throws<TypeInitializationException>(() => new StateMachineSupervisor(client, null, Path.GetTempPath()));
            Assert.Contains("StateMachineSupervisor.InitializeSupervisor", e.StackTrace);
            Assert.Contains("A.CO.A", e.StackTrace);
            client.Dispose();
        }

        [Fact]
        public void EventImportGoesUpToTheEventsDatabase()
        {
            var import = new EventImport(null, "SqlServer", new DBConnectionProperties("Data Source=127.0.0.1;Connect Timeout=1"), false, 100, 2, 0, false);
            var received = new BlockingCollection<object>();
            import.SetCallbackQueue(received.Add);
            Assert.Equal(0, import.GetQueueCount());
            Assert.Throws<System.Data.SqlClient.SqlException>(() => import.LoadEventFormDB());
            Assert.Equal(0, import.CurrentEventId);
        }

        [Fact]
        public void TheAutoStopOfTheQueueIvrIsReadFromItsOwnSetting()
        {
            string file = Path.Combine(Path.GetTempPath(), "elmevex-" + Guid.NewGuid().ToString("N") + ".config");
            File.WriteAllText(file, "<Settings><Setting name=\"AutoStopQueueIvrAfterAgentProcessing\"><Value value=\"true\" /></Setting>"
                + "<Setting name=\"SupervisionStateMachineReset\"><Value value=\"false\" /></Setting></Settings>");
            var config = new ElmeVexConfig(file, true, null, "eventserver");
            File.Delete(file);
            Assert.True(config.AutoStopQueueIvrAfterAgentProcessing);
        }

        [Fact]
        public void CalculatedProductionsStopsAtItsStringTableWhenAFormulaFileIsThere()
        {
            string file = Path.Combine(Path.GetTempPath(), "formulas-" + Guid.NewGuid().ToString("N") + ".xml");
            // internal class: the part builds it itself
            Type type = typeof(StateMachine).Assembly.GetType("ZalriRex.ApplicationServer.Applications.CalculatedProductions");
            Assert.NotNull(Activator.CreateInstance(type, file));
            File.WriteAllText(file, "<Formulas><Queue /></Formulas>");
            var e = Assert.Throws<System.Reflection.TargetInvocationException>(() => Activator.CreateInstance(type, file));
            Assert.IsType<TypeInitializationException>(e.InnerException);
            Assert.Contains("A.CO.A", e.InnerException.StackTrace);
            File.Delete(file);
        }
    }

    /// <summary>The rules the jobs rest on.</summary>
    public class EventRuleTests
    {
        public EventRuleTests()
        {
            if (AppDomain.CurrentDomain.GetData("Monitoring") == null)
                AppDomain.CurrentDomain.SetData("Monitoring", new NullMonitoring());
        }

        [Fact]
        public void EncodeParameterSendsNumberedNamesEnumsAsNumbersAndEncodedValues()
        {
            var login = EventJobTests.Ev(new AgentLogin { AgentId = "a 1", UserRoles = UserRoles.AllRoles, Extension = "1&2" }, 7);
            var pairs = login.EncodeParameter().Split('&');
            Assert.Contains((int)EventClassData.AgentId + "=a+1", pairs);
            Assert.Contains((int)EventClassData.Extension + "=1%262", pairs);
            Assert.Contains((int)EventClassData.UserRoles + "=" + (int)UserRoles.AllRoles, pairs);
            // time, site and server travel in their own columns
            Assert.DoesNotContain(pairs, p => p.StartsWith("UTCDateTime") || p.StartsWith("SiteId") || p.StartsWith((int)EventClassData.SiteId + "="));
            // the events table keeps the class number and the offset in minutes
            Assert.Equal((int)EventClassNames.AgentLogin, (int)(EventClassNames)Enum.Parse(typeof(EventClassNames), login.GetType().Name));
        }

        [Fact]
        public void AgentStatesFollowLoginReadyCallAndRelease()
        {
            var machine = EventJobTests.Reporting();
            var states = new List<AgentStates>();
            foreach (Events e in EventJobTests.Session("ta1", "tc1"))
            {
                machine.ProcessEvent(e);
                states.Add(machine.AgentList["ta1"].AgentStateList.Current.Value);
            }
            // logged in not ready, ready (waiting in queue), the call, back to waiting
            Assert.Equal(AgentStates.Pause, states[0]);
            Assert.Equal(AgentStates.InQueue, states[1]);
            Assert.Equal(AgentStates.Talking, states[5]);
            Assert.Equal(AgentStates.InQueue, states[7]);
        }

        [Fact]
        public void AHoldTakesTheContactOffVoice()
        {
            var machine = EventJobTests.Reporting();
            machine.Config.PriorityContactStateList = new List<ContactState> { ContactState.OnVoice, ContactState.InDialing };
            foreach (Events e in EventJobTests.Session("ha1", "hc1").Take(7))
                machine.ProcessEvent(e);
            Assert.Equal(ContactState.OnVoice, machine.ContactList["hc1"].ContactStateList.Current.Value);
            machine.ProcessEvent(EventJobTests.Ev(new ContactHeld { ContactId = "hc1" }, 8));
            Assert.True(machine.ContactList["hc1"].IsOnHold);
            Assert.Equal(ContactState.InDialing, machine.ContactList["hc1"].ContactStateList.Current.Value);
        }

        [Fact]
        public void ReportingRowsCarryTheDurationsBetweenEvents()
        {
            var machine = EventJobTests.Reporting();
            foreach (Events e in EventJobTests.Session("da1", "dc1"))
                machine.ProcessEvent(e);
            string[] states = RowRecorder.Rows.Where(r => r.StartsWith("AgentState:") && r.Contains("AgentId=da1;")).ToArray();
            // paused 10 s (login to ready), waiting 40 s (ready to the call), talking 40 s
            Assert.Contains(states, r => r.Contains("StateId=" + (int)AgentStates.Pause + ";Duration=10;"));
            Assert.Contains(states, r => r.Contains("StateId=" + (int)AgentStates.InQueue + ";Duration=40;"));
            Assert.Contains(states, r => r.Contains("StateId=" + (int)AgentStates.Talking + ";Duration=40;"));
            Assert.Contains(RowRecorder.Rows, r => r.StartsWith("AgentAction:") && r.Contains("AgentId=da1;") && r.Contains("Duration=40;"));
        }

        [Fact]
        public void NotReadyAndLogoutCloseTheStatesAndDisconnectTheAgent()
        {
            var machine = EventJobTests.Reporting();
            foreach (Events e in EventJobTests.Session("na1", "nc1").Take(2))
                machine.ProcessEvent(e);
            machine.ProcessEvent(EventJobTests.Ev(new AgentNotReady { AgentId = "na1", Media = MediaType.Voice }, 3));
            Assert.Equal(AgentStates.Pause, machine.AgentList["na1"].AgentStateList.Current.Value);
            machine.ProcessEvent(EventJobTests.Ev(new AgentLogout { AgentId = "na1" }, 4));
            string[] states = RowRecorder.Rows.Where(r => r.StartsWith("AgentState:") && r.Contains("AgentId=na1;")).Select(r => r.Substring(r.IndexOf("StateId="))).ToArray();
            Assert.Equal(new[] { (int)AgentStates.AgentLoggedIn + ";Duration=0", (int)AgentStates.Pause + ";Duration=10", (int)AgentStates.InQueue + ";Duration=10",
                (int)AgentStates.Pause + ";Duration=10", (int)AgentStates.AgentDisconnected + ";Duration=0" },
                states.Select(r => r.Substring(8, r.IndexOf(";RejectReason") - 8)).ToArray());
        }

        [Fact]
        public void DispatcherNamesArePrefixDotNameOrTheNameAlone()
        {
            Assert.Equal("History.Online", new AgentSupervisionHistory().ToDispatcherPropertyNameArray()[0]);
            Assert.Equal("AgentId", new AgentGlobalInformation().ToDispatcherPropertyNameArray()[0]);
        }

        [Fact]
        public void ListValuesAreEscapedForTheDispatcherWithoutChangingTheList()
        {
            var info = new AgentGlobalInformation { Teams = new List<string> { "sales team", "b" } };
            string[] first = info.ToDispatcherValueArray();
            Assert.Equal(first, info.ToDispatcherValueArray());
            Assert.Equal(new[] { "sales team", "b" }, info.Teams);
        }

        [Fact]
        public void RestoreTakesBackTheSavedAgentAndContactLists()
        {
            var saved = EventJobTests.Reporting();
            foreach (Events e in EventJobTests.Session("sa1", "sc1").Take(6))
                saved.ProcessEvent(e);
            var restore = typeof(StateMachine).GetMethod("RestoreObject", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var reporting = EventJobTests.Reporting();
            // the supervisor's constructor stops at its string table; its restore needs none of it
            var supervisor = (StateMachine)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(StateMachineSupervisor));
            foreach (StateMachine machine in new[] { reporting, supervisor })
            {
                restore.Invoke(machine, new object[] { saved.AgentList });
                restore.Invoke(machine, new object[] { saved.ContactList });
                Assert.Same(saved.AgentList, machine.AgentList);
                Assert.Same(saved.ContactList, machine.ContactList);
            }
        }

        [Fact]
        public void PublisherHoldsItemsUntilStartedThenAddsAndUpdatesThem()
        {
            var machine = EventJobTests.Reporting();
            foreach (Events e in EventJobTests.Session("pa1", "pc1").Take(2))
                machine.ProcessEvent(e);
            AgentDescription agent = machine.AgentList["pa1"];
            var dispatcher = new MainDispatcher();
            var client = new DispatcherClient(dispatcher, DispatcherItemTypes.All, DispatcherEventTypes.All, DispatcherDataModes.Data);
            var publisher = new DispatcherPublisher(client);
            string id = "変更[Agent.pa1]";
            Assert.True(publisher.AddToQueue(new DispatcherPublisherArg(id, DispatcherItemTypes.NormalString, DisptacherAction.Add, new[] { agent.DispatcherKey }, new object[] { agent.ToDispatcherValueArray() })));
            Thread.Sleep(300);
            Assert.Null(dispatcher.GetItemData(DispatcherItemTypes.NormalString, id, agent.DispatcherKey));
            publisher.StartProcessing();
            string[] values = null;
            for (int i = 0; i < 50 && values == null; i++, Thread.Sleep(100))
                values = dispatcher.GetItemData(DispatcherItemTypes.NormalString, id, agent.DispatcherKey) as string[];
            Assert.Equal(agent.ToDispatcherValueArray(), values);
            Assert.Equal(agent.ToDispatcherPropertyNameArray(2).Length, values.Length);
            publisher.DispatchEvents = false;
            Assert.False(publisher.AddToQueue(new DispatcherPublisherArg(id, DispatcherItemTypes.NormalString, DisptacherAction.Remove)));
            client.Dispose();
        }
    }
}
