/*
 * Pulls stored event rows from an events database and forwards each one as a typed call on an
 * EventShipping instance. LoadEventFormDB reads rows through m_DatabaseEvent starting from
 * m_CurrentEventId. For each row it clears _Parameters, fills it from the URL-encoded Parameters
 * column through SetDataInfo and from fixed columns, then hands the event class to SendEvent.
 * SendEvent casts the entries it needs and calls the matching EventShipping method. The current id
 * is static and advances row by row, so the next read is given the Ident of the last row seen.
 * Per-row and per-event failures are logged through MonitoringLog and the loop goes on with the
 * next row.
 */
using System;
using System.Web;
using System.Data;
using System.Threading;
using System.Collections;
using System.Collections.Generic;

using ZalriRex.Data;
using ZalriRex.Tools;
using ZalriRex.Tools.Remoting;
using ZalriRex.Tools.Threading;
using ZalriRex.ApplicationServer.Diagnostics;
namespace ZalriRex.Reporting
{
	/// <summary>
	///Reads the Event-Messages from Database and sends the events to the Receiver.
	/// </summary>
	public class EventImport
	{
		/// <summary>
		/// Shared by every instance: the constructor overwrites it from the AppDomain slot
		/// "Monitoring", and the Monitoring property fills it lazily when it is still null, so the
		/// last writer wins for all instances.
		/// </summary>
		static IMonitoring m_Monitoring = null;
		/// <summary>
		/// Static, so each constructor call replaces the database object used by all instances; if
		/// EventsDatabase construction throws, the field keeps whatever an earlier instance
		/// assigned, or null on the first construction.
		/// </summary>
		static EventsDatabase m_DatabaseEvent = null;
		/// <summary>
		/// Stored only through CallbackReporting, whose setter also builds a new m_QueueReporintg
		/// around it.
		/// </summary>
		static private System.Threading.WaitCallback m_CallbackReporting = null;	
		/// <summary>
		/// Public static pool rebuilt by every assignment to CallbackReporting; it is null until
		/// the first assignment, and each later assignment replaces the pool held here.
		/// </summary>
		public static QueueProcessingPool m_QueueReporintg;
		/// <summary>
		/// Ident of the last row read; passed to the database Read call, updated for every row
		/// before its data is parsed, and shared by all instances because it is static. Example:
		/// rows with Ident 41, 42, 43 leave it at 43 even if row 43 then fails in SendEvent.
		/// </summary>
		private static long m_CurrentEventId;
		/// <summary>
		/// Set to the prior value of m_CurrentEventId just before each row overwrites it, so after
		/// a pass it holds the Ident of the second-to-last row read, or the starting id when only
		/// one row came back.
		/// </summary>
		private static long m_PreviousEventId;
		internal static System.IO.FileStream m_RawStream;
		#region accessors
		/// <summary>
		/// Static property whose setter is the only place the reporting pool gets created, so
		/// assigning the same callback twice still yields a fresh pool.
		/// </summary>
		public static System.Threading.WaitCallback CallbackReporting
		{
			get { return m_CallbackReporting; }
			set 
			{ 
				m_CallbackReporting = value; 
				// Builds the pool with the literal 1, the given callback, a display name and
				// below-normal thread priority, so reporting work does not outrank normal-priority
				// threads.
				m_QueueReporintg = new QueueProcessingPool( 1, m_CallbackReporting, "Reporting processing thread", System.Threading.ThreadPriority.BelowNormal);
			}
		}
		/// <summary>
		/// Instance property over a static field: reading or writing it through any instance sees
		/// and changes the one shared id that LoadEventFormDB continues from, so setting it moves
		/// where the next database read begins.
		/// </summary>
		public long CurrentEventId
		{
			get { return m_CurrentEventId; }
			set { m_CurrentEventId = value; }
		}

		/// <summary>
		/// Counter of reads that yielded no rows; LoadEventFormDB raises it on a null reader and,
		/// on a non-null reader, before the row loop, then sets it back to 0 as soon as one row is
		/// read.
		/// </summary>
		public int InfoReadsWihtoutData
		{
			get { return m_InfoReadsWihtoutData; }
			set { m_InfoReadsWihtoutData = value; }
		}
		/// <summary>
		/// Instance field, unlike the static event-id fields, so each instance counts its own empty
		/// reads.
		/// </summary>
		private int m_InfoReadsWihtoutData = 0;
		/// <summary>
		/// Starts true, so until DebugActive is set to false MonitoringLog forwards every level,
		/// including the per-pass Debug lines of LoadEventFormDB.
		/// </summary>
		bool m_DebugActive = true;
		public bool DebugActive
		{
			get {return m_DebugActive ;}
			set {m_DebugActive = value;
				// Keeps the database object's own debug switch in step; the constructor does not
				// copy this flag into the database object, so the two only match after this setter
				// runs while a database object exists.
				if (m_DatabaseEvent != null) m_DatabaseEvent.DebugActive = value;
			}
		}

		/// <summary>
		/// DateTime.MinValue marks that LoadEventFormDB has not yet run and selects the shorter
		/// first-run debug message; afterwards it holds the start time of the latest database
		/// query.
		/// </summary>
		DateTime m_InfoLastRun = DateTime.MinValue;
		/// <summary>
		/// Constructor arguments are days, hours, minutes, seconds and milliseconds, so 60000 ms
		/// makes a one-minute threshold: a query taking 61 seconds logs a warning, one taking 59
		/// seconds does not.
		/// </summary>
		TimeSpan m_InfoSqlQueryWrnTime = new TimeSpan(0,0,0,0,60000);
		public TimeSpan InfoSqlQueryWrnTime
		{
			get { return m_InfoSqlQueryWrnTime; }
			set	{ m_InfoSqlQueryWrnTime = value; }
		}


		#endregion
		#region attributes
        /// <summary>
        /// Info-type message list; the constructor uses it to fetch the numbered message text that
        /// is formatted with dbType when the database object cannot be created.
        /// </summary>
        private MessageList m_MessageList;

