using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using Belnolia.Agenda;
using Belnolia.Applications;
using Xunit;
using ZalriRex.Admin;
using ZalriRex.AgendaServer;
using ZalriRex.ApplicationServer;
using ZalriRex.Tools.Collections;
using Group = Belnolia.Agenda.Group;
using Location = Belnolia.Agenda.Location;

namespace Tests
{
    /// <summary>
    /// The agenda (026, 002) through the running server, up to AL.A, the agenda's hidden string
    /// table (its resource is not here: every lookup throws TypeInitializationException).
    /// </summary>
    [Collection("server")]
    public class AgendaJobTests
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private readonly ServerFixture m_Server;

        public AgendaJobTests(ServerFixture server)
        {
            m_Server = server;
        }

        private static string Http(string path, string headers = "")
        {
            return Net.Http("GET", path, headers, null, 10000);
        }

        private string ShareToken()
        {
            Match setting = Regex.Match(System.IO.File.ReadAllText(System.IO.Path.Combine(m_Server.Folder, "http.config")), "key=\"ShareToken\" value=\"([^\"]*)\"");
            return setting.Success ? setting.Groups[1].Value : "<SHARE_TOKEN>";
        }

        /// <summary>GET answering the digest challenge with the shared account, in the challenge's session.</summary>
        private string Shared(string path)
        {
            string challenge = Http(path);
            string header = Regex.Match(challenge, "www-authenticate: (Digest .*)\r\n").Groups[1].Value;
            string cookie = "Cookie: zalrirexhttpserversessionid=" + Regex.Match(challenge, "sessionid=([0-9a-f]+)").Groups[1].Value + "\r\n";
            return Http(path, cookie + "Authorization: " + DigestAuthentication.GetClientAuthentication("GET", path, header, new NetworkCredential("belnolia", ShareToken())) + "\r\n");
        }

        private static void AssertStopsAtAL(Action action)
        {
            Exception ex = Record.Exception(action);
            while (ex is TargetInvocationException || (ex is TypeInitializationException && ((TypeInitializationException)ex).TypeName != "A.AL"))
                ex = ex.InnerException;
            Assert.Equal("A.AL", Assert.IsType<TypeInitializationException>(ex).TypeName);
        }

        [Fact]
        public void AddOnFailsAtALIsLoggedAndTheServerKeepsServing()
        {
            Assert.Contains("Loaded addon definition for agenda", m_Server.Output);
            // the static field InstancesCounters = new CounterRegistration(A.AL.A(53), ...) of AgendaServerAddon
            Assert.Matches(@"ERROR CrAppServer: System.Reflection.TargetInvocationException.*---> System.TypeInitializationException: The type initializer for 'Belnolia.Applications.AgendaServerAddon' threw an exception. ---> System.TypeInitializationException: The type initializer for 'A.AL' threw an exception.", m_Server.Output);
            Assert.DoesNotContain("Addon module 'agenda' loaded", m_Server.Output);
            AssertStopsAtAL(() => new AgendaServerAddon());
            Assert.True(m_Server.Running);
            Assert.Contains("CHECK/1.0 200 OK", Net.Tcp(ServerFixture.Port(8089), "GET / CHECK/1.0\r\n\r\n"));
        }

