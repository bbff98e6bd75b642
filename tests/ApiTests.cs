using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Belnolia.Api;
using Belnolia.Api.Admin;
using Xunit;
using ZalriRex.ApplicationServer;
using ZalriRex.ContextData;

namespace Tests
{
    /// <summary>Runs in the server as the compiled workflow of the test engine (Dialer.OutboundBeforeDial).</summary>
    public class GreetActivity : System.Activities.CodeActivity<string>
    {
        public System.Activities.InArgument<string> Name { get; set; }

        protected override string Execute(System.Activities.CodeActivityContext context)
        {
            return "Hello " + Name.Get(context);
        }
    }

    /// <summary>
    /// The Belnolia Web API (application "api") and the context data application through the
    /// running server, with the SQL Server stand-in behind it.
    /// </summary>
    [Collection("server")]
    public class ApiJobTests
    {
        internal const string Admin = "Authorization: Bearer local-admin-token\r\n";
        internal const string DirectDataKey = "Authorization: Bearer local-directdata-key\r\n";
        internal const string Json = "Content-Type: application/json\r\n";
        private readonly ServerFixture m_Server;

        public ApiJobTests(ServerFixture server)
        {
            m_Server = server;
        }

        internal static string Http(string verb, string path, string headers = "", string body = null)
        {
            return Net.Http(verb, path, headers, body, 10000);
        }

        internal static int Status(string reply) => int.Parse(reply.Substring(9, 3));

        [Fact]
        public void AdminListsUnknownIdsAndBadBodies()
        {
            foreach (string items in new[] { "agents", "teams", "queues", "campaigns", "activities" })
                Assert.Contains("{\"HasMore\":false,\"NextMarker\":null,\"Items\":[", Http("GET", "/api/admin/" + items, Admin));
            Assert.Equal(404, Status(Http("GET", "/api/admin/agents/nobody", Admin)));
            Assert.Equal(404, Status(Http("GET", "/api/admin/campaigns/none/inboundactivities/a1", Admin)));
            Assert.Equal(404, Status(Http("DELETE", "/api/admin/agents/nobody", Admin)));
            // Pauses and skills are read from the admin database: none in the shipped schema (the tests that write them delete them).
            Assert.EndsWith("\"Items\":[]}", Http("GET", "/api/admin/pauses", Admin));
            Assert.EndsWith("\"Items\":[]}", Http("GET", "/api/admin/skills", Admin));
            Assert.Equal(400, Status(Http("POST", "/api/admin/agents", Admin + Json, "{bad")));
            // Account and User are required members.
            string missing = Http("POST", "/api/admin/agents", Admin + Json, "{\"Account\":\"ann\"}");
            Assert.Equal(400, Status(missing));
            Assert.Contains("\"ModelState\":{\"data\":", missing);
        }

        internal static string Id(string reply) => Regex.Match(reply, "\"Id\":\"([^\"]+)\"").Groups[1].Value;

        [Fact]
        public void AdminCreatesAgentTeamAndQueueThenLinksAndUnlinksThem()
        {
            string team = Id(Http("POST", "/api/admin/teams", Admin + Json, "{\"Description\":\"Sales\"}"));
            string queue = Id(Http("POST", "/api/admin/queues", Admin + Json, "{\"Description\":\"Support\"}"));
            string agent = Id(Http("POST", "/api/admin/agents", Admin + Json, "{\"Account\":\"ann\",\"User\":{\"Id\":\"ann\"}}"));
            // each write reloads the admin objects from the admin database
            Assert.Contains("{\"Id\":\"" + agent + "\"", Http("GET", "/api/admin/agents", Admin));
            Assert.Contains("{\"Id\":\"" + queue + "\"", Http("GET", "/api/admin/queues", Admin));
            Assert.Equal(201, Status(Http("PUT", "/api/admin/teams/" + team + "/agents/" + agent, Admin + Json, "{\"Level\":1}")));
            Assert.Equal(201, Status(Http("PUT", "/api/admin/teams/" + team + "/queues/" + queue, Admin + Json, "{\"Level\":1}")));
            Assert.Contains(agent, Http("GET", "/api/admin/teams/" + team + "/agents", Admin));
            // two-filter removes: WHERE AgentId=@p0 AND TeamId=@p1
            Assert.Equal(204, Status(Http("DELETE", "/api/admin/teams/" + team + "/agents/" + agent, Admin)));
            Assert.Equal(204, Status(Http("DELETE", "/api/admin/teams/" + team + "/queues/" + queue, Admin)));
            Assert.EndsWith("\"Items\":[]}", Http("GET", "/api/admin/teams/" + team + "/agents", Admin));
            Assert.EndsWith("\"Items\":[]}", Http("GET", "/api/admin/teams/" + team + "/queues", Admin));
        }

