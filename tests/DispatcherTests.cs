using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using ZalriRex;
using ZalriRex.ApplicationServer.Formatting;
using ZalriRex.Dispatcher;

namespace Tests
{
    /// <summary>
    /// DispatcherApp (019) as the shipped http.config joins it: application "dispatcher" of the
    /// running server (Host 127.0.0.1:8088, the domain's host name).
    /// </summary>
    [Collection("server")]
    public class DispatcherJobTests
    {
        private readonly ServerFixture m_Server;

        public DispatcherJobTests(ServerFixture server)
        {
            m_Server = server;
        }

        internal static string NewId(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

        internal static string B64(object value)
        {
            var ms = new MemoryStream();
            new BinaryFormatter().Serialize(ms, value);
            return Convert.ToBase64String(ms.ToArray());
        }

        /// <summary>GET (POST with a body) of /dispatcher?query, in the session sid when given.</summary>
        private static string Disp(string query, string body = null, string sid = null, string app = "/dispatcher?")
        {
            return Net.Http(body == null ? "GET" : "POST", (sid == null ? "" : "/~" + sid) + app + query, "", body);
        }


        [Fact]
        public void HelloSinkNotifiesTheSessionUntilUnsink()
        {
            string hello = Disp("action=hello");
            string sid = Regex.Match(hello, "sessionid=([0-9a-f]+)").Groups[1].Value;
            Assert.Matches("^[0-9a-f]{32}$", Net.Body(hello));
            // the sink takes the session's hello id
            Assert.Equal(Net.Body(hello), Net.Body(Disp("action=sink&items=Contact&types=AddItem,ChangeData,Trigger&mode=Data", sid: sid)));
            string c = NewId("c");
            Disp("action=add&items=Contact&id=" + c);
            Disp("action=set&items=Contact&id=" + c + "&key=state&value=ready");
            Disp("action=trigger&items=Contact&id=" + c + "&key=go&value=a%20b%u00e9%E9+c");
            Thread.Sleep(300);
            string events = Net.Body(Disp("fmt=json&to=1", sid: sid, app: "/dispatcher/__events?"));
            Assert.Contains("\":1:2:" + c + ":", events);
            Assert.Matches(":4:2:" + c + ":[^\"]*\",\"state\",\"ready\"]", events);
            Assert.Contains("\",\"go\",\"a b\u00e9\u00e9+c\"]", events);   // JScript unescape
            Assert.StartsWith("HTTP/1.0 200", Disp("action=unsink", sid: sid));
            Disp("action=set&items=Contact&id=" + c + "&key=state&value=busy");
            Assert.DoesNotContain("busy", Disp("fmt=json&to=1", sid: sid, app: "/dispatcher/__events?"));
        }

        [Fact]
        public void AddOneOrAListThenListAndDelete()
        {
            string a = NewId("a"), ad = NewId("ad");
            Assert.StartsWith("HTTP/1.0 200", Disp("action=add&items=Agent&id=" + a));
            Assert.StartsWith("HTTP/1.0 200", Disp("action=add&items=Agent|Data&id=" + ad));
            string agents = Net.Body(Disp("action=lst&items=Agent"));
            Assert.Contains(a + "\r\n", agents);
            Assert.DoesNotContain(ad, agents);
            Assert.Contains(ad + "\r\n", Net.Body(Disp("action=lst&items=Agent%7CData")));
            Assert.StartsWith("HTTP/1.0 200", Disp("action=del&items=Agent&id=" + a));
            Assert.StartsWith("HTTP/1.0 404", Disp("action=del&items=Agent&id=" + NewId("none")));
        }

        [Fact]
        public void SetOneKeyOrKeyValueLinesThenGet()
        {
            string d = NewId("d");
            Disp("action=add&items=Data&id=" + d);
            Assert.StartsWith("HTTP/1.0 200", Disp("action=set&items=Data&id=" + d + "&key=state&value=ready"));
            Assert.StartsWith("HTTP/1.0 200", Disp("action=set&items=Data&id=" + d, "n " + B64(42) + "\r\nempty\r\n"));
            Assert.Equal("=" + B64("ready"), Net.Body(Disp("action=get&items=Data&id=" + d + "&key=state")));
            Assert.Equal("ready", Net.Body(Disp("action=get&items=Data&id=" + d + "&key=state&fmt=text")));
            string all = Net.Body(Disp("action=get&items=Data&id=" + d));
            Assert.Contains("n =" + B64(42) + "\r\n", all);
            Assert.Contains("empty\r\n", all);
            string text = Net.Body(Disp("action=get&items=Data&id=" + d + "&fmt=text"));
            Assert.Contains("state=ready", text);
            Assert.Contains("n=42", text);
            Assert.Equal("=" + B64(42) + "\r\n=" + B64("ready") + "\r\n", Net.Body(Disp("action=get&items=Data&id=" + d, "n\r\nstate\r\n")));
        }

        [Fact]
        public void LockTriggerExecuteAndMeasures()
        {
            string c = NewId("c");
            Disp("action=add&items=Contact&id=" + c);
            Assert.StartsWith("HTTP/1.0 200", Disp("action=lock&items=Contact&id=" + c));
            Assert.StartsWith("HTTP/1.0 200", Disp("action=unlock&items=Contact&id=" + c));
            Assert.StartsWith("HTTP/1.0 404", Disp("action=lock&items=Agent&id=" + c));
            Assert.StartsWith("HTTP/1.0 200", Disp("action=trigger&items=Contact&id=" + c + "&key=go&value=x"));
            Assert.StartsWith("HTTP/1.0 404", Disp("action=trigger&items=Contact&id=" + NewId("none") + "&key=go&value=x"));
            // no owner sink answers: empty text; an unknown item: the dispatcher's boxed false
            string exec = Disp("action=execute&items=Contact&id=" + c + "&key=go&value=x");
            Assert.StartsWith("HTTP/1.0 200", exec);
            Assert.Equal("", Net.Body(exec));
            Assert.Equal("False", Net.Body(Disp("action=execute&items=Contact&id=" + NewId("none") + "&key=go")));
            Assert.StartsWith("HTTP/1.0 200", Disp("action=measures"));
            Assert.Equal("Period,ItemType,EventType,Key,Count", File.ReadLines(Path.Combine(m_Server.Folder, "DispatcherMeasures.csv")).First());
        }

        [Fact]
        public void UnknownItemTypeOrMissingIdGetTheApplicationsErrorAnswer()
        {
            string bad = Disp("action=lst&items=Bogus");
            Assert.StartsWith("HTTP/1.0 400", bad);
            Assert.Contains("Bogus", Net.Body(bad));
            string noId = Disp("action=add&items=Agent");
            Assert.StartsWith("HTTP/1.0 500", noId);
            Assert.Contains("id", Net.Body(noId));
            Assert.StartsWith("HTTP/1.0 404", Disp("action=get&items=Agent&id=" + NewId("none") + "&key=k"));
            Assert.StartsWith("HTTP/1.0 404", Disp("action=nosuch"));
        }

        [Fact]
        public void AParameterWithoutValueOrGivenTwiceIsServed()
        {
            string a = NewId("a");
            Assert.StartsWith("HTTP/1.0 200", Disp("action=add&items=Agent&id=" + a + "&id=" + a));
            Assert.Contains(a + "\r\n", Net.Body(Disp("action=lst&items=Agent&verbose")));
        }

        [Fact]
        public void APrivateItemIsAddedAndListed()
        {
            string p = NewId("p");
            Assert.StartsWith("HTTP/1.0 200", Disp("action=add&items=Contact|Private&id=" + p));
            Assert.Contains(p + "\r\n", Net.Body(Disp("action=lst&items=Contact%7CPrivate")));
        }
    }

