using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using Xunit;
using ZalriRex.Admin;
using ZalriRex.Data;

namespace Tests
{
    /// <summary>
    /// A table mapped the project's way: identity, a two-column key given by ordinals, a
    /// descending index, a default, a description and a role taken off the default grants.
    /// </summary>
    [DBSerializable(TableName = "Calls", Description = "Calls' log", Version = "2.0")]
    [DBIndex(Name = "IX_Agent")]
    [DBSecurity(Roles = DbRole.Reporting, Permissions = DbPermission.None)]
    public class CallRow
    {
        [DBSerializableField(Nullable = false)]
        [DBIdentityField(Seed = 1)]
        [DBPrimaryKeyField(Ordinal = 1)]
        public long Ident { get; set; }

        [DBSerializableField(Length = 20, Nullable = false)]
        [DBPrimaryKeyField(Ordinal = 0)]
        [DBIndexField(IndexName = "IX_Agent", Ordinal = 1)]
        public string Site { get; set; }

        [DBSerializableField(Length = 50, Default = "x", Description = "Agent's id")]
        [DBIndexField(IndexName = "IX_Agent", Ordinal = 0, Ascending = false)]
        public string AgentId { get; set; }

        [DBSerializableField]
        public int? Duration { get; set; }

        [DBSerializableField(Length = -1)]
        public string Notes { get; set; }
    }

    /// <summary>A table whose columns take their SQL types from the property types.</summary>
    [DBSerializable(TableName = "Rates")]
    public class RateRow
    {
        [DBSerializableField(Length = 10)]
        public string Id { get; set; }

        [DBSerializableField]
        public double Rate { get; set; }

        [DBSerializableField]
        public float? Share { get; set; }

        [DBSerializableField]
        public System.Xml.XmlDocument Doc { get; set; }
    }

    /// <summary>
    /// No SQL Server here: DataManager is run up to the command it sends (its managers' commands
    /// and its table's statements, read through their internal members), then to the refused
    /// connection; AdminAccess gets its rows through its own Load and links them in Refresh.
    /// </summary>
    public class DataTests
    {
        private const string NoServer = "Data Source=127.0.0.1,1;Initial Catalog=Calls;Connect Timeout=1";
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        internal static object Get(object o, string name)
        {
            PropertyInfo p = o.GetType().GetProperty(name, Any);
            return p != null ? p.GetValue(o, null) : o.GetType().GetField(name, Any).GetValue(o);
        }

        internal static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethod(name, Any).Invoke(o, args);
        }

        private static DataManager Manager()
        {
            return new DataManager(DatabasePurpose.All, null, new DBConnectionProperties(NoServer), typeof(CallRow));
        }

        private static string[] Ddl(DataManager manager, string what)
        {
            return (string[])Get(Get(manager, "m_Table"), what);
        }

        private static SqlCommand Command(object manager, string name = "Command")
        {
            return (SqlCommand)Get(manager, name);
        }

        private static string Params(SqlCommand command)
        {
            return string.Join(" ", command.Parameters.Cast<SqlParameter>().Select(p => p.ParameterName + ":" + p.SqlDbType + "=" + p.Value));
        }

        private static readonly CallRow Row = new CallRow { Ident = 7, Site = "S1", AgentId = "o'neil", Notes = "n" };

        // ---- jobs ----

        [Fact]
        public void DataManagerBuildsSchemaAndRowCommandsUpToTheServer()
        {
            DataManager manager = Manager();
            Assert.Equal("CREATE TABLE Calls (Ident BigInt  NOT NULL IDENTITY (1, 1),Site NVarChar(20)  NOT NULL,AgentId NVarChar(50)  NULL,Duration Int  NULL,Notes NVarChar(MAX)  NULL)", Ddl(manager, "UpdateCommands")[0]);

            AddManager add = manager.CreateAddManager();
            add.SetObject(Row);
            Assert.StartsWith("INSERT INTO Calls (", Command(add).CommandText);
            Assert.StartsWith("SELECT TOP 2147483647 * FROM Calls", Command(manager.CreateRetrieveManager()).CommandText);
            Assert.Equal("DELETE FROM Calls", Command(manager.CreateDeleteManager()).CommandText);

            // the command goes to the connection, which is refused here
            Assert.Equal(0, add.Execute());
            Assert.True(manager.ErrorHasOccured);
            Assert.Empty(manager.CreateRetrieveManager().Execute());
            manager.VerifyAndUpdateStructure();
        }