        [Fact]
        public void AdminCreatesReadsAndDeletesAUser()
        {
            string user = Id(Http("POST", "/api/admin/users", Admin + Json, "{\"Login\":\"jdoe\",\"LastName\":\"Doe\",\"Password\":\"pw\",\"Profile\":{\"Id\":\"p1\"}}"));
            Assert.Contains("\"Login\":\"jdoe\",\"FirstName\":null,\"LastName\":\"Doe\",\"Profile\":{\"Id\":\"p1\"", Http("GET", "/api/admin/users/" + user, Admin));
            Assert.Contains("{\"Id\":\"" + user + "\"", Http("GET", "/api/admin/users", Admin));
            Assert.Equal(204, Status(Http("DELETE", "/api/admin/users/" + user, Admin)));
            Assert.Equal(404, Status(Http("GET", "/api/admin/users/" + user, Admin)));
        }

        [Fact]
        public void AdminCreatesUpdatesAndDeletesALanguage()
        {
            string code = "l" + Guid.NewGuid().ToString("N");
            Assert.Equal(201, Status(Http("POST", "/api/admin/languages", Admin + Json, "{\"LanguageCode\":\"" + code + "\",\"Description\":\"French\"}")));
            // the update is read back from AdminAccess, reloaded by the write
            Assert.Equal(200, Status(Http("POST", "/api/admin/languages/" + code, Admin + Json, "{\"Description\":\"Francais\"}")));
            Assert.Contains("\"LanguageCode\":\"" + code + "\",\"Description\":\"Francais\"", Http("GET", "/api/admin/languages/" + code, Admin));
            Assert.Equal(204, Status(Http("DELETE", "/api/admin/languages/" + code, Admin)));
            Assert.Equal(404, Status(Http("GET", "/api/admin/languages/" + code, Admin)));
        }

        [Fact]
        public void AdminLinksAnAgentToASkillAndUnlinksIt()
        {
            string skill = "s" + Guid.NewGuid().ToString("N");
            Http("PUT", "/api/admin/languages/" + skill, Admin + Json, "{\"Description\":\"Sales\"}");     // skills and languages share the Skills table
            string agent = Id(Http("POST", "/api/admin/agents", Admin + Json, "{\"Account\":\"sam\",\"User\":{\"Id\":\"sam\"}}"));
            Assert.Equal(201, Status(Http("PUT", "/api/admin/agents/" + agent + "/skills/" + skill, Admin + Json, "{\"Level\":3}")));
            Assert.Contains("\"Level\":3.0", Http("GET", "/api/admin/agents/" + agent + "/skills/" + skill, Admin));
            Assert.Equal(204, Status(Http("DELETE", "/api/admin/agents/" + agent + "/skills/" + skill, Admin)));
            Assert.EndsWith("\"Items\":[]}", Http("GET", "/api/admin/agents/" + agent + "/skills", Admin));
            Assert.Equal(404, Status(Http("PUT", "/api/admin/agents/nobody/skills/" + skill, Admin + Json, "{\"Level\":3}")));
            Http("DELETE", "/api/admin/languages/" + skill, Admin);
        }

