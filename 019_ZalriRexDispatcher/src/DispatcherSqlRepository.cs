/*
 * Stores dispatcher items and their keyed data in one SQL Server table, with serialized values
 * kept as text. Each item has a marker row whose DataKey is empty, plus one row per key. The
 * constructor prepares the schema once over a design connection: the database if absent, default
 * roles, the table with its grants, and two stored procedures. Each other method opens its own
 * connection from the connection properties, runs one command and disposes it. Most failures are
 * swallowed and show up only as false or null. Values pass through a pooled FormatterTool, which
 * is released in finally.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;

using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Formatting;
using ZalriRex.Data;

namespace ZalriRex.Dispatcher
{
	public class DispatcherSqlRepository : IDispatcherRepository
	{
		private DBConnectionProperties m_ConnectionProperties;
		/// <summary>
		/// Used both as a bracketed identifier inside SQL text and as the parameter to OBJECT_ID,
		/// so queries and the existence check must agree on the same name.
		/// </summary>
		private string m_TableName;

		/// <summary>
		/// Any exception during setup is only traced, so construction always succeeds. If the table
		/// or procedures were not created, later calls simply return false or null.
		/// </summary>
		public DispatcherSqlRepository(HttpDomainSettings domainSettings, DBConnectionProperties connectionProperties, string tableName)
		{
			m_ConnectionProperties = connectionProperties;
			m_TableName = tableName;

			// initialize db structure
			string dbName = "DispatcherData";
			SqlConnection connection = m_ConnectionProperties.CreateDesignConnection();
			try
			{
				// The database named in the design connection string wins; the DispatcherData
				// fallback is used only when that string sets no database.
				if (!string.IsNullOrEmpty(connection.Database))
					dbName = connection.Database;

				try
				{
					connection.MonitorConnection();
					connection.Open();
				}
				catch (SqlException)
				{
					// db doesn't exist yet: try to connect to master
					connection.ConnectionString = m_ConnectionProperties.GetDesignConnectionStringNoInitialCatalog();
					connection.MonitorConnection();
					connection.Open();
				}

				// Declared outside the inner try so the finally block can tell whether the
				// database was created during this call.
				object oDbId = null;
				try
				{
					// check if the database already exists
					SqlCommand cmd = connection.CreateCommand();
					cmd.CommandText = "SELECT DB_ID(@DbName)";
					cmd.CommandType = CommandType.Text;
					cmd.Parameters.AddWithValue("@DbName", dbName);
					// DB_ID returns NULL for an unknown name, which arrives here as DBNull.Value,
					// so both null forms are checked.
					oDbId = cmd.ExecuteScalar();
					cmd.Dispose();

					if (oDbId == null || oDbId == DBNull.Value)
					{
						// the database doesn't exist, create it
						Trace.WriteLine("Creating database...", "AlteZa");
						cmd = connection.CreateCommand();
						// A database name cannot be passed as a parameter to CREATE DATABASE, so
						// any ']' is doubled to keep it inside the brackets; e.g. a]b becomes
						// [a]]b].
						cmd.CommandText = "CREATE DATABASE [" + dbName.Replace("]", "]]") + "]";
						cmd.CommandType = CommandType.Text;
						cmd.ExecuteNonQuery();
						// Switching to the new database makes the roles, table and procedures
						// below land in it rather than in master.
						connection.ChangeDatabase(dbName);

						DataManager.CreateDefaultRoles(connection);

						if (domainSettings.DbManagementAddon != null)
						{
							try
							{
								// Addon failures are traced only and do not stop the table and
								// procedure setup that follows.
								domainSettings.DbManagementAddon.DatabaseCreated(connection, DatabasePurpose.DispatcherLink);
							}
							catch (Exception ex)
							{
								Trace.WriteLine(ex.ToString(), "AlteZa");
							}
						}

						cmd.Dispose();
					}
					else
					{
						// the db exist, just change context to it
						connection.ChangeDatabase(dbName);
						// Called on both paths, so the role grants below run after it whether the
						// database was new or existing.
						DataManager.CreateDefaultRoles(connection);
					}

					cmd = connection.CreateCommand();
					// The 'U' type restricts the lookup to user tables, so another object with the
					// same name does not count as the table.
					cmd.CommandText = "SELECT OBJECT_ID(@TableName, 'U')";
					cmd.CommandType = CommandType.Text;
					cmd.Parameters.AddWithValue("@TableName", m_TableName);
					object o = cmd.ExecuteScalar();
					cmd.Dispose();
					if (o == null || o == DBNull.Value)
					{
						cmd = connection.CreateCommand();
						// The clustered key on (ItemType, ItemId, DataKey) allows one row per key
						// of an item and exactly one marker row with an empty key.
						cmd.CommandText = String.Format(@"CREATE TABLE [{0}](
												[ItemType] [int] NOT NULL,
												[ItemId] [varchar](250) NOT NULL,
												[DataKey] [varchar](250) NOT NULL,
												[DataValue] [varchar](max) NULL,
											 CONSTRAINT [PK_DispatcherStore] PRIMARY KEY CLUSTERED 
											(
												[ItemType] ASC,
												[ItemId] ASC,
												[DataKey] ASC
											)WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]
											) ON [PRIMARY]", m_TableName);
						cmd.CommandType = CommandType.Text;
						cmd.ExecuteNonQuery();
						// Grants are issued only when the table is created here; an existing table
						// keeps whatever permissions it already has.
						DataManager.GrantPermissions(connection, m_TableName, DbRole.NodeLowPrivilege, DbPermission.TableReadWrite);
						DataManager.GrantPermissions(connection, m_TableName, DbRole.NodeHighPrivilege, DbPermission.Creation);
						DataManager.GrantPermissions(connection, m_TableName, DbRole.NodeNormalPrivilege, DbPermission.TableReadOnly);
						cmd.Dispose();
					}

					// check for procedure to store/update an item
					DataManager.CreateOrAlter(connection, SqlObjectType.SqlStoredProcedure, "DispatcherStoreItem", String.Format(@"
	@ItemType int,
	@ItemId varchar(250)
AS 
BEGIN
	if (select count(*) from [{0}] where [ItemType]=@ItemType and [ItemId]=@ItemId and [DataKey]='') = 0
		insert into [{0}] ([ItemType], [ItemId], [DataKey]) values (@ItemType, @ItemId, '')
END", m_TableName), DbRole.NodeLowPrivilege, DbPermission.ProcedureExecution);

					// check for procedure to store/update/delete item's data
					DataManager.CreateOrAlter(connection, SqlObjectType.SqlStoredProcedure, "DispatcherStoreData", String.Format(@"
	@ItemType int,
	@ItemId varchar(250),
	@DataKey varchar(250),
	@DataValue varchar(MAX)
 AS
BEGIN
 if (select count(*) from [{0}] where ItemType=@ItemType and ItemId=@ItemId and DataKey='') = 0 
	insert into [{0}] (ItemType, ItemId, DataKey) values (@ItemType, @ItemId, '')
 if (select count(*) from [{0}] where ItemType=@ItemType and ItemId=@ItemId and DataKey=@DataKey) > 0 
	if @DataValue is null 
		delete from [{0}] where ItemType=@ItemType and ItemId=@ItemId and DataKey=@DataKey
	else 
		update [{0}] set DataValue=@DataValue where ItemType=@ItemType and ItemId=@ItemId and DataKey=@DataKey
 else
	insert into [{0}] (ItemType, ItemId, DataKey, DataValue) values (@ItemType, @ItemId, @DataKey, @DataValue)
END", m_TableName), DbRole.NodeLowPrivilege, DbPermission.ProcedureExecution);
				}
				finally
				{
					// Runs even when setup fails partway, so the design connection is always
					// closed.
					connection.Close();

					if (oDbId == null || oDbId == DBNull.Value)
					{
						// Only after a new database was created does this wait, up to 10000 as
						// passed, for a normal connection to succeed. A failure is traced and
						// construction still completes.
						if (!m_ConnectionProperties.VerifyConnection(10000))
							Trace.WriteLine("Connection cannot be established to database AlteZa in less than 10 secs.", "AlteZa");
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString(), "AlteZa");
			}
		}

		/// <summary>
		/// Registers an item through DispatcherStoreItem, which inserts the empty-key marker row
		/// only when it is missing, so storing the same item twice leaves one row. Returns false if
		/// the connection cannot open or the call throws.
		/// </summary>
		public bool Store(DispatcherItemTypes item, string itemId)
		{
			SqlConnection connection = m_ConnectionProperties.CreateConnection();
			SqlCommand cmd = connection.CreateCommand();
			try
			{
				connection.MonitorConnection();
				connection.Open();
			}
			catch
			{
				return false;
			}
			try
			{
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.CommandText = "DispatcherStoreItem";
				cmd.Parameters.AddWithValue("@ItemType", (int)item);
				cmd.Parameters.AddWithValue("@ItemId", itemId);
				cmd.ExecuteNonQuery();
				return true;
			}
			catch
			{ }
			finally
			{
				cmd.Dispose();
				connection.Dispose();
			}

			return false;
		}

		/// <summary>
		/// Sets one key through DispatcherStoreData, which also creates the item's marker row when
		/// missing. With a value, an existing key row is updated, otherwise a row is inserted. With
		/// a null value an existing key row is deleted; if none exists, a row with NULL DataValue
		/// is inserted.
		/// </summary>
		public bool Store(DispatcherItemTypes item, string itemId, string key, object value)
		{
			// An empty key is refused because the empty key is reserved for the item's marker row.
			if (string.IsNullOrEmpty(key))
				return false;

			SqlConnection connection = m_ConnectionProperties.CreateConnection();
			SqlCommand cmd = connection.CreateCommand();
			try
			{
				connection.MonitorConnection();
				connection.Open();
			}
			catch
			{
				return false;
			}

			FormatterTool tool = FormatterTool.GetFromPool();
			try
			{
				string strValue = null;
				if (value != null)
				{
					// The pooled tool turns the value into text; GetData gives the string stored
					// in the varchar(max) column.
					tool.Serialize(value);
					strValue = tool.GetData();
				}

				cmd.CommandType = CommandType.StoredProcedure;
				cmd.CommandText = "DispatcherStoreData";
				cmd.Parameters.AddWithValue("@ItemType", (int)item);
				cmd.Parameters.AddWithValue("@ItemId", itemId);
				cmd.Parameters.AddWithValue("@DataKey", key);
				if (strValue != null)
					cmd.Parameters.AddWithValue("@DataValue", strValue);
				else
					cmd.Parameters.Add("@DataValue", SqlDbType.VarChar).Value = DBNull.Value;

				cmd.ExecuteNonQuery();
				return true;
			}
			catch
			{ }
			finally
			{
				tool.ReleaseToPool();
				cmd.Dispose();
				connection.Dispose();
			}

			return false;
		}

		/// <summary>
		/// Returns the deserialized value, or null when the key is empty, the row is missing, its
		/// value is NULL, or any step fails. Callers cannot tell these cases apart.
		/// </summary>
		public object Retrieve(DispatcherItemTypes item, string itemId, string key)
		{
			if (string.IsNullOrEmpty(key))
				return null;

			SqlConnection connection = m_ConnectionProperties.CreateConnection();
			SqlCommand cmd = connection.CreateCommand();
			try
			{
				connection.MonitorConnection();
				connection.Open();
			}
			catch
			{
				return null;
			}

			FormatterTool tool = FormatterTool.GetFromPool();
			try
			{
				cmd.CommandType = CommandType.Text;
				cmd.CommandText = String.Format(@"select DataValue from [{0}] where ItemType=@ItemType and ItemId=@ItemId and DataKey=@DataKey", m_TableName);
				cmd.Parameters.AddWithValue("@ItemType", (int)item);
				cmd.Parameters.AddWithValue("@ItemId", itemId);
				cmd.Parameters.AddWithValue("@DataKey", key);
				// ExecuteScalar yields null when no row matches and DBNull for a NULL column. The
				// as-cast turns both into null.
				string strValue = cmd.ExecuteScalar() as string;
				if (strValue == null)
					return null;
				return tool.Deserialize(strValue);
			}
			catch
			{ }
			finally
			{
				tool.ReleaseToPool();
				cmd.Dispose();
				connection.Dispose();
			}

			return null;
		}

		/// <summary>
		/// Returns every key of an item with its deserialized value, leaving out the marker row. An
		/// item with no keys gives an empty array; a failure after opening is traced and gives
		/// null.
		/// </summary>
		public IDispatcherData[] Retrieve(DispatcherItemTypes item, string itemId)
		{
			SqlConnection connection = m_ConnectionProperties.CreateConnection();
			SqlCommand cmd = connection.CreateCommand();
			try
			{
				connection.MonitorConnection();
				connection.Open();
			}
			catch
			{
				return null;
			}

			FormatterTool tool = FormatterTool.GetFromPool();
			try
			{
				cmd.CommandType = CommandType.Text;
				cmd.CommandText = String.Format(@"select DataKey,DataValue from [{0}] where ItemType=@ItemType and ItemId=@ItemId and DataKey<>''", m_TableName);
				cmd.Parameters.AddWithValue("@ItemType", (int)item);
				cmd.Parameters.AddWithValue("@ItemId", itemId);
				SqlDataReader reader = cmd.ExecuteReader();
				List<IDispatcherData> data = new List<IDispatcherData>();
				while (reader.Read())
				{
					string dataKey = reader.GetString(0);
					object dataValue = null;
					// Keys whose value is NULL are kept in the result with a null value rather
					// than skipped.
					if (!reader.IsDBNull(1))
					{
						string strValue = reader.GetString(1);
						dataValue = tool.Deserialize(strValue);
					}
					data.Add(new BaseDispatcherData(item, itemId, dataKey, dataValue));
				}

				return data.ToArray();
			}
			catch (Exception ex)
			{
				// The trace names the server's data source so failures on different servers can be
				// told apart.
				Trace.WriteLine(String.Format("While retrieving data from persistent repository ({1}): {0}", ex, connection == null ? "-" : connection.DataSource), "Dispatcher");
			}
			finally
			{
				tool.ReleaseToPool();
				cmd.Dispose();
				connection.Dispose();
			}

			return null;
		}

		/// <summary>
		/// Lists every item of every type by reading the marker rows, so an item stored only
		/// through keyed rows still appears once. Returns null on failure.
		/// </summary>
		public IDispatcherItem[] ListItems()
		{
			SqlConnection connection = m_ConnectionProperties.CreateConnection();
			SqlCommand cmd = connection.CreateCommand();
			try
			{
				connection.MonitorConnection();
				connection.Open();
			}
			catch
			{
				return null;
			}

			try
			{
				cmd.CommandType = CommandType.Text;
				cmd.CommandText = String.Format(@"select ItemType,ItemId from [{0}] where DataKey=''", m_TableName);
				SqlDataReader reader = cmd.ExecuteReader();
				List<IDispatcherItem> items = new List<IDispatcherItem>();
				while (reader.Read())
				{
					// ItemType is stored as int and cast back to the enum without checking that
					// the value is defined.
					items.Add(new BaseDispatcherItem((DispatcherItemTypes)reader.GetInt32(0), reader.GetString(1)));
				}

				return items.ToArray();
			}
			catch
			{ }
			finally
			{
				cmd.Dispose();
				connection.Dispose();
			}

			return null;
		}

		/// <summary>
		/// Deletes the marker row and all keyed rows of the item; returns true only if at least one
		/// row was removed.
		/// </summary>
		public bool Remove(DispatcherItemTypes item, string itemId)
		{
			SqlConnection connection = m_ConnectionProperties.CreateConnection();
			SqlCommand cmd = connection.CreateCommand();
			try
			{
				connection.MonitorConnection();
				connection.Open();
			}
			catch
			{
				return false;
			}

			try
			{
				cmd.CommandType = CommandType.Text;
				cmd.CommandText = String.Format(@"delete from [{0}] where ItemType=@ItemType and ItemId=@ItemId", m_TableName);
				cmd.Parameters.AddWithValue("@ItemType", (int)item);
				cmd.Parameters.AddWithValue("@ItemId", itemId);
				return cmd.ExecuteNonQuery() > 0;
			}
			catch
			{ }
			finally
			{
				cmd.Dispose();
				connection.Dispose();
			}

			return false;
		}

		/// <summary>
		/// Unlike Store, this has no empty-key check. With key '' the statement matches the marker
		/// row, and the keyed rows stay behind without a marker.
		/// </summary>
		public bool Remove(DispatcherItemTypes item, string itemId, string key)
		{
			SqlConnection connection = m_ConnectionProperties.CreateConnection();
			SqlCommand cmd = connection.CreateCommand();
			try
			{
				connection.MonitorConnection();
				connection.Open();
			}
			catch
			{
				return false;
			}

			try
			{
				cmd.CommandType = CommandType.Text;
				cmd.CommandText = String.Format(@"delete from [{0}] where ItemType=@ItemType and ItemId=@ItemId and DataKey=@DataKey", m_TableName);
				cmd.Parameters.AddWithValue("@ItemType", (int)item);
				cmd.Parameters.AddWithValue("@ItemId", itemId);
				cmd.Parameters.AddWithValue("@DataKey", key);
				return cmd.ExecuteNonQuery() > 0;
			}
			catch
			{ }
			finally
			{
				cmd.Dispose();
				connection.Dispose();
			}

			return false;
		}
	}
}
