/*
 * Prepares the SQL Server commands the contacts provider runs: it fills their parameter
 * collections and, for the retrieval queries, builds the WHERE text from base request strings plus
 * conditions that depend on the media type. Each Prepare method first clears the parameters of its
 * shared command field and then adds new ones, so a prepared command holds only what the latest
 * call set up. It should be executed before the same method is called again.
 * PersistTargetedCallbacksRetrieval prepares the targeted-callbacks command, turns its parameters
 * into T-SQL declare and set statements, and saves the result as a stored procedure named
 * GetTargetedCallbacks followed by Id. The lock and unlock methods build an IN list of numbered
 * parameters, and the three PrepareSetCallback overloads bind callback values, sending null or
 * empty strings as DBNull.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using ZalriRex.Db;
using System.Diagnostics;
using System.Timers;
using ZalriRex.Dialer.ContactsProvider.Fields;
using ZalriRex.Data;

namespace ZalriRex.Dialer
{
	public partial class SqlContactsProvider : BaseDBContactsDataSource8
	{
		protected void PersistTargetedCallbacksRetrieval(DBConnectionProperties connectionProperties)
		{
			try
			{

				PrepareGetTargetedCallbacksRetrieval(MediaType.Call, Id);
				StringBuilder sb = new StringBuilder(512);
				List<string> list = new List<string>();

				// @now is the only real parameter of the procedure, so it is supplied at execution
				// time; the loop skips it so it is not also declared as a local variable.
				sb.AppendLine("(@now datetime) as begin");
				// Every other parameter becomes a local variable. Its current value is fixed into
				// the procedure text, so later changes to the command's parameters have no effect
				// on the saved procedure.
				foreach (SqlParameter p in m_RetrievalTargetedCallbacksCommand.Parameters)
				{
					if (p.ParameterName.Equals("@now"))
						continue;
					// @number is skipped completely: it is neither declared nor set in the
					// procedure body.
					if (p.ParameterName.Equals("@number"))
						continue;
					if (p.ParameterName.Equals("@currentActivity"))
					{
						sb.AppendFormat("declare @currentActivity char(32);\n");
						// The value comes from this.Id, not from the parameter. A null Id becomes
						// an empty literal, and single quotes are doubled to keep the literal
						// closed. For example, an Id of ab'c gives set @currentActivity ='ab''c';.
						list.Add(string.Format("set @currentActivity ='{0}';", (this.Id ?? string.Empty).Replace("'", "''")));
						continue;
					}

					// Image, Money, NChar and NText produce no output, nor does any type not
					// listed here. Such parameters get neither a declare nor a set line.
					switch (p.SqlDbType)
					{
						case SqlDbType.Bit:
							// SqlBoolean is converted to SqlByte, so the set line reads 1 or 0
							// instead of the True or False text a SqlBoolean would print.
							sb.AppendFormat("declare {0} bit;\n", p.ParameterName);
							// Values of the numeric and bit cases are written as text from SqlValue,
							// the datetime case in invariant ISO 8601 form, not quoted-and-escaped
							// like the string cases.
							list.Add(string.Format("set {0} = {1};", p.ParameterName, p.SqlValue is System.Data.SqlTypes.SqlBoolean ? (object)((System.Data.SqlTypes.SqlBoolean)p.SqlValue).ToSqlByte() : p.SqlValue));
							break;
						case SqlDbType.Char:
							// The declared length comes from the parameter's Size, so a char(32)
							// parameter becomes "declare @x char(32);".
							sb.AppendFormat("declare {0} char({1});\n", p.ParameterName, p.Size);
							// The value is taken as text and every single quote is doubled. For
							// example, O'Hara is written as 'O''Hara'.
							list.Add(string.Format("set {0} = '{1}';", p.ParameterName, Convert.ToString(p.SqlValue).Replace("'", "''")));
							break;
						case SqlDbType.DateTime:
							sb.AppendFormat("declare {0} datetime;\n", p.ParameterName);
							// This case reads p.Value rather than SqlValue, and it uses an
							// explicit format so the literal does not change with the thread's
							// culture.
							list.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "set {0} = '{1:yyyy-MM-dd'T'HH:mm:ss.fff}';", p.ParameterName, p.Value));
							break;
						case SqlDbType.Decimal:
							sb.AppendFormat("declare {0} decimal;\n", p.ParameterName);
							list.Add(string.Format("set {0} = {1};", p.ParameterName, p.SqlValue));
							break;
						case SqlDbType.Float:
							sb.AppendFormat("declare {0} float;\n", p.ParameterName);
							list.Add(string.Format("set {0} = {1};", p.ParameterName, p.SqlValue));
							break;
						case SqlDbType.Int:
							sb.AppendFormat("declare {0} int;\n", p.ParameterName);
							list.Add(string.Format("set {0} = {1};", p.ParameterName, p.SqlValue));
							break;
						case SqlDbType.VarChar:
							sb.AppendFormat("declare {0} varchar({1});\n", p.ParameterName, p.Size);
							// The varchar and nvarchar cases quote and escape values in the same
							// way as the char case; only the declared type differs.
							list.Add(string.Format("set {0} = '{1}';", p.ParameterName, Convert.ToString(p.SqlValue).Replace("'", "''")));
							break;
						case SqlDbType.NVarChar:
							sb.AppendFormat("declare {0} nvarchar({1});\n", p.ParameterName, p.Size);
							list.Add(string.Format("set {0} = '{1}';", p.ParameterName, Convert.ToString(p.SqlValue).Replace("'", "''")));
							break;
						case SqlDbType.Image:
							break;
						case SqlDbType.Money:
							break;
						case SqlDbType.NChar:
							break;
						case SqlDbType.NText:
							break;
					}
				}
				// The set statements are added only after all declares, so every variable exists
				// before any of them is assigned.
				foreach (string se in list)
					sb.AppendLine(se);
				// The command text is added unchanged. Its references to parameter names now
				// resolve to the locals declared above.
				sb.Append(m_RetrievalTargetedCallbacksCommand.CommandText);
				sb.Append(" end");

				// When connection properties are given, a separate design connection is created,
				// opened and disposed by the using block. Otherwise the command's own connection
				// is opened and used.
				if (connectionProperties != null)
				{
					using (SqlConnection connection = CreateDesignConnection(connectionProperties))
					{
						OpenConnection(connection);
						// Both branches pass the same procedure name, body, db_owner role and
						// EXECUTE permission. Only the connection differs.
						ZalriRex.Data.DataManager.CreateOrAlter(connection, SqlObjectType.SqlStoredProcedure, string.Concat("GetTargetedCallbacks", Id), sb.ToString(), DbRole.db_owner, DbPermission.EXECUTE);
					}
				}
				else
				{
					OpenConnection(m_RetrievalTargetedCallbacksCommand.Connection);
					ZalriRex.Data.DataManager.CreateOrAlter(m_RetrievalTargetedCallbacksCommand.Connection as SqlConnection, SqlObjectType.SqlStoredProcedure, string.Concat("GetTargetedCallbacks", Id), sb.ToString(), DbRole.db_owner, DbPermission.EXECUTE);
				}

			}
			catch (Exception e)
			{
				// Any exception, including one from the preparation step, is only written to the
				// trace. The caller gets no exception and no return value that shows the failure.
				Trace.WriteLine(e.ToString());
			}
			finally
			{
				// The command's connection is closed in both branches, even when the design
				// connection was used. Any exception from Close is discarded, including the one
				// raised when Connection is null.
				try
				{
					m_RetrievalTargetedCallbacksCommand.Connection.Close();
				}
				catch { }
			}
		}
		protected override void PrepareRetrievalById(string internalId)
		{
			// Clearing first stops the previous call's parameters from staying in the collection
			// next to the new ones.
			m_RetrievalByIdCommand.Parameters.Clear();
			this.m_RetrievalByIdCommand.Parameters.Add(new SqlParameter("@number", 1));
			SqlParameter p = new SqlParameter("@id", internalId);
			p.SqlDbType = SqlDbType.Char;
			p.Size = 32;
			m_RetrievalByIdCommand.Parameters.Add(p);
		}
		protected override void PrepareRetrievalByCustomerId(string internalId, string customerId)
		{
			m_RetrievalByCustomerIdCommand.Parameters.Clear();
			this.m_RetrievalByCustomerIdCommand.Parameters.Add(new SqlParameter("@number", 1));
			SqlParameter p = new SqlParameter("@id", internalId);
			p.SqlDbType = SqlDbType.Char;
			p.Size = 32;
			// A null id is replaced by DBNull so that the parameter is sent as SQL NULL.
			if (internalId == null)
				p.SqlValue = DBNull.Value;
			m_RetrievalByCustomerIdCommand.Parameters.Add(p);
			// @custid gets no explicit type, so its type is inferred from the string value. A null
			// customerId is replaced by DBNull, in the same way as @id.
			p = new SqlParameter("@custid", customerId);
			if (customerId == null)
				p.SqlValue = DBNull.Value;
			m_RetrievalByCustomerIdCommand.Parameters.Add(p);
		}
		
		protected override void PrepareRetrieval(int count, MediaType media, string activity)
		{
            // The filter parameters are added here as the same objects from m_filterParams, not
            // copies. Clearing at the start removes them from this collection, so the next call
            // can add them again.
            m_RetrievalCommand.Parameters.Clear();
            m_RetrievalCommand.Parameters.Add(new SqlParameter("@number", count));
            SqlParameter p = new SqlParameter("@currentActivity", activity);
            p.SqlDbType = SqlDbType.Char;
            p.Size = 32;
            m_RetrievalCommand.Parameters.Add(p);
            // DateTime.Now is local time, so @now follows the clock and time zone of the machine
            // running this code.
            m_RetrievalCommand.Parameters.Add(new SqlParameter("@now", DateTime.Now));

            if (media == MediaType.None)
            {
                //no media chosen
                for (int i = 0; i < m_filterParams.Count; i++)
                    m_RetrievalCommand.Parameters.Add(
                        m_filterParams[i]);
            }
            else
            {
                //first add with the filtering, we always need it, even with routing tables
                for (int i = 0; i < m_filterParams.Count; i++)
                    m_RetrievalCommand.Parameters.Add(
                        m_filterParams[i]);

                // Each static destination field becomes a not-null test. Fields X and Y give
                // "CD.[X] is not null" and "CD.[Y] is not null", which are later joined with " or
                // ".
                string[] singleFieldNames = GetStaticDestinationFields(media);
                string[] singleFields = new string[singleFieldNames.Length];
                for (int i = 0; i < singleFields.Length; i++)
                {
                    singleFields[i] =
                        String.Format("CD.[{0}] is not null",
                                      singleFieldNames[i]);
                }
                // Each dynamic condition i checks that the media column equals @dyn{i} and that
                // its destination column is not null. It adds a @dyn{i} parameter that holds
                // media, so every @dyn parameter has the same value but each condition has its own
                // name.
                DestinationMediaCondition[] mediaFields = GetDynamicDestinationFields(media);
                string[] mediaArray = new string[mediaFields.Length];
                for (int i = 0; i < mediaArray.Length; i++)
                {
                    mediaArray[i] =
                        String.Format("(CD.[{0}]=@dyn{1} and CD.[{2}] is not null)",
                                      mediaFields[i].MediaField, i, mediaFields[i].DestinationField);
                    m_RetrievalCommand.Parameters.Add(
                        new SqlParameter("@dyn" + i.ToString(),
                                         media));
                }

                // With one static field S, one dynamic pair M/D and a media value of 2, the text
                // is: base and (CD.[S] is not null or (CD.[M]=@dyn0 and CD.[D] is not null) or
                // (SD.TargetDestination is not null and (SD.TargetMedia=2 or SD.TargetMedia is
                // null) ) ) suffix. The media number is written into the text as an integer
                // literal, not as a parameter.
                if (mediaArray.Length > 0)
                    m_RetrievalCommand.CommandText =
                        String.Format("{0} and ({1}{2} or (SD.TargetDestination is not null and (SD.TargetMedia={4} or SD.TargetMedia is null) ) ) {3}",
                                      m_BaseRetrievalCommandRequest, singleFields.Length > 0 ? String.Join(" or ", singleFields) + " or " : string.Empty, String.Join(" or ", mediaArray),
                                      m_BaseRetrievalCommandRequestSuffix, (int)media);
                else if (singleFields.Length > 0)
                    m_RetrievalCommand.CommandText =
                        String.Format("{0} and ({1} or (SD.TargetDestination is not null and (SD.TargetMedia={3} or SD.TargetMedia is null))) {2}",
                                      m_BaseRetrievalCommandRequest, String.Join(" or ", singleFields),
                                      m_BaseRetrievalCommandRequestSuffix, (int)media);
                else
                    m_RetrievalCommand.CommandText =
                        String.Format("{0} {2}",
                                      m_BaseRetrievalCommandRequest, String.Join(" or ", singleFields),
                                      m_BaseRetrievalCommandRequestSuffix);
                }
        }
		/// <summary>
		/// Works like PrepareRetrieval, but on the progressive command with its own base request
		/// and suffix. The filter parameters pass through CreateParam instead of being added as the
		/// same objects. With MediaType.None, CommandText is again left unchanged.
		/// </summary>
		protected override void PrepareProgressiveRetrieval(int count, MediaType media, string currentActivity)
		{
			m_RetrievalProgressiveCommand.Parameters.Clear();
			this.m_RetrievalProgressiveCommand.Parameters.Add(new SqlParameter("@number", count));
			SqlParameter p = new SqlParameter("@currentActivity",currentActivity);
			p.SqlDbType = SqlDbType.Char;
			p.Size = 32;
			m_RetrievalProgressiveCommand.Parameters.Add(p);
			m_RetrievalProgressiveCommand.Parameters.Add(new SqlParameter("@now", DateTime.Now));

			if (media == MediaType.None)
			{
				//no media chosen
				for (int i = 0; i < m_filterParams.Count; i++)
					m_RetrievalProgressiveCommand.Parameters.Add(CreateParam(
						m_filterParams[i]));
			}
			else
			{
				//first add with the filtering, we always need it, even with routing tables
				for (int i = 0; i < m_filterParams.Count; i++)
					m_RetrievalProgressiveCommand.Parameters.Add(CreateParam(
						m_filterParams[i]));

				// Static and dynamic destination conditions are built exactly as in
				// PrepareRetrieval, and the @dyn parameters are added to the progressive command.
				string[] singleFieldNames = GetStaticDestinationFields(media);
				string[] singleFields = new string[singleFieldNames.Length];
				for (int i = 0; i < singleFields.Length; i++)
				{
					singleFields[i] =
						String.Format("CD.[{0}] is not null",
									  singleFieldNames[i]);
				}
				DestinationMediaCondition[] mediaFields = GetDynamicDestinationFields(media);
				string[] mediaArray = new string[mediaFields.Length];
				for (int i = 0; i < mediaArray.Length; i++)
				{
					mediaArray[i] =
						String.Format("(CD.[{0}]=@dyn{1} and CD.[{2}] is not null)",
									  mediaFields[i].MediaField, i, mediaFields[i].DestinationField);
					m_RetrievalProgressiveCommand.Parameters.Add(
						new SqlParameter("@dyn" + i.ToString(),
										 media));
				}

				// The same three text shapes as in PrepareRetrieval are chosen: dynamic conditions
				// present, only static fields present, or neither, in which case only base and
				// suffix are used.
				if (mediaArray.Length > 0)
					m_RetrievalProgressiveCommand.CommandText =
						String.Format("{0} and ({1}{2} or (SD.TargetDestination is not null and (SD.TargetMedia={4} or SD.TargetMedia is null)) ) {3}",
									  m_BaseProgressiveRetrievalCommandRequest, singleFields.Length > 0 ? String.Join(" or ", singleFields) + " or " : string.Empty, String.Join(" or ", mediaArray),
									  m_BaseProgressiveRetrievalCommandRequestSuffix, (int)media);
				else if (singleFields.Length > 0)
				{
					m_RetrievalProgressiveCommand.CommandText =
						String.Format("{0} and ({1} or (SD.TargetDestination is not null and (SD.TargetMedia={3} or SD.TargetMedia is null))) {2}",
									  m_BaseProgressiveRetrievalCommandRequest, String.Join(" or ", singleFields),
									  m_BaseProgressiveRetrievalCommandRequestSuffix, (int)media);
				}
				else
					m_RetrievalProgressiveCommand.CommandText =
						String.Format("{0} {2}",
									  m_BaseProgressiveRetrievalCommandRequest, String.Join(" or ", singleFields),
									  m_BaseProgressiveRetrievalCommandRequestSuffix);
				
			}
		}
		protected override void PrepareNonTargetedCallbacks( int count, MediaType media, string currentActivity,
			bool dialingModeOverrideNeeded )
		{
			m_RetrievalNonTargetedCallbacksCommand.Parameters.Clear();
			// This is the only parameter the non-targeted callbacks command has beyond those the
			// retrieval methods share.
			m_RetrievalNonTargetedCallbacksCommand.Parameters.Add( new SqlParameter( "@dialingModeOverrideNeeded", dialingModeOverrideNeeded ) );
			this.m_RetrievalNonTargetedCallbacksCommand.Parameters.Add( new SqlParameter( "@number", count ) );
			SqlParameter p = new SqlParameter( "@currentActivity", currentActivity );
			p.SqlDbType = SqlDbType.Char;
			p.Size = 32;
			m_RetrievalNonTargetedCallbacksCommand.Parameters.Add( p );
			m_RetrievalNonTargetedCallbacksCommand.Parameters.Add( new SqlParameter( "@now", DateTime.Now ) );

			if( media == MediaType.None )
			{
				//no media chosen
				for( int i = 0; i < m_filterParams.Count; i++ )
					m_RetrievalNonTargetedCallbacksCommand.Parameters.Add( CreateParam(
						m_filterParams[i] ) );
			}
			else
			{
				//first add with the filtering, we always need it, even with routing tables
				for( int i = 0; i < m_filterParams.Count; i++ )
					m_RetrievalNonTargetedCallbacksCommand.Parameters.Add( CreateParam(
						m_filterParams[i] ) );

				string[] singleFieldNames = GetStaticDestinationFields( media );
				string[] singleFields = new string[singleFieldNames.Length];
				for( int i = 0; i < singleFields.Length; i++ )
				{
					singleFields[i] =
						String.Format( "CD.[{0}] is not null",
									  singleFieldNames[i] );
				}
				DestinationMediaCondition[] mediaFields = GetDynamicDestinationFields( media );
				string[] mediaArray = new string[mediaFields.Length];
				for( int i = 0; i < mediaArray.Length; i++ )
				{
					mediaArray[i] =
						String.Format( "(CD.[{0}]=@dyn{1} and CD.[{2}] is not null)",
									  mediaFields[i].MediaField, i, mediaFields[i].DestinationField );
					m_RetrievalNonTargetedCallbacksCommand.Parameters.Add(
						new SqlParameter( "@dyn" + i.ToString(),
										 media ) );
				}

				// The same three text shapes are chosen as in the retrieval methods, using the
				// non-targeted callbacks base request and suffix.
				if( mediaArray.Length > 0 )
					m_RetrievalNonTargetedCallbacksCommand.CommandText =
						String.Format( "{0} and ({1}{2} or (SD.TargetDestination is not null and (SD.TargetMedia={4} or SD.TargetMedia is null)) ) {3}",
									  m_BaseNonTargetedCallbacksRetrievalCommandRequest, singleFields.Length > 0 ? String.Join( " or ", singleFields ) + " or " : string.Empty, String.Join( " or ", mediaArray ),
									  m_BaseNonTargetedCallbacksRetrievalCommandRequestSuffix, (int)media );
				else if( singleFields.Length > 0 )
				{
					m_RetrievalNonTargetedCallbacksCommand.CommandText =
						String.Format( "{0} and ({1} or (SD.TargetDestination is not null and (SD.TargetMedia={3} or SD.TargetMedia is null))) {2}",
									  m_BaseNonTargetedCallbacksRetrievalCommandRequest, String.Join( " or ", singleFields ),
									  m_BaseNonTargetedCallbacksRetrievalCommandRequestSuffix, (int)media );
				}
				else
					m_RetrievalNonTargetedCallbacksCommand.CommandText =
						String.Format( "{0} {2}",
									  m_BaseNonTargetedCallbacksRetrievalCommandRequest, String.Join( " or ", singleFields ),
									  m_BaseNonTargetedCallbacksRetrievalCommandRequestSuffix );
			}
		}

		protected override void PrepareLock(object[] ids)
		{
			m_LockCommand.Parameters.Clear();
			string[] sIds = new string[ids.Length];
			for (int i=0; i<ids.Length; i++)
			{
				sIds[i] = "@id" + i.ToString();
				// Each parameter's type is inferred from the object in ids, so the ids can have
				// different types.
				m_LockCommand.Parameters.Add(new SqlParameter(sIds[i],ids[i]));
			}
			m_LockCommand.CommandText=string.Format("{0} and {1} in ({2})",m_BaseLockCommandRequest,m_FieldContactId,string.Join(",",sIds));
		}

		protected override void PrepareUnlock(object[] ids)
		{
			m_UnlockCommand.Parameters.Clear();
			string[] sIds = new string[ids.Length];
			for (int i=0; i<ids.Length; i++)
			{
				sIds[i] = "@id" + i.ToString();
				m_UnlockCommand.Parameters.Add(new SqlParameter(sIds[i],ids[i]));
			}
			m_UnlockCommand.CommandText=string.Format("{0} and {1} in ({2})",m_BaseUnlockCommandRequest,m_FieldContactId,string.Join(",",sIds));
        }

        protected override void PrepareSetCallback(string internalId, string agentId, string targetHandler, string targetActivityId, 
            string previousActivity, string targetDestination, DateTime dialStartDate, DateTime dialEndDate, int dialingModeOverride, bool increaseDialed)
		{
            // The three overloads share m_SetCallbackCommand and each one clears it, so only the
            // parameters of the overload called last remain.
            m_SetCallbackCommand.Parameters.Clear();
            int iIncreaseRedials;
            // The flag is sent as an int, so the command receives 1 or 0 instead of a bit value.
            if (increaseDialed)
                iIncreaseRedials = 1;
            else
                iIncreaseRedials = 0;
            m_SetCallbackCommand.Parameters.Add(new SqlParameter("@increaseDialed", iIncreaseRedials));
            SqlParameter p = null;
			m_SetCallbackCommand.Parameters.Add(new SqlParameter("@state", (int)ContactState.InCallback));
			m_SetCallbackCommand.Parameters.Add(new SqlParameter("@dialStartDate", dialStartDate));
			m_SetCallbackCommand.Parameters.Add(new SqlParameter("@dialEndDate", dialEndDate));
            // An empty string is treated the same as null and sent as SQL NULL, not as an empty
            // string.
            if (string.IsNullOrEmpty(targetHandler))
            {
                p = new SqlParameter();
                p.ParameterName = "@targetHandler";
                p.DbType = DbType.String;
                // DbType.String with a Size of 32 limits the value sent to 32 characters.
                p.Size = 32;
                p.Value = DBNull.Value;
            }
            else
            {
                p = new SqlParameter();
                p.ParameterName = "@targetHandler";
                p.DbType = DbType.String;
                p.Size = 32;
                p.Value = targetHandler;
            }
            m_SetCallbackCommand.Parameters.Add(p);
            // Like @targetHandler, an empty destination becomes NULL.
            if (string.IsNullOrEmpty(targetDestination))
            {
                p = new SqlParameter();
                p.ParameterName = "@targetDestination";
                p.DbType = DbType.String;
                p.Size = 32;
                p.Value = DBNull.Value;
            }
            else
            {
                p = new SqlParameter();
                p.ParameterName = "@targetDestination";
                p.DbType = DbType.String;
                p.Size = 32;
                p.Value = targetDestination;
            }
            m_SetCallbackCommand.Parameters.Add(p);
            // @id is bound from internalId without the null check used for the string parameters
            // above.
            m_SetCallbackCommand.Parameters.Add(new SqlParameter("@dialingModeOverride", dialingModeOverride));
			m_SetCallbackCommand.Parameters.Add(new SqlParameter("@id", internalId));
			m_SetCallbackCommand.Parameters.Add(new SqlParameter("@now", DateTime.Now));
            
            // This overload has no voicemail argument, so @voicemail is always NULL. The parameter
            // is still added for the command to use.
            p = new SqlParameter();
            p.ParameterName = "@voicemail";
            p.DbType = DbType.String;
            p.Size = 100;
            p.Value = DBNull.Value;
            m_SetCallbackCommand.Parameters.Add(p);
            // The target activity is bound under the name @currentActivity.
            if (string.IsNullOrEmpty(targetActivityId))
            {
                p = new SqlParameter();
                p.ParameterName = "@currentActivity";
                p.DbType = DbType.String;
                p.Size = 32;
                p.Value = DBNull.Value;
            }
            else
            {
                p = new SqlParameter();
                p.ParameterName = "@currentActivity";
                p.DbType = DbType.String;
                p.Size = 32;
                p.Value = targetActivityId;
            }
            m_SetCallbackCommand.Parameters.Add(p);
            // An empty previous activity also becomes NULL.
            if (string.IsNullOrEmpty(previousActivity))
            {
                p = new SqlParameter();
                p.ParameterName = "@previousActivity";
                p.DbType = DbType.String;
                p.Size = 32;
                p.Value = DBNull.Value;
            }
            else
            {
                p = new SqlParameter();
                p.ParameterName = "@previousActivity";
                p.DbType = DbType.String;
                p.Size = 32;
                p.Value = previousActivity;
            }
            m_SetCallbackCommand.Parameters.Add(p);
        }

        protected override void PrepareSetCallback(string internalId, string agentId, string targetHandler, string targetActivityId,
            string previousActivity, string targetDestination, DateTime dialStartDate, DateTime dialEndDate, int dialingModeOverride, bool increaseDialed, 
            string voicemail, string voicemailResource)
        {
            m_SetCallbackCommand.Parameters.Clear();
            int iIncreaseRedials;
            if (increaseDialed)
                iIncreaseRedials = 1;
            else
                iIncreaseRedials = 0;
            m_SetCallbackCommand.Parameters.Add(new SqlParameter("@increaseDialed", iIncreaseRedials));
            SqlParameter p = null;
            m_SetCallbackCommand.Parameters.Add(new SqlParameter("@state", (int)ContactState.InCallback));
            m_SetCallbackCommand.Parameters.Add(new SqlParameter("@dialStartDate", dialStartDate));
            m_SetCallbackCommand.Parameters.Add(new SqlParameter("@dialEndDate", dialEndDate));
            if (string.IsNullOrEmpty(targetHandler))
            {
                p = new SqlParameter();
                p.ParameterName = "@targetHandler";
                p.DbType = DbType.String;
                p.Size = 32;
                p.Value = DBNull.Value;
            }
            else
            {
                p = new SqlParameter();
                p.ParameterName = "@targetHandler";
                p.DbType = DbType.String;
                p.Size = 32;
                p.Value = targetHandler;
            }
            m_SetCallbackCommand.Parameters.Add(p);
            if (string.IsNullOrEmpty(targetDestination))
            {
                p = new SqlParameter();
                p.ParameterName = "@targetDestination";
                p.DbType = DbType.String;
                p.Size = 32;
                p.Value = DBNull.Value;
            }
            else
            {
                p = new SqlParameter();
                p.ParameterName = "@targetDestination";
                p.DbType = DbType.String;
                p.Size = 32;
                p.Value = targetDestination;
            }
            m_SetCallbackCommand.Parameters.Add(p);
            m_SetCallbackCommand.Parameters.Add(new SqlParameter("@dialingModeOverride", dialingModeOverride));
            m_SetCallbackCommand.Parameters.Add(new SqlParameter("@id", internalId));
            m_SetCallbackCommand.Parameters.Add(new SqlParameter("@now", DateTime.Now));

            // A null or empty voicemail is sent as NULL; otherwise at most 100 characters of it
            // are sent.
            if (string.IsNullOrEmpty(voicemail))
            {
                p = new SqlParameter();
                p.ParameterName = "@voicemail";
                p.DbType = DbType.String;
                p.Size = 100;
                p.Value = DBNull.Value;
            }
            else
            {
                p = new SqlParameter();
                p.ParameterName = "@voicemail";
                p.DbType = DbType.String;
                p.Size = 100;
                p.Value = voicemail;
            }
            m_SetCallbackCommand.Parameters.Add(p);
            // Whether @voicemailresource is NULL depends on voicemail, not on voicemailResource.
            // If voicemail is empty, the resource is NULL whatever its value; if voicemail is set,
            // voicemailResource is bound as given.
            if (string.IsNullOrEmpty(voicemail))
            {
                p = new SqlParameter();
                p.ParameterName = "@voicemailresource";
                p.DbType = DbType.String;
                p.Size = 32;
                p.Value = DBNull.Value;
            }
            else
            {
                p = new SqlParameter();
                p.ParameterName = "@voicemailresource";
                p.DbType = DbType.String;
                p.Size = 32;
                p.Value = voicemailResource;
            }
            m_SetCallbackCommand.Parameters.Add(p);
            // The trailing activity parameters follow the same empty-to-NULL rule as the first
            // overload.
            if (string.IsNullOrEmpty(targetActivityId))
            {
                p = new SqlParameter();
                p.ParameterName = "@currentActivity";
                p.DbType = DbType.String;
                p.Size = 32;
                p.Value = DBNull.Value;
            }
            else
            {
                p = new SqlParameter();
                p.ParameterName = "@currentActivity";
                p.DbType = DbType.String;
                p.Size = 32;
                p.Value = targetActivityId;
            }
            m_SetCallbackCommand.Parameters.Add(p);
            if (string.IsNullOrEmpty(previousActivity))
            {
                p = new SqlParameter();
                p.ParameterName = "@previousActivity";
                p.DbType = DbType.String;
                p.Size = 32;
                p.Value = DBNull.Value;
            }
            else
            {
                p = new SqlParameter();
                p.ParameterName = "@previousActivity";
                p.DbType = DbType.String;
                p.Size = 32;
                p.Value = previousActivity;
            }
            m_SetCallbackCommand.Parameters.Add(p);
        }

        protected override void PrepareSetCallback(string internalId, string agentId, string targetHandler, string targetActivityId,
            string previousActivity, string targetDestination, DateTime dialStartDate, DateTime dialEndDate, int dialingModeOverride, bool increaseDialed,
            string voicemail, string voicemailResource, string uui)
        {
            m_SetCallbackCommand.Parameters.Clear();
            int iIncreaseRedials;
            if (increaseDialed)
                iIncreaseRedials = 1;
            else
                iIncreaseRedials = 0;
            m_SetCallbackCommand.Parameters.Add(new SqlParameter("@increaseDialed", iIncreaseRedials));
            SqlParameter p = null;
            m_SetCallbackCommand.Parameters.Add(new SqlParameter("@state", (int)ContactState.InCallback));
            m_SetCallbackCommand.Parameters.Add(new SqlParameter("@dialStartDate", dialStartDate));
            m_SetCallbackCommand.Parameters.Add(new SqlParameter("@dialEndDate", dialEndDate));
            if (string.IsNullOrEmpty(targetHandler))
            {
                p = new SqlParameter();
                p.ParameterName = "@targetHandler";
                p.DbType = DbType.String;
                p.Size = 32;
                p.Value = DBNull.Value;
            }
            else
            {
                p = new SqlParameter();
                p.ParameterName = "@targetHandler";
                p.DbType = DbType.String;
                p.Size = 32;
                p.Value = targetHandler;
            }
            m_SetCallbackCommand.Parameters.Add(p);
            if (string.IsNullOrEmpty(targetDestination))
            {
                p = new SqlParameter();
                p.ParameterName = "@targetDestination";
                p.DbType = DbType.String;
                p.Size = 32;
                p.Value = DBNull.Value;
            }
            else
            {
                p = new SqlParameter();
                p.ParameterName = "@targetDestination";
                p.DbType = DbType.String;
                p.Size = 32;
                p.Value = targetDestination;
            }
            m_SetCallbackCommand.Parameters.Add(p);
            m_SetCallbackCommand.Parameters.Add(new SqlParameter("@dialingModeOverride", dialingModeOverride));
            m_SetCallbackCommand.Parameters.Add(new SqlParameter("@id", internalId));
            m_SetCallbackCommand.Parameters.Add(new SqlParameter("@now", DateTime.Now));
            if (string.IsNullOrEmpty(voicemail))
            {
                p = new SqlParameter();
                p.ParameterName = "@voicemail";
                p.DbType = DbType.String;
                p.Size = 100;
                p.Value = DBNull.Value;
            }
            else
            {
                p = new SqlParameter();
                p.ParameterName = "@voicemail";
                p.DbType = DbType.String;
                p.Size = 100;
                p.Value = voicemail;
            }
            m_SetCallbackCommand.Parameters.Add(p);
            // As in the previous overload, the resource parameter is NULL whenever voicemail is
            // null or empty.
            if (string.IsNullOrEmpty(voicemail))
            {
                p = new SqlParameter();
                p.ParameterName = "@voicemailresource";
                p.DbType = DbType.String;
                p.Size = 32;
                p.Value = DBNull.Value;
            }
            else
            {
                p = new SqlParameter();
                p.ParameterName = "@voicemailresource";
                p.DbType = DbType.String;
                p.Size = 32;
                p.Value = voicemailResource;
            }
            m_SetCallbackCommand.Parameters.Add(p);
            // Here the null check uses uui itself, so a non-empty uui is sent with at most 250
            // characters.
            if (string.IsNullOrEmpty(uui))
            {
                p = new SqlParameter();
                p.ParameterName = "@uui";
                p.DbType = DbType.String;
                p.Size = 250;
                p.Value = DBNull.Value;
            }
            else
            {
                p = new SqlParameter();
                p.ParameterName = "@uui";
                p.DbType = DbType.String;
                p.Size = 250;
                p.Value = uui;
            }
            m_SetCallbackCommand.Parameters.Add(p);
            // The activity parameters come last in all three overloads, so each overload adds its
            // parameters in the same relative order.
            if (string.IsNullOrEmpty(targetActivityId))
            {
                p = new SqlParameter();
                p.ParameterName = "@currentActivity";
                p.DbType = DbType.String;
                p.Size = 32;
                p.Value = DBNull.Value;
            }
            else
            {
                p = new SqlParameter();
                p.ParameterName = "@currentActivity";
                p.DbType = DbType.String;
                p.Size = 32;
                p.Value = targetActivityId;
            }
            m_SetCallbackCommand.Parameters.Add(p);
            if (string.IsNullOrEmpty(previousActivity))
            {
                p = new SqlParameter();
                p.ParameterName = "@previousActivity";
                p.DbType = DbType.String;
                p.Size = 32;
                p.Value = DBNull.Value;
            }
            else
            {
                p = new SqlParameter();
                p.ParameterName = "@previousActivity";
                p.DbType = DbType.String;
                p.Size = 32;
                p.Value = previousActivity;
            }
            m_SetCallbackCommand.Parameters.Add(p);
        }
    }
}