        [Fact]
        public void AdminLinksAnAgentToALanguageAndUnlinksItFromTheLanguage()
        {
            string language = "l" + Guid.NewGuid().ToString("N");
            Http("PUT", "/api/admin/languages/" + language, Admin + Json, "{\"Description\":\"German\"}");
            string agent = Id(Http("POST", "/api/admin/agents", Admin + Json, "{\"Account\":\"lea\",\"User\":{\"Id\":\"lea\"}}"));
            Assert.Equal(201, Status(Http("PUT", "/api/admin/agents/" + agent + "/languages/" + language, Admin + Json, "{\"Level\":2}")));
            Assert.Contains("{\"Id\":\"" + agent + "\"", Http("GET", "/api/admin/languages/" + language + "/agents", Admin));
            // the controller passes transactionId before languageId
            Assert.Equal(204, Status(Http("DELETE", "/api/admin/languages/" + language + "/agents/" + agent, Admin)));
            Assert.EndsWith("\"Items\":[]}", Http("GET", "/api/admin/agents/" + agent + "/languages", Admin));
            Http("DELETE", "/api/admin/languages/" + language, Admin);
        }

        [Fact]
        public void AdminReadsAPauseGroupAndItsPauses()
        {
            // pause groups are the user's own rows
            ServerFixture.Sql("Admin", "INSERT INTO PauseGroups (Id, Description, Active) VALUES ('pg1', 'Breaks', 1)");
            ServerFixture.Sql("Admin", "INSERT INTO Pauses (Id, Description, PauseGroupId, Active) VALUES ('pg1lunch', 'Lunch', 'pg1', 1)");
            Assert.Contains("{\"Id\":\"pg1\",\"State\":1,\"Description\":\"Breaks\"", Http("GET", "/api/admin/pausegroups/pg1", Admin));
            Assert.Contains("{\"Id\":\"pg1lunch\"", Http("GET", "/api/admin/pausegroups/pg1/pauses", Admin));
            ServerFixture.Sql("Admin", "DELETE FROM Pauses WHERE Id='pg1lunch'");
            Assert.Equal(404, Status(Http("GET", "/api/admin/pausegroups/pg1/pauses", Admin)));
        }

        [Fact]
        public void AdminCreatesReadsAndDeletesACampaignField()
        {
            string campaign = Id(Http("POST", "/api/admin/campaigns", Admin + Json, "{\"Description\":\"Fields\"}"));
            Assert.Equal(201, Status(Http("POST", "/api/admin/campaigns/" + campaign + "/fields", Admin + Json, "{\"Name\":\"Age\",\"DataType\":\"Int\",\"Length\":4}")));
            Assert.Contains("<NewFieldName>Age</NewFieldName><DBType>2</DBType><Length>4</Length>", (string)ServerFixture.Sql("Admin", "SELECT FieldsConfig FROM Campaigns WHERE Id=@p0", campaign));
            Assert.Contains("\"Name\":\"Age\"", Http("GET", "/api/admin/campaigns/" + campaign + "/fields/Age", Admin));
            Assert.Equal(204, Status(Http("DELETE", "/api/admin/campaigns/" + campaign + "/fields/Age", Admin)));
            Assert.Equal(404, Status(Http("GET", "/api/admin/campaigns/" + campaign + "/fields/Age", Admin)));
        }