        [Fact]
        public void ConnectionPropertiesTurnSettingsIntoConnectionStrings()
        {
            DBConnectionProperties properties = new DBConnectionProperties("Data Source=srv;Initial Catalog=Db_{0}_{1};User ID=u;Password=p");
            properties.Load("Design User ID=sa;Design Password=s");
            properties.ReplacementList.Add("dom");

            Assert.Equal("Data Source=srv;Initial Catalog=Db_dom_app;User ID=u;Password=p", properties.GetConnectionString("app"));
            Assert.Equal("Data Source=srv;Initial Catalog=Db_dom_app;User ID=sa;Password=s", properties.GetDesignConnectionString("app"));
            Assert.Equal("Data Source=srv;User ID=sa;Password=s", properties.GetDesignConnectionStringNoInitialCatalog());
            Assert.Throws<ArgumentException>(() => new DBConnectionProperties("Data Source='srv"));
        }

        [Fact]
        public void AdminAccessServesTheObjectsItLoaded()
        {
            AdminAccess admin = Admin(new Agent { Id = "A1", Account = "jdoe", State = 1 }, new Team { Id = "T1" });
            Assert.Equal("A1", admin.GetAgent("a1").Id);
            Assert.Equal("A1", admin.GetAgentByAccount("JDOE").Id);
            Assert.Equal("T1", admin.GetTeam("T1").Id);
            Assert.Null(admin.GetAgent("nobody"));
        }

        // ---- DataManager: DDL ----

        [Fact]
        public void KeyIndexIdentityAndGrantsFollowTheAttributes()
        {
            DataManager manager = Manager();
            object table = Get(manager, "m_Table");
            string key = (string)Get(table, "Key");

            Assert.Equal("ALTER TABLE Calls WITH NOCHECK ADD CONSTRAINT PK_" + key + " PRIMARY KEY CLUSTERED (Site ASC,Ident ASC)", Get(table, "CreatePkCommand"));
            Assert.Equal(new[] { "CREATE NONCLUSTERED INDEX IX_Agent ON Calls (AgentId DESC,Site ASC)" }, Ddl(manager, "CreateIndexesCommands"));
            Assert.Contains("sp_addextendedproperty 'key','" + key + "','user','dbo','table','Calls'", Ddl(manager, "UpdateCommands"));
            Assert.Contains("ALTER TABLE Calls ADD CONSTRAINT DF_" + key + "_AgentId DEFAULT ('x') FOR AgentId", Ddl(manager, "UpdateCommands"));
            Assert.Contains(Ddl(manager, "CreateDescriptionCommands"), c => c.Contains("'Calls'' log'"));

            // the attribute takes Reporting off the default grants; every GRANT word is an SQL one
            string[] grants = Ddl(manager, "HandleSecurityCommands");
            Assert.DoesNotContain(grants, g => g.EndsWith("[Reporting]"));
            Assert.Contains("GRANT Select on [dbo].[Calls] TO [NodeLowPrivilege]", grants);
            Assert.Equal(new[] { "SELECT", "INSERT", "UPDATE", "DELETE", "ALTER" },
                grants.Where(g => g.EndsWith("[BelnoliaAdminRole]")).Select(g => g.Split(' ')[1].ToUpperInvariant()).Distinct());
        }

