/*
 * Fills reusable SqlCommand objects held by the class with the parameters, and sometimes the SQL
 * text, for contact updates, qualification and status writes, missed-contact sweeps,
 * targeted-callback retrieval and dialable-contact counts. Each Prepare method first clears the
 * parameter collection of its command and then adds fresh parameters from its arguments, so one
 * call has to happen before each run of that command, and a second call replaces the first call's
 * values. The retrieval, count and system-data preparers share m_filterParams and copy its entries
 * into their own collections. They also turn the destination fields reported for a media type into
 * OR'ed "is not null" conditions appended to base request strings. None of these methods runs a
 * command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using ZalriRex;
using ZalriRex.DbSqlProvider;


namespace ZalriRex.Dialer
{
    public partial class SqlContactsProvider : BaseDBContactsDataSource8
    {
        /// <summary>
        /// Binds the contact id, new state, dial start date, dialing-mode override, optional
        /// activity change and dial-counter flag to m_SetRetryAtCommand and stamps it with the
        /// local time. The command text is not touched here.
        /// </summary>
        protected override void PrepareSetRetryAt(string internalId, ContactState state, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed)
        {
            // Clear and Prepares the command for SetRetryAt
            m_SetRetryAtCommand.Parameters.Clear();

            // One variable is reused for each parameter that needs an explicit type and size
            // before it is added.
            SqlParameter p = null;

            // The flag goes to SQL as an integer: true gives @increaseDialed = 1 and false gives
            // 0. This lets the statement add the value straight onto a counter.
            int increaseValue;
            if (increaseDialed)
                increaseValue = 1;
            else
                increaseValue = 0;

            // In every branch the @increaseDialed parameter is added, whichever way the flag is
            // set.
            m_SetRetryAtCommand.Parameters.Add(new SqlParameter("@increaseDialed", increaseValue));

            // A null activity becomes a typed Char(32) DBNull rather than an omitted parameter, so
            // the statement always receives @currentActivity. Setting SqlDbType explicitly matters
            // in the null branch, because a DBNull value alone carries no type for SqlClient to
            // infer.
            if (null != activityChange)
            {
                p = new SqlParameter("@currentActivity", activityChange);
                p.SqlDbType = SqlDbType.Char;
                p.Size = 32;
                m_SetRetryAtCommand.Parameters.Add(p);
            }
            else
            {
                // Same type and size as the non-null branch, so a null activity and a real one
                // reach the server with the same declared parameter shape.
                p = new SqlParameter("@currentActivity", DBNull.Value);
                p.SqlDbType = SqlDbType.Char;
                p.Size = 32;
                m_SetRetryAtCommand.Parameters.Add(p);
            }
            // The enum is sent as its underlying integer, so the column stores the numeric
            // ContactState value.
            m_SetRetryAtCommand.Parameters.Add(new SqlParameter("@state", (int)state));
            m_SetRetryAtCommand.Parameters.Add(new SqlParameter("@dialStartDate", dialStartDate));
            m_SetRetryAtCommand.Parameters.Add(new SqlParameter("@dialingModeOverride", dialingModeOverride));
            m_SetRetryAtCommand.Parameters.Add(new SqlParameter("@id", internalId));
            // DateTime.Now is the clock of the dialer host, not of the database server, so @now
            // can differ from server-side getdate().
            m_SetRetryAtCommand.Parameters.Add(new SqlParameter("@now", DateTime.Now));
        }

        protected override void PrepareSetRetryNotBefore(string internalId, ContactState state, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed)
        {
            // Clear and Prepares the command for SetRetryNotBefore
            m_SetRetryNotBeforeCommand.Parameters.Clear();

            SqlParameter p = null;

            int increaseValue;
            if (increaseDialed)
                increaseValue = 1;
            else
                increaseValue = 0;

            m_SetRetryNotBeforeCommand.Parameters.Add(new SqlParameter("@increaseDialed", increaseValue));

            if (null != activityChange)
            {
                p = new SqlParameter("@currentActivity", activityChange);
                p.SqlDbType = SqlDbType.Char;
                p.Size = 32;
                m_SetRetryNotBeforeCommand.Parameters.Add(p);
            }
            else
            {
                p = new SqlParameter("@currentActivity", DBNull.Value);
                p.SqlDbType = SqlDbType.Char;
                p.Size = 32;
                m_SetRetryNotBeforeCommand.Parameters.Add(p);
            }
            m_SetRetryNotBeforeCommand.Parameters.Add(new SqlParameter("@state", (int)state));
            m_SetRetryNotBeforeCommand.Parameters.Add(new SqlParameter("@dialStartDate", dialStartDate));
            m_SetRetryNotBeforeCommand.Parameters.Add(new SqlParameter("@dialingModeOverride", dialingModeOverride));
            // @now here is the local time of the call, taken each time the command is prepared.
            m_SetRetryNotBeforeCommand.Parameters.Add(new SqlParameter("@now", DateTime.Now));
            m_SetRetryNotBeforeCommand.Parameters.Add(new SqlParameter("@id", internalId));
        }

        /// <summary>
        /// Prepares one of two commands, not both. Only the command that is chosen has its
        /// parameters cleared and refilled, and the other keeps whatever it last held.
        /// </summary>
        protected override void PrepareDoNotRetry(string internalId, ContactState state, string agentId, bool increaseDialed)
        {
            int increaseValue;
            if (increaseDialed)
                increaseValue = 1;
            else
                increaseValue = 0;

            // A null or empty agent id selects m_SetDoNotRetryCommand, which has no @agent
            // parameter. Any other value selects m_SetDoNotRetryAgentCommand and binds the id to
            // @agent. For example, agentId "" takes the first branch, and "A12" takes the second
            // with @agent = "A12".
            if (string.IsNullOrEmpty(agentId))
            {
                // Clear and Prepares the command for DoNotRetry
                m_SetDoNotRetryCommand.Parameters.Clear();

                m_SetDoNotRetryCommand.Parameters.Add(new SqlParameter("@increaseDialed", increaseValue));
                m_SetDoNotRetryCommand.Parameters.Add(new SqlParameter("@state", (int)state));
                m_SetDoNotRetryCommand.Parameters.Add(new SqlParameter("@id", internalId));
                m_SetDoNotRetryCommand.Parameters.Add(new SqlParameter("@now", DateTime.Now));
            }
            else
            {
                // Clear and Prepares the command for DoNotRetry
                m_SetDoNotRetryAgentCommand.Parameters.Clear();

                m_SetDoNotRetryAgentCommand.Parameters.Add(new SqlParameter("@increaseDialed", increaseValue));
                m_SetDoNotRetryAgentCommand.Parameters.Add(new SqlParameter("@state", (int)state));
                m_SetDoNotRetryAgentCommand.Parameters.Add(new SqlParameter("@agent", agentId));
                m_SetDoNotRetryAgentCommand.Parameters.Add(new SqlParameter("@now", DateTime.Now));
                m_SetDoNotRetryAgentCommand.Parameters.Add(new SqlParameter("@id", internalId));
            }
        }

        /// <summary>
        /// Binds the contact id, new current activity, last handler activity, state and handler
        /// agent to m_SetNewActivityCommand. It then resets the command text to
        /// m_BaseSetNewActivityRequest, so any text set on that command earlier is replaced on
        /// every call.
        /// </summary>
        protected override void PrepareSetNewActivity(string internalId, string newActivityId, ContactState state, string handlerActivity, string handler)
        {
            // Clear and Prepares the command for SetNewActivity
            m_SetNewActivityCommand.Parameters.Clear();
            // The id is sent as Char(32). This differs from the other preparers in this class,
            // which let SqlClient infer the type of @id from the string.
            SqlParameter p =  new SqlParameter("@id", internalId);
            p.SqlDbType = SqlDbType.Char;
            p.Size = 32;
            m_SetNewActivityCommand.Parameters.Add(p);
            
            if (null != newActivityId) 
            {
                p = new SqlParameter("@currentActivity",newActivityId);
                p.SqlDbType = SqlDbType.Char;
                p.Size = 32;
                m_SetNewActivityCommand.Parameters.Add(p);
            }
            else
            {
                p = new SqlParameter("@currentActivity",DBNull.Value);
                p.SqlDbType = SqlDbType.Char;
                p.Size = 32;
                m_SetNewActivityCommand.Parameters.Add(p);
            }

            // A null handler activity becomes a Char(32) DBNull, so @lastHandlerActivity is always
            // present with a fixed type.
            if (null != handlerActivity)
            {
                p = new SqlParameter("@lastHandlerActivity", handlerActivity);
                p.SqlDbType = SqlDbType.Char;
                p.Size = 32;
                m_SetNewActivityCommand.Parameters.Add(p);
            }
            else
            {
                p = new SqlParameter("@lastHandlerActivity", DBNull.Value);
                p.SqlDbType = SqlDbType.Char;
                p.Size = 32;
                m_SetNewActivityCommand.Parameters.Add(p);
            }

            m_SetNewActivityCommand.Parameters.Add(new SqlParameter("@state", (int)state));
            // The handler string is bound as @agent, and a null handler becomes a typed DBNull in
            // the same way as the activity fields above.
            if (null != handler)
            {
                p = new SqlParameter("@agent", handler);
                p.SqlDbType = SqlDbType.Char;
                p.Size = 32;
                m_SetNewActivityCommand.Parameters.Add(p);
            }
            else
            {
                p = new SqlParameter("@agent", DBNull.Value);
                p.SqlDbType = SqlDbType.Char;
                p.Size = 32;
                m_SetNewActivityCommand.Parameters.Add(p);
            }
            
            m_SetNewActivityCommand.Parameters.Add(new SqlParameter("@now", DateTime.Now));
            // Restoring the base text on each call keeps the statement paired with the parameter
            // set built above.
            m_SetNewActivityCommand.CommandText = m_BaseSetNewActivityRequest;
        }

        protected override void PrepareSetStatus(string internalId, string activity, string contactId, DialDisconnectionReason reason, string dialedDestination)
        {
            // Clear and Prepares the command for SetStatus
            m_SetStatusCommand.Parameters.Clear();
            m_SetStatusCommand.Parameters.Add(new SqlParameter("@status", (int)reason));
            m_SetStatusCommand.Parameters.Add(new SqlParameter("@id", internalId));
            m_SetStatusCommand.Parameters.Add(new SqlParameter("@lastHandlerActivity", activity));
            m_SetStatusCommand.Parameters.Add(new SqlParameter("@lastContactId", contactId));
            // Only the destination is converted from null to DBNull here. The other string
            // arguments are passed through as given.
            if (null == dialedDestination)
                m_SetStatusCommand.Parameters.Add(new SqlParameter("@destination", DBNull.Value));
            else
                m_SetStatusCommand.Parameters.Add(new SqlParameter("@destination", dialedDestination));
        }


        protected override void PrepareSetStatus(string internalId, string activity, string contactId, DialDisconnectionReason reason, string dialedDestination, string originator, int originatorStrategy)
        {
            // Clear and Prepares the command for SetStatus
            m_SetStatusCommand.Parameters.Clear();
            m_SetStatusCommand.Parameters.Add(new SqlParameter("@status", (int)reason));
            m_SetStatusCommand.Parameters.Add(new SqlParameter("@id", internalId));
            m_SetStatusCommand.Parameters.Add(new SqlParameter("@lastHandlerActivity", activity));
            m_SetStatusCommand.Parameters.Add(new SqlParameter("@lastContactId", contactId));
            if (null == dialedDestination)
                m_SetStatusCommand.Parameters.Add(new SqlParameter("@destination", DBNull.Value));
            else
                m_SetStatusCommand.Parameters.Add(new SqlParameter("@destination", dialedDestination));
            // A null originator becomes DBNull. The strategy is an int and is always bound as
            // given.
            if (null == originator)
                m_SetStatusCommand.Parameters.Add(new SqlParameter("@originator", DBNull.Value));
            else
                m_SetStatusCommand.Parameters.Add(new SqlParameter("@originator", originator));
            m_SetStatusCommand.Parameters.Add(new SqlParameter("@originatorStrategy", originatorStrategy));
        }

        /// <summary>
        /// Builds parameters for m_RetrievalTargetedCallbacksCommand from the current activity, the
        /// local time and a subset of m_filterParams. When a media type is given, it also rewrites
        /// the command text to require a destination that suits that media.
        /// </summary>
        protected override void PrepareGetTargetedCallbacksRetrieval(MediaType media, string currentActivity)
        {
            // Clear and prepares the command for GetTargetedCallbackRetrieval
            m_RetrievalTargetedCallbacksCommand.Parameters.Clear();
            // The activity is not converted from null here, unlike the update preparers. It is
            // typed Char(32) to match the way @currentActivity is declared elsewhere in this
            // class.
            SqlParameter p = new SqlParameter("@currentActivity", currentActivity);
            p.SqlDbType = SqlDbType.Char;
            p.Size = 32;
            m_RetrievalTargetedCallbacksCommand.Parameters.Add(p);

            m_RetrievalTargetedCallbacksCommand.Parameters.Add(new SqlParameter("@now", DateTime.Now));
            // In the None case only parameters are added. CommandText is not changed, so it keeps
            // whatever text the command already had.
            if (MediaType.None == media)
            {
                // Adds the remaining parameters for the 'non media callback retrieval' case.
                for (int i = 0; i < m_filterParams.Count; i++)
                {
                    // Only filter parameters whose names begin with "@sortquota", "@minDate" or
                    // "@maxDate" are passed to this command, each through CreateParam. The other
                    // filter entries are skipped. For example, "@minDate1" is kept and
                    // "@sortquota" is kept, while any other name is left out.
                    if (m_filterParams[i].ParameterName.StartsWith("@sortquota") || m_filterParams[i].ParameterName.StartsWith("@minDate") || m_filterParams[i].ParameterName.StartsWith("@maxDate"))
                        m_RetrievalTargetedCallbacksCommand.Parameters.Add(CreateParam(m_filterParams[i]));
                }
            }
            else
            {
                // Adds the remaining parameters for the 'media callback retrieval' case.
                for (int i = 0; i < m_filterParams.Count; i++)
                {
                    if (m_filterParams[i].ParameterName.StartsWith("@sortquota") || m_filterParams[i].ParameterName.StartsWith("@minDate") || m_filterParams[i].ParameterName.StartsWith("@maxDate"))
                        m_RetrievalTargetedCallbacksCommand.Parameters.Add(CreateParam(m_filterParams[i]));
                }
                // Gets the information on the filters for media data
                string[] staticFields = GetStaticDestinationFields(media);
                // Each static destination field yields one condition on the CD alias that requires
                // the field to be non-null. For example, fields ["Phone1", "Phone2"] give
                // "CD.[Phone1] is not null" and "CD.[Phone2] is not null".
                string[] staticConditions = new string[staticFields.Length];
                for (int i = 0; i < staticConditions.Length; i++)
                {
                    staticConditions[i] = string.Format("CD.[{0}] is not null", staticFields[i]);
                }
                // A dynamic field pairs a media column with a destination column. The destination
                // counts only when the media column holds this media value.
                DestinationMediaCondition[] dynamicFields = GetDynamicDestinationFields(media);
                string[] dynamicConditions = new string[dynamicFields.Length];
                for (int i = 0; i < dynamicConditions.Length; i++)
                {
                    // The index i is used in the text as @dyn{i} and in the parameter name on the
                    // next line, so the two must stay in step. Condition 0 references @dyn0,
                    // condition 1 references @dyn1, and so on.
                    dynamicConditions[i] = string.Format("(CD.[{0}]=@dyn{1} and CD.[{2}] is not null)", dynamicFields[i].MediaField, i, dynamicFields[i].DestinationField);
                    // Every @dyn parameter is bound to the same media value. The index only keeps
                    // the parameter names unique.
                    m_RetrievalTargetedCallbacksCommand.Parameters.Add(new SqlParameter("@dyn" + i.ToString(), media));
                }

                // Generates the media data occurred on the media of the media callback retrieval's command.
                if (dynamicConditions.Length > 0)
                    m_RetrievalTargetedCallbacksCommand.CommandText = string.Format("{0} and ({1} or {2} ) {3}", m_BaseTargetedCallbacksRetrievalCommandRequest, string.Join(" or ", staticConditions), string.Join(" or ", dynamicConditions), m_BaseTargetedCallbacksRetrievalCommandRequestSuffix);
                else
                {
                    // With no dynamic fields, only the static conditions are OR'ed. With neither
                    // kind, the base request and suffix are joined without any media filter. For
                    // example, static ["A"] with one dynamic pair (M, D) gives "base and (CD.[A]
                    // is not null or (CD.[M]=@dyn0 and CD.[D] is not null) ) suffix".
                    if (staticConditions.Length > 0)
                        m_RetrievalTargetedCallbacksCommand.CommandText = string.Format("{0} and ({1}) {2}", m_BaseTargetedCallbacksRetrievalCommandRequest, string.Join(" or ", staticConditions), m_BaseTargetedCallbacksRetrievalCommandRequestSuffix);
                    else
                        m_RetrievalTargetedCallbacksCommand.CommandText = string.Format("{0} {1}", m_BaseTargetedCallbacksRetrievalCommandRequest, m_BaseTargetedCallbacksRetrievalCommandRequestSuffix);
                }

            }
        }
        /// <summary>
        /// Binds only the qualification id and contact id to m_SetQualificationCommand, leaving out
        /// the extra flags that the longer overload sets.
        /// </summary>
        protected override void PrepareSetQualification(string internalId, string qualificationId)
        {
            // Clear and Prepares the command for SetQualification
            m_SetQualificationCommand.Parameters.Clear();
            m_SetQualificationCommand.Parameters.Add(new SqlParameter("@qualification", qualificationId));
            m_SetQualificationCommand.Parameters.Add(new SqlParameter("@id", internalId));
        }
        /// <summary>
        /// Fills the same m_SetQualificationCommand, adding the argued and exportable flags as bool
        /// values and positive as an int. The last overload called decides the parameter set.
        /// </summary>
        protected override void PrepareSetQualification(string internalId, string qualificationId, bool argued, int positive, bool exportable)
        {
            // Clear and Prepares the command for SetQualification
            m_SetQualificationCommand.Parameters.Clear();
            m_SetQualificationCommand.Parameters.Add(new SqlParameter("@qualification", qualificationId));
            m_SetQualificationCommand.Parameters.Add(new SqlParameter("@argued", argued));
            m_SetQualificationCommand.Parameters.Add(new SqlParameter("@positive", positive));
            m_SetQualificationCommand.Parameters.Add(new SqlParameter("@exportable", exportable));
            m_SetQualificationCommand.Parameters.Add(new SqlParameter("@id", internalId));
        }
        /// <summary>
        /// Binds the activity, the local time and a full copy of every filter parameter to
        /// m_GetSystemDataInformationCommand. The command text is left as it is.
        /// </summary>
        protected override void PrepareGetSystemDataInformationRetrieval(MediaType media, string activity)
        {
            // Clear and Prepares the command for GetSystemDataInformationCommand
            m_GetSystemDataInformationCommand.Parameters.Clear();
            SqlParameter p = new SqlParameter("@currentActivity", activity);
            p.SqlDbType = SqlDbType.Char;
            p.Size = 32;
            m_GetSystemDataInformationCommand.Parameters.Add(p);
            m_GetSystemDataInformationCommand.Parameters.Add(new SqlParameter("@now", DateTime.Now));
            for (int i = 0; i < m_filterParams.Count; i++)
            {
               // This constructor copies type, size, direction, nullability, precision, scale and
               // source mapping along with the value. Each filter parameter therefore keeps its
               // declared shape here, unlike the count commands below, which copy only name and
               // value and let SqlClient infer the type. A new instance is needed because a
               // SqlParameter can belong to only one parameter collection at a time.
               SqlParameter p2 = new SqlParameter(m_filterParams[i].ParameterName,
                                                  m_filterParams[i].SqlDbType,
                                                  m_filterParams[i].Size,
                                                  m_filterParams[i].Direction,
                                                  m_filterParams[i].IsNullable,
                                                  m_filterParams[i].Precision,
                                                  m_filterParams[i].Scale,
                                                  m_filterParams[i].SourceColumn,
                                                  m_filterParams[i].SourceVersion,
                                                  m_filterParams[i].Value);
               m_GetSystemDataInformationCommand.Parameters.Add(p2);
            }
        }

        /// <summary>
        /// Filter parameters shared by the retrieval, count and system-data preparers. Those
        /// methods only read the list and add copies of its entries to their own commands, never
        /// the entries themselves.
        /// </summary>
        private List<SqlParameter> m_filterParams = new List<SqlParameter>();
        /// <summary>
        /// Sets the text to a stored procedure name and the type to StoredProcedure. Parameters on
        /// m_DBActionCommand are not cleared or added here.
        /// </summary>
        protected override void PrepareDBAction(string toExecute)
        {
            m_DBActionCommand.CommandText = toExecute;
            m_DBActionCommand.CommandType = CommandType.StoredProcedure;
        }

        protected override void PrepareVerifyMissed(int count, int delayMinutes, int dialingModeOverride, int sortInfo)
        {
            m_VerifyMissedCommand.Parameters.Clear();
            // A negative delay marks the matching contacts as a definitive dialing failure and
            // sets CurrentActivity to the literal '_DNR'. The state's integer value is written
            // into the SQL text rather than bound as a parameter.
            if (delayMinutes < 0)
            {
                // "PreviousState = State" works because SQL Server evaluates every right-hand side
                // of an UPDATE SET against the row's values before the update, so PreviousState
                // receives the old State.
                m_VerifyMissedCommand.CommandText = string.Format(m_VerifyMissedRequest, string.Format("State={0}, PreviousState = State, CurrentActivity='_DNR'", (int)ContactState.dialing_failure_definitive));
                m_VerifyMissedCommand.Parameters.Add(new SqlParameter("@count", count));
                m_VerifyMissedCommand.Parameters.Add(new SqlParameter("@now", DateTime.Now));
                m_VerifyMissedCommand.Parameters.Add(new SqlParameter("@consecutiveness",1));
            }
            else
            {
                // sortInfo -2 leaves the state unchanged and moves both dialstartdate and
                // dialenddate 600 minutes later than their stored values. Any other sortInfo also
                // sets the definitive-failure state and clears dialenddate.
                if (-2 == sortInfo)
                {
                    // This text references @dialmode but not @sortinfo, so @sortinfo is not bound
                    // in this branch.
                    m_VerifyMissedCommand.CommandText = string.Format(m_VerifyMissedRequest, "dialstartdate = dateadd(mi, 600, dialstartdate),dialenddate = dateadd(mi, 600, dialenddate),SortInfo = -2, dialingmodeoverride = @dialmode");
                    m_VerifyMissedCommand.Parameters.Add(new SqlParameter("@count", count));
                    m_VerifyMissedCommand.Parameters.Add(new SqlParameter("@now", DateTime.Now));
                    m_VerifyMissedCommand.Parameters.Add(new SqlParameter("@dialmode", dialingModeOverride));
                    m_VerifyMissedCommand.Parameters.Add(new SqlParameter("@consecutiveness", 1));
                }
                else
                {
                    // As the -2 branch, but only dialstartdate is shifted by 600 minutes,
                    // dialenddate becomes null and SortInfo takes the given value through
                    // @sortinfo.
                    m_VerifyMissedCommand.CommandText = string.Format(m_VerifyMissedRequest, string.Format("State={0}, PreviousState = State, dialstartdate = dateadd(mi, 600, dialstartdate),dialenddate = null, SortInfo = @sortinfo, dialingmodeoverride = @dialmode", (int)ContactState.dialing_failure_definitive));
                    m_VerifyMissedCommand.Parameters.Add(new SqlParameter("@count", count));
                    m_VerifyMissedCommand.Parameters.Add(new SqlParameter("@now", DateTime.Now));
                    m_VerifyMissedCommand.Parameters.Add(new SqlParameter("@sortinfo", sortInfo));
                    m_VerifyMissedCommand.Parameters.Add(new SqlParameter("@dialmode", dialingModeOverride));
                    m_VerifyMissedCommand.Parameters.Add(new SqlParameter("@consecutiveness", 1));
                }
            }
        }

        /// <summary>
        /// Works like the shorter overload, but the delay and validity set the new dates relative
        /// to the server's getdate(). consecutiveness is passed through instead of fixed at 1.
        /// Every branch also updates LastDialStatus and LastDialStatusCount.
        /// </summary>
        protected override void PrepareVerifyMissed(int count, int consecutiveness, int delayMinutes, int validity, int dialingModeOverride, bool looseTarget, int sortInfo)
        {
            m_VerifyMissedCommand.Parameters.Clear();
            if (delayMinutes < 0)
            {
                // LastDialStatusCount counts consecutive definitive failures. Since the CASE reads
                // the pre-update LastDialStatus, a row already at that status with count 2 becomes
                // 3, while a row with any other status restarts at 1.
                m_VerifyMissedCommand.CommandText = string.Format(m_VerifyMissedRequest, string.Format("State={0}, PreviousState = State, CurrentActivity='_DNR', LastDialStatus = {0}, LastDialStatusCount = case when LastDialStatus = {0} then LastDialStatusCount +1 else 1 end", (int)ContactState.dialing_failure_definitive));
                m_VerifyMissedCommand.Parameters.Add(new SqlParameter("@count", count));
                m_VerifyMissedCommand.Parameters.Add(new SqlParameter("@now", DateTime.Now));
                m_VerifyMissedCommand.Parameters.Add(new SqlParameter("@consecutiveness", consecutiveness));
            }
            else
            {
                if (-2 == sortInfo)
                {
                    // The dates are computed on the server. With delayMinutes 30 and validity 120,
                    // dialstartdate becomes getdate()+30 minutes and dialenddate getdate()+150
                    // minutes. looseTarget adds ", targethandler = null" to the SET list.
                    // LastDialStatus is set to the definitive-failure code even though State is
                    // not changed in this branch.
                    m_VerifyMissedCommand.CommandText = string.Format(m_VerifyMissedRequest, string.Format("dialstartdate = dateadd(mi, {0}, getdate()),dialenddate = dateadd(mi, {1}, getdate()),SortInfo = -2, dialingmodeoverride = @dialmode {2}, LastDialStatus = {3}, LastDialStatusCount = case when LastDialStatus = {3} then LastDialStatusCount +1 else 1 end ", delayMinutes, delayMinutes + validity, looseTarget?",targethandler = null":String.Empty,(int)ContactState.dialing_failure_definitive));
                    m_VerifyMissedCommand.Parameters.Add(new SqlParameter("@count", count));
                    m_VerifyMissedCommand.Parameters.Add(new SqlParameter("@now", DateTime.Now));
                    m_VerifyMissedCommand.Parameters.Add(new SqlParameter("@dialmode", dialingModeOverride));
                    m_VerifyMissedCommand.Parameters.Add(new SqlParameter("@consecutiveness", consecutiveness));
                }
                else
                {
                    // delayMinutes is joined into the format string before formatting, so the
                    // integer lands directly in the SQL. The literal {0} placeholders left in that
                    // string are then filled with the definitive-failure state value.
                    m_VerifyMissedCommand.CommandText = string.Format(m_VerifyMissedRequest, string.Format("State={0}, PreviousState = State, dialstartdate = dateadd(mi, " + delayMinutes + ", getdate()),dialenddate = null, SortInfo = @sortinfo, dialingmodeoverride = @dialmode, LastDialStatus = {0}, LastDialStatusCount = case when LastDialStatus = {0} then LastDialStatusCount +1 else 1 end", (int)ContactState.dialing_failure_definitive));
                    m_VerifyMissedCommand.Parameters.Add(new SqlParameter("@count", count));
                    m_VerifyMissedCommand.Parameters.Add(new SqlParameter("@now", DateTime.Now));
                    m_VerifyMissedCommand.Parameters.Add(new SqlParameter("@sortinfo", sortInfo));
                    m_VerifyMissedCommand.Parameters.Add(new SqlParameter("@dialmode", dialingModeOverride));
                    m_VerifyMissedCommand.Parameters.Add(new SqlParameter("@consecutiveness", consecutiveness));
                }
            }
        }

        /// <summary>
        /// Prepares two counting commands, one for contacts dialable now and one for contacts
        /// dialable an hour from now. Both are built by the same steps: parameters, then a
        /// retrieval query with optional media conditions, then a rewrite of that query into a
        /// count. A change to one block should be mirrored in the other.
        /// </summary>
        protected override void PrepareDialableCount(MediaType media, string currentActivity)
        {
            // Clear and prepares the command for DalialableCount
            // This command returns the count of dialable data on now.
            m_DialiableNowCountCmd.Parameters.Clear();
            // Unlike the targeted-callback command, both count commands receive every filter
            // parameter. Each is copied by name and value only, so SqlClient infers its type from
            // the value.
            SqlParameter p = new SqlParameter("@currentActivity", currentActivity);
            p.SqlDbType = SqlDbType.Char;
            p.Size = 32;
            m_DialiableNowCountCmd.Parameters.Add(p);
            m_DialiableNowCountCmd.Parameters.Add(new SqlParameter("@now", DateTime.Now));
            // With no media, the query text is rebuilt from the base request and suffix with no
            // media conditions, before the count rewrite below.
            if (MediaType.None == media)
            {
                m_DialiableNowCountCmd.CommandText = string.Format("{0} {1}", m_BaseRetrievalCommandRequest, m_BaseRetrievalCommandRequestSuffix);
                // Adds the remaining parameters for the 'non media dialable count retrieval' case.
                for (int i = 0; i < m_filterParams.Count; i++)
                    m_DialiableNowCountCmd.Parameters.Add(new SqlParameter(m_filterParams[i].ParameterName, m_filterParams[i].Value));
            }
            else
            {
                // Adds the remaining parameters for the 'media dialable count retrieval' case.
                for (int i = 0; i < m_filterParams.Count; i++)
                    m_DialiableNowCountCmd.Parameters.Add(new SqlParameter(m_filterParams[i].ParameterName, m_filterParams[i].Value));

                // Gets the information on the filters for media data
                string[] staticFields = GetStaticDestinationFields(media);
                string[] staticConditions = new string[staticFields.Length];
                for (int i = 0; i < staticConditions.Length; i++)
                {
                    staticConditions[i] = string.Format("CD.[{0}] is not null", staticFields[i]);
                }
                // Dynamic conditions are built and @dyn parameters bound exactly as in
                // PrepareGetTargetedCallbacksRetrieval. The text here also accepts rows whose
                // SD.TargetDestination is set and whose SD.TargetMedia equals this media's integer
                // value or is null.
                DestinationMediaCondition[] dynamicFields = GetDynamicDestinationFields(media);
                string[] dynamicConditions = new string[dynamicFields.Length];
                for (int i = 0; i < dynamicConditions.Length; i++)
                {
                    dynamicConditions[i] = string.Format("(CD.[{0}]=@dyn{1} and CD.[{2}] is not null)", dynamicFields[i].MediaField, i, dynamicFields[i].DestinationField);
                    m_DialiableNowCountCmd.Parameters.Add(new SqlParameter("@dyn" + i.ToString(), media));
                }

                // Generates the media data occurred on the media of the media dialable count retrieval's command.

                if (dynamicConditions.Length > 0)
                    m_DialiableNowCountCmd.CommandText = string.Format("{0} and ({1}{2} or (SD.TargetDestination is not null and (SD.TargetMedia={4} or SD.TargetMedia is null) ) ) {3}", m_BaseRetrievalCommandRequest, staticConditions.Length > 0 ? string.Join(" or ", staticConditions) + " or " : string.Empty, string.Join(" or ", dynamicConditions), m_BaseRetrievalCommandRequestSuffix, (int)media);
                else
                {
                    // With static fields but no dynamic ones, the static conditions are OR'ed with
                    // the target-destination test. With neither kind, only the base request and
                    // suffix are joined: the {1} argument is passed but not used by the format.
                    if (staticConditions.Length > 0)
                        m_DialiableNowCountCmd.CommandText = string.Format("{0} and ({1} or (SD.TargetDestination is not null and (SD.TargetMedia={3} or SD.TargetMedia is null))) {2}", m_BaseRetrievalCommandRequest, string.Join(" or ", staticConditions), m_BaseRetrievalCommandRequestSuffix, (int)media);
                    else
                        m_DialiableNowCountCmd.CommandText = string.Format("{0} {2}", m_BaseRetrievalCommandRequest, string.Join(" or ", staticConditions), m_BaseRetrievalCommandRequestSuffix);
                }
            }

            // Turns the row query into a count. Everything before the first " from" is replaced by
            // "select count(*) ". The built text must contain " from" with a leading space,
            // matched case-sensitively, or Substring throws on the -1 index. For example, "select
            // CD.Id, CD.Name from Contacts CD where X ORDER BY Y" becomes "select count(*)  from
            // Contacts CD where X ORDER BY Y".
            m_DialiableNowCountCmd.CommandText = "select count(*) " + m_DialiableNowCountCmd.CommandText.Substring(m_DialiableNowCountCmd.CommandText.IndexOf(" from"));
            // The text is then cut at the first "ORDER BY", so the example ends as "select
            // count(*)  from Contacts CD where X ". "ORDER BY" must appear in upper case, or
            // Substring throws.
            m_DialiableNowCountCmd.CommandText = m_DialiableNowCountCmd.CommandText.Substring(0, m_DialiableNowCountCmd.CommandText.IndexOf("ORDER BY"));

            // Clear and prepares the command for DalialableCount
            // This command returns the count of dialable data on next hour.
            m_DialiableNextHourCountCmd.Parameters.Clear();
             // The second command repeats every step above. Only its @now differs, which is
             // shifted one hour ahead so the same filters count rows that become dialable by then.
             p = new SqlParameter("@currentActivity", currentActivity);
            p.SqlDbType = SqlDbType.Char;
            p.Size = 32;
            m_DialiableNextHourCountCmd.Parameters.Add(p);
            // AddHours(1) is applied to the local clock. Server-side getdate() values that the
            // base request may use are not shifted.
            m_DialiableNextHourCountCmd.Parameters.Add(new SqlParameter("@now", DateTime.Now.AddHours(1)));
            if (MediaType.None == media)
            {
                m_DialiableNextHourCountCmd.CommandText = string.Format("{0} {1}", m_BaseRetrievalCommandRequest, m_BaseRetrievalCommandRequestSuffix);
                // Adds the remaining parameters for the 'non media dialable count retrieval' case.
                for (int i = 0; i < m_filterParams.Count; i++)
                    m_DialiableNextHourCountCmd.Parameters.Add(new SqlParameter(m_filterParams[i].ParameterName, m_filterParams[i].Value));
            }
            else
            {
                // Adds the remaining parameters for the 'media dialable count retrieval' case.
                for (int i = 0; i < m_filterParams.Count; i++)
                    m_DialiableNextHourCountCmd.Parameters.Add(new SqlParameter(m_filterParams[i].ParameterName, m_filterParams[i].Value));

                // Gets the information on the filters for media data
                string[] staticFields = GetStaticDestinationFields(media);
                string[] staticConditions = new string[staticFields.Length];
                for (int i = 0; i < staticConditions.Length; i++)
                {
                    staticConditions[i] = string.Format("CD.[{0}] is not null", staticFields[i]);
                }
                DestinationMediaCondition[] dynamicFields = GetDynamicDestinationFields(media);
                string[] dynamicConditions = new string[dynamicFields.Length];
                for (int i = 0; i < dynamicConditions.Length; i++)
                {
                    dynamicConditions[i] = string.Format("(CD.[{0}]=@dyn{1} and CD.[{2}] is not null)", dynamicFields[i].MediaField, i, dynamicFields[i].DestinationField);
                    m_DialiableNextHourCountCmd.Parameters.Add(new SqlParameter("@dyn" + i.ToString(), media));
                }

                // Generates the media data occurred on the media of the media dialable count retrieval's command.

                if (dynamicConditions.Length > 0)
                    m_DialiableNextHourCountCmd.CommandText = string.Format("{0} and ({1}{2} or (SD.TargetDestination is not null and (SD.TargetMedia={4} or SD.TargetMedia is null) ) ) {3}", m_BaseRetrievalCommandRequest, staticConditions.Length > 0 ? string.Join(" or ", staticConditions) + " or " : string.Empty, string.Join(" or ", dynamicConditions), m_BaseRetrievalCommandRequestSuffix, (int)media);
                else
                {
                    if (staticConditions.Length > 0)
                        m_DialiableNextHourCountCmd.CommandText = string.Format("{0} and ({1} or (SD.TargetDestination is not null and (SD.TargetMedia={3} or SD.TargetMedia is null))) {2}", m_BaseRetrievalCommandRequest, string.Join(" or ", staticConditions), m_BaseRetrievalCommandRequestSuffix, (int)media);
                    else
                        m_DialiableNextHourCountCmd.CommandText = string.Format("{0} {2}", m_BaseRetrievalCommandRequest, string.Join(" or ", staticConditions), m_BaseRetrievalCommandRequestSuffix);
                }
            }

            // The same " from" and "ORDER BY" preconditions apply here, because the next-hour text
            // comes from the same base request and suffix.
            m_DialiableNextHourCountCmd.CommandText = "select count(*) " + m_DialiableNextHourCountCmd.CommandText.Substring(m_DialiableNextHourCountCmd.CommandText.IndexOf(" from"));
            m_DialiableNextHourCountCmd.CommandText = m_DialiableNextHourCountCmd.CommandText.Substring(0, m_DialiableNextHourCountCmd.CommandText.IndexOf("ORDER BY"));
        }
    }
}