        [Fact]
        public void TypeFactoryBuildsTheOneJoinedClass()
        {
            var factory = new AgendaServerTypeFactory();
            Type type = factory.GetRealType();
            Assert.Equal("A.AgendaServer", type.FullName);
            Assert.IsType(type, factory.CreateInstance(new object[] { null, null }));
            Assert.True(typeof(BaseApplication).IsAssignableFrom(type));
            // HK, PritaRio and AgendaHttpApplication are gone, their members live in AgendaServer under the full names
            Assembly asm = type.Assembly;
            Assert.Null(asm.GetType("A.HK"));
            Assert.Null(asm.GetType("GoAgenda.PritaRio"));
            Assert.Null(asm.GetType("PritaRio.AgendaHttpApplication"));
            foreach (string field in new[] { "adminAccess", "connectionProperties", "agendaManagerInfo", "dispatcherClient", "agendaLinks", "infoTargets",
                "listSeparator", "unixEpoch", "ampersandSeparator", "equalsSeparator", "rootPath", "defaultDocument", "httpDomainSettings", "applicationDefinition" })
                Assert.NotNull(type.GetField(field, Any));
            Assert.DoesNotContain(type.GetFields(Any), f => f.Name.Length == 1);
            foreach (string method in new[] { "HandleRequest", "SendAgendaPage", "ProcessAppointment", "ListAppointments", "SendContextPage", "SendAppointmentsPage",
                "CheckAvailable", "AddActivityAppointment", "GetContextCalendar", "GetActivityCalendar", "GetMemberCalendar", "InitializeAppointmentsDatabases" })
                Assert.NotEmpty(type.GetMember(method, Any));
        }

        private string WaitFor(string text)
        {
            for (int i = 0; i < 50 && !m_Server.Output.Contains(text); i++)
                Thread.Sleep(100);
            return m_Server.Output;
        }

        [Fact]
        public void AgendaApplicationAnswersAndStopsAtALWhenRegisteringItsExtensionFunctions()
        {
            // the functions ask for the digest like the pages
            Assert.StartsWith("HTTP/1.0 401", Http("/agenda/?function=checkallavailables"));
            Assert.Contains("404 Not Found", Shared("/agenda/?function=bogus"));
            Assert.EndsWith("Unknown function", Shared("/agenda/?function=bogus"));
            // no appointments context in the admin data without SQL Server
            Assert.EndsWith("No context provided or correct", Shared("/agenda/?function=checkavailable&appointmentscontext=none&begin=2026-01-05%2009:00:00"));
            Assert.EndsWith("No context provided or correct", Shared("/agenda/?function=checkallavailables"));
            // no session member: forbidden before any page is built
            Assert.StartsWith("HTTP/1.0 403", Http("/agenda/?context=x"));
            Assert.Contains("HK Loaded", WaitFor("HK Loaded"));
            // Start takes the agent client's admin access, then new JK(this) reads the function's name from AL.A
            Assert.Matches(@"The type initializer for 'A.AL' threw an exception\.(.|\n)*?at A\.JK\.\.ctor \(A\.AgendaServer application\).*\n\s*at A\.AgendaServer\.Start \(\)",
                WaitFor("at A.AgendaServer.Start ()"));
            Assert.DoesNotContain("HK Started", m_Server.Output);
        }

        [Fact]
        public void AgendaPagesAskForDigestAndRefuseAWrongPassword()
        {
            string challenge = Http("/agenda/");
            Assert.StartsWith("HTTP/1.0 401", challenge);
            string header = Regex.Match(challenge, "www-authenticate: (Digest realm=\"agenda\".*)\r\n").Groups[1].Value;
            Assert.NotEqual("", header);
            string cookie = "Cookie: zalrirexhttpserversessionid=" + Regex.Match(challenge, "sessionid=([0-9a-f]+)").Groups[1].Value + "\r\n";
            string wrong = DigestAuthentication.GetClientAuthentication("GET", "/agenda/", header, new NetworkCredential("nobody", "x"));
            Assert.StartsWith("HTTP/1.0 401", Http("/agenda/", cookie + "Authorization: " + wrong + "\r\n"));
            // the shared account (setting ShareToken, else the program's default) passes the digest but holds no appointments member
            string shared = DigestAuthentication.GetClientAuthentication("GET", "/agenda/", header, new NetworkCredential("belnolia", ShareToken()));
            Assert.StartsWith("HTTP/1.0 403", Http("/agenda/", cookie + "Authorization: " + shared + "\r\n"));
        }