        [Fact]
        public void AnExistingTableGetsOnlyTheCorrectionsItNeeds()
        {
            DataManager manager = Manager();
            object table = Get(manager, "m_Table");
            // what CheckStructure reads from the schema: Notes too short, Duration missing, version 1.0
            table.GetType().GetProperty("Valid", Any).SetValue(table, false, null);
            table.GetType().GetProperty("Exists", Any).SetValue(table, true, null);
            table.GetType().GetProperty("Version", Any).SetValue(table, "1.0", null);
            foreach (string[] column in new[] { new[] { "Ident", "", "NO", "bigint", "" }, new[] { "Site", "", "NO", "nvarchar", "20" },
                new[] { "AgentId", "('x')", "YES", "nvarchar", "50" }, new[] { "Notes", "", "YES", "nvarchar", "100" } })
            {
                Call(table, "CheckField", column[0]);
                Call(table, "CheckDefault", column[1]);
                Call(table, "CheckNullable", column[2]);
                Call(table, "CheckDataType", column[3]);
                Call(table, "CheckLength", column[4]);
            }

            string[] commands = Ddl(manager, "UpdateCommands");
            Assert.Contains("ALTER TABLE Calls ADD Duration Int  NULL", commands);
            Assert.Contains(commands, c => c.EndsWith("ALTER TABLE Calls ALTER COLUMN Notes NVarChar(MAX)  NULL"));
            Assert.Equal("sp_updateextendedproperty 'version','2.0','user','dbo','table','Calls'", commands.Last());
            Assert.DoesNotContain(commands, c => c.Contains("Ident") || c.Contains("Site") || c.Contains("AgentId"));
        }

        // ---- DataManager: DML and parameters ----

        [Fact]
        public void InsertLeavesTheIdentityToTheServerUnlessAllFieldsAreAsked()
        {
            AddManager add = Manager().CreateAddManager();
            add.SetObject(Row);
            SqlCommand insert = Command(add);
            Assert.Equal("INSERT INTO Calls (Site,AgentId,Duration,Notes) VALUES (@Site,@AgentId,@Duration,@Notes)", insert.CommandText);
            Assert.Equal("@Site:NVarChar=S1 @AgentId:NVarChar=o'neil @Duration:Int= @Notes:NVarChar=n", Params(insert));
            Assert.Equal(DBNull.Value, insert.Parameters["@Duration"].Value);

            add.AddAllFields();
            add.CheckPKBeforeInsert = true;
            Assert.Equal("IF NOT EXISTS (SELECT * FROM Calls WHERE Site=@Site AND Ident=@Ident) INSERT INTO Calls (Ident,Site,AgentId,Duration,Notes) VALUES (@Ident,@Site,@AgentId,@Duration,@Notes)",
                Command(add).CommandText);
        }

        [Fact]
        public void UpdatesLocksAndDeletesFindTheRowByItsKey()
        {
            DataManager manager = Manager();
            UpdateManager update = manager.CreateUpdateManager();
            update.SetObject(Row);
            SqlCommand command = Command(update);
            Assert.Equal("UPDATE Calls SET AgentId=@AgentId,Duration=@Duration,Notes=@Notes WHERE Ident=@Ident AND Site=@Site", command.CommandText);
            Assert.Equal("@Ident:BigInt=7 @Site:NVarChar=S1 @AgentId:NVarChar=o'neil @Duration:Int= @Notes:NVarChar=n", Params(command));

            RetrieveAndLockManager lockManager = manager.CreateRetrieveAndLockManager();
            lockManager.LockObject = new CallRow { Notes = "locked" };
            Call(lockManager, "SetLock", Row);
            Assert.Equal("@Ident:BigInt=7 @Site:NVarChar=S1 @AgentId:NVarChar= @Duration:Int= @Notes:NVarChar=locked", Params(Command(lockManager, "UpdateCommand")));

            RetrieveAndDeleteManager deleteManager = manager.CreateRetrieveAndDeleteManager();
            Call(deleteManager, "SetLock", Row);
            Assert.Equal("DELETE FROM Calls WHERE Site=@Site AND Ident=@Ident", Command(deleteManager, "DeleteCommand").CommandText);
        }