    /// <summary>crd (017) against the running server.</summary>
    [Collection("server")]
    public class CrdTests
    {
        private static string Crd(params string[] args)
        {
            string exe = Path.Combine(Path.GetDirectoryName(typeof(CrdTests).Assembly.Location), "crd.exe");
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (var p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit(10000);
                return output.Replace("\r\n", "\n");
            }
        }

        [Fact]
        public void CrdShowsUsageOrDrivesTheDispatcher()
        {
            Assert.StartsWith("Usage:\tCRD <DispatcherUri> <Action> <ItemType>", Crd());
            Assert.StartsWith("Usage:", Crd("."));
            string uri = "http://127.0.0.1:" + ServerFixture.Port(8088) + "/dispatcher";
            Assert.Matches("^[0-9a-f]{32}\n$", Crd(uri, "hello"));
            string d = DispatcherJobTests.NewId("d"), ad = DispatcherJobTests.NewId("ad");
            Assert.Equal("", Crd(uri, "add", "Data", d));
            Assert.Equal("", Crd(uri, "add", "Agent|Data", ad));
            Assert.Contains(ad + "\n", Crd(uri, "lst", "Agent|Data"));
            Assert.Equal("", Crd(uri, "set", "Data", d, "state", "ready"));
            // plain text as is, serialized values decoded
            Assert.Equal("\tready\n", Crd(uri, "get", "Data", d, "state"));
            Assert.Equal("state \n\tready\n", Crd(uri, "get", "Data", d));
            Assert.Contains("(404) Not Found", Crd(uri, "get", "Data", DispatcherJobTests.NewId("none"), "state"));
            Assert.Contains("(400) Bad Request", Crd(uri, "lst", "Bogus"));
        }
    }