        [Fact]
        public void RemovalListingSetsTheDialerVariablesInItsScript()
        {
            typeof(BaseApplication).GetField("m_Monitoring", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, new ZalriRex.ApplicationServer.Diagnostics.NullMonitoring());
            ServerFixture.Sql("master", "CREATE DATABASE AgendaRemovals");
            ServerFixture.Sql("AgendaRemovals", "CREATE TABLE AgendaItems (ItemId nvarchar(50) NULL)");
            ServerFixture.Sql("AgendaRemovals", "CREATE PROCEDURE void_agendaitem_sel_01 @ItemId nvarchar(50) AS SELECT * FROM AgendaItems WHERE ItemId = @ItemId");
            object app = new AgendaServerTypeFactory().CreateInstance(new object[] { null, null });
            app.GetType().GetField("connectionProperties", Any).SetValue(app, new ZalriRex.Data.DBConnectionProperties(ServerFixture.SqlConnection("AgendaRemovals")));
            // AgendaManagerInfo's and AgendaManagerSystem's initializers read AL.A: the state is built without them
            var system = (AgendaManagerSystem)FormatterServices.GetUninitializedObject(typeof(AgendaManagerSystem));
            system.AppointmentIds = new[] { "1", "2" };
            var info = (AgendaManagerInfo)FormatterServices.GetUninitializedObject(typeof(AgendaManagerInfo));
            info.System = system;
            info.User = new AgendaManagerUser();
            info.Context = new AppointmentsContext { Id = "C1" };
            info.Member = new AppointmentsMember { Id = "M1" };
            app.GetType().GetField("agendaManagerInfo", Any).SetValue(app, info);
            string page = (string)app.GetType().GetMethod("M", Any, null, Type.EmptyTypes, null).Invoke(app, null);
            Assert.Contains("Ids removed", page);
            // the dialer variables are set inside the script, the table markup stays out of it
            string script = Regex.Match(page, "<script[^>]*>(.*?)</script>", RegexOptions.Singleline).Groups[1].Value;
            Assert.Contains("g_dialerkeySessionid = \"M1\";", script);
            Assert.Contains("g_dialerkeyInstance = \"C1\";", script);
            Assert.DoesNotContain("<tr", script);
            Assert.Contains("2 Appointments removed", page);
        }