        [Fact]
        public void RealtimeContactDynamicParametersPromptsAndHistory()
        {
            string id = "k" + Guid.NewGuid().ToString("N");
            var parameters = new NameValueCollection { { "color", "blue" }, { "size", "42" } };
            var ms = new MemoryStream();
            new BinaryFormatter().Serialize(ms, parameters);
            Http("GET", "/dispatcher?action=add&items=Call&id=" + id);
            Http("GET", "/dispatcher?action=set&items=Call&id=" + id + "&key=@@Language&value=fr-FR");
            Assert.Equal(200, Status(Http("POST", "/dispatcher?action=set&items=Call&id=" + id + "&key=@@DynamicParameters", "", Convert.ToBase64String(ms.ToArray()))));

            Assert.EndsWith("{\"ContactId\":\"" + id + "\",\"Language\":\"fr-FR\"}", Http("GET", "/api/realtime/contacts/" + id, Admin));
            string list = Http("GET", "/api/realtime/contacts/" + id + "/dynamicparameters", Admin);
            Assert.Contains("\"ParameterId\":\"color\"", list);
            Assert.Contains("\"ParameterValue\":\"42\"", list);
            Assert.Contains("\"ParameterRawValue\":\"blue\"", Http("GET", "/api/realtime/contacts/" + id + "/dynamicparameters/color", Admin));
            Assert.Equal(404, Status(Http("GET", "/api/realtime/contacts/" + id + "/dynamicparameters/nope", Admin)));
            Assert.Equal(404, Status(Http("GET", "/api/realtime/contacts/nobody", Admin)));
            Assert.Equal(404, Status(Http("GET", "/api/realtime/prompts/welcome", Admin)));
            Assert.Contains("\"HasMore\":false", Http("GET", "/api/history/contacts", Admin));
            Assert.Equal(404, Status(Http("GET", "/api/history/contacts/c1", Admin)));
        }

        [Fact]
        public void DynamicParametersOfALaterContactWithAnotherKey()
        {
            foreach (string key in new[] { "color", "k" + Guid.NewGuid().ToString("N") })
            {
                string id = "k" + Guid.NewGuid().ToString("N");
                var ms = new MemoryStream();
                new BinaryFormatter().Serialize(ms, new NameValueCollection { { key, "v" } });
                Http("GET", "/dispatcher?action=add&items=Call&id=" + id);
                Http("POST", "/dispatcher?action=set&items=Call&id=" + id + "&key=@@DynamicParameters", "", Convert.ToBase64String(ms.ToArray()));
                Assert.Contains("\"ParameterId\":\"" + key + "\"", Http("GET", "/api/realtime/contacts/" + id + "/dynamicparameters", Admin));
            }
        }

        [Fact]
        public void DirectDataSourcesWithTheApiKey()
        {
            string sources = Http("GET", "/api/directdata", DirectDataKey);
            Assert.Equal(200, Status(sources));
            Assert.EndsWith("[]", sources);
            Assert.Equal(404, Status(Http("GET", "/api/directdata/nocampaign", DirectDataKey)));
        }

        [Fact]
        public void WorkflowManifestAndCompiledWorkflowRun()
        {
            string engine = Path.Combine(m_Server.Folder, "workflows", "greeter");
            Directory.CreateDirectory(engine);
            File.Copy(typeof(GreetActivity).Assembly.Location, Path.Combine(m_Server.Folder, "Tests.dll"), true);
            File.WriteAllText(Path.Combine(engine, "manifest.xml"), "<workflow id=\"6f1c2a5e-1b7d-4c1e-9a52-0c3d8e7f4a10\">"
                + "<handler for=\"Dialer.OutboundBeforeDial\" type=\"Compiled\" source=\"Tests.GreetActivity, Tests\" />"
                + "<handler for=\"Agent.Qualification\" type=\"XamlSource\" source=\"q.xaml\" /></workflow>");

            Assert.EndsWith("{\"Id\":\"6f1c2a5e-1b7d-4c1e-9a52-0c3d8e7f4a10\",\"Name\":\"greeter\",\"Handlers\":[\"Dialer_OutboundBeforeDial\",\"Agent_Qualification\"]}",
                Http("GET", "/api/workflow/greeter", Admin));
            Assert.Equal(404, Status(Http("GET", "/api/workflow/nosuch", Admin)));
            Assert.EndsWith("{\"Result\":\"Hello world\"}", Http("POST", "/api/workflow/greeter/Dialer.OutboundBeforeDial/invoke", Admin + Json, "\"world\""));
            Assert.EndsWith("null", Http("POST", "/api/workflow/6f1c2a5e-1b7d-4c1e-9a52-0c3d8e7f4a10/Admin.ImportRecord/invoke", Admin + Json, "\"x\""));
            // XAML needs the real System.Activities: the stand-in refuses it.
            Assert.Equal(500, Status(Http("POST", "/api/workflow/greeter/Agent.Qualification/invoke", Admin + Json, "\"x\"")));
        }