    /// <summary>
    /// MainDispatcher, the dispatcher DispatcherApp creates by default: its rules for sinks,
    /// locks and triggers, DispatcherExtensions (039) over it, and the text form crd reads.
    /// </summary>
    public class MainDispatcherTests
    {
        private sealed class Sink
        {
            private readonly BlockingCollection<string> m_Events = new BlockingCollection<string>();
            public object Answer;

            public object On(string sinkId, DispatcherEventInfo e, string key, object value)
            {
                var type = e.EventType & DispatcherEventTypes.All;
                m_Events.Add((int)type + ":" + e.SourceId + ":" + key + "=" + value);
                return type == DispatcherEventTypes.Execute ? Answer : null;
            }

            public string Next(int timeout = 5000)
            {
                string s;
                return m_Events.TryTake(out s, timeout) ? s : null;
            }
        }

        [Fact]
        public void SinksGetTheirItemTypesChangesAndValuesOnlyInDataMode()
        {
            var d = new MainDispatcher();
            Sink full = new Sink(), keys = new Sink(), contacts = new Sink();
            d.RegisterEventSink(DispatcherItemTypes.Agent, DispatcherEventTypes.All, DispatcherDataModes.Data, null, full.On);
            d.RegisterEventSink(DispatcherItemTypes.Agent, DispatcherEventTypes.ChangeData, DispatcherDataModes.NoData, null, keys.On);
            d.RegisterEventSink(DispatcherItemTypes.Contact, DispatcherEventTypes.All, DispatcherDataModes.Data, null, contacts.On);
            Thread.Sleep(200);
            Assert.True(d.AddItem(DispatcherItemTypes.Agent, "a1", null));
            Assert.True(d.SetItemData(DispatcherItemTypes.Agent, "a1", new[] { "state", "skill" }, new object[] { "ready", 3 }));
            Assert.False(d.SetItemData(DispatcherItemTypes.Contact, "a1", "state", "x"));
            Assert.Equal("1:a1:=", full.Next());
            Assert.Equal("4:a1:state=ready", full.Next());
            Assert.Equal("4:a1:skill=3", full.Next());
            Assert.Equal("4:a1:state=", keys.Next());
            Assert.Equal("ready", d.GetItemData(DispatcherItemTypes.Agent, "a1", "state"));
            Assert.Null(contacts.Next(300));
        }

        [Fact]
        public void RemovingALockedItemIsAnnouncedAtItsLastUnlock()
        {
            var d = new MainDispatcher();
            var sink = new Sink();
            d.RegisterEventSink(DispatcherItemTypes.Contact, DispatcherEventTypes.RemoveItem, DispatcherDataModes.NoData, null, sink.On);
            d.AddItem(DispatcherItemTypes.Contact, "c1", null);
            Assert.True(d.LockItem(DispatcherItemTypes.Contact, "c1"));
            Assert.True(d.LockItem(DispatcherItemTypes.Contact, "c1"));
            Assert.False(d.LockItem(DispatcherItemTypes.Agent, "c1"));
            Assert.True(d.RemoveItem(DispatcherItemTypes.Contact, "c1"));
            Assert.True(d.UnlockItem(DispatcherItemTypes.Contact, "c1"));
            Assert.Null(sink.Next(300));
            Assert.True(d.UnlockItem(DispatcherItemTypes.Contact, "c1"));
            Assert.Equal("2:c1:=", sink.Next());
        }