		/// <summary>
		/// Per-row working map from field kind to value, read by SendEvent. Values are strings by
		/// default, boxed int, bool or DateTime for the kinds SetDataInfo converts, plus the typed
		/// entries LoadEventFormDB adds from columns. SortedList.Add throws on a repeated key, so
		/// each key can be added once per row.
		/// </summary>
		private SortedList<EventClassData,object> _Parameters = new System.Collections.Generic.SortedList<EventClassData, object>();
		/// <summary>
		/// Batch size from the constructor; zero or negative selects the Read overload without a
		/// count.
		/// </summary>
		int m_QueryAmount;
        private int _DatabaseTimeOut;
        /// <summary>
        /// Receiver of every decoded event; SendEvent calls one of its methods per event class, and
        /// the queue helpers look up its "Reporting" pool.
        /// </summary>
        public EventShipping _EventShipping;
        #endregion
		#region constructors / destructors
        /// <param name="timeOut">time out to connect the data base</param> 
        /// <param name="amount">amount of events to read from the data base</param>
        /// <param name="lastEventId">Last event id that has bee treatred</param>
		public EventImport(IDbManagementAddon dbManagementAddon  , string dbType, DBConnectionProperties connectionProperties, bool multiTable, int amount, int timeOut, long lastEventId, bool databaseUpdate)
		{
            // Stores settings before the step that can fail, so a failed database construction
            // still leaves timeout, shipping target, message list, batch size and starting id set.
            _DatabaseTimeOut = timeOut;
			// Takes the monitor published under "Monitoring" in the current AppDomain; the as cast
			// yields null if the slot is empty or holds another type, and the Monitoring property
			// then retries or builds a fallback on first use.
			m_Monitoring  = System.AppDomain.CurrentDomain.GetData( "Monitoring") as IMonitoring;
			_EventShipping = new EventShipping();
			m_MessageList = new MessageList(MessageList.MessageListType.Info);
			m_QueryAmount = amount;
			// Writes the shared static id, so the newest instance decides where every instance's
			// next read begins.
			m_CurrentEventId = lastEventId;
			try
			{
				// Construction errors stop here: MultiTable is only set when the database object
				// was created, and the exception is logged rather than rethrown, so the caller
				// gets an instance either way.
				m_DatabaseEvent = new EventsDatabase(dbManagementAddon,dbType, connectionProperties, _DatabaseTimeOut, databaseUpdate);
                m_DatabaseEvent.MultiTable = multiTable;
			}
			catch (Exception e)
			{
				// Logged at Error level, which MonitoringLog keeps even when debug output is off;
				// the full exception text follows in a second entry.
				MonitoringLog(string.Format(m_MessageList.Message(32000),dbType),MonitoringLevel.Error) ;
				MonitoringLog( e.ToString(), MonitoringLevel.Error);
			}
		}
		#endregion
		#region methods
		/// <summary>
		/// Sends the log event to the main event queue.
		/// </summary>
		protected void MonitoringLog( string text, MonitoringLevel monLevel)
		{
			// With debug on, every level goes out under source "Import"; with debug off, only Cwe
			// and Error entries pass, tagged "Import!" so they can be told apart from debug-mode
			// output. Example: a Warning is dropped when DebugActive is false.
			if (m_DebugActive)
				Monitoring.Log( text, "Import", monLevel);
			else
			{
				if (monLevel == MonitoringLevel.Cwe || monLevel == MonitoringLevel.Error)
					Monitoring.Log( text, "Import!", monLevel);
			}
		}


		/// <summary>
		/// Queue where exports are written, nuber of jobs in the qeue
		/// </summary>
		public int GetQueueCount()
		{ 
			// Counts jobs in the EventShipping pool named "Reporting", the same name
			// SetCallbackQueue registers under.
			return _EventShipping.QueuePool("Reporting").Count;
		}
		/// <summary>
		/// Adds a callback queue for the reporting events
		/// </summary>
		public void SetCallbackQueue(System.Threading.WaitCallback waitCallback )
		{
			// Registers the callback with EventShipping under "Reporting"; this is separate from
			// the static CallbackReporting pool, which is built on its own.
			_EventShipping.AddCallbackQueue("Reporting", waitCallback);
		}

		/// <summary>
		/// Resolves the monitor in three steps: cached field, AppDomain slot "Monitoring", then a
		/// reflection-created TraceMonitoring instance. The setter writes the static field, so it
		/// affects every instance.
		/// </summary>
		public IMonitoring Monitoring
		{
			get 
			{ 
				if ( m_Monitoring == null )
				{
					// Checked again here because the constructor reads the slot only once and it
					// may have been filled since.
					m_Monitoring  = System.AppDomain.CurrentDomain.GetData( "Monitoring") as IMonitoring;
				}
				if ( m_Monitoring == null)
				{
					// Fallback loaded by assembly-qualified type name through reflection and
					// cached in the static field for later calls.
					m_Monitoring = Activator.CreateInstance(Type.GetType("ZalriRex.ApplicationServer.Diagnostics.TraceMonitoring, CrAppServer")) as IMonitoring;
					// The fallback is given all five level flags combined, so its own filter
					// admits every level that MonitoringLog passes on.
					m_Monitoring.LogLevel = MonitoringLevel.Debug | MonitoringLevel.Information | MonitoringLevel.Warning | MonitoringLevel.Error | MonitoringLevel.Cwe;
				} 
				return m_Monitoring; 
			}
			set { m_Monitoring = value; }
		}

		/// <summary>
		/// One polling pass: log, query, then forward each returned row. Order inside each row
		/// matters: clear _Parameters, advance the id, decode the Parameters column, add the column
		/// values, then SendEvent. Nothing is returned; progress is visible through CurrentEventId
		/// and InfoReadsWihtoutData.
		/// </summary>
		public void LoadEventFormDB()
		{
			// The try count shown is the empty-read counter before this pass; after the first pass
			// the message also gives the seconds since the previous pass started, e.g. 5.2 when
			// the last query began 5.2 seconds ago.
			if( m_InfoLastRun == DateTime.MinValue)
				MonitoringLog(string.Format("LoadEventFormDB. CurrentID: {0}. Try :{1}", m_CurrentEventId.ToString(),m_InfoReadsWihtoutData),MonitoringLevel.Debug);
			else
				MonitoringLog(string.Format("LoadEventFormDB. CurrentID: {0}. Try :{1}. Previous check was {2} secondes ago.", m_CurrentEventId.ToString(), m_InfoReadsWihtoutData,DateTime.Now.Subtract(m_InfoLastRun).TotalSeconds), MonitoringLevel.Debug);
			// Reset to now before the query so the check after it measures only the query time,
			// and the next pass reports the gap between query starts.
			m_InfoLastRun = DateTime.Now;

			IDataReader dataReader;
			// Example: amount 0 calls Read(id); amount 500 calls Read(id, 500).
			if (m_QueryAmount <= 0)
				dataReader = m_DatabaseEvent.Read(m_CurrentEventId);
			else
				dataReader = m_DatabaseEvent.Read(m_CurrentEventId,m_QueryAmount);
			
			// Elapsed time is computed once for the comparison and again for the message, so the
			// logged milliseconds can be slightly larger than the value compared.
			if( DateTime.Now.Subtract(m_InfoLastRun) > m_InfoSqlQueryWrnTime)
				MonitoringLog(string.Format("LoadEventFormDB. Wrn: query execution time was {0}ms",DateTime.Now.Subtract(m_InfoLastRun).TotalMilliseconds), MonitoringLevel.Warning);

			// A null reader counts as an empty read; this branch increments without the 10000 cap
			// used below.
			if (dataReader == null)
			{
				m_InfoReadsWihtoutData++; // WE hit the end of the data table. It is normal that we do not find anything at the end.
			}
			else
			{
				// Counts this pass as empty in advance, capped at 10000 on this path; the first
				// row read resets it to 0, so it stays raised only when the reader returns no
				// rows.
				if (m_InfoReadsWihtoutData < 10000)
					m_InfoReadsWihtoutData++;

				EventClassNames eventClassName;
                while (dataReader.Read())
                {
                    // Reset per row, so any row read, even one that later fails, ends the run of
                    // empty reads.
                    m_InfoReadsWihtoutData = 0;
					try
					{
						// Drops entries from the previous row, since SendEvent and its
						// default-filling cases look only at this map and Add would otherwise
						// throw on keys left over.
						_Parameters.Clear();
						// Advances the id before anything row-specific can fail, so a row whose
						// parameters or dispatch fail is still passed over and the next Read gets
						// this row's Ident. A failure in Convert.ToInt64 leaves the id unchanged.
						m_PreviousEventId = m_CurrentEventId;
						m_CurrentEventId = Convert.ToInt64(dataReader["Ident"]);

						// Decoded first, so the column entries added after it collide with keys it
						// produced: if the Parameters text already holds UTCDateTime,
						// TimezoneOffset, ServerId, SiteId or Ident, Add throws and the row is
						// logged and skipped. A null database value gives an empty string through
						// DBNull.ToString.
						SetDataInfo(dataReader["Parameters"].ToString());
                        // Direct unbox, so the column must come back as a DateTime; any other type
                        // throws InvalidCastException and the row is logged and skipped.
                        _Parameters.Add(EventClassData.UTCDateTime, (DateTime)dataReader["UTCDateTime"]);
						// The column is taken as minutes: TimeSpan(0, m, 0) is zero hours, m
						// minutes, zero seconds. Example: 120 gives 02:00:00, -60 gives -01:00:00,
						// 90 gives 01:30:00.
						_Parameters.Add(EventClassData.TimezoneOffset, new TimeSpan(0,Convert.ToInt32(dataReader["TimezoneOffset"]),0));
                        _Parameters.Add(EventClassData.ServerId, dataReader["ServerId"].ToString());
                        _Parameters.Add(EventClassData.SiteId, dataReader["SiteId"].ToString());
						// Stored as a boxed long because SendEvent unboxes Ident with a long cast;
						// any other boxed type would make that cast throw for every event.
						_Parameters.Add( EventClassData.Ident, m_CurrentEventId);  
 
						// The numeric EventId column becomes the event class; Convert.ToInt16
						// throws for values above 32767 or below -32768, and an in-range number
						// with no enum member reaches the default case of SendEvent.
						eventClassName =  (EventClassNames)Convert.ToInt16(dataReader["EventId"]);						
						SendEvent(eventClassName);
					} 
					catch(Exception e)
					{
						// Covers failures in column reading, SetDataInfo and the typed column
						// adds; SendEvent catches its own errors, so they do not reach here. Both
						// entries are at Error level.
						MonitoringLog("ERR: probelm loading Event from db",MonitoringLevel.Error);
						MonitoringLog(e.ToString(), MonitoringLevel.Error);
					}
				}
				// Closed once the loop ends; the null-reader branch has nothing to close.
				dataReader.Close();
			}
		}