        [Fact]
        public void WorkflowHandlerOfTypeCodeAnswersNoResult()
        {
            string engine = Path.Combine(m_Server.Folder, "workflows", "coded");
            Directory.CreateDirectory(engine);
            File.WriteAllText(Path.Combine(engine, "manifest.xml"), "<workflow id=\"2d7e0c4a-8b1f-4e3a-9c5d-6f7a8b9c0d1e\">"
                + "<handler for=\"Agent.Qualification\" type=\"Code\" source=\"X\" /></workflow>");
            string reply = Http("POST", "/api/workflow/coded/Agent.Qualification/invoke", Admin + Json, "\"x\"");
            Assert.Equal(200, Status(reply));
            Assert.EndsWith("null", reply);
        }

        [Fact]
        public void ContextDataActions()
        {
            Assert.EndsWith("<contexts />", Http("GET", "/contextdata/?action=listcontexts"));
            Assert.EndsWith("<contexts />", Http("GET", "/contextdata/?action=getcontext&context=c1"));
            Assert.EndsWith("<contextfields />", Http("GET", "/contextdata/?action=listcontextfields&context=c1"));
            Assert.EndsWith("<contextdata />", Http("GET", "/contextdata/?action=getcontextdata&context=c1&id=1"));
            Assert.EndsWith("<qualifications />", Http("GET", "/contextdata/?action=getqualifications&context=c1"));
            string unknown = Http("GET", "/contextdata/?action=nope");
            Assert.Equal(404, Status(unknown));
            Assert.EndsWith("nope", unknown);
            // Identities and helper assemblies read the database: the SQL error comes back as 404.
            Assert.Equal(404, Status(Http("GET", "/contextdata/?action=getinternalidentity&xapp=crm&xkey=7")));
            // Its agent extension functions, registered with the agent application (ClientApp).
            string state = Http("GET", "/agent/?action=~systemstate");
            Assert.Contains("<td>ContextDataExecute</td>", state);
            Assert.Contains("<td>ContextDataListMatching</td>", state);
            Http("GET", "/agent/?action=contextdataexecute&__p1=k1&__p2=exec%3Dproc");
            Assert.Contains("Invoke ContextDataExecute contact=k1, params=exec%3Dproc", m_Server.Output);
        }