        [Fact]
        public void AnIgnoredKeyLeavesTheLaterColumnsInTheDeleteAndTheReusedInsert()
        {
            object table = Get(Manager(), "m_Table");
            var delete = new SqlCommand();
            Call(table, "PrepareDeleteCommand", delete, Row, new[] { "Ident" }, true);
            Assert.Equal("DELETE FROM Calls WHERE Site=@Site AND AgentId=@AgentId AND Duration is null AND Notes=@Notes", delete.CommandText);
            var insert = new SqlCommand();
            Call(table, "PrepareAddCommand", insert, Row, new[] { "Ident" }, true);
            Call(table, "PrepareAddCommand", insert, new CallRow { Site = "S2", AgentId = "b", Duration = 3, Notes = "m" }, new[] { "Ident" }, false);
            Assert.Equal("@Site:NVarChar=S2 @AgentId:NVarChar=b @Duration:Int=3 @Notes:NVarChar=m", Params(insert));
            // a property left null on the next row goes as null, not as the previous row's value
            Call(table, "PrepareAddCommand", insert, new CallRow { Site = "S3" }, new[] { "Ident" }, false);
            Assert.Equal("@Site:NVarChar=S3 @AgentId:NVarChar= @Duration:Int= @Notes:NVarChar=", Params(insert));
            Call(table, "PrepareDeleteCommand", delete, new CallRow { Site = "S2", AgentId = "b" }, new[] { "Ident" }, false);
            Assert.Equal("DELETE FROM Calls WHERE Site=@Site AND AgentId=@AgentId AND Duration is null AND Notes is null", delete.CommandText);
            Assert.Equal("@Site:NVarChar=S2 @AgentId:NVarChar=b", Params(delete));
            Call(table, "PrepareDeleteCommand", delete, new CallRow { Site = "S3", AgentId = "c", Duration = 3 }, new[] { "Ident" }, false);
            Assert.Equal("DELETE FROM Calls WHERE Site=@Site AND AgentId=@AgentId AND Duration=@Duration AND Notes is null", delete.CommandText);
            Assert.Equal("@Site:NVarChar=S3 @AgentId:NVarChar=c @Duration:Int=3", Params(delete));
        }

        [Fact]
        public void RetrieveFiltersAreGroupedParameters()
        {
            RetrieveManager retrieve = Manager().CreateRetrieveManager();
            retrieve.MaxRecords = 5;
            retrieve.BeginGroup();
            retrieve.AddFilter("AgentId", "o'neil");
            retrieve.AddBoolOperation(BoolOperation.Or);
            retrieve.AddFilter("duration", 3, SelectionOperation.GreaterOrEqual);
            retrieve.EndGroup();
            retrieve.AddBoolOperation(BoolOperation.And);
            retrieve.AddFilter("Notes", null);

            SqlCommand command = Command(retrieve);
            Assert.Equal("SELECT TOP 5 * FROM Calls WHERE (AgentId=@p0 OR Duration>=@p1) AND Notes is null", command.CommandText);
            Assert.Equal("@p0:NVarChar=o'neil @p1:Int=3", Params(command));
            Assert.Throws<ArgumentException>(() => retrieve.AddFilter("Colour", 1));

            // the order array gives the sort priority, whatever the columns' declaration order
            SqlCommand ordered = new SqlCommand();
            Call(Get(Manager(), "m_Table"), "PrepareRetrieveCommand", ordered, 5, null, new[] { "Notes", "AgentId" }, new[] { false }, null);
            Assert.EndsWith(" ORDER BY Notes DESC, AgentId ASC", ordered.CommandText);
        }

        // ---- DBConnectionProperties ----

        [Fact]
        public void LaterStringsLayerOverAndABareNameIsTheCatalog()
        {
            DBConnectionProperties properties = new DBConnectionProperties("Data Source=srv;Design Initial Catalog=Setup");
            Assert.Null(properties.GetInitialCatalog());
            Assert.Equal("Setup", properties.GetDesignInitialCatalog());

            // as the agenda does when its settings give no catalog
            properties.Load("Main");
            DBConnectionProperties copy = new DBConnectionProperties(properties);
            copy.Load("Database=Other;Pooling=false");
            Assert.Equal("Main", properties.GetInitialCatalog());
            Assert.Equal("Data Source=srv;Initial Catalog=Other;Pooling=False", copy.GetConnectionString());
            Assert.Equal("Data Source=srv;Pooling=False", copy.GetConnectionStringNoInitialCatalog());
            Assert.Equal("Data Source=srv;Initial Catalog=Main;Pooling=False", properties.GetConnectionString(null, false));
        }

