/*
 * Keeps an in-memory cache of blacklisted phone numbers backed by a SQL Server table, and answers
 * number checks from that cache. InitializeProvider works out a per-instance database name,
 * creates the database and the BlackList table when they are missing, then loads the table
 * synchronously into m_Entries. CheckNumber reads the cache under its lock and, once 30 minutes
 * have passed since m_LastLoad, starts a background reload through LoadFromDB(false) and
 * AsyncLoadItems. AddNumber, AddNumbers and RemoveNumber change the cache first and then write to
 * the table, the adds through commands built by PrepareAdd. InitializeProvider has to run first,
 * because the other methods use m_ConnectionProperties and m_DatabaseName, which it sets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Xml;

using ZalriRex.Data;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Applications;
using ZalriRex.ApplicationServer.Classification;
using ZalriRex.Admin;

namespace ZalriRex.ApplicationServer.Applications
{
	/// <summary>
	/// Every read or write of m_Entries happens inside lock(m_Entries), so CheckNumber, the add and
	/// remove methods, and a reload running on another thread share one cache.
	/// </summary>
	public class BelgianBlacklistProvider : IBlackListProvider, IBlackListProviderBulkAdder
	{
		HttpDomainSettings m_DomainSettings;
		/// <summary>
		/// Kept from InitializeProvider, but nothing else here reads it.
		/// </summary>
		XmlDocument m_Settings = null;
		DBConnectionProperties m_ConnectionProperties;
		/// <summary>
		/// Starts at DateTime.MinValue. If the first load fails, the first CheckNumber call
		/// therefore finds more than 30 minutes elapsed and starts a reload.
		/// </summary>
		DateTime m_LastLoad;
		/// <summary>
		/// Replaced by the connection's catalog when it has one, then suffixed with the instance id
		/// and reference in InitializeProvider.
		/// </summary>
		string m_DatabaseName = "BlackList";

		/// <summary>
		/// Maps the TEL string to a BelgianBlackListEntry. The table itself is also the lock
		/// object.
		/// </summary>
		Hashtable m_Entries = new Hashtable();

		/// <summary>
		/// During a reload the sign of Level is used as a "not yet seen" mark (see AsyncLoadItems).
		/// </summary>
		internal class BelgianBlackListEntry
		{
			public BitArray AllowedCategories;
			public int Level;
			public DateTime AddedDate;

			public BelgianBlackListEntry( int level, string allowedCategories, DateTime addedDate )
			{
				this.Level = level;
				this.AddedDate = addedDate;
				// A null or empty category string leaves AllowedCategories null rather than an
				// empty BitArray.
				if( string.IsNullOrEmpty( allowedCategories ) )
					return;

				// One bit per character, set for anything but '0'. For example "1020" gives true,
				// false, true, false.
				this.AllowedCategories = new BitArray( allowedCategories.Length );
				for( int i = 0; i < allowedCategories.Length; ++i )
					AllowedCategories.Set( i, allowedCategories[i]!='0' );
			}
		};

		public BelgianBlacklistProvider( IDomain domain, HttpDomainSettings domainSettings )
		{
			m_DomainSettings = domainSettings;
		}

		/// <summary>
		/// All exceptions are caught and logged. A failure at any step leaves the cache empty and
		/// skips LoadFromDB.
		/// </summary>
		public void InitializeProvider( XmlDocument settings, IApplicationDefinition appDefinition )
		{
			m_Settings = settings;
            
			Log( "Init belgian black list..." );
			try
			{
				m_ConnectionProperties = DBConnectionHelper.GetDBConnectionProperties( m_DomainSettings, appDefinition, "connectionString" ); 

				SqlConnection connection = m_ConnectionProperties.CreateDesignConnection();

				if( !string.IsNullOrEmpty( connection.Database ) )
					m_DatabaseName = connection.Database;

				// Both reads share one try. A missing Reference node makes InnerText throw, which
				// leaves instanceReference null while instanceId keeps what was already read.
				string instanceId = null;
				string instanceReference = null;
                try
                {
                    instanceId = ConfigurationHandler.AttributeValue(settings.SelectSingleNode("Root/Config"), "providerid", null);
                    instanceReference = settings.SelectSingleNode("Root/Config/Reference").InnerText;
                }
                catch { }

				Log( string.Format( "Belgian black list instance is {0} {1}", instanceId, instanceReference ) );


				// With catalog "Main", providerid "7" and reference "A" the name becomes
				// "Main_7_A". Without a reference it becomes "Main_7". A null id concatenates as
				// empty, giving "Main_".
				if( !string.IsNullOrEmpty( instanceReference ) )
					m_DatabaseName = m_DatabaseName + "_" + instanceId + "_" + instanceReference;
				else
					m_DatabaseName = m_DatabaseName + "_" + instanceId;


                // The first attempt uses the configured catalog. On a SqlException the connection
                // is reopened without an initial catalog, so the DB_ID check and CREATE DATABASE
                // below can still run against the server.
                try
                {
                    connection.MonitorConnection();
                    connection.Open();
                }
                catch( SqlException )
                {
                    connection.ConnectionString = m_ConnectionProperties.GetDesignConnectionStringNoInitialCatalog();
                    connection.MonitorConnection();
                    connection.Open();
                }


				object nameResult = null;
				try
				{
					SqlCommand cmd = connection.CreateCommand();
					// DB_ID yields NULL when no database has that name. Single quotes are doubled
					// to stay inside the string literal.
					cmd.CommandText = "SELECT DB_ID('" + m_DatabaseName.Replace( "'", "''" ) + "')";
					cmd.CommandType = CommandType.Text;
					nameResult = cmd.ExecuteScalar();
					cmd.Dispose();

                    object res;
					if( nameResult==null || nameResult==DBNull.Value )
					{
						cmd = connection.CreateCommand();
						// Closing brackets are doubled so the name stays one bracketed identifier.
						cmd.CommandText = "CREATE DATABASE [" + m_DatabaseName.Replace( "]", "]]" ) + "]";
						cmd.CommandType = CommandType.Text;
						cmd.ExecuteNonQuery();

                        // Both branches switch to the instance database and create the default
                        // roles there before the table check.
                        connection.ChangeDatabase(m_DatabaseName);
                        DataManager.CreateDefaultRoles(connection);

                        // Add-on failures are only logged, so table creation still goes ahead.
                        try
                        {
                            if (m_DomainSettings.DbManagementAddon != null)
                            {
                                m_DomainSettings.DbManagementAddon.DatabaseCreated(connection, DatabasePurpose.BlackList);
                            }
                        }
                        catch (Exception ex) 
                        {
                            Log(ex.ToString());
                        }
						cmd.Dispose();
                    }
                    else
                    {
                        connection.ChangeDatabase(m_DatabaseName);
                        DataManager.CreateDefaultRoles(connection);
                    }

					cmd = connection.CreateCommand();
					// The 'U' type limits the match to a user table.
					cmd.CommandText = "SELECT OBJECT_ID('BlackList', 'U')";
					cmd.CommandType = CommandType.Text;
					res = cmd.ExecuteScalar();
					cmd.Dispose();

					if( res==null || res==DBNull.Value )
					{
						cmd = connection.CreateCommand();
						// TEL is the clustered primary key with a binary collation, so each number
						// has at most one row and matches compare exactly.
						cmd.CommandText = "CREATE TABLE BlackList ( TEL varchar(50) collate Latin1_General_BIN, LEVEL int, CATEGORIES varchar(32), ADDEDDATE datetime, MODIFIEDDATE datetime, COMMENT varchar(250), SOURCE int, CONTACTID char(32) collate Latin1_General_BIN CONSTRAINT [PK_BlackList] PRIMARY KEY CLUSTERED ( [TEL] ASC ) )";
						cmd.CommandType = CommandType.Text;
						cmd.ExecuteNonQuery();
						
						// Permissions are granted only when the table is created here. An existing
						// table keeps whatever grants it already has.
						DataManager.GrantPermissions(connection, "BlackList", DbRole.cr_comm_user, DbPermission.Read );
						DataManager.GrantPermissions(connection, "BlackList", DbRole.cr_integration_user, DbPermission.Read | DbPermission.Update | DbPermission.Delete | DbPermission.Insert );
						DataManager.GrantPermissions(connection, "BlackList", DbRole.cr_client_user, DbPermission.Update | DbPermission.Delete | DbPermission.Insert );
						
						cmd.Dispose();
					}
				}
				finally
				{
					// nameResult is still null both when the database was just created and when
					// the DB_ID query itself failed. In either case the code waits up to 10000 ms
					// for a connection to the new catalog and only logs if it does not come up.
					connection.Close();

					if( nameResult==null || nameResult==DBNull.Value )
					{
						DBConnectionProperties properties = new DBConnectionProperties( m_ConnectionProperties );
						properties.Load( "Initial Catalog="+m_DatabaseName );

						if( !properties.VerifyConnection( 10000, m_DatabaseName ) )
							Log( string.Format("Connection cannot be established to database blacklist in less than 10 secs.") );
					}
				}

				// Reached only when setup raised no exception. It fills the cache synchronously
				// before InitializeProvider returns.
				LoadFromDB();
			}
			catch( Exception ex )
			{
				Log( ex.ToString() );
			}
		}

		void LoadFromDB()
		{
			LoadFromDB( true );
		}

		/// <summary>
		/// Opens without a catalog and then switches with ChangeDatabase. The reader is created
		/// with CloseConnection, so closing it in AsyncLoadItems also closes the connection.
		/// m_LastLoad is set once the read has started, or after it finished in the synchronous
		/// path. Failures return without touching it.
		/// </summary>
		void LoadFromDB( bool sync )
		{
			SqlConnection connection = this.m_ConnectionProperties.CreateConnectionNoInitialCatalog();
			try
			{
				connection.MonitorConnection();
				connection.Open();
			}
			catch( Exception ex )
			{
				Log( ex.ToString() );
				return;
			}

			try
			{
				connection.ChangeDatabase( m_DatabaseName );
				SqlCommand cmd = connection.CreateCommand();
				cmd.CommandText = "SELECT TEL,LEVEL,CATEGORIES,ADDEDDATE FROM BlackList";
				if( sync )
				{
					SqlDataReader reader = cmd.ExecuteReader( CommandBehavior.CloseConnection );
					// AsyncLoadItems takes the reader straight from AsyncState when that is a
					// SqlDataReader, so the same loader serves both paths.
					AsyncLoadItems( new DummyAsyncResult( reader ) );
				}
				else
				{
                    try
                    {
                        // The command travels as the state object so AsyncLoadItems can call
                        // EndExecuteReader on it.
                        cmd.BeginExecuteReader(AsyncLoadItems, cmd, CommandBehavior.CloseConnection);
                    }
                    catch
                    {
                        // If the asynchronous start throws, the rows are read inline on this
                        // thread instead.
                        SqlDataReader r = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                        AsyncLoadItems(new DummyAsyncResult(r));
                    }
				}
			}
			catch
			{
				connection.Close();
				return;
			}
			m_LastLoad = DateTime.Now;
		}

		/// <summary>
		/// Works as mark and sweep. Every cached level is negated, rows from the table overwrite or
		/// add entries with their stored positive level, and entries still negative afterwards are
		/// dropped. Example: the cache holds A (level 1) and B (level 3) and the table holds only
		/// A. A becomes -1 and is then replaced with 1. B becomes -3 and is removed. A level of 0
		/// negates to 0 and so is never swept.
		/// </summary>
		void AsyncLoadItems( IAsyncResult ar )
		{
			SqlCommand cmd = null;
			SqlDataReader reader;
			if( ar.AsyncState is SqlDataReader )
			{
				reader = (SqlDataReader)ar.AsyncState;
			}
			else
			{
				cmd = (SqlCommand)ar.AsyncState;
				try
				{
					reader = cmd.EndExecuteReader( ar );
				}
				catch( Exception ex )
				{
					// No reader exists here, so the connection has to be closed directly.
					Log( ex.ToString() );
					cmd.Connection.Close();
					return;
				}
			}

			try
			{
				try
				{
					// The lock is taken separately for the mark, for each row and for the sweep,
					// so CheckNumber can run between them. A negated level keeps its low bit (-3 &
					// 1 is 1, -2 & 1 is 0), so checks made mid-reload give the same answer.
					lock( m_Entries )
					{
						foreach( object key in m_Entries.Keys )
						{
							((BelgianBlackListEntry)m_Entries[key]).Level = -((BelgianBlackListEntry)m_Entries[key]).Level;
						}
					}
					while( reader.Read() )
					{
						lock( m_Entries )
						{
							m_Entries[reader.GetString( 0 )] = new BelgianBlackListEntry( reader.GetInt32( 1 ), reader.GetString( 2 ), reader.GetDateTime( 3 ) );
						}
					}
					lock( m_Entries )
					{
						// Keys are collected first because a Hashtable cannot be changed while its
						// Keys are being enumerated.
						List<object> toRemove = new List<object>();
						foreach( object key in m_Entries.Keys )
						{
							if( ((BelgianBlackListEntry)m_Entries[key]).Level<0 )
								toRemove.Add( key );
						}

						foreach( object key in toRemove )
						{
							m_Entries.Remove( key );
						}
					}
				}
				catch( Exception ex )
				{
					Log( ex.ToString() );
				}
			}
			finally
			{
				// Closing the reader also closes the connection, because of
				// CommandBehavior.CloseConnection.
				reader.Close();
			}
		}

		#region IBlackListProvider Members

		/// <summary>
		/// Raised by Log with each diagnostic message, including logged exception text.
		/// </summary>
		public event EventHandler<string> Trace;

		/// <summary>
		/// Returns a BlackListCheckResult as an int. A missing entry or an even level means not
		/// blacklisted. A contact-not-allowed meaning then forces Blacklisted. Otherwise an opt-in
		/// later than the entry's AddedDate clears the number.
		/// </summary>
		public int CheckNumber( string number, FieldMeanings numberType, int? category, DialingMode dialingMode, IList<Tuple<FieldMeanings,object>> meanings )
		{
			BelgianBlackListEntry entry = null;
			bool reload = false;
			lock( m_Entries )
			{
				// The check runs under the cache lock and a reload is started after it, so the
				// lookup below still sees the old entries. m_LastLoad is set when the reload is
				// started, which keeps further calls from starting another one.
				if( (DateTime.Now-m_LastLoad).TotalMinutes>=30 ) // reload entries every 30 minutes
				{
					m_LastLoad = DateTime.Now;
					reload = true;
				}

				entry = (BelgianBlackListEntry)m_Entries[number];
			}
			// Runs after the lock is released so the database round trip does not hold the cache
			// lock. The entry looked up above is used either way.
			if( reload )
				LoadFromDB( false );
			if( entry==null )
			{
				return (int)BlackListCheckResult.NotBlacklisted;
			}
			else if( ((int)entry.Level&1)==0 )
			{
				// Only odd levels count here. Level 3 (3 & 1 = 1) goes on to the checks below,
				// while level 2 (2 & 1 = 0) is reported as not blacklisted.
				return (int)BlackListCheckResult.NotBlacklisted;
			}

			// MinValue stands for "no opt-in". DateTime.TryParse also leaves MinValue when parsing
			// fails, so an unreadable string acts like no opt-in.
			DateTime optedInTime = DateTime.MinValue;
			foreach( Tuple<FieldMeanings,object> entity in meanings )
			{
				if( entity.Item1==FieldMeanings.FLDMEAN_OptinTime )
				{
					if( entity.Item2 is DateTime )
						optedInTime = (DateTime)entity.Item2;
					else if( entity.Item2 is string )
					{
						string s = entity.Item2 as string;
						if( !string.IsNullOrEmpty( s ) )
						{
							DateTime.TryParse( s, out optedInTime );
						}
					}
					// Only the first opt-in meaning is used.
					break;
				}
			}

			foreach( Tuple<FieldMeanings,object> entity in meanings )
			{
                // This decides before the opt-in time is considered. A string that fails to parse
                // stays 0 and blacklists, so "yes" counts as not allowed. A null value matches
                // none of the type tests and leaves the result to the opt-in comparison.
                if (entity.Item1 == FieldMeanings.FLDMEAN_CustomerAllowedContact)
				{
					if( entity.Item2 is bool )
					{
						if( (bool)entity.Item2==false )
							return (int)BlackListCheckResult.Blacklisted;
					}
					else if( entity.Item2 is int )
					{
						if( (int)entity.Item2<=0 )
							return (int)BlackListCheckResult.Blacklisted;
					}
					else if( entity.Item2 is string )
					{
						int i = 0;
						int.TryParse( (string)entity.Item2, out i );
						if( i<=0 )
							return (int)BlackListCheckResult.Blacklisted;
					}
					break;
				}
			}

			// The opt-in must be strictly later than AddedDate. An equal time stays blacklisted.
			if( optedInTime>entry.AddedDate )
				return (int)BlackListCheckResult.NotBlacklisted;

			return (int)BlackListCheckResult.Blacklisted;
		}

		/// <summary>
		/// The cache entry is removed even when the database delete then fails. In that case the
		/// next reload brings the number back from the table.
		/// </summary>
		public void RemoveNumber( string number )
		{
			lock( m_Entries )
			{
				if( m_Entries.ContainsKey( number ) )
					m_Entries.Remove( number );
			}

			SqlConnection connection = this.m_ConnectionProperties.CreateConnectionNoInitialCatalog();
			try
			{
				connection.MonitorConnection();
				connection.Open();
			}
			catch( Exception ex )
			{
				Log( ex.ToString() );
				return;
			}
			try
			{
				try
				{
					connection.ChangeDatabase( m_DatabaseName );
					SqlCommand cmd = connection.CreateCommand();
					cmd.CommandText = "DELETE FROM BlackList WHERE TEL=@TEL";
					cmd.Parameters.AddWithValue( "@TEL", number );
					cmd.ExecuteNonQuery();
				}
				catch( Exception ex )
				{
					Log( ex.ToString() );
				}
			}
			finally
			{
				connection.Close();
			}
		}

		/// <summary>
		/// With no Trace subscriber the message is dropped.
		/// </summary>
		private void Log( string strText )
		{
			if ( this.Trace != null )
				this.Trace( this, strText );
		}

		#endregion

		#region IBlackListProviderBulkAdder Members

		/// <summary>
		/// The lists are parallel and read by the same index, so each needs at least numbers.Count
		/// items. An index error lands in the outer catch and ends the loop. The return value
		/// counts only rows whose database write succeeded, while the cache is updated for every
		/// row reached. If the connection cannot open, it returns 0 and the cache is left
		/// unchanged.
		/// </summary>
		public int AddNumbers( IList<string> numbers, IList<int> levels, IList<string> categories, IList<string> comments, IList<DateTime?> addedDates, IList<int> sources, IList<string> contactIds )
		{
			SqlConnection connection = this.m_ConnectionProperties.CreateConnectionNoInitialCatalog();
			int count = 0;
			try
			{
				connection.MonitorConnection();
				connection.Open();
			}
			catch( Exception ex )
			{
				Log( ex.ToString() );
				return 0;
			}
			try
			{
				try
				{
					connection.ChangeDatabase( m_DatabaseName );
					// The six commands are built once and reused for every row, so @MODIFIEDDATE
					// carries the time they were prepared.
					SqlCommand[] cmds = PrepareAdd( connection );
					for( int i=0; i<numbers.Count; ++i )
					{
						lock( m_Entries )
						{
							// The cache merges levels 1 and 2 into 3 the same way the database does.
							int cachedLevel = levels[i];
							if( m_Entries.ContainsKey( numbers[i] ) )
							{
								cachedLevel = BlackListLevels.Merge( ((BelgianBlackListEntry)m_Entries[numbers[i]]).Level, levels[i] );
								m_Entries.Remove( numbers[i] );
							}

							// With no added date the cache gets the current time, while the
							// commands chosen for that case leave an existing row's ADDEDDATE as
							// it was.
							if( !addedDates[i].HasValue )
								m_Entries.Add( numbers[i], new BelgianBlackListEntry( cachedLevel, categories[i], System.DateTime.Now ) );
							else
								m_Entries.Add( numbers[i], new BelgianBlackListEntry( cachedLevel, categories[i], addedDates[i].Value ) );
						}

						try
						{
                            AddNumber(cmds, levels[i], addedDates[i], numbers[i], categories[i], sources[i], contactIds[i], comments[i]);
							++count;
						}
						catch( Exception ex )
						{
							Log( ex.ToString() );
						}
					}
				}
				catch( Exception ex )
				{
					Log( ex.ToString() );
				}
			}
			finally
			{
				connection.Close();
			}
			return count;
		}

		/// <summary>
		/// optin is stored as CATEGORIES and description as COMMENT. As in AddNumbers, the cache is
		/// updated before the write and stays updated if the write fails.
		/// </summary>
		public void AddNumber( string number, int level, string optin, string description, DateTime? addedDate, int source, string contactId )
		{
			lock( m_Entries )
			{
				// The cache merges levels 1 and 2 into 3 the same way the database does.
				int cachedLevel = level;
				if( m_Entries.ContainsKey( number ) )
				{
					cachedLevel = BlackListLevels.Merge( ((BelgianBlackListEntry)m_Entries[number]).Level, level );
					m_Entries.Remove( number );
				}

				if( !addedDate.HasValue )
					m_Entries.Add( number, new BelgianBlackListEntry( cachedLevel, optin, System.DateTime.Now ) );
				else
					m_Entries.Add( number, new BelgianBlackListEntry( cachedLevel, optin, addedDate.Value ) );
			}

			SqlConnection connection = this.m_ConnectionProperties.CreateConnectionNoInitialCatalog();
			try
			{
				connection.MonitorConnection();
				connection.Open();
			}
			catch( Exception ex )
			{
				Log( ex.ToString() );
				return;
			}
			try
			{
				try
				{
					connection.ChangeDatabase( m_DatabaseName );
                    AddNumber(PrepareAdd(connection), level, addedDate, number, optin, source, contactId, description);
				}
				catch( Exception ex )
				{
					Log( ex.ToString() );
				}
			}
			finally
			{
				connection.Close();
			}
		}

		private SqlCommand[] PrepareAdd( SqlConnection connection )
		{
			SqlCommand cmd1 = connection.CreateCommand(); // ALL
			SqlCommand cmd2 = connection.CreateCommand(); // ALL, NEW
			SqlCommand cmd3 = connection.CreateCommand(); // NORMAL
			SqlCommand cmd4 = connection.CreateCommand(); // NORMAL, NEW
			SqlCommand cmd5 = connection.CreateCommand(); // NONE
			SqlCommand cmd6 = connection.CreateCommand(); // NONE, NEW

			cmd1.Parameters.Add( "@TEL", SqlDbType.VarChar );
			cmd1.Parameters.Add( "@LEVEL", SqlDbType.Int );
			cmd1.Parameters.Add( "@ADDEDDATE", SqlDbType.DateTime );
			cmd1.Parameters.AddWithValue( "@MODIFIEDDATE", DateTime.Now );
			cmd1.Parameters.Add( "@CATEGORIES", SqlDbType.VarChar, 32 );
		    cmd1.Parameters.Add("@SOURCE", SqlDbType.Int);
		    cmd1.Parameters.Add("@CONTACTID", SqlDbType.Char, 32);
            cmd1.Parameters.Add("@COMMENT", SqlDbType.VarChar, 250);

            cmd6.Parameters.Add("@TEL", SqlDbType.VarChar);
            cmd6.Parameters.Add("@LEVEL", SqlDbType.Int);
            cmd6.Parameters.Add("@ADDEDDATE", SqlDbType.DateTime);
            cmd6.Parameters.AddWithValue("@MODIFIEDDATE", DateTime.Now);
            cmd6.Parameters.Add("@CATEGORIES", SqlDbType.VarChar, 32);
            cmd6.Parameters.Add("@SOURCE", SqlDbType.Int);
            cmd6.Parameters.Add("@CONTACTID", SqlDbType.Char, 32);
            cmd6.Parameters.Add("@COMMENT", SqlDbType.VarChar, 250);


            cmd2.Parameters.Add( "@TEL", SqlDbType.VarChar );
			cmd2.Parameters.Add( "@LEVEL", SqlDbType.Int );
			cmd2.Parameters.Add( "@ADDEDDATE", SqlDbType.DateTime );
			cmd2.Parameters.AddWithValue( "@MODIFIEDDATE", DateTime.Now );
			cmd2.Parameters.Add( "@CATEGORIES", SqlDbType.VarChar, 32 );
			cmd2.Parameters.Add( "@SOURCE", SqlDbType.Int );
			cmd2.Parameters.Add( "@CONTACTID", SqlDbType.Char, 32 );
            cmd2.Parameters.Add("@COMMENT", SqlDbType.VarChar, 250);

            cmd4.Parameters.Add("@TEL", SqlDbType.VarChar);
            cmd4.Parameters.Add("@LEVEL", SqlDbType.Int);
            cmd4.Parameters.Add("@ADDEDDATE", SqlDbType.DateTime);
            cmd4.Parameters.AddWithValue("@MODIFIEDDATE", DateTime.Now);
            cmd4.Parameters.Add("@CATEGORIES", SqlDbType.VarChar, 32);
            cmd4.Parameters.Add("@SOURCE", SqlDbType.Int);
            cmd4.Parameters.Add("@CONTACTID", SqlDbType.Char, 32);
            cmd4.Parameters.Add("@COMMENT", SqlDbType.VarChar, 250);
 
            cmd3.Parameters.Add("@TEL", SqlDbType.VarChar);
            cmd3.Parameters.Add("@LEVEL", SqlDbType.Int);
            cmd3.Parameters.Add("@ADDEDDATE", SqlDbType.DateTime);
            cmd3.Parameters.AddWithValue("@MODIFIEDDATE", DateTime.Now);
            cmd3.Parameters.Add("@CATEGORIES", SqlDbType.VarChar, 32);
            cmd3.Parameters.Add("@SOURCE", SqlDbType.Int);
            cmd3.Parameters.Add("@CONTACTID", SqlDbType.Char, 32);
            cmd3.Parameters.Add("@COMMENT", SqlDbType.VarChar, 250);

            cmd5.Parameters.Add("@TEL", SqlDbType.VarChar);
            cmd5.Parameters.Add("@LEVEL", SqlDbType.Int);
            cmd5.Parameters.Add("@ADDEDDATE", SqlDbType.DateTime);
            cmd5.Parameters.AddWithValue("@MODIFIEDDATE", DateTime.Now);
            cmd5.Parameters.Add("@CATEGORIES", SqlDbType.VarChar, 32);
            cmd5.Parameters.Add("@SOURCE", SqlDbType.Int);
            cmd5.Parameters.Add("@CONTACTID", SqlDbType.Char, 32);
            cmd5.Parameters.Add("@COMMENT", SqlDbType.VarChar, 250);
 
		    // On update the level is merged in SQL and @LEVEL is used only by the insert. An
		    // existing 2 or 3 becomes 3 and anything else becomes 1, so adding to a row at level 2
		    // gives 3.
		    cmd1.CommandText = "UPDATE BlackList SET LEVEL=case when level=2 or level=3 then 3 else 1 end, CATEGORIES=@CATEGORIES,COMMENT=@COMMENT,MODIFIEDDATE=@MODIFIEDDATE,SOURCE=@SOURCE,CONTACTID=@CONTACTID WHERE TEL=@TEL; IF @@ROWCOUNT=0 INSERT INTO BlackList(TEL,LEVEL,CATEGORIES,COMMENT,ADDEDDATE,MODIFIEDDATE,SOURCE,CONTACTID) VALUES (@TEL,@LEVEL,@CATEGORIES,@COMMENT,@ADDEDDATE,@MODIFIEDDATE,@SOURCE,@CONTACTID);";
            cmd2.CommandText = "UPDATE BlackList SET LEVEL=case when level=2 or level=3 then 3 else 1 end, CATEGORIES=@CATEGORIES,COMMENT=@COMMENT,ADDEDDATE=@ADDEDDATE,MODIFIEDDATE=@MODIFIEDDATE,SOURCE=@SOURCE,CONTACTID=@CONTACTID WHERE TEL=@TEL; IF @@ROWCOUNT=0 INSERT INTO BlackList(TEL,LEVEL,CATEGORIES,COMMENT,ADDEDDATE,MODIFIEDDATE,SOURCE,CONTACTID) VALUES (@TEL,@LEVEL,@CATEGORIES,@COMMENT,@ADDEDDATE,@MODIFIEDDATE,@SOURCE,@CONTACTID);";
            // Same merge, mirrored: an existing 1 or 3 becomes 3 and anything else becomes 2.
            cmd3.CommandText = "UPDATE BlackList SET LEVEL=case when level=1 or level=3 then 3 else 2 end,CATEGORIES=@CATEGORIES,COMMENT=@COMMENT,MODIFIEDDATE=@MODIFIEDDATE,SOURCE=@SOURCE,CONTACTID=@CONTACTID WHERE TEL=@TEL; IF @@ROWCOUNT=0 INSERT INTO BlackList(TEL,LEVEL,CATEGORIES,COMMENT,ADDEDDATE,MODIFIEDDATE,SOURCE,CONTACTID) VALUES (@TEL,@LEVEL,@CATEGORIES,@COMMENT,@ADDEDDATE,@MODIFIEDDATE,@SOURCE,@CONTACTID);";
            cmd4.CommandText = "UPDATE BlackList SET LEVEL=case when level=1 or level=3 then 3 else 2 end,CATEGORIES=@CATEGORIES,COMMENT=@COMMENT,ADDEDDATE=@ADDEDDATE,MODIFIEDDATE=@MODIFIEDDATE,SOURCE=@SOURCE,CONTACTID=@CONTACTID WHERE TEL=@TEL; IF @@ROWCOUNT=0 INSERT INTO BlackList(TEL,LEVEL,CATEGORIES,COMMENT,ADDEDDATE,MODIFIEDDATE,SOURCE,CONTACTID) VALUES (@TEL,@LEVEL,@CATEGORIES,@COMMENT,@ADDEDDATE,@MODIFIEDDATE,@SOURCE,@CONTACTID);";
            // These two write @LEVEL directly, so an existing 3 can be lowered.
            cmd5.CommandText = "UPDATE BlackList SET LEVEL=@LEVEL,CATEGORIES=@CATEGORIES,COMMENT=@COMMENT,MODIFIEDDATE=@MODIFIEDDATE,SOURCE=@SOURCE,CONTACTID=@CONTACTID WHERE TEL=@TEL; IF @@ROWCOUNT=0 INSERT INTO BlackList(TEL,LEVEL,CATEGORIES,COMMENT,ADDEDDATE,MODIFIEDDATE,SOURCE,CONTACTID) VALUES (@TEL,@LEVEL,@CATEGORIES,@COMMENT,@ADDEDDATE,@MODIFIEDDATE,@SOURCE,@CONTACTID);";
            cmd6.CommandText = "UPDATE BlackList SET LEVEL=@LEVEL,CATEGORIES=@CATEGORIES,COMMENT=@COMMENT,ADDEDDATE=@ADDEDDATE,MODIFIEDDATE=@MODIFIEDDATE,SOURCE=@SOURCE,CONTACTID=@CONTACTID WHERE TEL=@TEL; IF @@ROWCOUNT=0 INSERT INTO BlackList(TEL,LEVEL,CATEGORIES,COMMENT,ADDEDDATE,MODIFIEDDATE,SOURCE,CONTACTID) VALUES (@TEL,@LEVEL,@CATEGORIES,@COMMENT,@ADDEDDATE,@MODIFIEDDATE,@SOURCE,@CONTACTID);";
            return new SqlCommand[] { cmd1, cmd2, cmd3, cmd4, cmd5, cmd6 };
		}

        /// <summary>
        /// Commands are chosen by index from PrepareAdd, so this mapping depends on the array order
        /// cmd1..cmd6. The callers merge the cached level the same way as the table.
        /// </summary>
        private void AddNumber(SqlCommand[] commands, int level, DateTime? addedDate, string number, string optin, int source, string contactId, string description)
		{
			SqlCommand cmd = null;
			// BlacklistedDNCR picks index 2 or 3, BlacklistedAll picks 0 or 1, and every other
			// level picks 4 or 5. The second index of each pair is used when an added date is
			// given.
			if( level==(int)BlackListLevel.BlacklistedDNCR )
			{
				if( !addedDate.HasValue )
					cmd = commands[2];
				else
					cmd = commands[3];
			}
			else if( level==(int)BlackListLevel.BlacklistedAll )
			{
				if( !addedDate.HasValue )
					cmd = commands[0];
				else
					cmd = commands[1];
			}
			else
			{
				if( !addedDate.HasValue )
					cmd = commands[4];
				else
					cmd = commands[5];
			}
			cmd.Parameters["@TEL"].Value = number;
			cmd.Parameters["@LEVEL"].Value = level;
			// With no date the current time is still bound, but the commands picked for that case
			// use it only on insert.
			cmd.Parameters["@ADDEDDATE"].Value = (addedDate.HasValue) ? addedDate.GetValueOrDefault() : DateTime.Now;
		    // A null optin is stored as an empty string, which the entry constructor later reads
		    // back as no categories.
		    cmd.Parameters["@CATEGORIES"].Value = optin??"";
		    cmd.Parameters["@SOURCE"].Value = source;
		    if (contactId != null)
		        cmd.Parameters["@CONTACTID"].Value = contactId;
		    else
		        cmd.Parameters["@CONTACTID"].Value = DBNull.Value;
            if (description != null)
                cmd.Parameters["@COMMENT"].Value = description;
            else
                cmd.Parameters["@COMMENT"].Value = DBNull.Value;
            // Exceptions propagate to the caller, which logs them. AddNumbers then leaves that row
            // out of its count.
            cmd.ExecuteNonQuery();
		}

		#endregion

    }
}