        [Fact]
        public void ContextDataCreatesUpdatesReadsAndFindsACampaignRecord()
        {
            // The campaign's database and tables are the user's own: nothing in the tree creates them.
            ServerFixture.Sql("master", "CREATE DATABASE CampaignData");
            ServerFixture.Sql("CampaignData", "CREATE TABLE Users (Internal__Id__ char(32) NOT NULL PRIMARY KEY, Name nvarchar(50) NULL)");
            ServerFixture.Sql("CampaignData", "CREATE TABLE SystemData (Internal__Id__ char(32) NOT NULL PRIMARY KEY, CurrentActivity nvarchar(50) NULL, LastContactId nvarchar(50) NULL)");
            // (inactive, so that no context or data source list shows it)
            ServerFixture.Sql("Admin", "INSERT INTO Campaigns (Id, Description, ConnectionString, UserTable, SystemTable, State, FieldsConfig) VALUES ('cd1', 'context', @p0, 'Users', 'SystemData', 0, @p1)",
                ServerFixture.SqlConnection("CampaignData"), "<FieldsConfig><FieldConfig><NewFieldName>Name</NewFieldName><DBType>1</DBType><Meaning>LastName</Meaning></FieldConfig></FieldsConfig>");
            Http("POST", "/api/admin/teams", Admin + Json, "{\"Description\":\"reload\"}");     // an admin write reloads the admin objects
            string created = Http("POST", "/contextdata/?action=createcontextdata&context=cd1", "", "<contextdata><campaigndata><Name>Ann</Name></campaigndata></contextdata>");
            Assert.EndsWith("><campaigndata><Name>Ann</Name></campaigndata></contextdata>", created);
            string id = Regex.Match(created, "internalId=\"([0-9a-f]{32})\"").Groups[1].Value;
            Assert.Equal("_CTX", ServerFixture.Sql("CampaignData", "SELECT CurrentActivity FROM SystemData WHERE Internal__Id__=@p0", id));
            Assert.EndsWith("><campaigndata><Name>Bob</Name></campaigndata></contextdata>",
                Http("POST", "/contextdata/?action=updatecontextdata&context=cd1&id=" + id, "", "<contextdata><campaigndata><Name>Bob</Name></campaigndata></contextdata>"));
            Assert.EndsWith("<contextdata context=\"cd1\" internalId=\"" + id + "\"><campaigndata><Name>Bob</Name></campaigndata></contextdata>", Http("GET", "/contextdata/?action=getcontextdata&context=cd1&id=" + id));
            // the record search: SELECT ... FOR XML PATH ('Element'), ELEMENTS XSINIL, read with ExecuteXmlReader
            Assert.EndsWith("<ResultSet><Element xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" internalId=\"" + id + "\"><Name>Bob</Name></Element></ResultSet>",
                Http("GET", "/contextdata/?action=listmatchingdata&context=cd1&__Name=Bob"));
            Assert.EndsWith("[{\"key\":\"" + id + "\",\"data\":{\"Name\":\"Bob\"}}]",
                Http("POST", "/api/directdata", DirectDataKey + Json, "{\"campaignId\":\"cd1\",\"filter\":{\"Name\":\"Bob\"},\"columns\":[\"Name\"]}"));
            // without columns
            Assert.Contains("{\"key\":\"" + id + "\"", Http("POST", "/api/directdata", DirectDataKey + Json, "{\"campaignId\":\"cd1\",\"filter\":{\"Name\":\"Bob\"}}"));
        }
    }

    /// <summary>The rules: BelnoliaAuthorize, routing and versions, context-data digest, and the helpers.</summary>
    [Collection("server")]
    public class ApiRuleTests
    {
        private static string Http(string verb, string path, string headers = "", string body = null) => ApiJobTests.Http(verb, path, headers, body);

        private static int Status(string reply) => ApiJobTests.Status(reply);

        [Fact]
        public void BearerTokensAndApiKeys()
        {
            Assert.Equal(401, Status(Http("GET", "/api/admin/agents")));
            Assert.Equal(401, Status(Http("GET", "/api/admin/agents", "Authorization: Basic YTpi\r\n")));
            Assert.Equal(401, Status(Http("GET", "/api/admin/agents", "Authorization: Bearer wrong\r\n")));
            // An API key opens only the controllers that name it.
            Assert.Equal(401, Status(Http("GET", "/api/admin/agents", ApiJobTests.DirectDataKey)));
            Assert.Equal(200, Status(Http("GET", "/api/directdata", ApiJobTests.DirectDataKey)));
            Assert.Equal(200, Status(Http("GET", "/api/directdata", ApiJobTests.Admin)));
            Assert.Equal(401, Status(Http("GET", "/api/workflow/greeter", ApiJobTests.DirectDataKey)));
        }