        [Fact]
        public void UnknownKeysAreRefusedByTheBuilder()
        {
            Assert.Throws<ArgumentException>(() => new DBConnectionProperties("Data Source=srv;Colour=red"));
            Assert.Throws<ArgumentException>(() => new DBConnectionProperties("Design Colour=red"));
        }

        // ---- AdminAccess ----

        /// <summary>
        /// An AdminAccess over a database that can't be reached, holding rows given to its own
        /// Load (main objects) or kept lists (details); Refresh then links them as after a read
        /// </summary>
        internal static AdminAccess Admin(params object[] rows)
        {
            AdminAccess admin = new AdminAccess(new DBConnectionProperties(""));
            FieldInfo[] fields = typeof(AdminAccess).GetFields(Any);
            foreach (IGrouping<Type, object> group in rows.GroupBy(r => r.GetType()))
            {
                FieldInfo field = fields.First(f => f.FieldType == typeof(Dictionary<,>).MakeGenericType(typeof(string), group.Key) || f.FieldType == typeof(List<>).MakeGenericType(group.Key));
                if (field.FieldType.GetGenericTypeDefinition() == typeof(List<>))
                {
                    System.Collections.IList list = (System.Collections.IList)Activator.CreateInstance(field.FieldType);
                    foreach (object row in group)
                        list.Add(row);
                    field.SetValue(admin, list);
                }
                else
                    Load(group.Key, field.GetValue(admin), group.ToArray(), false, null, null, null);
            }
            admin.Refresh();
            return admin;
        }

        private static void Load(Type type, object current, object[] rows, bool notify, Delegate added, Delegate deleted, Delegate updated)
        {
            typeof(AdminAccess).GetMethods(Any).Single(m => m.Name == "Load" && m.IsStatic).MakeGenericMethod(type)
                .Invoke(null, new object[] { current, rows, notify, added, deleted, updated });
        }

        private static readonly DateTime Monday10 = new DateTime(2026, 12, 14, 10, 0, 0);

        [Fact]
        public void PlanningChecksGiveTheClosedActionInForce()
        {
            AdminAccess admin = Admin(
                new InboundActivity { Id = "IN1", State = 1 },
                new Planning { Id = "P1" },
                new PlanningPeriod { Id = "lunch", PlanningId = "P1", DayOfWeek = (int)DayOfWeek.Monday, StartMinute = 9 * 60, EndMinute = 11 * 60, ClosedReasonId = "break" },
                new PlanningPeriod { Id = "xmas", PlanningId = "P1", Date = new DateTime(2026, 12, 25), StartMinute = 0, EndMinute = 1440 },
                new ClosedAction { Id = "C1", ActivityId = "IN1", PlanningId = "P1", ClosedReasonId = "xmas", Param = "holiday" },
                new ClosedAction { Id = "C2", ActivityId = "IN1", PlanningId = "P1", Param = "closed" });

            Assert.Equal("C2", admin.CheckPlanning("IN1", Monday10).Id);
            Assert.Equal("C1", admin.CheckPlanning("in1", new DateTime(2026, 12, 25, 12, 0, 0)).Id);
            Assert.Null(admin.CheckPlanning("IN1", Monday10.AddHours(1)));
            Assert.Null(admin.CheckPlanning("IN1", Monday10.AddDays(1)));

            // a planning id gives the planning's own closing
            Assert.Equal("break", admin.CheckPlanning("P1", Monday10).ClosedReasonId);
            Assert.True(admin.IsPlanningClosed("P1", Monday10));
            Assert.Same(admin.CheckCachedPlanning("IN1", Monday10), admin.CheckCachedPlanning("IN1", Monday10.AddSeconds(30)));
        }

