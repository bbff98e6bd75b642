using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using Xunit;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Net;

namespace Tests
{
    [Collection("server")]
    public class CoreJobTests
    {
        private readonly ServerFixture m_Server;

        public CoreJobTests(ServerFixture server)
        {
            m_Server = server;
        }

        [Fact]
        public void ConsoleStartLogsAndSkipsAnUnknownAddOn()
        {
            Assert.True(m_Server.Running);
            Assert.Contains("Starting CRAppServer", m_Server.Output);
            Assert.Contains("Inaccessible type for addon 'missing'", m_Server.Output);
        }

        [Fact]
        public void NatCheckAnswersOverTcpAndUdp()
        {
            string tcp = Net.Tcp(ServerFixture.Port(8089), "GET / CHECK/1.0\r\n\r\n");
            Assert.StartsWith("CHECK/1.0 200 OK", tcp);
            Assert.Contains("PublicAddress:127.0.0.1", tcp);
            Assert.Matches(@"PublicPort:\d+", tcp);

            string udp = Encoding.ASCII.GetString(Net.Udp(ServerFixture.Port(8089), Encoding.ASCII.GetBytes("GET / CHECK/1.0\r\n\r\n")));
            Assert.StartsWith("CHECK/1.0 200 OK", udp);
            Assert.Contains("UDP", udp);
        }

        [Fact]
        public void NetStatAnswersWithStatistics()
        {
            string reply = Net.Tcp(ServerFixture.Port(8089), "GET / NETSTAT/1.0\r\n\r\n");
            Assert.StartsWith("NETSTAT/1.0 200 OK", reply);
            Assert.Contains("IPv4 Statistics:", reply);
            Assert.Contains("TCP/IPv4 Statistics:", reply);
        }

        [Fact]
        public void EchoLineProcessorEchoesLines()
        {
            using (var client = new TcpClient("127.0.0.1", ServerFixture.Port(8087)))
            {
                client.ReceiveTimeout = 3000;
                var stream = client.GetStream();
                byte[] data = Encoding.UTF8.GetBytes("first line\r\nsecond\r\n");
                stream.Write(data, 0, data.Length);
                var reader = new StreamReader(stream);
                Assert.Equal("first line", reader.ReadLine());
                Assert.Equal("second", reader.ReadLine());
            }
        }

        [Fact]
        public void ShortUdpDatagramComesBackAsKeepAlive()
        {
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, Net.Udp(ServerFixture.Port(8089), new byte[] { 1, 2, 3, 4 }));
        }

        [Fact]
        public void UnknownProtocolDisconnectsTheClientOnly()
        {
            var watch = Stopwatch.StartNew();
            string reply = Net.Tcp(ServerFixture.Port(8089), "HELLO / NOSUCH/9.9\r\n", 10000);
            Assert.Equal(string.Empty, reply);
            Assert.True(watch.ElapsedMilliseconds < 9000, "the server closed the connection");
            Assert.StartsWith("CHECK/1.0 200 OK", Net.Tcp(ServerFixture.Port(8089), "GET / CHECK/1.0\r\n\r\n"));
        }

