/*
 * Keeps an in-memory table of blocked telephone numbers loaded from a SQL Server table, and
 * answers block or permit checks from it. InitializeProvider has to run first: it derives the
 * database name, creates the database and BlackList table when missing, then fills the cache
 * synchronously. CheckNumber reads the cache and asks for an asynchronous reload once the last
 * load is 30 minutes old. AddNumber and RemoveNumber change the cache first and then write the
 * same change to the table. Most database errors are caught and passed to the Trace event instead
 * of thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.Data;
using System.Data;
using System.Data.SqlClient;
using System.Xml;

namespace ZalriRex.ApplicationServer.Applications
{
	public class UsBlacklistProvider : IBlackListProvider
	{
		/// <summary>
		/// Kept from the constructor; supplies the connection lookup and the optional add-on that
		/// is told when a new database is created.
		/// </summary>
		HttpDomainSettings m_DomainSettings;

		DBConnectionProperties m_ConnectionProperties = null;

		/// <summary>
		/// Base name, replaced by the design connection's database when it names one;
		/// InitializeProvider then appends _providerId and _reference, e.g. id 7 and reference A
		/// give BlackList_7_A, and a null id leaves BlackList_.
		/// </summary>
		string m_DatabaseName = "BlackList";

		#region IBlackListProvider Members

		public UsBlacklistProvider(IDomain domain, HttpDomainSettings domainSettings)
		{
			m_DomainSettings = domainSettings;
		}

		/// <summary>
		/// Held so CheckNumber can read Root/Config/Category on each call that passes no category.
		/// </summary>
		XmlDocument m_Settings = null;

		public void InitializeProvider(XmlDocument settings, IApplicationDefinition appDefinition)
		{
			m_Settings = settings;

			Log("Init us black list...");

			try
			{
				m_ConnectionProperties = DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, appDefinition, "connectionString");
				SqlConnection c = m_ConnectionProperties.CreateDesignConnection(null);
				if (!string.IsNullOrEmpty(c.Database))
					m_DatabaseName = c.Database;

				string providerId = null;
				string providerReference = null;
				try
				{
					providerId = ConfigurationHandler.AttributeValue(settings.SelectSingleNode("Root/Config"), "providerid", null);
					// If the Reference node is missing, InnerText throws and the empty catch
					// leaves providerReference null, so the name becomes base_providerId.
					providerReference = settings.SelectSingleNode("Root/Config/Reference").InnerText;
				}
				catch
				{
				}
				Log(string.Format("US black list instance is {0} {1}", providerId, providerReference));
				if (!string.IsNullOrEmpty(providerReference))
					m_DatabaseName = m_DatabaseName + "_" + providerId + "_" + providerReference;
				else
					m_DatabaseName = m_DatabaseName + "_" + providerId;

				// On SqlException the same connection object retries with the string from
				// GetDesignConnectionStringNoInitialCatalog; a second failure goes to the outer
				// catch and the cache stays empty.
				try
				{
					c.MonitorConnection();
					c.Open();
				}
				catch  (System.Data.SqlClient.SqlException)
				{
					c.ConnectionString = m_ConnectionProperties.GetDesignConnectionStringNoInitialCatalog(null);
					c.MonitorConnection();
					c.Open();
				}

				object dbid = null;
				try
				{
					SqlCommand client = c.CreateCommand();
					// DB_ID yields NULL when no database has that name; single quotes are doubled
					// to keep the name inside the literal.
					client.CommandText = "SELECT DB_ID('" + m_DatabaseName.Replace("'", "''") + "')";
					client.CommandType = CommandType.Text;
					dbid = client.ExecuteScalar();
					client.Dispose();

					// New database: create it, switch to it, add default roles and notify the
					// add-on; add-on errors are only logged so setup continues.
					if (dbid == null || dbid == DBNull.Value)
					{
						client = c.CreateCommand();
						client.CommandText = "CREATE DATABASE [" + m_DatabaseName.Replace("]", "]]") + "]";
						client.CommandType = CommandType.Text;
						client.ExecuteNonQuery();
						c.ChangeDatabase(m_DatabaseName);
						DataManager.CreateDefaultRoles(c);
						if (m_DomainSettings.DbManagementAddon != null)
						{
							try
							{
								m_DomainSettings.DbManagementAddon.DatabaseCreated(c, DatabasePurpose.Blacklist);
							}
							catch (Exception exc)
							{
								Log(exc.ToString());
							}
						}
						client.Dispose();
					}
					else
					{
						c.ChangeDatabase(m_DatabaseName);
						DataManager.CreateDefaultRoles(c);
					}

					client = c.CreateCommand();
					client.CommandText = "SELECT OBJECT_ID('BlackList', 'U')";
					client.CommandType = CommandType.Text;
					object tableId = client.ExecuteScalar();
					client.Dispose();

					if (tableId == null || tableId == DBNull.Value)
					{
						client = c.CreateCommand();
						// TEL is the clustered primary key with a binary collation, so matches
						// compare exact characters like the cache's string keys.
						client.CommandText = "CREATE TABLE BlackList ( TEL varchar(50) collate Latin1_General_BIN, LEVEL int, CATEGORIES varchar(32), ADDEDDATE datetime, MODIFIEDDATE datetime, COMMENT varchar(250), SOURCE int, CONTACTID char(32) collate Latin1_General_BIN CONSTRAINT [PK_BlackList] PRIMARY KEY CLUSTERED ( [TEL] ASC ) )";
						client.CommandType = CommandType.Text;
						client.ExecuteNonQuery();

						DataManager.GrantPermissions(c, "BlackList", DbRole.DbOperator, DbPermission.Write);
						DataManager.GrantPermissions(c, "BlackList", DbRole.DbWriter, DbPermission.All);
						DataManager.GrantPermissions(c, "BlackList", DbRole.DbReader, DbPermission.Read | DbPermission.Execute);

						client.Dispose();
					}
				}
				finally
				{
					// Runs even if setup threw, when dbid is also still null; the catalog is then
					// checked for reachability within 10000 ms and a slow result is only logged.
					c.Close();
					if (dbid == null || dbid == DBNull.Value)
					{
						DBConnectionProperties dbp = new DBConnectionProperties(m_ConnectionProperties);
						dbp.Load("Initial Catalog=" + m_DatabaseName);
						if (!dbp.VerifyConnection(10000, m_DatabaseName))
							Log("Connection cannot be established to database blacklist in less than 10 secs.");
					}
				}

				LoadFromDB();
			}
			catch (Exception e)
			{
				Log(e.ToString());
			}
		}

		/// <summary>
		/// Number string to UsBlackListEntry; also the lock for every cache access in this class.
		/// </summary>
		private Hashtable m_Entries = new Hashtable();

		DateTime m_LastLoad;

		private void LoadFromDB()
		{
			LoadFromDB(true);
		}

		/// <summary>
		/// Opens without initial catalog, switches to the provider database and hands the SELECT
		/// result to AsyncLoadItems, on this thread (sync) or through BeginExecuteReader.
		/// </summary>
		private void LoadFromDB(bool sync)
		{
			SqlConnection conn = m_ConnectionProperties.CreateConnectionNoInitialCatalog(null);
			try
			{
				conn.MonitorConnection();
				conn.Open();
			}
			catch (Exception e)
			{
				Log(e.ToString());
				return;
			}
			try
			{
				conn.ChangeDatabase(m_DatabaseName);
				SqlCommand cmd = conn.CreateCommand();
				cmd.CommandText = "SELECT TEL,LEVEL,CATEGORIES,ADDEDDATE FROM BlackList";
				if (sync)
				{
					// Wrapping the reader in DummyAsyncResult lets AsyncLoadItems, which treats a
					// SqlDataReader AsyncState as already open, serve both paths.
					SqlDataReader reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
					AsyncLoadItems(new DummyAsyncResult(reader));
				}
				else
				{
					try
					{
						// The command travels as AsyncState so the callback can call
						// EndExecuteReader and close its connection on failure; if
						// BeginExecuteReader throws, the rows are read synchronously instead.
						cmd.BeginExecuteReader(new AsyncCallback(AsyncLoadItems), cmd, CommandBehavior.CloseConnection);
					}
					catch
					{
						SqlDataReader reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
						AsyncLoadItems(new DummyAsyncResult(reader));
					}
				}
			}
			catch
			{
				// Failure closes the connection and returns without logging, leaving m_LastLoad
				// and the cache unchanged.
				conn.Close();
				return;
			}
			m_LastLoad = DateTime.Now;
		}

		/// <summary>
		/// Rebuilds the cache by mark and sweep. Example: cache A=1, B=3, table holds only B;
		/// marking gives A=-1, B=-3, reading sets B=3, and A is removed. A level of 0 stays 0 under
		/// negation and is kept.
		/// </summary>
		private void AsyncLoadItems(IAsyncResult ar)
		{
			SqlCommand cmd = null;

			SqlDataReader reader;
			if (ar.AsyncState is SqlDataReader)
			{
				reader = ar.AsyncState as SqlDataReader;
			}
			else
			{
				cmd = (SqlCommand)ar.AsyncState;
				try
				{
					reader = cmd.EndExecuteReader(ar);
				}
				catch (Exception e)
				{
					Log(e.ToString());
					// No reader exists to close the connection, so it is closed here.
					cmd.Connection.Close();
					return;
				}
			}
			try
			{
				try
				{
					// The lock is released between rows, so CheckNumber may see marked entries;
					// negation keeps the parity it tests, e.g. -3 & 1 == 1.
					lock (m_Entries)
					{
						foreach (object o in m_Entries.Keys)
						{
							((UsBlackListEntry)m_Entries[o]).Level = -((UsBlackListEntry)m_Entries[o]).Level;
						}
					}
					while (reader.Read())
					{
						lock (m_Entries)
						{
							// A NULL in TEL, LEVEL, CATEGORIES or ADDEDDATE makes its Get call
							// throw; the catch logs it and skips the remaining rows and the sweep.
							m_Entries[reader.GetString(0)] = new UsBlackListEntry(reader.GetInt32(1), reader.GetString(2), reader.GetDateTime(3));
						}
					}
					lock (m_Entries)
					{
						List<object> objectsToRemove = new List<object>();
						foreach (object o in m_Entries.Keys)
						{
							if (((UsBlackListEntry)m_Entries[o]).Level < 0)
								objectsToRemove.Add(o);
						}
						foreach (object o in objectsToRemove)
						{
							m_Entries.Remove(o);
						}
					}
				}
				catch (Exception e)
				{
					Log(e.ToString());
				}
			}
			finally
			{
				reader.Close();
			}
		}

		/// <summary>
		/// One cached row: the level CheckNumber tests, the date compared with
		/// DISTRIBUTION_TO_DATE, and the category text as bits.
		/// </summary>
		internal class UsBlackListEntry
		{
			/// <summary>
			/// One bit per CATEGORIES character, set for anything but '0', e.g. "1001" gives true,
			/// false, false, true; null for null or empty text.
			/// </summary>
			public BitArray AllowedCategories;
			public int Level;
			public DateTime AddedDate;

			public UsBlackListEntry(int level, string allowedCategories, DateTime addedDate)
			{
				Level = level;
				AddedDate = addedDate;
				if (!string.IsNullOrEmpty(allowedCategories))
				{
					AllowedCategories = new BitArray(allowedCategories.Length);
					for (int i = 0; i < allowedCategories.Length; i++)
						AllowedCategories.Set(i, allowedCategories[i] != '0');
				}
			}
		}

		/// <summary>
		/// Returns a CheckDispostion as int in two stages: a category and dialing-mode rule that
		/// can block outright, then a cache lookup on the exact number string.
		/// </summary>
		public int CheckNumber(string number, FieldMeanings numberType, int? category, DialingMode dialingMode, IList<Tuple<FieldMeanings, object>> meanings)
		{
			bool check = false;
            // Without a category argument, a numeric Root/Config/Category is used; non-numeric or
            // absent text leaves it null.
            if (!category.HasValue)
            {
                if (m_Settings != null && m_Settings.SelectSingleNode("Root/Config/Category") != null)
                {
                    string c = m_Settings.SelectSingleNode("Root/Config/Category").InnerText;
                    int x;
                    if (int.TryParse(c, out x))
                        category = x;
                }
            }
			// Sets check: null, 0 and 2 always; 1, 3, 4 and 5 only for calling-party or request
			// numbers; 6 and any other value leave it false.
			if (!category.HasValue)
			{
				check = true;
			}
			else
			{
				switch (category)
				{
				case 0:
					check = true;
					break;
				case 1:
					if (numberType == FieldMeanings.CALLING_PARTY_TELEPHONE_NUMBER ||
						numberType == FieldMeanings.REQUEST_TELEPHONE_NUMBER)
					{
						check = true;
					}
					else
						check = false;
					break;
				case 2:
					check = true;
					break;
				case 3:
					if (numberType == FieldMeanings.CALLING_PARTY_TELEPHONE_NUMBER ||
						numberType == FieldMeanings.REQUEST_TELEPHONE_NUMBER)
					{
						check = true;
					}
					else
						check = false;
					break;
				case 4:
					if (numberType == FieldMeanings.CALLING_PARTY_TELEPHONE_NUMBER ||
						numberType == FieldMeanings.REQUEST_TELEPHONE_NUMBER)
					{
						check = true;
					}
					else
						check = false;
					break;
				case 5:
					if (numberType == FieldMeanings.CALLING_PARTY_TELEPHONE_NUMBER ||
						numberType == FieldMeanings.REQUEST_TELEPHONE_NUMBER)
					{
						check = true;
					}
					else
						check = false;
					break;
				case 6:
					check = false;
					break;
				}
			}

			DateTime toDate = DateTime.MinValue;
			string allowedCategories = string.Empty;
			bool skipBlockCheck = false;

			// Only the first DISTRIBUTION_TO_DATE entry counts; an unparseable string leaves
			// toDate at DateTime.MinValue, which never exceeds an AddedDate.
			foreach (Tuple<FieldMeanings , object> tpl in meanings)
			{
				if (tpl.Item1 == FieldMeanings.DISTRIBUTION_TO_DATE)
				{
					if (tpl.Item2 is DateTime)
						toDate = (DateTime)tpl.Item2;
					else if (tpl.Item2 is string)
					{
						string sDate = tpl.Item2 as string;
						if (!string.IsNullOrEmpty(sDate))
						{
							DateTime.TryParse(sDate, out toDate);
						}
					}
					break;
				}
			}

			// Only the first flag entry counts; false, an int of 0 or less, or a string not
			// parsing to a positive number sets skipBlockCheck.
			foreach (Tuple<FieldMeanings, object> tpl in meanings)
			{
				if (tpl.Item1 == FieldMeanings.DISTRIBUTION_ONLY_FOR_OPTIN_OPTOUT9_CATEGORIES)
				{
					if (tpl.Item2 is bool)
					{
						if (!(bool)tpl.Item2)
							skipBlockCheck = true;
					}
					else if (tpl.Item2 is int)
					{
						if (!((int)tpl.Item2 > 0))
							skipBlockCheck = true;
					}
					else if (tpl.Item2 is string)
					{
						int c = 0;
						int.TryParse((string)tpl.Item2, out c);
						if (!(c > 0))
							skipBlockCheck = true;
					}
					break;
				}
			}

			// With check set, Preview, Power and callingPreview block without consulting the cache
			// unless skipBlockCheck is set; other modes go on to the lookup.
			if (check)
			{
				switch (dialingMode)
				{
				case DialingMode.Preview:
				case DialingMode.Power:
				case DialingMode.callingPreview:
					if (!skipBlockCheck)
					{
						return (int)CheckDispostion.Block;
					}
					break;
				}
			}
			UsBlackListEntry entry = null;
			lock (m_Entries)
			{
				// Moving the timestamp first stops other callers starting another reload; Monitor
				// locks are reentrant, so the synchronous fallback in LoadFromDB can take this
				// lock again on this thread.
				if ((DateTime.Now - m_LastLoad).TotalMinutes >= 30)
				{
					m_LastLoad = DateTime.Now;
					LoadFromDB(false);
				}

				entry = (UsBlackListEntry)m_Entries[number];
			}
			// Permit when there is no entry, its level is even, or toDate is later than AddedDate;
			// e.g. a level-3 entry with no date keeps toDate at MinValue and blocks.
			if (entry == null)
			{
				return (int)CheckDispostion.Permit;
			}
			else if ((((UsBlackListEntry)entry).Level & 1) == 0)
				return (int)CheckDispostion.Permit;
			else if (toDate > entry.AddedDate)
				return (int)CheckDispostion.Permit;
			return (int)CheckDispostion.Block;
		}

		/// <summary>
		/// Updates the cache, then writes the number with an UPDATE-then-INSERT batch; a failed
		/// write is only logged and the cache keeps the entry until a reload rebuilds it from the
		/// table.
		/// </summary>
		public void AddNumber(string number, int level, string optin, string description, DateTime? addedDate, int source, string contactId)
		{
			lock (m_Entries)
			{
				// Cache merges levels 1 and 2 into 3 the same way the database does.
				int cachedLevel = level;
				if (m_Entries.ContainsKey(number))
				{
					cachedLevel = BlackListLevels.Merge(((UsBlackListEntry)m_Entries[number]).Level, level);
					// Removal first lets the Add below succeed, since Hashtable.Add throws on an
					// existing key.
					m_Entries.Remove(number);
				}

				if (!addedDate.HasValue)
					m_Entries.Add(number, new UsBlackListEntry(cachedLevel, optin, DateTime.Now));
				else
					m_Entries.Add(number, new UsBlackListEntry(cachedLevel, optin, (DateTime)addedDate));
			}

			SqlConnection conn = m_ConnectionProperties.CreateConnectionNoInitialCatalog(null);
			try
			{
				conn.MonitorConnection();
				conn.Open();
			}
			catch (Exception e)
			{
				Log(e.ToString());
				return;
			}
			try
			{
				conn.ChangeDatabase(m_DatabaseName);
				SqlCommand cmd = conn.CreateCommand();
				// Levels 2 and 1 merge with the stored level in SQL, so 1 then 2 in either order
				// ends as 3; an inserted row takes @LEVEL as given.
				if (level == 2)
				{
					// Without addedDate the UPDATE keeps the stored ADDEDDATE; only a new row
					// takes the current time.
					if (!addedDate.HasValue)
						cmd.CommandText = "UPDATE BlackList SET LEVEL=case when level=1 or level=3 then 3 else 2 end,CATEGORIES=@CATEGORIES,COMMENT=@COMMENT,MODIFIEDDATE=@MODIFIEDDATE,SOURCE=@SOURCE,CONTACTID=@CONTACTID WHERE TEL=@TEL; IF @@ROWCOUNT=0 INSERT INTO BlackList(TEL,LEVEL,CATEGORIES,COMMENT,ADDEDDATE,MODIFIEDDATE,SOURCE,CONTACTID) VALUES (@TEL,@LEVEL,@CATEGORIES,@COMMENT,@ADDEDDATE,@MODIFIEDDATE,@SOURCE,@CONTACTID);";
					else
						cmd.CommandText = "UPDATE BlackList SET LEVEL=case when level=1 or level=3 then 3 else 2 end,CATEGORIES=@CATEGORIES,COMMENT=@COMMENT,ADDEDDATE=@ADDEDDATE,MODIFIEDDATE=@MODIFIEDDATE,SOURCE=@SOURCE,CONTACTID=@CONTACTID WHERE TEL=@TEL; IF @@ROWCOUNT=0 INSERT INTO BlackList(TEL,LEVEL,CATEGORIES,COMMENT,ADDEDDATE,MODIFIEDDATE,SOURCE,CONTACTID) VALUES (@TEL,@LEVEL,@CATEGORIES,@COMMENT,@ADDEDDATE,@MODIFIEDDATE,@SOURCE,@CONTACTID);";
					cmd.Parameters.AddWithValue("@TEL", number);
					cmd.Parameters.AddWithValue("@LEVEL", level);
					// Bound in every branch because the INSERT part needs it even when the UPDATE
					// text leaves ADDEDDATE out.
					cmd.Parameters.AddWithValue("@ADDEDDATE", addedDate ?? DateTime.Now);
					cmd.Parameters.AddWithValue("@MODIFIEDDATE", DateTime.Now);
					// A null optin is stored as an empty string, so a reload's GetString does not
					// meet NULL here.
					cmd.Parameters.AddWithValue("@CATEGORIES", optin ?? "");
					cmd.Parameters.AddWithValue("@SOURCE", source);
					if (contactId != null)
						cmd.Parameters.AddWithValue("@CONTACTID", contactId);
					else
						cmd.Parameters.AddWithValue("@CONTACTID", DBNull.Value);
					if (description != null)
						cmd.Parameters.AddWithValue("@COMMENT", description);
					else
						cmd.Parameters.AddWithValue("@COMMENT", DBNull.Value);
				}
				else
				if (level == 1)
				{
					if (!addedDate.HasValue)
						cmd.CommandText = "UPDATE BlackList SET LEVEL=case when level=2 or level=3 then 3 else 1 end, CATEGORIES=@CATEGORIES,COMMENT=@COMMENT,MODIFIEDDATE=@MODIFIEDDATE,SOURCE=@SOURCE,CONTACTID=@CONTACTID WHERE TEL=@TEL; IF @@ROWCOUNT=0 INSERT INTO BlackList(TEL,LEVEL,CATEGORIES,COMMENT,ADDEDDATE,MODIFIEDDATE,SOURCE,CONTACTID) VALUES (@TEL,@LEVEL,@CATEGORIES,@COMMENT,@ADDEDDATE,@MODIFIEDDATE,@SOURCE,@CONTACTID);";
					else
						cmd.CommandText = "UPDATE BlackList SET LEVEL=case when level=2 or level=3 then 3 else 1 end, CATEGORIES=@CATEGORIES,COMMENT=@COMMENT,ADDEDDATE=@ADDEDDATE,MODIFIEDDATE=@MODIFIEDDATE,SOURCE=@SOURCE,CONTACTID=@CONTACTID WHERE TEL=@TEL; IF @@ROWCOUNT=0 INSERT INTO BlackList(TEL,LEVEL,CATEGORIES,COMMENT,ADDEDDATE,MODIFIEDDATE,SOURCE,CONTACTID) VALUES (@TEL,@LEVEL,@CATEGORIES,@COMMENT,@ADDEDDATE,@MODIFIEDDATE,@SOURCE,@CONTACTID);";
					cmd.Parameters.AddWithValue("@TEL", number);
					cmd.Parameters.AddWithValue("@LEVEL", level);
					cmd.Parameters.AddWithValue("@ADDEDDATE", addedDate ?? DateTime.Now);
					cmd.Parameters.AddWithValue("@MODIFIEDDATE", DateTime.Now);
					cmd.Parameters.AddWithValue("@CATEGORIES", optin ?? "");
					cmd.Parameters.AddWithValue("@SOURCE", source);
					if (contactId != null)
						cmd.Parameters.AddWithValue("@CONTACTID", contactId);
					else
						cmd.Parameters.AddWithValue("@CONTACTID", DBNull.Value);
					if (description != null)
						cmd.Parameters.AddWithValue("@COMMENT", description);
					else
						cmd.Parameters.AddWithValue("@COMMENT", DBNull.Value);
				}
				else
				{
					if (!addedDate.HasValue)
						cmd.CommandText = "UPDATE BlackList SET LEVEL=@LEVEL,CATEGORIES=@CATEGORIES,COMMENT=@COMMENT,MODIFIEDDATE=@MODIFIEDDATE,SOURCE=@SOURCE,CONTACTID=@CONTACTID WHERE TEL=@TEL; IF @@ROWCOUNT=0 INSERT INTO BlackList(TEL,LEVEL,CATEGORIES,COMMENT,ADDEDDATE,MODIFIEDDATE,SOURCE,CONTACTID) VALUES (@TEL,@LEVEL,@CATEGORIES,@COMMENT,@ADDEDDATE,@MODIFIEDDATE,@SOURCE,@CONTACTID);";
					else
						cmd.CommandText = "UPDATE BlackList SET LEVEL=@LEVEL,CATEGORIES=@CATEGORIES,COMMENT=@COMMENT,ADDEDDATE=@ADDEDDATE,MODIFIEDDATE=@MODIFIEDDATE,SOURCE=@SOURCE,CONTACTID=@CONTACTID WHERE TEL=@TEL; IF @@ROWCOUNT=0 INSERT INTO BlackList(TEL,LEVEL,CATEGORIES,COMMENT,ADDEDDATE,MODIFIEDDATE,SOURCE,CONTACTID) VALUES (@TEL,@LEVEL,@CATEGORIES,@COMMENT,@ADDEDDATE,@MODIFIEDDATE,@SOURCE,@CONTACTID);";
					cmd.Parameters.AddWithValue("@TEL", number);
					cmd.Parameters.AddWithValue("@LEVEL", level);
					cmd.Parameters.AddWithValue("@ADDEDDATE", addedDate ?? DateTime.Now);
					cmd.Parameters.AddWithValue("@MODIFIEDDATE", DateTime.Now);
					cmd.Parameters.AddWithValue("@CATEGORIES", optin ?? "");
					cmd.Parameters.AddWithValue("@SOURCE", source);
					if (contactId != null)
						cmd.Parameters.AddWithValue("@CONTACTID", contactId);
					else
						cmd.Parameters.AddWithValue("@CONTACTID", DBNull.Value);
					if (description != null)
						cmd.Parameters.AddWithValue("@COMMENT", description);
					else
						cmd.Parameters.AddWithValue("@COMMENT", DBNull.Value);
				}
				cmd.ExecuteNonQuery();
			}
			catch (Exception e)
			{
				Log(e.ToString());
			}
			finally
			{
				conn.Close();
			}
		}

		/// <summary>
		/// Drops the number from the cache, then deletes its row; a failed delete is only logged
		/// and the row returns to the cache on the next reload.
		/// </summary>
		public void RemoveNumber(string number)
		{
			lock (m_Entries)
			{
				if (m_Entries.Contains(number))
					m_Entries.Remove(number);
			}
			SqlConnection conn = m_ConnectionProperties.CreateConnectionNoInitialCatalog(null);
			try
			{
				conn.MonitorConnection();
				conn.Open();
			}
			catch (Exception e)
			{
				Log(e.ToString());
				return;
			}
			try
			{
				conn.ChangeDatabase(m_DatabaseName);
				SqlCommand cmd = conn.CreateCommand();
				cmd.CommandText = "DELETE FROM BlackList WHERE TEL=@TEL";
				cmd.Parameters.AddWithValue("@TEL", number);
				cmd.ExecuteNonQuery();
			}
			catch (Exception e)
			{
				Log(e.ToString());
			}
			finally
			{
				conn.Close();
			}
		}

		public event EventHandler<string> Trace;

		private void Log(string strText)
		{
			EventHandler<string> Local_SendMessage = Trace;
			if (Local_SendMessage != null)
				Local_SendMessage(this, strText);
		}
		#endregion
	}
}