        [Fact]
        public void ExtensionFunctionsAndPageStateStopAtAL()
        {
            Type server = typeof(AgendaServerTypeFactory).Assembly.GetType("A.AgendaServer");
            object app = new AgendaServerTypeFactory().CreateInstance(new object[] { null, null });
            foreach (string name in new[] { "JK", "KK", "LK", "MK", "NK", "PK" })
            {
                Type function = server.Assembly.GetType("A." + name);
                Assert.True(typeof(Belnolia.Applications.AgentExtensions.IExtensionFunction).IsAssignableFrom(function));
                AssertStopsAtAL(() => Activator.CreateInstance(function, Any, null, new[] { app }, null));
            }
            AssertStopsAtAL(() => new AgendaManagerInfo());
            AssertStopsAtAL(() => Tools.Log("x", Tools.LogType.Info));
        }
    }

    /// <summary>
    /// What runs without AL.A: 002's agenda types and cache, PlanningMap, the phone links.
    /// </summary>
    public class AgendaRulesTests
    {
        private static readonly DateTime Day = new DateTime(2026, 1, 5); // a Monday

        private static Group Team(params string[] names)
        {
            var group = new Group("team");
            foreach (string name in names)
                group.Add(new User(name));
            return group;
        }

        private static string Levels(ScheduleItem[] items)
        {
            return string.Join(" ", items.Select(i => i.TimeName + "=" + i.OccupationLevel + "/" + i.OccupationRate));
        }

        [Fact]
        public void ScheduleRatesWholeSlotsByConcurrentMembers()
        {
            Group team = Team("a", "b", "c", "d");
            team["a"].Calendar.Add(new Appointment("a", Day.AddHours(9), 90, "visit", null, null));
            team["b"].Calendar.Add(new Appointment("b", Day.AddHours(9.5), 60, "call", null, null));
            team["b"].Calendar.Add(new Appointment("b", Day.AddHours(9.5), 30, "twice", null, null));
            team["c"].Calendar.Add(new Appointment("c", Day.AddHours(10), 30, null, null, null));
            // 09:00..10:40 by 30 minutes: only whole slots; a member counts once per slot; label = first title
            ScheduleItem[] items = new Schedule(30, team)[Day.AddHours(9), Day.AddHours(10).AddMinutes(40)];
            Assert.Equal("09:00=Light/25 09:30=Medium/50 10:00=Heavy/75", Levels(items));
            Assert.Equal(new[] { "visit", "visit", "visit" }, items.Select(i => i.Label));
            Assert.Equal(Day.AddHours(10).AddMinutes(30), items.Last().To);
            Assert.Equal("05-01", items[0].DayName);
            Assert.Equal(ScheduleOccupationLevel.Free, new Schedule(30, team)[Day.AddHours(12), Day.AddHours(12.5)][0].OccupationLevel);
            Assert.Throws<ArgumentException>(() => new Schedule(0, team));
            Assert.Throws<ArgumentNullException>(() => new Schedule(15, (Group)null));
        }

        [Fact]
        public void ScheduleLimitsItemsAndConcurrency()
        {
            Group team = Team("a", "b");
            team["a"].Calendar.Add(new Appointment("a", Day.AddHours(9), 30, "x", null, null));
            team["b"].Calendar.Add(new DummyAppointment("b", Day.AddHours(11), 30, "closed", null, null));
            // relative concurrency: 2 members and -1 allow one at a time
            Assert.Equal("09:00=Busy/100 09:30=Free/0", Levels(new Schedule(30, team, 0, -1, false)[Day.AddHours(9), Day.AddHours(10)]));
            // the total limit reached makes every slot busy; dummies do not count toward it
            Assert.Equal("09:00=Busy/100 09:30=Busy/100", Levels(new Schedule(30, team, 1, 0, false)[Day.AddHours(9), Day.AddHours(10)]));
            Assert.Equal("11:00=Medium/50", Levels(new Schedule(30, team, 1, 0, false)[Day.AddHours(11), Day.AddHours(11.5)]));
            // without members every appointment counts against the concurrent limit
            team["a"].Calendar.Add(new Appointment("a", Day.AddHours(9), 30, "y", null, null));
            Assert.Equal("09:00=Medium/50", Levels(new Schedule(30, team, 5, 4, true)[Day.AddHours(9), Day.AddHours(9.5)]));
            Assert.Equal(4, new Schedule(Slots.FifteenMinutes, new User("u"))[Day, Day.AddHours(1)].Length);
        }

        [Fact]
        public void ScheduleWithoutMembersAndNoItemLimit()
        {
            Group team = Team("a");
            team["a"].Calendar.Add(new Appointment("a", Day.AddHours(9), 30, "x", null, null));
            team["a"].Calendar.Add(new Appointment("a", Day.AddHours(9), 30, "y", null, null));
            // a zero item limit is no limit, also without members
            Assert.Equal("09:00=Medium/50 09:30=Free/0", Levels(new Schedule(30, team, 0, 4, true)[Day.AddHours(9), Day.AddHours(10)]));
        }

        [Fact]
        public void CalendarsAppointmentsAndLocations()
        {
            var calendar = new PersonalCalendar();
            calendar.Add(new Appointment("m", Day.AddHours(9), Day.AddHours(10), "a", null, null));
            calendar.Add(new Appointment("m", Day.AddHours(10), Day.AddHours(11), "b", null, null));
            // open ends: touching at 10:00 is no overlap
            Assert.Equal(new[] { "b" }, calendar[Day.AddHours(10), Day.AddHours(12)].Select(a => a.Title));
            Assert.Equal(2, calendar[Day.AddHours(9.5), Day.AddHours(10.5)].Length);
            Assert.Equal(Day.AddHours(10.5), new Appointment("m", Day.AddHours(9), 90, null, null, null).EndTime);
            // Store checks the table name before touching the connection; a dummy is never stored
            Assert.False(new Appointment("m", Day, 30, "t", null, null).Store(null, "Appointments; drop table x", "ctx"));
            Assert.Throws<Exception>(() => new DummyAppointment("m", Day, 30, "t", null, null).Store(null, "Appointments", "ctx"));
            Assert.True(new DummyAppointment("m", Day, 30, "t", null, null).Dummy);
            var place = new Location("Main St 1", "1000", "Town", "Country");
            Assert.Equal("Main St 1, 1000 Town", place.ToString());
            place.City = null;
            Assert.Equal("", place.City);
            Assert.Equal("Main St 1, 1000 Town", place.Display);
            var route = new Route(new[] { place, new Location("B", "2", "C") }, 12.5, TimeSpan.FromMinutes(20));
            Assert.Same(place, route.Origin);
            Assert.Equal("B, 2 C", route.Destination.Display);
        }

        [Fact]
        public void CacheExpiresSlidesReplacesAndEvicts()
        {
            var cache = new Cache();
            cache.Add("gone", 1, DateTime.Now.AddMilliseconds(-1));
            cache.Add("fixed", 2, DateTime.Now.AddHours(1));
            cache.Add("slide", 3, TimeSpan.FromMilliseconds(400));
            Assert.Null(cache["gone"]);
            Assert.Null(cache.Remove("gone")); // evicted when read
            Assert.Equal(2, cache["fixed"]);
            for (int i = 0; i < 4; i++)
            {
                Thread.Sleep(200);
                Assert.Equal(3, cache["slide"]); // each read pushes the expiry on
            }
            Thread.Sleep(600);
            Assert.Null(cache["slide"]);
            cache.Add("fixed", 4, DateTime.Now.AddMilliseconds(-1)); // replaces, newest expiry wins
            Assert.Null(cache["fixed"]);
            var numbers = new Cache(true);
            numbers.Add(7, "seven", TimeSpan.FromMinutes(1));
            Assert.Equal("seven", numbers.Remove(7));
            Assert.Null(numbers[7]);
        }

        [Fact]
        public void PlanningMapSplitsTheDayIntoWorkingPeriods()
        {
            var planning = new Planning { Id = "p" };
            var periods = new List<PlanningPeriod>
            {
                new PlanningPeriod { Id = "lunch", DayOfWeek = -1, StartMinute = 12 * 60, EndMinute = 13 * 60 },
                new PlanningPeriod { Id = "night", DayOfWeek = (int)DayOfWeek.Monday, StartMinute = 20 * 60, EndMinute = 24 * 60 },
            };
            typeof(Planning).GetField("m_Periods", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(planning, periods);
            var monday = new PlanningMap(planning, Day.AddHours(15));
            Assert.Equal(new[] { "00:00-12:00 True", "12:00-13:00 False", "13:00-20:00 True", "20:00-00:00 False" },
                monday.Select(p => p.From.ToString("HH:mm") + "-" + p.To.ToString("HH:mm") + " " + p.Working));
            Assert.Equal(Day.AddDays(1), monday.Last().To);
            Assert.True(monday.IsWorking(Day.AddHours(11), Day.AddHours(12)));
            Assert.False(monday.IsWorking(Day.AddHours(11.5), Day.AddHours(12).AddMinutes(1)));
            Assert.False(monday.IsWorking(Day.AddHours(21), Day.AddHours(21.5)));
            Assert.Equal(3, new PlanningMap(planning, Day.AddDays(1)).Count);
            var none = new PlanningMap(null, Day);
            Assert.Empty(none);
            Assert.True(none.IsWorking(Day, Day.AddDays(1)));
        }

        [Fact]
        public void ForceUnlockReadsTheModifiedDateItChecks()
        {
            typeof(BaseApplication).GetField("m_Monitoring", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, new ZalriRex.ApplicationServer.Diagnostics.NullMonitoring());
            object app = new AgendaServerTypeFactory().CreateInstance(new object[] { null, null });
            // AgendaManagerSystem's initializers read AL.A: the state is built without them
            var system = (AgendaManagerSystem)FormatterServices.GetUninitializedObject(typeof(AgendaManagerSystem));
            system.AppointmentIds = new[] { "1" };
            system.UrlCommands = new SortedDictionary<string, string> { { "force-unlock", "true" }, { "cid", "1767600000000" }, { "mmd", "1767600000000" } };
            var info = (AgendaManagerInfo)FormatterServices.GetUninitializedObject(typeof(AgendaManagerInfo));
            info.System = system;
            info.User = new AgendaManagerUser();
            info.Context = new AppointmentsContext { Id = "C1" };
            info.Member = new AppointmentsMember { Id = "M1" };
            app.GetType().GetField("agendaManagerInfo", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(app, info);
            string result = (string)app.GetType().GetMethod("N", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(app, null);
            // both dates pass; it goes on to the database, which this application has none of here
            Assert.DoesNotContain("date mmd", result);
            Assert.Contains("Internal error!", result);
        }

        [Fact]
        public void AppointmentByGuidWithoutMemberIsAParameterError()
        {
            object app = new AgendaServerTypeFactory().CreateInstance(new object[] { null, null });
            app.GetType().GetField("adminAccess", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(app, DataTests.Admin(new AppointmentsContext { Id = "C1" }));
            foreach (string name in new[] { "E", "G" })
            {
                var request = new ApiRuleTests.Rejected();
                app.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(IHttpRequest), typeof(bool), typeof(AppointmentsMember), typeof(SortedDictionary<string, string>) }, null)
                    .Invoke(app, new object[] { request.GetTransparentProxy(), false, null, new SortedDictionary<string, string> { { "guid", "g1" }, { "refcontext", "C1" } } });
                Assert.Equal(400, request.Status);
            }
        }

        [Fact]
        public void AppointmentCreateWithoutContextOrMemberIsRejectedAndStops()
        {
            object app = new AgendaServerTypeFactory().CreateInstance(new object[] { null, null });
            app.GetType().GetField("adminAccess", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(app,
                DataTests.Admin(new AppointmentsContext { Id = "C1" }, new AppointmentsMember { Id = "M1", Context = "C1" }));
            foreach (string name in new[] { "D", "F" })
                foreach (string[] given in new[] { new[] { "refmember", "M1" }, new[] { "refcontext", "none" }, new[] { "refcontext", "C1" } })
                {
                    var request = new ApiRuleTests.Rejected();
                    var parameters = new SortedDictionary<string, string> { { "start", "1767600000000" }, { "end", "1767601800000" }, { "description", "d" }, { "info", "i" }, { given[0], given[1] } };
                    app.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(IHttpRequest), typeof(bool), typeof(AppointmentsMember), typeof(SortedDictionary<string, string>) }, null)
                        .Invoke(app, new object[] { request.GetTransparentProxy(), false, null, parameters });
                    Assert.Equal(404, request.Status);
                }
        }

        [Fact]
        public void CustomerPhoneLinks()
        {
            object app = new AgendaServerTypeFactory().CreateInstance(new object[] { null, null });
            Func<string, object[], string> call = (name, args) => (string)app.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic,
                null, args.Select(a => a.GetType()).ToArray(), null).Invoke(app, args);
            Assert.Equal("+3221234567", call("B", new object[] { "+32 (2) 123-45-67", false }));
            Assert.Equal("0612", call("B", new object[] { "06+12", false }));
            Assert.Equal("tel:+3221234567", call("A", new object[] { "+32 2 123 45 67", false }));
            Assert.Equal("tel:012", call("C", new object[] { "<0>1 2" }));
        }
    }
}