        [Fact]
        public void SinksHearOfAnAssemblyLoadedAfterThem()
        {
            var d = new MainDispatcher();
            var sink = new Sink();
            d.RegisterEventSink(DispatcherItemTypes.Contact, DispatcherEventTypes.LoadAssembly, DispatcherDataModes.NoData, null, sink.On);
            Thread.Sleep(200);
            string name = typeof(MainDispatcher).Assembly.FullName;
            Assert.True(d.LoadDynamicAssembly(name));
            Assert.Equal((int)DispatcherEventTypes.LoadAssembly + "::" + name + "=", sink.Next());
        }

        [Fact]
        public void TriggersReachSinksAndExecuteReturnsTheOwnerSinksAnswer()
        {
            var d = new MainDispatcher();
            Sink owner = new Sink { Answer = "done" }, watcher = new Sink();
            string ownerId = d.RegisterEventSink(DispatcherItemTypes.Service, DispatcherEventTypes.None, DispatcherDataModes.Data, null, owner.On);
            d.RegisterEventSink(DispatcherItemTypes.Agent, DispatcherEventTypes.Trigger, DispatcherDataModes.Data, null, watcher.On);
            d.AddItem(DispatcherItemTypes.Agent, "a1", ownerId);
            Assert.True(d.TriggerItem(DispatcherItemTypes.Agent, "a1", "go", 5));
            Assert.Equal("8:a1:go=5", watcher.Next());
            Assert.Equal("done", d.ExecuteItem(DispatcherItemTypes.Agent, "a1", "ask", null));
            // the owner sink hears everything on its item, whatever it subscribed
            Assert.Equal(new[] { "1:a1:=", "8:a1:go=5", "128:a1:ask=" }, new[] { owner.Next(), owner.Next(), owner.Next() });
            Assert.False(d.TriggerItem(DispatcherItemTypes.Agent, "none", "go", null));
            Assert.Equal(false, d.ExecuteItem(DispatcherItemTypes.Agent, "none", "ask", null));
        }

        [Fact]
        public void ExtensionsTravelThroughADispatcherClient()
        {
            var client = new DispatcherClient(new MainDispatcher(), DispatcherItemTypes.All, DispatcherEventTypes.All, DispatcherDataModes.Data);
            var got = new BlockingCollection<string>();
            client.RegisterAgentAvailableHandler((string agentId, System.Collections.Generic.IEnumerable<AgentMediaAvailability> list) =>
                got.Add(agentId + ":" + string.Join(",", list.Select(a => (int)a.MediaType + "/" + a.Available))));
            client.RegisterWarningHandler((string serviceId, string agentId, string format, object[] args) =>
                got.Add(serviceId + ":" + agentId + ":" + string.Format(format, args)));
            client.AddItem(DispatcherItemTypes.Agent, "a1");
            client.AddItem(DispatcherItemTypes.Service, "s1");
            Assert.True(client.SetAgentAvailable("a1", new AgentMediaAvailability(MediaType.Email, true, false, 0)));
            Assert.False(client.SetAgentAvailable("a1", (AgentMediaAvailability)null));
            Assert.True(client.SetServiceWarning("s1", "a1", "{0} late", 5));
            string first = null, second = null;
            Assert.True(got.TryTake(out first, 5000) && got.TryTake(out second, 5000));
            Assert.Equal(new[] { "a1:2/True", "s1:a1:5 late" }, new[] { first, second }.OrderBy(s => s[0]));
            client.Dispose();
        }

        [Fact]
        public void FormatterToolWritesTheNameEqualsBase64LinesCrdDecodes()
        {
            FormatterTool tool = FormatterTool.GetFromPool();
            tool.Add("n =");
            tool.Serialize(42);
            tool.Add("\r\n=");
            tool.Serialize(new[] { "p", "q" });
            string[] lines = tool.GetData().Split(new[] { "\r\n" }, StringSplitOptions.None);
            FormatterTool.ReleaseToPool(tool);
            Func<string, object> decode = line => new BinaryFormatter().Deserialize(new MemoryStream(Convert.FromBase64String(line.Substring(line.IndexOf('=') + 1))));
            Assert.Equal(42, decode(lines[0]));
            Assert.Equal(new[] { "p", "q" }, decode(lines[1]));
            Assert.Equal(2.5, FormatterTool.GetFromPool().Deserialize(" " + DispatcherJobTests.B64(2.5) + "\r\n"));
        }
    }
}