        [Fact]
        public void ARefreshWithTheDatabaseDownKeepsObjectsAndLinks()
        {
            AdminAccess admin = Admin(
                new Agent { Id = "A1", TeamId = "T1", State = 1 }, new Agent { Id = "A2", State = 1 },
                new Team { Id = "T1" }, new Team { Id = "T2" },
                new AgentTeam { Id = "AT", AgentId = "A2", TeamId = "T2" },
                new TeamCrossPoint { Id = "X", TeamId = "T2", QueueId = "Q1" },
                new OutboundActivity { Id = "OUT1", QueueId = "Q1", State = 1 });
            int initialized = 0, deleted = 0;
            admin.InitializedEvent += () => initialized++;
            admin.AgentDeletedEvent += a => deleted++;

            admin.Refresh();
            Assert.Equal(0, initialized);
            Assert.Equal(0, deleted);
            Assert.Equal(new[] { "A2" }, admin.GetAgentsInTeam("t2").Select(a => a.Id));
            Assert.Equal(new[] { "Q1" }, admin.GetActiveOutboundQueues("A2", null));
            Assert.Empty(admin.GetActiveOutboundQueues("A1", null));
            Assert.True(admin.IsTargetedCallbackCompatible("A2", "OUT1"));
        }

        [Fact]
        public void ChangeEventsAreRaisedForAddedChangedAndRemovedRowsOnly()
        {
            Dictionary<string, Agent> held = new Dictionary<string, Agent>(StringComparer.OrdinalIgnoreCase);
            List<string> events = new List<string>();
            Action<Agent> added = a => events.Add("added " + a.Id);
            Action<Agent> deleted = a => events.Add("deleted " + a.Id);
            Action<Agent, Agent> updated = (p, c) => events.Add("updated " + p.Account + ">" + c.Account);

            // the first load tells nothing
            Load(typeof(Agent), held, new object[] { new Agent { Id = "A1", Account = "a" }, new Agent { Id = "A2" } }, false, added, deleted, updated);
            Assert.Empty(events);

            // a row read again with the same mapped fields is no change, even if unmapped ones differ
            Agent same = new Agent { Id = "A2" };
            same.AgentTeams.Add(new AgentTeam());
            Load(typeof(Agent), held, new object[] { new Agent { Id = "a1", Account = "b" }, same, new Agent { Id = "A3" } }, true, added, deleted, updated);
            Assert.Equal(new[] { "updated a>b", "added A3" }, events);

            events.Clear();
            Load(typeof(Agent), held, new object[] { new Agent { Id = "A3" } }, true, added, deleted, updated);
            Assert.Equal(new[] { "deleted a1", "deleted A2" }, events);
            Assert.Equal(new[] { "A3" }, held.Keys);
        }
    }

    /// <summary>DataManager and its table against the SQL Server stand-in the server fixture starts.</summary>
    [Collection("server")]
    public class DataServerTests
    {
        [Fact]
        public void RowsGoThroughTheServerAsGiven()
        {
            DataManager manager = new DataManager(DatabasePurpose.All, null, new DBConnectionProperties(ServerFixture.SqlConnection("Rates")), typeof(RateRow));
            manager.VerifyAndUpdateStructure();
            AddManager add = manager.CreateAddManager();
            add.SetObject(new RateRow { Id = "r1", Rate = 1.25, Share = 0.5f });
            Assert.Equal(1, add.Execute());

            // the insert command reused for a row with a document and no share
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml("<a>1</a>");
            SqlCommand insert = new SqlCommand();
            object table = DataTests.Get(manager, "m_Table");
            DataTests.Call(table, "PrepareAddCommand", insert, new RateRow { Id = "r0", Share = 2 }, new string[0], true);
            DataTests.Call(table, "PrepareAddCommand", insert, new RateRow { Id = "r2", Rate = 2.5, Doc = doc }, new string[0], false);
            using (SqlConnection connection = new SqlConnection(ServerFixture.SqlConnection("Rates")))
            {
                connection.Open();
                insert.Connection = connection;
                Assert.Equal(1, insert.ExecuteNonQuery());
            }

            RetrieveManager retrieve = manager.CreateRetrieveManager();
            Dictionary<string, RateRow> rows = retrieve.Execute().Cast<RateRow>().ToDictionary(r => r.Id);
            Assert.Equal(1.25, rows["r1"].Rate);
            Assert.Equal(0.5f, rows["r1"].Share);
            Assert.Equal(2.5, rows["r2"].Rate);
            Assert.Null(rows["r2"].Share);
            Assert.Equal("<a>1</a>", rows["r2"].Doc.InnerXml);
        }
    }
}