        [Fact]
        public void RoutingAndVersions()
        {
            Assert.Contains("No HTTP resource was found", Http("GET", "/api/admin/nothing", ApiJobTests.Admin));
            Assert.Contains("does not support http method 'PATCH'", Http("PATCH", "/api/admin/agents/a1", ApiJobTests.Admin));
            // As CoreApiInfo lists the modules (it needs the server's entry assembly).
            var modules = typeof(ApiApplication).Assembly.GetExportedTypes().Where(t => (t.GetCustomAttributes(typeof(VersionAttribute), false).FirstOrDefault() as VersionAttribute)?.VersionString == "2016.230")
                .Select(t => t.Name.Replace("Controller", "").ToLower()).ToList();
            foreach (string id in new[] { "admin", "contacts", "prompts", "directdata", "historycontacts", "workflow" })
                Assert.Contains(id, modules);
        }

        [Fact]
        public void ContextDataRestFormNeedsDigestAndAnswersTheProcedureRows()
        {
            ServerFixture.Sql("Admin", "CREATE TABLE RestRows (Id int NOT NULL, Name nvarchar(20) NULL)");
            ServerFixture.Sql("Admin", "INSERT INTO RestRows (Id, Name) VALUES (1, 'Ann'), (2, 'Bob')");
            ServerFixture.Sql("Admin", "CREATE PROCEDURE GetRestRows @id int AS SELECT Id, Name FROM RestRows WHERE Id = @id");
            string challenge = Http("GET", "/contextdata/src/proc?a=1");
            Assert.Equal(401, Status(challenge));
            string sid = Regex.Match(challenge, "sessionid=([0-9a-f]+)").Groups[1].Value;
            string digest = Regex.Match(challenge, "www-authenticate: (Digest [^\r\n]*)").Groups[1].Value;
            string cookie = "Cookie: zalrirexhttpserversessionid=" + sid + "\r\n";
            string wrong = DigestAuthentication.GetClientAuthentication("GET", "/contextdata/src/proc?a=1", digest, new NetworkCredential("contextdata", "nope"));
            Assert.Equal(401, Status(Http("GET", "/contextdata/src/proc?a=1", cookie + "Authorization: " + wrong + "\r\n")));
            challenge = Http("GET", "/contextdata/src/proc?a=1", cookie);
            digest = Regex.Match(challenge, "www-authenticate: (Digest [^\r\n]*)").Groups[1].Value;
            string answer = DigestAuthentication.GetClientAuthentication("GET", "/contextdata/src/proc?a=1", digest, new NetworkCredential("contextdata", "secret"));
            // Let in: no file in the tree defines the procedure (SQL Server error 2812), answered 400.
            Assert.Equal(400, Status(Http("GET", "/contextdata/src/proc?a=1", cookie + "Authorization: " + answer + "\r\n")));
            Assert.Equal(400, Status(Http("GET", "/contextdata/a/b/c/d", cookie + "Authorization: " + answer + "\r\n")));
            // the source names a connection setting of the application; the rows come back chunked
            string rows = "/contextdata/adminConnection/GetRestRows?@id=i,2&schema=false&encoding=utf-8";
            answer = DigestAuthentication.GetClientAuthentication("GET", rows, digest, new NetworkCredential("contextdata", "secret"));
            Assert.Contains("<NewDataSet xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><Table1><Id>2</Id><Name>Bob</Name></Table1></NewDataSet>",
                Http("GET", rows, cookie + "Authorization: " + answer + "\r\n"));
            answer = DigestAuthentication.GetClientAuthentication("GET", rows + "&output=csv", digest, new NetworkCredential("contextdata", "secret"));
            Assert.Contains("2,\"Bob\"", Http("GET", rows + "&output=csv", cookie + "Authorization: " + answer + "\r\n"));
            // an unknown encoding is answered 400, as a failed query is
            string bad = "/contextdata/adminConnection/GetRestRows?@id=i,2&encoding=nope";
            answer = DigestAuthentication.GetClientAuthentication("GET", bad, digest, new NetworkCredential("contextdata", "secret"));
            Assert.Equal(400, Status(Http("GET", bad, cookie + "Authorization: " + answer + "\r\n")));
        }