        /// <summary>
        /// This method will parse all events.
        /// And call the appropriate method in EventShipping to implement the events
        /// The association is done in this method.
        /// This is the legacy way that was used in the CCS. To share the code the CCS feltr the method SendEvent
        /// should not have been designed this way.
        /// important: In case of error this method MUST cath all exceptions and log them into the monitoring system
        /// Thre is no point returning the error to the calling code because the calling function will not know what to do with it.
        /// </summary>
        /// <param name="eventClass">The enumeration of the event that needs to be sent</param>
        public void SendEvent(EventClassNames eventClass)
        {
            // Wraps the whole dispatch so a missing key (KeyNotFoundException), a cast on a value
            // of the wrong type (InvalidCastException) or a failing Parse is logged here and does
            // not reach LoadEventFormDB.
            try
            {
                // Each case casts map entries to the argument types. Entry types come from
                // SetDataInfo: kinds it converts are boxed int, bool or DateTime, all others are
                // strings, which is why some cases use int.Parse or bool.Parse and others a plain
                // cast. A conversion that failed in SetDataInfo leaves a string, so the plain cast
                // throws here.
                switch (eventClass)
                {
                    #region EventClassNames.ContactExtraData
                    // Takes no UTCDateTime or TimezoneOffset, though both are in the map.
                    // SourceType is a boxed int from SetDataInfo, unboxed to int first and then
                    // cast to ContactExternalTypes; CreationDate is passed uncast, so it arrives
                    // as the decoded string.
                    case EventClassNames.ContactExtraData:
                        _EventShipping.ContactExtraData (
                            (long)_Parameters[EventClassData.Ident],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (ContactExternalTypes)(int)_Parameters[EventClassData.SourceType],
                            (String)_Parameters[EventClassData.Source],
                            _Parameters[EventClassData.CreationDate]
                            ); break;
                    #endregion
                    #region EventClassNames.AnswerMachineDetectionStart
                    // ContactId and ConnectionId are plain strings from the Parameters text; a
                    // missing key ends in KeyNotFoundException and the event is logged as failed.
                    case EventClassNames.AnswerMachineDetectionStart:
                        _EventShipping.AnswerMachineDetectionStart(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (String)_Parameters[EventClassData.ConnectionId]
                            ); break;
                    #endregion
                    #region EventClassNames.AnswerMachineInfo
                    // AMD_Result is converted to int by SetDataInfo, and the cast unboxes it
                    // straight into AmdResult, which works when the enum's underlying type is int.
                    case EventClassNames.AnswerMachineInfo:
                        _EventShipping.AnswerMachineInfo(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (String)_Parameters[EventClassData.ConnectionId],
                            (String)_Parameters[EventClassData.TraceInfo],
                            (AmdResult)_Parameters[EventClassData.AMD_Result]
                            ); break;
                    #endregion
                    #region EventClassNames.AgentLogin
                    // Fills defaults for fields a record may lack: Role 1 as a boxed int, matching
                    // the int that SetDataInfo produces for Role, so the UserRoles cast works
                    // either way; TeamId and TeamName default to empty strings.
                    case EventClassNames.AgentLogin:
                        if (!_Parameters.ContainsKey (EventClassData.Role))
                            _Parameters[EventClassData.Role] = 1;

                        if (!_Parameters.ContainsKey (EventClassData.TeamId))
                            _Parameters[EventClassData.TeamId] = "";

                        if (!_Parameters.ContainsKey (EventClassData.TeamName))
                            _Parameters[EventClassData.TeamName] = "";

                        _EventShipping.AgentLogin(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.AgentId],
                            (UserRoles)_Parameters[EventClassData.Role],
                            (String)_Parameters[EventClassData.TeamName],
                            (String)_Parameters[EventClassData.TeamId]
                            ); break;
                    #endregion
                    #region EventClassNames.AgentActiveContact
                    case EventClassNames.AgentActiveContact:
                        _EventShipping.AgentActiveContact(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.AgentId],
                            (String)_Parameters[EventClassData.ContactId]
                            ); break;
                    #endregion
                    #region EventClassNames.AgentClientRoles
                    // ClientRoleMask is in SetDataInfo's int list, so the plain int cast succeeds;
                    // a mask that failed to parse stays a string and this cast throws.
                    case EventClassNames.AgentClientRoles:
                        _EventShipping.AgentClientRoles(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.AgentId],
                            (int)_Parameters[EventClassData.ClientRoleMask]
                            ); break;
                    #endregion
                    #region EventClassNames.AgentLogout
                    // Needs only the common fields plus AgentId.
                    case EventClassNames.AgentLogout:
                        _EventShipping.AgentLogout(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.AgentId]
                            ); break;
                    #endregion
                    #region EventClassNames.AgentNotReady
                    // Two sends are possible: when PauseReasonId is present a pause-code event
                    // goes out first, then AgentNotReady is always attempted.
                    case EventClassNames.AgentNotReady:
                        try
                        {
                            // PauseReasonId is not converted by SetDataInfo, so it is cast as the
                            // decoded string.
                            if (_Parameters.ContainsKey(EventClassData.PauseReasonId))
                            {
                                _EventShipping.AgentSetPauseCodeId(
                                    (long) _Parameters[EventClassData.Ident],
                                    (DateTime)_Parameters[EventClassData.UTCDateTime],
                                    (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                                    (string) _Parameters[EventClassData.SiteId],
                                    (string) _Parameters[EventClassData.ServerId],
                                    (string) _Parameters[EventClassData.AgentId],
                                    (string)_Parameters[EventClassData.PauseReasonId]);
                            }

                        }
                        catch (Exception exception)
                        {
                            // Logged at Warning, which MonitoringLog discards when DebugActive is
                            // false; the failure does not stop the AgentNotReady call below.
                            MonitoringLog(string.Format("ERR: problem importing old EventClassNames.AgentNotReady (EventClassData.PauseReasonId)"), MonitoringLevel.Warning);
                            MonitoringLog(exception.ToString(), MonitoringLevel.Warning);
                        }

                        // MediaType is a boxed int from SetDataInfo, unboxed into the MediaType
                        // enum; without a MediaType key this throws and the outer catch logs the
                        // event as failed, even if the pause-code call above succeeded.
                        _EventShipping.AgentNotReady(
                            (long) _Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String) _Parameters[EventClassData.SiteId],
                            (String) _Parameters[EventClassData.ServerId],
                            (String) _Parameters[EventClassData.AgentId],
                            (MediaType) _Parameters[EventClassData.MediaType]
                            ); break;
                    #endregion
                    #region EventClassNames.AgentSetPauseCodeId
                    // Same call as the optional one under AgentNotReady, but here PauseReasonId is
                    // required.
                    case EventClassNames.AgentSetPauseCodeId:
                        _EventShipping.AgentSetPauseCodeId(
                            (long) _Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String) _Parameters[EventClassData.SiteId],
                            (String) _Parameters[EventClassData.ServerId],
                            (String) _Parameters[EventClassData.AgentId],
                            (string)_Parameters[EventClassData.PauseReasonId]
                        ); break;
                    #endregion
                    #region EventClassNames.AgentDialing
                    // ServiceGroupId stays a string and has no default, so records without it fail
                    // in the outer catch.
                    case EventClassNames.AgentDialing:
                        _EventShipping.AgentDialing(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.AgentId],
                            (String)_Parameters[EventClassData.ContactId],
                            (string)_Parameters[EventClassData.ServiceGroupId]
                        ); break;
                    #endregion
                    #region EventClassNames.AgentUnreachable
                    case EventClassNames.AgentUnreachable:
                        _EventShipping.AgentUnreachable(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.AgentId],
                            (String)_Parameters[EventClassData.ContactId]
                        ); break;
                    #endregion
                    #region EventClassNames.AgentProcessing
                    // Argument order here is ContactId then AgentId, the reverse of AgentDialing
                    // and AgentUnreachable.
                    case EventClassNames.AgentProcessing:
                        _EventShipping.AgentProcessing(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (String)_Parameters[EventClassData.AgentId],
                            (string)_Parameters[EventClassData.ServiceGroupId]
                        ); break;
                    #endregion
                    #region EventClassNames.AgentReady
                    // MediaType is a required boxed int here; unlike AgentNotReady there is no
                    // optional pause-code step.
                    case EventClassNames.AgentReady:
                        _EventShipping.AgentReady(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.AgentId],
                            (MediaType)_Parameters[EventClassData.MediaType],
                            (string)_Parameters[EventClassData.ServiceGroupId]
                        ); break;
                    #endregion
                    #region EventClassNames.AgentSoftphoneNetworkInfo
                    // All seven port fields are in SetDataInfo's int list and NetworkTwoWayMedia
                    // in its bool list, so plain casts work; NetworkIpReal stays a string.
                    case EventClassNames.AgentSoftphoneNetworkInfo:
                        _EventShipping.AgentSoftphoneNetworkInfo(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.AgentId],
                            (String)_Parameters[EventClassData.ContactId],
                            (String)_Parameters[EventClassData.NetworkIpReal],
                            (int)_Parameters[EventClassData.NetworkPortRealRtp],
                            (int)_Parameters[EventClassData.NetworkPortRealRtcp],
                            (int)_Parameters[EventClassData.NetworkPortRealT38],
                            (int)_Parameters[EventClassData.NetworkPortRealVideo],
                            (int)_Parameters[EventClassData.NetworkPortRealVideoRtcp],
                            (int)_Parameters[EventClassData.NetworkPortMappedExRtp],
                            (int)_Parameters[EventClassData.NetworkPortMappedExRtcp],
                            (bool)_Parameters[EventClassData.NetworkTwoWayMedia]
                        ); break;

                    #endregion
                    #region EventClassNames.ChatContactOffered
                    // ContactMediaType, not MediaType, supplies the media argument; both are
                    // int-converted in SetDataInfo.
                    case EventClassNames.ChatContactOffered:
                        _EventShipping.ChatContactOffered(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (MediaType)_Parameters[EventClassData.ContactMediaType],
                            (String)_Parameters[EventClassData.Subject],
                            (String)_Parameters[EventClassData.ContactFrom],
                            (String)_Parameters[EventClassData.ContactTo],
                            (String)_Parameters[EventClassData.ServiceId]
                        ); break;
                    #endregion
                    #region EventClassNames.ContactDisconnected
                    // DisconnectReasonId is not in SetDataInfo's lists, so it is still text and is
                    // parsed here; DisconnectParty and MappedReason arrive as boxed ints and are
                    // unboxed into their enums. Example: DisconnectReasonId=17 passes 17.
                    case EventClassNames.ContactDisconnected:
                        _EventShipping.ContactDisconnected(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (String)_Parameters[EventClassData.ContactFrom],
                            (DisconnectParty)_Parameters[EventClassData.DisconnectParty],
                            int.Parse((string)_Parameters[EventClassData.DisconnectReasonId]),
                            (MappedReason)_Parameters[EventClassData.MappedReason]
                        ); break;
                    #endregion
                    #region EventClassNames.ContactHeld
                    case EventClassNames.ContactHeld:
                        _EventShipping.ContactHeld(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (ContactHeldReason)_Parameters[EventClassData.ContactHeldReason]
                        ); break;
                    #endregion
                    #region EventClassNames.ContactRelationship
                    // OriginatorType and RelationType are int-converted in SetDataInfo;
                    // OriginatorId and RelatedContactId stay strings.
                    case EventClassNames.ContactRelationship:
                        _EventShipping.ContactRelationship (
                            (long) _Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (string)_Parameters[EventClassData.ContactId],
                            (OriginatorType)_Parameters[EventClassData.OriginatorType],
                            (string)_Parameters[EventClassData.OriginatorId],
                            (RelationTypes)_Parameters[EventClassData.RelationType],
                            (string)_Parameters[EventClassData.RelatedContactId]
                        ); break;
                    #endregion
                    #region EventClassNames.ContactConnected
                    // Recognised but forwards nothing, so such rows produce no call and no
                    // unknown-event error.
                    case EventClassNames.ContactConnected:
                        break;
                    #endregion
                    #region EventClassNames.ContactQualification
                    // Only the two CRM fields get empty-string defaults; QualificationCodeId,
                    // ClosureCodeId and ClosingCodeId are parsed with int.Parse and WasMandatory
                    // with bool.Parse, so each must be present and well formed. bool.Parse accepts
                    // True or False in any letter case.
                    case EventClassNames.ContactQualification:
                        if (!_Parameters.ContainsKey(EventClassData.CrmQualifValue))
                            _Parameters.Add(EventClassData.CrmQualifValue, "");
                        if (!_Parameters.ContainsKey(EventClassData.ContactCrmId))
                            _Parameters.Add(EventClassData.ContactCrmId, "");

                        _EventShipping.ContactQualification(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            int.Parse((string)_Parameters[EventClassData.QualificationCodeId]),
                            bool.Parse((string)_Parameters[EventClassData.WasMandatory]),
                            (string)_Parameters[EventClassData.ActivityId],
                            (OriginatorType)_Parameters[EventClassData.OriginatorType],
                            (string)_Parameters[EventClassData.OriginatorId],
                            int.Parse((string)_Parameters[EventClassData.ClosureCodeId]),
                            int.Parse((string)_Parameters[EventClassData.ClosingCodeId]),
                            (string)_Parameters[EventClassData.CrmQualifValue],
                            (string)_Parameters[EventClassData.ContactCrmId]
                        ); break;
                    #endregion
                    #region EventClassNames.ContactTopic
                    // WasMandatory and IsFirstTopic are strings parsed here, e.g. "true" or
                    // "False"; any other text throws FormatException and the event is logged as
                    // failed.
                    case EventClassNames.ContactTopic:
                        _EventShipping.ContactTopic(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (string)_Parameters[EventClassData.TopicId],
                            (string)_Parameters[EventClassData.TopicName],
                            (OriginatorType)_Parameters[EventClassData.OriginatorType],
                            (string)_Parameters[EventClassData.OriginatorId],
                            int.Parse((string)_Parameters[EventClassData.QualificationCodeId]),
                            bool.Parse((string)_Parameters[EventClassData.WasMandatory]),
                            bool.Parse((string)_Parameters[EventClassData.IsFirstTopic])
                        ); break;
                    #endregion
                    #region EventClassNames.ContactTerminated
                    case EventClassNames.ContactTerminated:
                        _EventShipping.ContactTerminated(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (String)_Parameters[EventClassData.AgentId]
                        ); break;
                    #endregion
                    #region EventClassNames.VoiceDisconnected
                    // Same argument list as ContactTerminated, routed to a different EventShipping
                    // method.
                    case EventClassNames.VoiceDisconnected:
                        _EventShipping.VoiceDisconnected(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (String)_Parameters[EventClassData.AgentId]
                        ); break;
                    #endregion
                    #region EventClassNames.Dequeue
                    // QueueType defaults to 1 as a boxed int, so the QueueType enum cast sees the
                    // same type SetDataInfo would have produced; the five numeric queue fields are
                    // still text and parsed here.
                    case EventClassNames.Dequeue:
                        if (!_Parameters.ContainsKey(EventClassData.QueueType))
                            _Parameters.Add(EventClassData.QueueType, 1);

                        _EventShipping.Dequeue(
                               (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (String)_Parameters[EventClassData.QueueId],
                            int.Parse((string)_Parameters[EventClassData.QueuePosition]),
                            int.Parse((string)_Parameters[EventClassData.InQueue]),
                            int.Parse((string)_Parameters[EventClassData.SplitQueue]),
                            int.Parse((string)_Parameters[EventClassData.QueueTime]),
                            (QueueType)_Parameters[EventClassData.QueueType],
                            int.Parse((string)_Parameters[EventClassData.QueueContactTime])
                        );
                        break;
                    #endregion
                    #region EventClassNames.EMailContactOffered
                    // Extends the ChatContactOffered argument list with DialedNumerCaption and
                    // ContentType, both required strings.
                    case EventClassNames.EMailContactOffered:
                        _EventShipping.EMailContactOffered(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (MediaType)_Parameters[EventClassData.ContactMediaType],
                            (String)_Parameters[EventClassData.Subject],
                            (String)_Parameters[EventClassData.ContactFrom],
                            (String)_Parameters[EventClassData.ContactTo],
                            (String)_Parameters[EventClassData.ServiceId],
                            (String)_Parameters[EventClassData.DialedNumerCaption],
                            (String)_Parameters[EventClassData.ContentType]
                        ); break;

                    #endregion
                    #region EventClassNames.EndConsult
                    case EventClassNames.EndConsult:
                        _EventShipping.EndConsult(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId]
                        ); break;
                    #endregion
                    #region EventClassNames.EndIVR
                    // IVR_Session is required text.
                    case EventClassNames.EndIVR:
                        _EventShipping.EndIVR(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (String)_Parameters[EventClassData.IVR_Session]
                        ); break;
                    #endregion
                    #region EventClassNames.Enqueue
                    // Sets the default through the indexer rather than Add; both are safe after
                    // the ContainsKey check. Unlike Dequeue, InQueue and QueueTime are not read.
                    case EventClassNames.Enqueue:
                        if (!_Parameters.ContainsKey(EventClassData.QueueType))
                            _Parameters[EventClassData.QueueType] = 1;

                        _EventShipping.Enqueue(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (String)_Parameters[EventClassData.QueueId],
                            int.Parse((string)_Parameters[EventClassData.QueuePosition]),
                            int.Parse((string)_Parameters[EventClassData.SplitQueue]),
                            (QueueType)_Parameters[EventClassData.QueueType],
                            int.Parse((string)_Parameters[EventClassData.QueueContactTime])
                        );break;
                    #endregion
                    #region EventClassNames.IVRInfo
                    // IVR_Session, NodeId and TopicName are all passed as plain strings.
                    case EventClassNames.IVRInfo:
                        _EventShipping.IVRInfo(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (string)_Parameters[EventClassData.IVR_Session],
                            (string)_Parameters[EventClassData.NodeId],
                            (string)_Parameters[EventClassData.TopicName]
                        ); break;
                    #endregion
                    #region EventClassNames.ActivityIsClosed
                    // When StateReason is missing, EditReason is copied into it; a present
                    // StateReason wins. With neither key, the StateReason lookup throws and the
                    // event is logged as failed.
                    case EventClassNames.ActivityIsClosed:
                        if (_Parameters.ContainsKey (EventClassData.EditReason))
                        {
                            if (!_Parameters.ContainsKey (EventClassData.StateReason))
                                _Parameters[EventClassData.StateReason] = _Parameters[EventClassData.EditReason];
                        }

                        _EventShipping.ActivityIsClosed(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (Reaction)_Parameters[EventClassData.Reaction],
                            (String)_Parameters[EventClassData.StateReason]
                        ); break;
                    #endregion
                    #region EventClassNames.Overflow
                    // Shares Reaction and StateReason with ActivityIsClosed but without the
                    // EditReason fallback; OverflowCondition and Reaction are int-converted in
                    // SetDataInfo.
                    case EventClassNames.Overflow:
                        _EventShipping.Overflow(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (OriginatorType)_Parameters[EventClassData.OriginatorType],
                            (string)_Parameters[EventClassData.OriginatorId],
                            (OverflowCondition)_Parameters[EventClassData.OverflowCondition],
                            (string)_Parameters[EventClassData.OverflowDestination],
                            (Reaction)_Parameters[EventClassData.Reaction],
                            (String)_Parameters[EventClassData.StateReason]
							); break;
                    #endregion
                    #region EventClassNames.PhoneContactAccepted
                    case EventClassNames.PhoneContactAccepted:
                        _EventShipping.PhoneContactAccepted(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId]
                        ); break;
                    #endregion
                    #region EventClassNames.PhoneContactConnected
                    case EventClassNames.PhoneContactConnected:
                        _EventShipping.PhoneContactConnected(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId]
                        ); break;
                    #endregion
                    #region EventClassNames.PhoneContactDialing
                    // Each default matches the type the later expression expects: ClickToDialCode
                    // empty text, OutboundMode 0 and ContactListId -1 as boxed ints (both
                    // int-converted by SetDataInfo too), IsFromQueue the text "false" because it
                    // goes through bool.Parse. IsModerated has no default and must be present.
                    case EventClassNames.PhoneContactDialing:
                        if (!_Parameters.ContainsKey(EventClassData.ClickToDialCode))
                            _Parameters[EventClassData.ClickToDialCode] = "";
                        if (!_Parameters.ContainsKey(EventClassData.OutboundMode))
                            _Parameters[EventClassData.OutboundMode] = 0;
                        if (!_Parameters.ContainsKey(EventClassData.IsFromQueue))
                            _Parameters[EventClassData.IsFromQueue] = "false";
                        if (!_Parameters.ContainsKey(EventClassData.ContactListId))
                            _Parameters[EventClassData.ContactListId] = -1;

                        _EventShipping.PhoneContactDialing(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (MediaType)_Parameters[EventClassData.ContactMediaType],
                            (String)_Parameters[EventClassData.Subject],
                            (String)_Parameters[EventClassData.ContactFrom],
                            (String)_Parameters[EventClassData.ContactUui],
                            (String)_Parameters[EventClassData.ContactTo],
                            (String)_Parameters[EventClassData.DialedNumerCaption],
                            (String)_Parameters[EventClassData.ServiceId],
                            (String)_Parameters[EventClassData.ClickToDialCode],
                            (OutboundMode)_Parameters[EventClassData.OutboundMode],
                            bool.Parse((string)_Parameters[EventClassData.IsFromQueue]),
                            (int)_Parameters[EventClassData.ContactListId],
                            bool.Parse((string)_Parameters[EventClassData.IsModerated])
                        ); break;
                    #endregion
                    #region EventClassNames.PhoneContactOffered
                    // Same fields as PhoneContactDialing up to ClickToDialCode, with only that
                    // field defaulted and no outbound, queue or moderation fields.
                    case EventClassNames.PhoneContactOffered:
                        if (!_Parameters.ContainsKey(EventClassData.ClickToDialCode))
                            _Parameters[EventClassData.ClickToDialCode] = "";

                        _EventShipping.PhoneContactOffered(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (MediaType)_Parameters[EventClassData.ContactMediaType],
                            (String)_Parameters[EventClassData.Subject],
                            (String)_Parameters[EventClassData.ContactFrom],
                            (String)_Parameters[EventClassData.ContactUui],
                            (String)_Parameters[EventClassData.ContactTo],
                            (String)_Parameters[EventClassData.DialedNumerCaption],
                            (String)_Parameters[EventClassData.ServiceId],
                            (String)_Parameters[EventClassData.ClickToDialCode]
                        ); break;
                    #endregion
                    #region EventClassNames.PhoneContactRinging
                    case EventClassNames.PhoneContactRinging:
                        _EventShipping.PhoneContactRinging(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId]
                        ); break;
                    #endregion
                    #region EventClassNames.QueuePositionChanged
                    // Same fields and QueueType default as Dequeue, sent to QueuePositionChanged.
                    case EventClassNames.QueuePositionChanged:
                        if (!_Parameters.ContainsKey(EventClassData.QueueType))
                            _Parameters[EventClassData.QueueType] = 1;

                        _EventShipping.QueuePositionChanged(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (String)_Parameters[EventClassData.QueueId],
                            int.Parse((string)_Parameters[EventClassData.QueuePosition]),
                            int.Parse((string)_Parameters[EventClassData.InQueue]),
                            int.Parse((string)_Parameters[EventClassData.SplitQueue]),
                            int.Parse((string)_Parameters[EventClassData.QueueTime]),
                            (QueueType)_Parameters[EventClassData.QueueType],
                            int.Parse((string)_Parameters[EventClassData.QueueContactTime])
                        ); break;
                    #endregion
                    #region EventClassNames.SendAutoAnswer
                    case EventClassNames.SendAutoAnswer:
                        _EventShipping.SendAutoAnswer(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId]
                        ); break;
                    #endregion
                    #region EventClassNames.SendAutoReceive
                    case EventClassNames.SendAutoReceive:
                        _EventShipping.SendAutoReceive(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId]
                        ); break;
                    #endregion
                    #region EventClassNames.SetLanguage
                    // Language is forwarded as text without conversion.
                    case EventClassNames.SetLanguage:
                        _EventShipping.SetLanguage(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (String)_Parameters[EventClassData.Language]
                        ); break;
                    #endregion
                    #region EventClassNames.StartIVR
                    // IsTransfered is not in SetDataInfo's bool list, so it is parsed here from
                    // text.
                    case EventClassNames.StartIVR:
                        _EventShipping.StartIVR(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (String)_Parameters[EventClassData.IVR_Session],
                            bool.Parse((string)_Parameters[EventClassData.IsTransfered])
                        ); break;
                    #endregion
                    #region EventClassNames.StartPhoneConsult
                    // ConsultTo is required text.
                    case EventClassNames.StartPhoneConsult:
                        _EventShipping.StartPhoneConsult(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (String)_Parameters[EventClassData.Subject],
                            (String)_Parameters[EventClassData.ConsultTo]
                        ); break;
                    #endregion
                    #region EventClassNames.SetCustomerId
                    case EventClassNames.SetCustomerId:
                        _EventShipping.SetCustomerId(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (String)_Parameters[EventClassData.CustomerId]
                        ); break;
                    #endregion
                    #region EventClassNames.SetContactListId
                    // Uses ContactList, a different key from the int-converted ContactListId, so
                    // the value stays text.
                    case EventClassNames.SetContactListId:
                        _EventShipping.SetContactListId(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (String)_Parameters[EventClassData.ContactList]
                        ); break;
                    #endregion
                    #region EventClassNames.ContactInitiated
                    // ContactInitiationType is passed as text without conversion.
                    case EventClassNames.ContactInitiated:
                        _EventShipping.ContactInitiated(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (String)_Parameters[EventClassData.AgentId],
                            (String)_Parameters[EventClassData.ContactInitiationType]
                        ); break;
                    #endregion
                    #region EventClassNames.tempConsultEnd
                    // Cancel is parsed from text here, while IsConsultationCancel in
                    // tempConsultNew is already a bool from SetDataInfo.
                    case EventClassNames.tempConsultEnd:
                        _EventShipping.tempConsultEnd(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            bool.Parse((string)_Parameters[EventClassData.Cancel])
                        ); break;
                    #endregion
                    #region EventClassNames.tempConsultNew
                    // ClickToDialCode defaults to empty text; IsConsultationCancel has no default
                    // and is unboxed as bool, so a missing or unparsable value fails the event.
                    case EventClassNames.tempConsultNew:
                        if (!_Parameters.ContainsKey(EventClassData.ClickToDialCode))
                            _Parameters[EventClassData.ClickToDialCode] = "";

                        _EventShipping.tempConsultNew(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (String)_Parameters[EventClassData.Subject],
                            (String)_Parameters[EventClassData.ContactFrom],
                            (String)_Parameters[EventClassData.ClickToDialCode],
                            (bool)_Parameters[EventClassData.IsConsultationCancel]
                        ); break;
                    #endregion
                    #region EventClassNames.tempConsultProgress
                    // Ringing is parsed from text; ConsultIvrSession is required text.
                    case EventClassNames.tempConsultProgress:
                        _EventShipping.tempConsultProgress(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            bool.Parse((string)_Parameters[EventClassData.Ringing]),
                            (String)_Parameters[EventClassData.ConsultIvrSession]
                        ); break;
                    #endregion
                    #region EventClassNames.tempForwardRequest
                    case EventClassNames.tempForwardRequest:
                        _EventShipping.tempForwardRequest(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (String)_Parameters[EventClassData.Subject],
                            (String)_Parameters[EventClassData.AgentId]
                        ); break;
                    #endregion
                    #region EventClassNames.tempForwardResult
                    // Forwarded and ForwardRinging are both parsed with bool.Parse, so both keys
                    // are required.
                    case EventClassNames.tempForwardResult:
                        _EventShipping.tempForwardResult(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            bool.Parse((string)_Parameters[EventClassData.Forwarded]),
                            bool.Parse((string)_Parameters[EventClassData.ForwardRinging])
                        ); break;
                    #endregion
                    #region EventClassNames.StateMachineReset
                    // Takes no ContactId; ResetConnectionId is the only event-specific field.
                    case EventClassNames.StateMachineReset:
                        _EventShipping.StateMachineReset(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ResetConnectionId]
                        ); break;
                    #endregion
                    #region EventClassNames.ContactPreview
                    case EventClassNames.ContactPreview:
                        _EventShipping.ContactPreview(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (String)_Parameters[EventClassData.AgentId]
                        ); break;
                    #endregion
                    #region EventClassNames.AgentTeamChange
                    // AgentId and ServiceGroupId are required text.
                    case EventClassNames.AgentTeamChange:
                        _EventShipping.AgentTeamChange(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.AgentId],
                            (String)_Parameters[EventClassData.ServiceGroupId]
                        ); break;
                    #endregion
                    #region EventClassNames.EventserverStateChange
                    // ServiceStopped is parsed from text with bool.Parse.
                    case EventClassNames.EventserverStateChange:
                        _EventShipping.EventserverStateChange(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            bool.Parse((string)_Parameters[EventClassData.ServiceStopped])
                        ); break;
                    #endregion
                    #region EventClassNames.AgentSetWaitingCodeId
                    // Same shape as AgentSetPauseCodeId, keyed on WaitingReasonId.
                    case EventClassNames.AgentSetWaitingCodeId:
                        _EventShipping.AgentSetWaitingCodeId(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.AgentId],
                            (string)_Parameters[EventClassData.WaitingReasonId]
                        ); break;
                    #endregion
                    #region EventClassNames.ChatMessage
                    // EventType is int-converted and unboxed into MessageEventType;
                    // CrmCharacterLimit is text parsed here, e.g. "500" becomes 500.
                    case EventClassNames.ChatMessage:
                        _EventShipping.ChatMessage(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (String)_Parameters[EventClassData.Message],
                            (MessageEventType)_Parameters[EventClassData.EventType],
                            (string)_Parameters[EventClassData.Subject],
                            (string)_Parameters[EventClassData.ContactFrom],
                            int.Parse((string)_Parameters[EventClassData.CrmCharacterLimit])
                        ); break;
                    #endregion
                    #region EventClassNames.SetUui
                    // ContactUui is also read by the phone dialing and offered cases; here it is
                    // the only event-specific field.
                    case EventClassNames.SetUui:
                        _EventShipping.SetUui(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (String)_Parameters[EventClassData.ContactUui]
                        ); break;
                    #endregion
                    #region EventClassNames.LogEvent
                    // EventClassData.EventId here is a key in the Parameters text, distinct from
                    // the EventId column that chose this case; Interpret is parsed from text.
                    case EventClassNames.LogEvent:
                        _EventShipping.LogEvent(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (string)_Parameters[EventClassData.ServerId],
                            (string)_Parameters[EventClassData.ComponentType],
                            (string)_Parameters[EventClassData.ComponentId],
                            (string)_Parameters[EventClassData.EventId],
                            int.Parse((string)_Parameters[EventClassData.Interpret]),
                            (string)_Parameters[EventClassData.Message]
                        ); break;
                    #endregion
                    #region EventClassNames.RecordingEvent
                    // ClickToDialCode is required here, since this case supplies no empty default.
                    case EventClassNames.RecordingEvent:
                        _EventShipping.RecordingEvent(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (string)_Parameters[EventClassData.ServerId],
                            (string)_Parameters[EventClassData.ComponentType],
                            (string)_Parameters[EventClassData.ContactId],
                            (string)_Parameters[EventClassData.ClickToDialCode],
                            int.Parse((string)_Parameters[EventClassData.Interpret])
                        ); break;
                    #endregion
                    #region EventClassNames.DialerAction
                    // DialerActionTime must have converted in SetDataInfo; if DateTime.Parse
                    // failed there, the text stays and this DateTime cast throws. ClosureCodeId is
                    // parsed from text.
                    case EventClassNames.DialerAction:
                        _EventShipping.DialerAction(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (string)_Parameters[EventClassData.ServerId],
                            (string)_Parameters[EventClassData.ContactId],
                            (string)_Parameters[EventClassData.DialerActionSource],
                            int.Parse((string)_Parameters[EventClassData.ClosureCodeId]),
                            (DateTime)_Parameters[EventClassData.DialerActionTime],
                            (string)_Parameters[EventClassData.Data]
						); break;
                    #endregion
                    #region EventClassNames.PhoneContactReconnect
                    // ReconnectReason is parsed from text; ReconnectAgentId is required text.
                    case EventClassNames.PhoneContactReconnect:
                        _EventShipping.PhoneContactReconnect(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (string)_Parameters[EventClassData.ServerId],
                            (string)_Parameters[EventClassData.ContactId],
                            (String)_Parameters[EventClassData.ReconnectAgentId],
                            int.Parse((string)_Parameters[EventClassData.ReconnectReason])
						); break;
                    #endregion
                    #region EventClassNames.MonitorWarning
                    case EventClassNames.MonitorWarning:
                        _EventShipping.MonitorWarning(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (string)_Parameters[EventClassData.ServerId],
                            (string)_Parameters[EventClassData.AgentId],
                            (String)_Parameters[EventClassData.ContactId]
						); break;
                    #endregion
                    #region EventClassNames.MonitorStart
                    // MonitorConnectionId is also read by ViewScreenStart.
                    case EventClassNames.MonitorStart:
                        _EventShipping.MonitorStart(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (string)_Parameters[EventClassData.ServerId],
                            (string)_Parameters[EventClassData.AgentId],
                            (String)_Parameters[EventClassData.ContactId],
                            (string)_Parameters[EventClassData.MonitorConnectionId]
						); break;
                    #endregion
                    #region EventClassNames.MonitorEnd
                    case EventClassNames.MonitorEnd:
                        _EventShipping.MonitorEnd(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (string)_Parameters[EventClassData.ServerId],
                            (string)_Parameters[EventClassData.AgentId]
						); break;
                    #endregion
                    #region EventClassNames.ViewScreenStart
                    case EventClassNames.ViewScreenStart:
                        _EventShipping.ViewScreenStart(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (string)_Parameters[EventClassData.SiteId],
                            (string)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.AgentId],
                            (string)_Parameters[EventClassData.MonitorConnectionId]
						); break;
                    #endregion
                    #region EventClassNames.ViewScreenStop
                    case EventClassNames.ViewScreenStop:
                        _EventShipping.ViewScreenStop(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (string)_Parameters[EventClassData.SiteId],
                            (string)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.AgentId]
						); break;
                    #endregion
                    #region EventClassNames.RecordingStart
                    case EventClassNames.RecordingStart:
                        _EventShipping.RecordingStart(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (string)_Parameters[EventClassData.ServerId],
                            (string)_Parameters[EventClassData.ContactId],
                            (string)_Parameters[EventClassData.RecordingId],
                            (string)_Parameters[EventClassData.RecordingPath]
						); break;
                    #endregion
                    #region EventClassNames.RecordingStop
                    case EventClassNames.RecordingStop:
                        _EventShipping.RecordingStop(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (string)_Parameters[EventClassData.ServerId],
                            (string)_Parameters[EventClassData.ContactId]
						); break;
                    #endregion
                    #region EventClassNames.AddRecordingRequest
                    case EventClassNames.AddRecordingRequest:
                        _EventShipping.AddRecordingRequest(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (string)_Parameters[EventClassData.ServerId],
                            (string)_Parameters[EventClassData.AgentId],
                            (string)_Parameters[EventClassData.RecordingProfileId]
						); break;
                    #endregion
                    #region EventClassNames.RemoveRecordingRequest
                    // Same arguments as AddRecordingRequest, routed to the removal method.
                    case EventClassNames.RemoveRecordingRequest:
                        _EventShipping.RemoveRecordingRequest(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (string)_Parameters[EventClassData.ServerId],
                            (string)_Parameters[EventClassData.AgentId],
                            (string)_Parameters[EventClassData.RecordingProfileId]
						); break;
                    #endregion
                    #region EventClassNames.SetRecordingResourceId
                    case EventClassNames.SetRecordingResourceId:
                        _EventShipping.SetRecordingResourceId(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (string)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (string)_Parameters[EventClassData.RecordingResourceId]
						); break;
                    #endregion
                    #region EventClassNames.SetRecordingForbidden
                    // IsRecordingForbidden is in SetDataInfo's bool list, so it is unboxed
                    // directly.
                    case EventClassNames.SetRecordingForbidden:
                        _EventShipping.SetRecordingForbidden(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (string)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (bool)_Parameters[EventClassData.IsRecordingForbidden]
						); break;
                    #endregion
                    #region EventClassNames.VoiceConference
                    // IsConferenceCall and IsMergingCall are both bool-converted in SetDataInfo
                    // and both required.
                    case EventClassNames.VoiceConference:
                        _EventShipping.VoiceConference(
                            (long)_Parameters[EventClassData.Ident],
                            (DateTime)_Parameters[EventClassData.UTCDateTime],
                            (TimeSpan)_Parameters[EventClassData.TimezoneOffset],
                            (String)_Parameters[EventClassData.SiteId],
                            (String)_Parameters[EventClassData.ServerId],
                            (String)_Parameters[EventClassData.ContactId],
                            (String)_Parameters[EventClassData.AgentId],
                            (bool)_Parameters[EventClassData.IsConferenceCall],
                            (bool)_Parameters[EventClassData.IsMergingCall]
                        ); break;
                    #endregion
                    // Reached for enum members without a case and for numbers that match no
                    // member, whose ToString shows the number; nothing is sent.
                    default:
                        MonitoringLog(string.Format("ERR: import event unknown ({0}) ", eventClass.ToString()), MonitoringLevel.Error);
                        break;
                }
            }
            catch(Exception exception)
            {
                // Names the event class, then logs the exception text, both at Error level;
                // LoadEventFormDB has already advanced the id by the time this runs.
                MonitoringLog(string.Format("ERR: problem while importing event {0} ", eventClass.ToString()), MonitoringLevel.Error);
                MonitoringLog( exception.ToString(), MonitoringLevel.Error);
            }
	    }

        /// <summary>
        /// This methid stores all the values provided into a formatted stream.
        /// At the end of this procedure all the values of the paramters string will be in a Queue of Dictonary Entries.
        /// It does not validates the formatted as it using just the utility classes tht standardizes how to encode parameters into
        /// </summary>
        /// <param name="parameters">The string coming from the DB that stores the aprameters in an encoded way.</param> 
        public void SetDataInfo (string parameters)
        {
            // Splits before URL-decoding, so an encoded %26 inside a value stays part of that
            // value instead of starting a new pair. An empty string yields one empty piece, and a
            // trailing & adds one; such a piece has no = and makes the Substring below throw.
            string[] paraArray = parameters.Split(new Char[] { '&' });
            foreach (string s in paraArray)
            {
                // UrlDecode also turns + into a space and %xx sequences into characters, so
                // "Subject=Hello+World" becomes "Subject=Hello World".
                string tempString = System.Web.HttpUtility.UrlDecode(s);
                // The key must name an EventClassData member, matched case-sensitively; an unknown
                // name throws in Enum.Parse, and a piece without = makes Substring(0, -1) throw.
                // Neither is caught here, so the exception goes to the row catch in
                // LoadEventFormDB and the whole row is skipped.
                EventClassData dataType = (EventClassData)Enum.Parse(typeof(EventClassData), tempString.Substring(0, tempString.IndexOf("=")));
                // Splits at the first =, so later = signs stay in the value. Example:
                // "Subject=a=b" has = at index 7 and length 11, giving Substring(8, 3) = "a=b";
                // "Role=" gives an empty value.
                string value = tempString.Substring(tempString.IndexOf("=") + 1, tempString.Length - tempString.IndexOf("=") - 1); //cut the string

                // Stays the raw text for kinds not converted below and for conversions that fail,
                // so a failed parse leaves a string where SendEvent expects a typed value.
                Object obj_value = value;

                switch (dataType)
                {
                    #region bool conversions
                    // These five kinds become bool; SendEvent unboxes them with a plain bool cast,
                    // while other flag-like kinds are parsed from text inside SendEvent.
                    case EventClassData.IsRecordingForbidden:
                    case EventClassData.IsMergingCall:
                    case EventClassData.IsConferenceCall:
                    case EventClassData.IsConsultationCancel:
                    case EventClassData.NetworkTwoWayMedia:
                        try { obj_value = bool.Parse(value); }
                        catch (Exception e)
                        { MonitoringLog(string.Format("ERR: converting {0} to bool.(Parameters: {1}", dataType.ToString(), parameters), MonitoringLevel.Error); MonitoringLog(e.ToString(), MonitoringLevel.Error); }
                        break;
                    #endregion
                    #region int Conversions
                    // Enum-like and numeric kinds become int so SendEvent can unbox them into
                    // enums or int. Example: "Role=2" stores boxed 2. Parse failures, such as an
                    // empty value, are logged and the text is kept.
                    case EventClassData.AMD_Result:
                    case EventClassData.ContactMediaType:
                    case EventClassData.MediaType:
                    case EventClassData.MappedReason:
                    case EventClassData.PauseReasonType:
                    case EventClassData.Role:
                    case EventClassData.OutboundMode:
                    case EventClassData.DisconnectParty:
                    case EventClassData.QueueType:
                    case EventClassData.ContactHeldReason:
                    case EventClassData.OriginatorType:
                    case EventClassData.RelationType:
                    case EventClassData.EventType:
                    case EventClassData.ContactListId:
                    case EventClassData.ClientRoleMask:
                    case EventClassData.SourceType:
                    case EventClassData.NetworkPortMappedExRtcp:
                    case EventClassData.NetworkPortMappedExRtp:
                    case EventClassData.NetworkPortRealRtcp:
                    case EventClassData.NetworkPortRealT38:
                    case EventClassData.NetworkPortRealVideoRtcp:
                    case EventClassData.NetworkPortRealRtp:
                    case EventClassData.NetworkPortRealVideo:
                    case EventClassData.OverflowCondition:
                    case EventClassData.Reaction:
                        try { obj_value = int.Parse(value); }
                        catch (Exception e)
                        { MonitoringLog(string.Format("ERR: converting {0} to int32.(Parameters: {1}", dataType.ToString(), parameters), MonitoringLevel.Error); MonitoringLog(e.ToString(), MonitoringLevel.Error); }
                        break;
                    #endregion
                    #region datetime Conversions
                    // Parsed with the current culture's date formats; text that fails stays a
                    // string and makes the DateTime cast in the DialerAction case throw.
                    case EventClassData.DialerActionTime:
                        try { obj_value = DateTime.Parse(value); }
                        catch (Exception e)
                        { MonitoringLog(string.Format("ERR: converting {0} to datetime.(Parameters: {1}", dataType.ToString(), parameters), MonitoringLevel.Error); MonitoringLog(e.ToString(), MonitoringLevel.Error); }
                        break;
                    #endregion
                    // All other kinds, including ids and numeric fields that SendEvent parses
                    // itself, are stored as text.
                    default:
                        break;
                }

                // A repeated key in the text makes Add throw; the error is logged, the first value
                // is kept, and decoding continues with the next pair.
                try { _Parameters.Add(dataType, obj_value); }
                catch (Exception e)
                { MonitoringLog(string.Format("ERR: adding parameter {0} with value {1} to the array.(Parameters: {2}", dataType.ToString(),obj_value.ToString(), parameters), MonitoringLevel.Error); MonitoringLog(e.ToString(), MonitoringLevel.Error); }
            }
        }


	    /// <summary>
	    /// Static formatter created once, when the type is initialised.
	    /// </summary>
	    private static StreamFormatter m_Formatter = new StreamFormatter();
		#endregion
	}
}