        [Fact]
        public void LicenseSwitchRefuses()
        {
            var info = new ProcessStartInfo("mono", "CRAppServer.exe -license")
            {
                WorkingDirectory = m_Server.Folder,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };
            using (var p = Process.Start(info))
            {
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit(30000);
                Assert.NotEqual(0, p.ExitCode);
                Assert.Contains("refused", error);
            }
        }
    }

    public class ConfigurationRuleTests
    {
        private sealed class TypeFactory : IApplicationServerTypeFactory
        {
            public Type GetRealType() => typeof(string);
            public object CreateInstance(object[] activationData) => null;
        }

        private static XmlNode Node(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        [Fact]
        public void ConfigurationHandlerReadsAddOnsAndSkipsUnknownTypes()
        {
            BaseSettings.Monitoring = new ZalriRex.ApplicationServer.Diagnostics.NullMonitoring();
            var handler = (ConfigurationHandler)new ConfigurationHandler().Create(null, null, Node(
                "<applicationServer><addons>" +
                "<addon name='a' type='System.Object' settings='x.config'><add key='CompactHeaders' value='true'/><add key='nokey'/></addon>" +
                "<addon name='b' type='No.Such.Type'/><addon type='System.Object'/>" +
                "</addons></applicationServer>"));
            var addOns = handler.AddOns.AddOns;
            Assert.Single(addOns);
            Assert.Equal(typeof(object), addOns[0].Type);
            Assert.Equal("x.config", addOns[0].Settings);
            Assert.Equal("true", addOns[0].ExtraSettings["compactheaders"]);
            Assert.Single(addOns[0].ExtraSettings);
        }

        [Fact]
        public void ConfigurationHandlerHandsTheMonitoringElementsInstanceOn()
        {
            BaseSettings.Monitoring = new ZalriRex.ApplicationServer.Diagnostics.NullMonitoring();
            new ConfigurationHandler().Create(null, null, Node("<applicationServer><monitoring type='ZalriRex.ApplicationServer.Diagnostics.TraceMonitoring, CRAppServer'/></applicationServer>"));
            Assert.IsType<ZalriRex.ApplicationServer.Diagnostics.TraceMonitoring>(BaseSettings.Monitoring);
            BaseSettings.Monitoring = new ZalriRex.ApplicationServer.Diagnostics.NullMonitoring();
        }

        [Fact]
        public void AttributeValuesFallBackToDefaults()
        {
            XmlNode node = Node("<x n='12' b='1' t='True' bad='z'/>");
            Assert.Equal(12, ConfigurationHandler.AttributeValue(node, "n", 0));
            Assert.Equal(7, ConfigurationHandler.AttributeValue(node, "bad", 7));
            Assert.True(ConfigurationHandler.AttributeValue(node, "b", false));
            Assert.True(ConfigurationHandler.AttributeValue(node, "t", false));
            Assert.False(ConfigurationHandler.AttributeValue(node, "bad", false));
            Assert.Equal("d", ConfigurationHandler.AttributeValue(node, "missing", "d"));
        }

        [Fact]
        public void ChannelSettingsParseThePortsTypesAndProtocols()
        {
            var server = new CRAppServer();
            server.RegisterTypeFactory("TestHandler", new TypeFactory());
            AppDomain.CurrentDomain.SetData("ApplicationServer", server);

            var channel = new ChannelSettings("c");
            channel.Load(Node(
                "<channel key='c' address='127.0.0.1' port='7000' connection='UDP' groupsize='500' lineprocessortype='System.String'>" +
                "<protocol key='check/1.0' type='testhandler' domaintype='d1'/><protocol key='http/1.1' requesttype='TestHandler' responsetype='TestHandler'/></channel>"), true);

            Assert.True(channel.Udp);
            Assert.Equal(IPAddress.Loopback, channel.PrivateAddress);
            Assert.Equal(7000, channel.PublicPort);
            Assert.Equal(7000, channel.OutboundPort);
            Assert.Equal(64, channel.ClientsPerThread);
            Assert.Equal(typeof(string), channel.LineProcessorType);
            Assert.Equal(2, channel.Protocols.Length);

            OriginValidation origin;
            ProtocolSettings check = channel.GetProtocolSettings("CHECK/1.0", new IPEndPoint(IPAddress.Loopback, 1), out origin);
            Assert.NotNull(check);
            Assert.Equal("d1", check.DomainType);
            Assert.Equal(typeof(string), check.RequestHandlerType);
            Assert.Null(channel.GetProtocolSettings("SIP/2.0", new IPEndPoint(IPAddress.Loopback, 1), out origin));
        }

        [Fact]
        public void AddressRangeMatchesCidrDashAndSingleForms()
        {
            AddressRange cidr = AddressRange.FromString("192.168.4.0/22");
            Assert.True(cidr.IsInRange(IPAddress.Parse("192.168.7.255")));
            Assert.False(cidr.IsInRange(IPAddress.Parse("192.168.8.0")));
            Assert.False(cidr.IsInRange(IPAddress.Parse("::1")));

            AddressRange dash = AddressRange.FromString("10.0.0.5 - 10.0.1.2");
            Assert.True(dash.IsInRange(IPAddress.Parse("10.0.0.200")));
            Assert.False(dash.IsInRange(IPAddress.Parse("10.0.1.3")));

            Assert.True(AddressRange.FromString("127.0.0.1").IsInRange(IPAddress.Loopback));
            Assert.Throws<FormatException>(() => AddressRange.FromString("10.0.0.0/33"));
        }
    }

    public class IpServerRuleTests
    {
        [Theory]
        [InlineData("TcpServer")]
        [InlineData("TcpAsyncServer")]
        public void CreateClientForAServerKeyOfNoServiceFailsAtOnceEachTime(string server)
        {
            if (AppDomain.CurrentDomain.GetData("Monitoring") == null)
                AppDomain.CurrentDomain.SetData("Monitoring", new ZalriRex.ApplicationServer.Diagnostics.NullMonitoring());
            var ip = (IIpServer)Activator.CreateInstance(typeof(CRAppServer).Assembly.GetType("ZalriRex.ApplicationServer." + server), true);
            var end = new IPEndPoint(IPAddress.Loopback, 9);
            Assert.Null(ip.CreateClient(end, "nosuchchannel"));
            var watch = Stopwatch.StartNew();
            Assert.Null(ip.CreateClient(end, "nosuchchannel"));
            Assert.True(watch.ElapsedMilliseconds < 5000, "the second call waited on the first call's placeholder");
        }
    }

    public class BasePacketParsingTests
    {
        /// <summary>A message that accepts bodies and needs no channel.</summary>
        private sealed class Message : BaseMessage
        {
            public Message() : base(null, null) { }
            protected override void PrepareQuery() { }
            protected override bool AcceptBodyTransfer() => true;
            protected override void SetHeadersReceived() { }
        }

        private static Message Feed(params string[] lines)
        {
            var m = new Message();
            foreach (string line in lines)
                m.AddLine(line);
            return m;
        }

        [Fact]
        public void HeadersAreParsedWithFoldedLines()
        {
            Message m = Feed("GET /app/page?x=1 HTTP/1.1", "X-Long: first", "  second", "Accept: text/plain", "");
            Assert.Equal("HTTP/1.1", m.Protocol);
            Assert.Equal("GET", m.Verb);
            Assert.Equal("first" + "second", m.Headers["x-long"].Value);
            Assert.Equal("text/plain", m.Headers["accept"].Value);
            Assert.True(m.Completed);
        }

        [Fact]
        public void ContentLengthBodyCompletesWhenAllBytesArrive()
        {
            Message m = Feed("POST /x HTTP/1.1", "Content-Length: 5", "");
            Assert.False(m.Completed);
            Assert.Equal(5, m.NeedRawData);
            m.SetRawData(Encoding.ASCII.GetBytes("abc"), 0, 3);
            Assert.False(m.Completed);
            m.SetRawData(Encoding.ASCII.GetBytes("de"), 0, 2);
            Assert.True(m.Completed);
            Assert.Equal("abcde", Encoding.ASCII.GetString(m.RawData, 0, 5));
        }

        [Fact]
        public void ChunkedBodyEndsWithTheZeroChunk()
        {
            Message m = Feed("POST /x HTTP/1.1", "Transfer-Encoding: chunked", "");
            Assert.True(m.Chunked);
            m.AddLine("4;ext=1");
            Assert.Equal(4, m.NeedRawData);
            m.SetRawData(Encoding.ASCII.GetBytes("wiki"), 0, 4);
            m.AddLine("");
            m.AddLine("0");
            Assert.False(m.Completed);
            m.AddLine("");
            Assert.True(m.Completed);
            Assert.Equal("wiki", Encoding.ASCII.GetString(m.RawData, 0, 4));
        }
    }
}