        /// <summary>A request that keeps the status it is rejected with.</summary>
        internal sealed class Rejected : System.Runtime.Remoting.Proxies.RealProxy
        {
            public int Status;
            public Rejected() : base(typeof(IHttpRequest)) { }
            public override System.Runtime.Remoting.Messaging.IMessage Invoke(System.Runtime.Remoting.Messaging.IMessage msg)
            {
                var call = (System.Runtime.Remoting.Messaging.IMethodCallMessage)msg;
                if (call.MethodName == "Reject") Status = (int)call.Args[0];
                return new System.Runtime.Remoting.Messaging.ReturnMessage(null, null, 0, call.LogicalCallContext, call);
            }
        }

        [Fact]
        public void ContextDataRefusesAnotherDatabaseThanItsCatalogAndStops()
        {
            var request = new Rejected();
            // nothing listens on port 1: going on to open the connection would throw
            var campaign = new ZalriRex.Admin.Campaign { ConnectionString = "Data Source=127.0.0.1,1;Initial Catalog=C1;Connect Timeout=1" };
            new ZalriRex.ContextData.HttpApplication(null, null).ProcessRemoteDataRequest((IHttpRequest)request.GetTransparentProxy(),
                new System.Collections.Generic.SortedDictionary<string, string> { { "exec", "proc" }, { "db", "Other" } }, campaign, null, null);
            Assert.Equal(406, request.Status);
        }

        private sealed class Counter : ContextDataObject
        {
            public long Count { get; set; }
            public Counter(XmlNode source) : base(source) { }
        }

        [Fact]
        public void ContextDataUpdateSendsAChangedMemberOfAnotherTypeThanItsNode()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<Element><Count type=\"int\">5</Count></Element>");
            var counter = new Counter(doc.DocumentElement) { Count = 6 };
            Assert.Equal("<Element><Count type=\"long\">6</Count></Element>", counter.BuildXmlUpdate()?.OuterXml);
        }

        [Fact]
        public void ModifiedPropertiesManifestAndXmlPacking()
        {
            object data = new object();
            ApiHelper.AddModifiedProperties(data, new[] { "Description" });
            ApiHelper.AddModifiedProperties(data, new[] { "Other" });
            Assert.Equal(new[] { "Description" }, ApiHelper.GetModifiedProperties(data));
            Assert.Equal(new[] { "Description" }, data.RemoveModifiedProperties());
            Assert.Null(ApiHelper.GetModifiedProperties(data));

            string folder = Path.Combine(Path.GetTempPath(), "wf-" + Guid.NewGuid().ToString("N"), "billing");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "manifest.xml"), "<workflow id=\"0b5e1c53-57a4-4f1d-8c2a-1f2e3d4c5b6a\"><handler for=\"agent.qualification\" type=\"code\" source=\"X\" /></workflow>");
            var manifest = new WorkflowManifest(Path.Combine(folder, "manifest.xml"));
            Assert.Equal("billing", manifest.Name);
            Assert.Equal(WorkflowEventCodes.Agent_Qualification, manifest.Handlers.Single().EventCode);
            Assert.Equal(WorkflowExecutionModes.Code, manifest.Handlers.Single().ExecutionMode);
            File.WriteAllText(Path.Combine(folder, "manifest.xml"), "<workflow />");
            Assert.Throws<InvalidCastException>(() => new WorkflowManifest(Path.Combine(folder, "manifest.xml")));

            var doc = new XmlDocument();
            XmlNode root = doc.AppendChild(doc.CreateElement("data"));
            XmlPacking.AddValue(root, "count", (object)3);
            XmlPacking.AddValue(root, "a b", (object)null, XmlPackingFormat.Value);
            Assert.Equal(3, XmlPacking.GetValue(root.ChildNodes[0]));
            Assert.Equal(typeof(int), XmlPacking.GetValueType(root.ChildNodes[0]));
            Assert.Equal("a b", XmlPacking.GetName(root.ChildNodes[1]));
            Assert.Null(XmlPacking.GetValue(root.ChildNodes[1]));
        }
    }
}
