/*
 * Builds, as SQL text, the sort clauses, WHERE conditions, lock and unlock updates, routine names
 * and statistics query that the contacts provider stores in its m_Base… and request fields.
 * SystemSortOrder turns each system sort part into an SD column, an appointment-database function
 * call or an aggregate over per-quota progress expressions, and registers @sortquota parameters in
 * m_filterParams along the way. The main retrieval initializers append conditions on dialing mode,
 * current activity, campaign state, dial window and attempts to a caller-supplied SELECT text,
 * then store an ORDER BY suffix that puts the system sort ahead of the campaign sort.
 * InitializeGetSystemDataInformation assembles count subqueries through a two-pass string.Format,
 * so one set of templates can read either the joined contact data or the system table alone.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

using ZalriRex.Admin;
using ZalriRex.Admin.Security;
using ZalriRex.Admin.ModuleHandling;
using static ZalriRex.Admin.DataFieldsConfiguration;
using static ZalriRex.Admin.DataFilter;
using ZalriRex.Admin.Quotas;

namespace ZalriRex.Dialer
{
    public partial class SqlContactsProvider : BaseDBContactsDataSource8
    {
        /// <summary>
        /// Turns m_UserSortOrder into a comma-separated list of CD columns with their direction,
        /// without the ORDER BY keyword. For parts Name ascending and Age descending it returns
        /// "CD.[Name] asc,CD.[Age] desc". A null or empty sort order yields an empty string, so an
        /// empty result means there is no user ordering. Field names are bracketed but otherwise
        /// inserted exactly as given.
        /// </summary>
        private string BaseSortOrder()
        {
            if (m_UserSortOrder != null && m_UserSortOrder.Parts.Count > 0)
            {
                List<string> sorter = new List<string>();
                for (int i = 0; i < m_UserSortOrder.Parts.Count; i++)
                {
                    if (m_UserSortOrder.Parts[i].Ascending)
                    {
                        sorter.Add(string.Format("CD.[{0}] asc", m_UserSortOrder.Parts[i].FieldName));
                    }
                    else
                    {
                        sorter.Add(string.Format("CD.[{0}] desc", m_UserSortOrder.Parts[i].FieldName));
                    }
                }
                if (sorter.Count > 0)
                    return string.Join(",", sorter.ToArray());
            }
            return string.Empty;
        }
        private string SystemSortOrder()
        {
            if (m_SystemSortOrder != null && m_SystemSortOrder.Parts.Count > 0)
            {
                List<string> sorter = new List<string>();
                for (int i = 0; i < m_SystemSortOrder.Parts.Count; i++)
                {
                    if (m_SystemSortOrder.Parts[i].AppointmentFunction)
                    {
                        // Appointment parts produce, for context Appts, function NextSlot and area
                        // column Area, "[Appts].dbo.NextSlot(CD.[Area]) asc". When either the
                        // context or the area field is empty, the part is dropped without leaving
                        // a placeholder, and the remaining terms keep their relative order.
                        if (!string.IsNullOrEmpty(m_AppointmentsContext) && !string.IsNullOrEmpty(m_FieldAppointmentArea))
                        {
                            if (m_SystemSortOrder.Parts[i].Ascending)
                            {
                                sorter.Add(string.Format("[{0}].dbo.{1}(CD.[{2}]) asc", m_AppointmentsContext, m_SystemSortOrder.Parts[i].FieldName, m_FieldAppointmentArea));
                            }
                            else
                            {
                                sorter.Add(string.Format("[{0}].dbo.{1}(CD.[{2}]) desc", m_AppointmentsContext, m_SystemSortOrder.Parts[i].FieldName, m_FieldAppointmentArea));
                            }
                        }
                    }
                    else if (QuotaCombinationHelper.IsValid(m_SystemSortOrder.Parts[i].FieldName))
                    {
                        // A field name that QuotaCombinationHelper accepts sorts by quota progress
                        // rather than by a column. The switch sets three flags: filterIncludesZero
                        // chooses MAX over MIN when reducing the per-quota values, while calc100
                        // and invertedResult choose among four value shapes and fallbacks. A
                        // combination not listed leaves all three false, which behaves exactly
                        // like HIGHERMIN_0_MAX.
                        bool filterIncludesZero = false;
                        bool invertedResult = false;
                        bool calc100 = false;
                        switch (QuotaCombinationHelper.GetCombination(m_SystemSortOrder.Parts[i].FieldName))
                        {
                            case QuotaCombination.HIGHER_100_MAX:
                                filterIncludesZero = true;
                                calc100 = true;
                                invertedResult = false;
                                break;
                            case QuotaCombination.HIGHER_0_MAX:
                                filterIncludesZero = true;
                                calc100 = false;
                                invertedResult = false;
                                break;
                            case QuotaCombination.LOWER_100_MAX:
                                filterIncludesZero = true;
                                calc100 = true;
                                invertedResult = true;
                                break;
                            case QuotaCombination.LOWER_0_MAX:
                                filterIncludesZero = true;
                                calc100 = false;
                                invertedResult = true;
                                break;
                            case QuotaCombination.HIGHERMIN_100_MAX:
                                filterIncludesZero = false;
                                calc100 = true;
                                invertedResult = false;
                                break;
                            case QuotaCombination.HIGHERMIN_0_MAX:
                                filterIncludesZero = false;
                                calc100 = false;
                                invertedResult = false;
                                break;
                            case QuotaCombination.LOWERMIN_100_MAX:
                                filterIncludesZero = false;
                                calc100 = true;
                                invertedResult = true;
                                break;
                            case QuotaCombination.LOWERMIN_0_MAX:
                                filterIncludesZero = false;
                                calc100 = false;
                                invertedResult = true;
                                break;
                            default:
                                break;
                        }

                        // Collects one entry for each field in m_OtherMeaningFulFields whose type
                        // value equals DBTypes.SqlQuota; all other fields are ignored. Each entry
                        // is wrapped in its own parentheses, so joining the entries with commas
                        // forms a VALUES list of one-column rows.
                        List<string> totalValues = new List<string>();
                        SqlParameter acumParam = null;
                        for (int j = 0; j < m_OtherMeaningFulFields.Count; j++)
                        {
                            if (m_OtherMeaningFulFields.Values[j] == (int)(DBTypes.SqlQuota))
                            {
                                // The parameter name comes from the field key, so key 7 gives
                                // @sortquota7. An existing parameter with that exact name is
                                // reused, which means repeated quota sort parts or repeated builds
                                // add no duplicate names to m_filterParams.
                                string strQuotParamName = string.Format("@sortquota{0}", m_OtherMeaningFulFields.Keys[j]);
                                acumParam = m_filterParams.FirstOrDefault<SqlParameter>(p => p.ParameterName.Equals(strQuotParamName));
                                if (acumParam == null)
                                {
                                    // The new parameter receives the field key as CreateParam's
                                    // third argument. In every lookup below, this parameter's name
                                    // is what gets compared against QuotaId.
                                    acumParam = CreateParam(strQuotParamName, DBTypes.SqlGordo, m_OtherMeaningFulFields.Keys[j]);
                                    m_filterParams.Add(acumParam);
                                }

                                // calcPercent is a SQL expression for one contact's progress on
                                // this quota, evaluated per CD row. In each CASE form below, a
                                // field value of 0 yields NULL, so that contact adds nothing to
                                // the later MIN or MAX.
                                string calcPercent = null;
                                // With a positive granularity, progress is read per time sequence.
                                // Otherwise only the overall row with Sequence -1 is consulted.
                                if (m_QuotasGranularity > 0)
                                {
                                    if (m_QuotasTimeRelatedFieldIsNow && m_QuotasMinimumDelay > 0)
                                    {
                                        // When the time-related field is now and a minimum delay
                                        // is set, every contact gets the constant 100. The quota
                                        // then contributes the same value to every row.
                                        calcPercent = "(100)";
                                    }
                                    else if(m_QuotasTimeRelatedFieldIsNow)
                                    {
                                        // Reads the RelativeProgress row whose Sequence equals
                                        // dbo.GetTimeSequence of the time-related field and the
                                        // granularity. A NULL field considers only rows with
                                        // progress of 100 or more and falls back to 99. Any other
                                        // non-zero value takes the row's progress, or 0 when no
                                        // row matches.
                                        calcPercent = string.Format(@"(CASE WHEN CD.[{0}]=0 THEN 
                                                                                CAST(null as int) 
                                                                            WHEN CD.[{0}] is null then 
                                                                                    COALESCE((SELECT RelativeProgress FROM {1} WHERE QuotaId = {2} and 100 <= RelativeProgress and dbo.GetTimeSequence({3}, {4}) = Sequence), 99)
                                                                            ELSE 
                                                                                    COALESCE((SELECT RelativeProgress FROM {1} WHERE QuotaId = {2} and dbo.GetTimeSequence({3}, {4}) = Sequence), 0) 
                                                                            END)",
                                            m_OtherMeaningFulFields.Keys[j],
                                            m_QuotasTable,
                                            acumParam.ParameterName,
                                            m_QuotasTimerelatedField,
                                            m_QuotasGranularity);
                                    }
                                    else
                                    {
                                        // Blends the quota's average progress, from the
                                        // dbo.AvgProgress function named after the quota table
                                        // over @now, @minDate and @maxDate, with stored progress
                                        // by halving their sum. An average of 100 or more is used
                                        // unchanged, except for a NULL field with a time value,
                                        // which always averages with stored progress of at least
                                        // 100, or with 99. Non-zero field with a time value:
                                        // average 60 and progress 40 give 50. Without a time
                                        // value, missing progress counts as 0, giving 30. A NULL
                                        // field with no time value and average 80 gives (99+80)/2
                                        // = 89.5.
                                        calcPercent = string.Format(@"(CASE WHEN CD.[{0}]=0 THEN 
                                                                                CAST(null as int) 
                                                                            WHEN CD.[{0}] is null then 
                                                                                CASE WHEN {3} is null THEN
                                                                                    CASE WHEN dbo.AvgProgress{1}({2},@now, @minDate, @maxDate, {4}) >= 100 THEN 
                                                                                        dbo.AvgProgress{1}({2},@now, @minDate, @maxDate, {4}) 
                                                                                    ELSE 
                                                                                        (99.0 + dbo.AvgProgress{1}({2},@now, @minDate, @maxDate, {4})) / 2.0
                                                                                    END
                                                                                ELSE
                                                                                    (dbo.AvgProgress{1}({2},@now, @minDate, @maxDate, {4}) + COALESCE((SELECT RelativeProgress FROM {1} WHERE QuotaId = {2} and 100 <= RelativeProgress and dbo.GetTimeSequence({3}, {4}) = Sequence), 99) ) /2.0
                                                                                END
                                                                            ELSE 
                                                                                CASE WHEN {3} is null THEN
                                                                                    CASE WHEN dbo.AvgProgress{1}({2},@now, @minDate, @maxDate, {4}) >= 100 THEN 
                                                                                        dbo.AvgProgress{1}({2},@now, @minDate, @maxDate, {4}) 
                                                                                    ELSE 
                                                                                        (0.0 + dbo.AvgProgress{1}({2},@now, @minDate, @maxDate, {4})) / 2.0
                                                                                    END
                                                                                ELSE
                                                                                    CASE WHEN dbo.AvgProgress{1}({2},@now, @minDate, @maxDate, {4}) >= 100 THEN 
                                                                                        dbo.AvgProgress{1}({2},@now, @minDate, @maxDate, {4}) 
                                                                                    ELSE 
                                                                                        (dbo.AvgProgress{1}({2},@now, @minDate, @maxDate, {4}) + COALESCE((SELECT RelativeProgress FROM {1} WHERE QuotaId = {2} and dbo.GetTimeSequence({3}, {4}) = Sequence), 0) ) / 2.0
                                                                                    END
                                                                                END                                           
                                                                            END)",
                                        m_OtherMeaningFulFields.Keys[j],
                                        m_QuotasTable,
                                        acumParam.ParameterName,
                                        m_QuotasTimerelatedField,
                                        m_QuotasGranularity);
                                    }
                                }
                                else
                                {
                                    // Without granularity, only the quota's Sequence -1 row is
                                    // used. A NULL field takes progress of 100 or more, otherwise
                                    // 99; any other non-zero value takes the stored progress,
                                    // otherwise 0.
                                    calcPercent = string.Format(@"(CASE WHEN CD.[{0}]=0 THEN 
                                                                            CAST(null as int) 
                                                                        WHEN CD.[{0}] is null then 
                                                                            COALESCE((SELECT RelativeProgress FROM {1} WHERE QuotaId = {2} and 100 <= RelativeProgress and Sequence=-1), 99)
                                                                        ELSE 
                                                                            COALESCE((SELECT RelativeProgress FROM {1} WHERE QuotaId = {2} and Sequence=-1), 0)
                                                                        END)",
                                        m_OtherMeaningFulFields.Keys[j],
                                        m_QuotasTable,
                                        acumParam.ParameterName);
                                }

                                // Shapes the per-quota value before it joins the VALUES list.
                                // Inverted with calc100 keeps the percentage, and inverted without
                                // calc100 uses 100 minus it. Non-inverted multiplies the quota's
                                // overall Target (Sequence -1) by the percentage or by 100 minus
                                // it. With Target 200 and progress 30, the non-inverted values are
                                // 6000 and 14000, and the inverted ones are 30 and 70.
                                if (invertedResult)
                                {
                                    if (calc100)
                                        totalValues.Add(calcPercent);
                                    else
                                        totalValues.Add(string.Format("(100-{0})", calcPercent));
                                }
                                else
                                {
                                    if (calc100)
                                        totalValues.Add(string.Format("((SELECT Target from {1} where QuotaId = {2} and Sequence = -1)*({0}))", calcPercent, m_QuotasTable, acumParam.ParameterName));
                                    else
                                        totalValues.Add(string.Format("((SELECT Target from {1} where QuotaId = {2} and Sequence = -1)*(100-{0}))", calcPercent, m_QuotasTable, acumParam.ParameterName));
                                }
                            }
                        }

                        // Reduces the collected rows with MAX when filterIncludesZero is set and
                        // with MIN otherwise; MIN and MAX ignore NULL rows. COALESCE supplies the
                        // result when every row is NULL: 100 for inverted calc100, max(target)
                        // from the Quotas table for non-inverted calc100, and 0 in the two other
                        // cases. For values 30 and NULL under MIN, the sort key is 30.
                        if (invertedResult)
                        {
                            if (calc100)
                            {
                                sorter.Add(string.Format("(SELECT COALESCE({0}(V), 100) FROM (VALUES {2}) AS B(v)) {3}", 
                                    filterIncludesZero ? "MAX" : "MIN", 
                                    filterIncludesZero ? Int32.MaxValue : Int32.MinValue,
                                    string.Join(",", totalValues), 
                                    m_SystemSortOrder.Parts[i].Ascending ? "ASC" : "DESC"));
                            }
                            else
                            {
                                sorter.Add(string.Format("(SELECT COALESCE({0}(V), 0) FROM (VALUES {2}) AS B(v)) {3}", 
                                    filterIncludesZero ? "MAX" : "MIN", 
                                    filterIncludesZero ? Int32.MaxValue : Int32.MinValue, 
                                    string.Join(",", totalValues), 
                                    m_SystemSortOrder.Parts[i].Ascending ? "ASC" : "DESC"));
                            }
                        }
                        else
                        {
                            if (calc100)
                            {
                                sorter.Add(string.Format("(SELECT COALESCE({0}(V), (select max(target) from Quotas)) FROM (VALUES {2}) AS B(v)) {3}", 
                                    filterIncludesZero ? "MAX" : "MIN", 
                                    filterIncludesZero ? Int32.MaxValue : Int32.MinValue, 
                                    string.Join(",", totalValues), 
                                    m_SystemSortOrder.Parts[i].Ascending ? "ASC" : "DESC"));
                            }
                            else
                            {
                                sorter.Add(string.Format("(SELECT COALESCE({0}(V), 0) FROM (VALUES {2}) AS B(v)) {3}", 
                                    filterIncludesZero ? "MAX" : "MIN", 
                                    filterIncludesZero ? Int32.MaxValue : Int32.MinValue,
                                    string.Join(",", totalValues), 
                                    m_SystemSortOrder.Parts[i].Ascending ? "ASC" : "DESC"));
                            }
                        }
                    }
                    else
                    {
                        // Any other field sorts by the SD column with that name, for example
                        // "SD.[Priority] desc".
                        if (m_SystemSortOrder.Parts[i].Ascending)
                        {
                            sorter.Add(string.Format("SD.[{0}] asc", m_SystemSortOrder.Parts[i].FieldName));
                        }
                        else
                        {
                            sorter.Add(string.Format("SD.[{0}] desc", m_SystemSortOrder.Parts[i].FieldName));
                        }
                    }
                }
                // Appointment parts can be dropped, so the list may be empty even when parts
                // exist. The initializers below treat an empty string as meaning no system
                // ordering.
                if (sorter.Count > 0)
                    return string.Join(",", sorter.ToArray());
            }

            return string.Empty;
        }
        private void InitializeRetrievalById(string selectPart)
        {
            m_BaseRetrievalByIdCommandRequest = string.Format("{0} WHERE SD.Internal__Id__=@id",
                selectPart);
        }
        private void InitializeRetrievalByCustomerId(string selectPart)
        {
            m_BaseRetrievalByCustomerIdCommandRequest = string.Format("{0} WHERE SD.Internal__Id__=@id or CD.[{1}]=@custId",
                selectPart,
                m_FieldCustomerId);
        }
        /// <summary>
        /// Builds the standard retrieval command. baseIntermediateRetrieval must already end inside
        /// a WHERE clause, because everything here is added with AND. Rows qualify when their
        /// dialing mode is neither automatic nor CPD, they pass the activity filter, they are
        /// neither processed nor excluded, they are ready to dial or preparing without a handler,
        /// and they have attempts left. campSort must be a bare comma list, since ORDER BY is added
        /// here.
        /// </summary>
        private void InitializeRetrieval(string baseIntermediateRetrieval, string campSort)
        {
            // The explicit is-null test keeps rows that have no override. In SQL a comparison with
            // NULL is unknown, so the two inequalities alone would drop those rows; the state and
            // Excluded tests below use the same pattern.
            string baseConditions = string.Format("((SD.DialingModeOverride <> {0} AND SD.DialingModeOverride <> {1}) OR SD.DialingModeOverride is null)",
                    (int)enDialingMode.AutomaticDialingMode,
                    (int)enDialingMode.CPDDialingMode);
            string currentActivityCondition = null;
            // With no activity filter parts, a row matches when its activity equals the caller's
            // @currentActivity or when it has no activity yet.
            if (m_CurrentActivityFilter == null || m_CurrentActivityFilter.Parts.Count == 0)
            {
                currentActivityCondition = " AND (SD.CurrentActivity=@currentActivity or SD.CurrentActivity is null)";
            }
            else
            {
                // Each recognised operator adds one alternative, and the alternatives are ORed;
                // operators not handled here add nothing. OP_NULL plus OP_EQUAL "Sales" give " AND
                // (SD.CurrentActivity is null OR SD.CurrentActivity = 'Sales')". The
                // first-character tests use substring equality, so '_' is compared literally
                // rather than as a LIKE wildcard.
                List<string> curactConditions = new List<string>();
                for (int i = 0; i < m_CurrentActivityFilter.Parts.Count; i++)
                {
                    if (m_CurrentActivityFilter.Parts[i].Operator == OperatorsHelper.OperatorType.OP_NULL)
                    {
                        curactConditions.Add("SD.CurrentActivity is null");
                    }
                    else if (m_CurrentActivityFilter.Parts[i].Operator == OperatorsHelper.OperatorType.OP_DEFAULT)
                    {
                        curactConditions.Add("SD.CurrentActivity=@currentActivity");
                    }
                    else if (m_CurrentActivityFilter.Parts[i].Operator == OperatorsHelper.OperatorType.OP_NOT_BEGIN_WITH)
                    {
                        curactConditions.Add("substring(SD.CurrentActivity,1,1) <> '_'");
                    }
                    else if (m_CurrentActivityFilter.Parts[i].Operator == OperatorsHelper.OperatorType.OP_BEGINS_WITH)
                    {
                        curactConditions.Add("substring(SD.CurrentActivity,1,1) = '_'");
                    }
                    else if (m_CurrentActivityFilter.Parts[i].Operator == OperatorsHelper.OperatorType.OP_EQUAL)
                    {
                        // Single quotes in the operand are doubled so the value stays inside its
                        // literal; O'Neil becomes 'O''Neil'. A null operand is compared as the
                        // empty string.
                        curactConditions.Add(string.Format("SD.CurrentActivity = '{0}'", (m_CurrentActivityFilter.Parts[i].Operand ?? string.Empty).Replace("'", "''")));
                    }

                }
                currentActivityCondition = " AND (" + string.Join(" OR ", curactConditions.ToArray()) + ")";
            }

            string conditionsContactProcessed = string.Format("( (SD.State<>{0} OR SD.State is null) AND (SD.Excluded=0 OR SD.Excluded is null) )",
                (int)enCampaignState.CS_PROCESSED);

            // Ready to dial means any state other than CS_PROCESSING, or none, together with
            // either no start date or a start date before @now.
            string conditionsWeWillDial = string.Format("( (SD.State<>{0} OR SD.State is null) AND (SD.DialStartDate is null OR SD.DialStartDate<@now ))",
                (int)enCampaignState.CS_PROCESSING);

            // Preparing means the CS_PROCESSING state, @now strictly inside the
            // DialStartDate–DialEndDate window, and no TargetHandler assigned yet.
            string conditionsWeArePreparing = string.Format("( SD.State={0} AND SD.DialStartDate<@now AND SD.DialEndDate>@now AND SD.TargetHandler is null )",
                (int)enCampaignState.CS_PROCESSING);

            // A null or negative MaxDialAttempts means no limit. Otherwise TotalDialed must stay
            // below the maximum, so a maximum of 3 admits rows with 0, 1 or 2 dials.
            string conditionsMaxAttempts = "( SD.MaxDialAttempts is null OR SD.MaxDialAttempts<0 OR SD.MaxDialAttempts>SD.TotalDialed )";
            string systemSorter = SystemSortOrder();
            // System ordering comes first and campaign ordering breaks ties. System "SD.[Priority]
            // desc" with campaign "CD.[Name] asc" gives "ORDER BY SD.[Priority] desc, CD.[Name]
            // asc". When both are empty, the suffix field is not assigned and keeps its earlier
            // value.
            if (string.IsNullOrEmpty(systemSorter))
            {
                if (!string.IsNullOrEmpty(campSort))
                {
                    m_BaseRetrievalCommandRequestSuffix = string.Format("ORDER BY {0}", campSort);
                }
            }
            else
            {
                if (string.IsNullOrEmpty(campSort))
                {
                    m_BaseRetrievalCommandRequestSuffix = string.Format("ORDER BY {0}", systemSorter);
                }
                else
                {
                    m_BaseRetrievalCommandRequestSuffix = string.Format("ORDER BY {0}, {1}", systemSorter, campSort);
                }
            }
            // {2} already starts with " AND", which is why it follows {1} after only a space. The
            // ready-to-dial and preparing states share one pair of parentheses, so either one
            // admits a row.
            m_BaseRetrievalCommandRequest = string.Format("{0} AND {1} {2} AND {3} AND ( {4} OR {5}) AND {6} ",
                baseIntermediateRetrieval,
                baseConditions,
                currentActivityCondition, //Activities filter
                conditionsContactProcessed, //Statistic conditions
                conditionsWeWillDial, //Standard operation 1
                conditionsWeArePreparing, //Standard operation 2
                conditionsMaxAttempts
                );
        }
        /// <summary>
        /// Mirrors InitializeRetrieval for the progressive request and suffix fields. The only
        /// difference is the dialing-mode test, which here keeps only rows whose override is
        /// automatic or CPD. Because an equality with NULL is unknown, rows with no override are
        /// left out.
        /// </summary>
        private void InitializeProgressiveRetrieval(string baseIntermediateRetrieval, string campSort)
        {
            string baseConditions = string.Format("(SD.DialingModeOverride = {0} OR SD.DialingModeOverride = {1})",
                    (int)enDialingMode.AutomaticDialingMode,
                    (int)enDialingMode.CPDDialingMode);
            string currentActivityCondition = null;
            if (m_CurrentActivityFilter == null || m_CurrentActivityFilter.Parts.Count == 0)
            {
                currentActivityCondition = " AND (SD.CurrentActivity=@currentActivity or SD.CurrentActivity is null)";
            }
            else
            {
                List<string> curactConditions = new List<string>();
                for (int i = 0; i < m_CurrentActivityFilter.Parts.Count; i++)
                {
                    if (m_CurrentActivityFilter.Parts[i].Operator == OperatorsHelper.OperatorType.OP_NULL)
                    {
                        curactConditions.Add("SD.CurrentActivity is null");
                    }
                    else if (m_CurrentActivityFilter.Parts[i].Operator == OperatorsHelper.OperatorType.OP_DEFAULT)
                    {
                        curactConditions.Add("SD.CurrentActivity=@currentActivity");
                    }
                    else if (m_CurrentActivityFilter.Parts[i].Operator == OperatorsHelper.OperatorType.OP_NOT_BEGIN_WITH)
                    {
                        curactConditions.Add("substring(SD.CurrentActivity,1,1) <> '_'");
                    }
                    else if (m_CurrentActivityFilter.Parts[i].Operator == OperatorsHelper.OperatorType.OP_BEGINS_WITH)
                    {
                        curactConditions.Add("substring(SD.CurrentActivity,1,1) = '_'");
                    }
                    else if (m_CurrentActivityFilter.Parts[i].Operator == OperatorsHelper.OperatorType.OP_EQUAL)
                    {
                        curactConditions.Add(string.Format("SD.CurrentActivity = '{0}'", (m_CurrentActivityFilter.Parts[i].Operand ?? string.Empty).Replace("'", "''")));
                    }

                }
                currentActivityCondition = " AND (" + string.Join(" OR ", curactConditions.ToArray()) + ")";
            }

            string conditionsContactProcessed = string.Format("( (SD.State<>{0} OR SD.State is null) AND (SD.Excluded = 0 OR SD.Excluded is null) )",
                (int)enCampaignState.CS_PROCESSED);

            string conditionsWeWillDial = string.Format("( (SD.State<>{0} OR SD.State is null) AND (SD.DialStartDate is null OR SD.DialStartDate<@now ))",
                (int)enCampaignState.CS_PROCESSING);

            string conditionsWeArePreparing = string.Format("(SD.State={0} AND SD.DialStartDate<@now AND SD.DialEndDate>@now AND SD.TargetHandler is null)",
                (int)enCampaignState.CS_PROCESSING);

            string conditionsMaxAttempts = "( SD.MaxDialAttempts is null OR SD.MaxDialAttempts<0 OR SD.MaxDialAttempts>SD.TotalDialed )";
            string systemSorter = SystemSortOrder();
            if (string.IsNullOrEmpty(systemSorter))
            {
                if (!string.IsNullOrEmpty(campSort))
                {
                    m_BaseProgressiveRetrievalCommandRequestSuffix = string.Format("ORDER BY {0}", campSort);
                }
            }
            else
            {
                if (string.IsNullOrEmpty(campSort))
                {
                    m_BaseProgressiveRetrievalCommandRequestSuffix = string.Format("ORDER BY {0}", systemSorter);
                }
                else
                {
                    m_BaseProgressiveRetrievalCommandRequestSuffix = string.Format("ORDER BY {0}, {1}", systemSorter, campSort);
                }
            }

            m_BaseProgressiveRetrievalCommandRequest = string.Format("{0} AND {1} {2} AND {3} AND ( {4} OR {5} ) AND {6} ",
                    baseIntermediateRetrieval,
                    baseConditions,
                    currentActivityCondition, //Activities filter
                    conditionsContactProcessed, //Statistic conditions
                    conditionsWeWillDial, //Standard operation 1
                    conditionsWeArePreparing, //Standard operation 2
                    conditionsMaxAttempts
            );
        }
        private void InitializeNonTargetedCallbacksRetrieval(string baseIntermediateRetrieval, string campSort)
        {
            string baseConditions = string.Format("(@dialingModeOverrideNeeded=0 OR SD.DialingModeOverride = {0} OR SD.DialingModeOverride = {1})",
                    (int)enDialingMode.AutomaticDialingMode,
                    (int)enDialingMode.CPDDialingMode);
            string currentActivityCondition = null;
            if (m_CurrentActivityFilter == null || m_CurrentActivityFilter.Parts.Count == 0)
            {
                currentActivityCondition = " AND (SD.CurrentActivity=@currentActivity or SD.CurrentActivity is null)";
            }
            else
            {
                List<string> curactConditions = new List<string>();
                for (int i = 0; i < m_CurrentActivityFilter.Parts.Count; i++)
                {
                    if (m_CurrentActivityFilter.Parts[i].Operator == OperatorsHelper.OperatorType.OP_NULL)
                    {
                        curactConditions.Add("SD.CurrentActivity is null");
                    }
                    else if (m_CurrentActivityFilter.Parts[i].Operator == OperatorsHelper.OperatorType.OP_DEFAULT)
                    {
                        curactConditions.Add("SD.CurrentActivity=@currentActivity");
                    }
                    else if (m_CurrentActivityFilter.Parts[i].Operator == OperatorsHelper.OperatorType.OP_BEGINS_WITH)
                    {
                        curactConditions.Add("substring(SD.CurrentActivity,1,1) = '_'");
                    }
                    else if (m_CurrentActivityFilter.Parts[i].Operator == OperatorsHelper.OperatorType.OP_NOT_BEGIN_WITH)
                    {
                        curactConditions.Add("substring(SD.CurrentActivity,1,1) <> '_'");
                    }
                    else if (m_CurrentActivityFilter.Parts[i].Operator == OperatorsHelper.OperatorType.OP_EQUAL)
                    {
                        curactConditions.Add(string.Format("SD.CurrentActivity = '{0}'", (m_CurrentActivityFilter.Parts[i].Operand ?? string.Empty).Replace("'", "''")));
                    }

                }
                currentActivityCondition = " AND (" + string.Join(" OR ", curactConditions.ToArray()) + ")";
            }

            // The Excluded test sits inside the preparing condition because this command has no
            // separate processed/excluded condition.
            string conditionsWeArePreparing = string.Format("( ( SD.Excluded=0 OR SD.Excluded is null )AND SD.State={0} AND SD.DialStartDate<@now AND SD.DialEndDate>@now AND SD.TargetHandler is null)",
                (int)enCampaignState.CS_PROCESSING);

            string conditionsMaxAttempts = "( SD.MaxDialAttempts is null OR SD.MaxDialAttempts<0 OR SD.MaxDialAttempts>SD.TotalDialed )";
            // Uses the same ordering rule as the standard retrieval, but stores the result in the
            // non-targeted callbacks suffix field.
            string systemSorter = SystemSortOrder();
            if (string.IsNullOrEmpty(systemSorter))
            {
                if (!string.IsNullOrEmpty(campSort))
                {
                    m_BaseNonTargetedCallbacksRetrievalCommandRequestSuffix = string.Format("ORDER BY {0}", campSort);
                }
            }
            else
            {
                if (string.IsNullOrEmpty(campSort))
                {
                    m_BaseNonTargetedCallbacksRetrievalCommandRequestSuffix = string.Format("ORDER BY {0}", systemSorter);
                }
                else
                {
                    m_BaseNonTargetedCallbacksRetrievalCommandRequestSuffix = string.Format("ORDER BY {0}, {1}", systemSorter, campSort);
                }
            }

            m_BaseNonTargetedCallbacksRetrievalCommandRequest = string.Format("{0} AND {1} {2} AND {3} AND {4} ",
                baseIntermediateRetrieval,
                baseConditions,
                currentActivityCondition, //Activities filter
                conditionsWeArePreparing, //Standard operation 2
                conditionsMaxAttempts
                );
        }
        private void InitializeTargetedCallbackRetrieval(string baseIntermediateRetrieval, string campSort)
        {
        }
        /// <summary>
        /// Builds the command for callbacks that already have a TargetHandler. Unlike the other
        /// retrieval commands, WHERE is added here, so baseRetrieval must not contain one, and the
        /// activity condition is built without a leading AND. Rows must pass the activity filter,
        /// be neither processed nor excluded, and be processing within the dial window with a
        /// non-null TargetHandler. No dialing-mode or attempt-count test is applied.
        /// </summary>
        private void InitializeTargetedCallbacksRetrieval(string baseRetrieval, string campSort)
        {
            string currentActivityCondition = null;
            if (m_CurrentActivityFilter == null || m_CurrentActivityFilter.Parts.Count == 0)
            {
                currentActivityCondition = " (SD.CurrentActivity=@currentActivity or SD.CurrentActivity is null)";
            }
            else
            {
                List<string> curactConditions = new List<string>();
                for (int i = 0; i < m_CurrentActivityFilter.Parts.Count; i++)
                {
                    if (m_CurrentActivityFilter.Parts[i].Operator == OperatorsHelper.OperatorType.OP_NULL)
                    {
                        curactConditions.Add("SD.CurrentActivity is null");
                    }
                    else if (m_CurrentActivityFilter.Parts[i].Operator == OperatorsHelper.OperatorType.OP_DEFAULT)
                    {
                        curactConditions.Add("SD.CurrentActivity=@currentActivity");
                    }
                    else if (m_CurrentActivityFilter.Parts[i].Operator == OperatorsHelper.OperatorType.OP_NOT_BEGIN_WITH)
                    {
                        curactConditions.Add("substring(SD.CurrentActivity,1,1) <> '_'");
                    }
                    else if (m_CurrentActivityFilter.Parts[i].Operator == OperatorsHelper.OperatorType.OP_BEGINS_WITH)
                    {
                        curactConditions.Add("substring(SD.CurrentActivity,1,1) = '_'");
                    }
                    else if (m_CurrentActivityFilter.Parts[i].Operator == OperatorsHelper.OperatorType.OP_EQUAL)
                    {
                        curactConditions.Add(string.Format("SD.CurrentActivity = '{0}'", (m_CurrentActivityFilter.Parts[i].Operand ?? string.Empty).Replace("'", "''")));
                    }

                }
                // OP_DEFAULT plus OP_BEGINS_WITH give " (SD.CurrentActivity=@currentActivity OR
                // substring(SD.CurrentActivity,1,1) = '_')". The result is placed directly after
                // WHERE.
                currentActivityCondition = " (" + string.Join(" OR ", curactConditions.ToArray()) + ")";
            }

            string conditionsContactProcessed = string.Format("( (SD.State<>{0} OR SD.State is null) AND (SD.Excluded=0 OR SD.Excluded is null ))",
                (int)enCampaignState.CS_PROCESSED);

            string conditionsWeArePreparing = string.Format("(SD.State={0} AND SD.DialStartDate<@now AND SD.DialEndDate>@now AND SD.TargetHandler is not null)",
                (int)enCampaignState.CS_PROCESSING);

            // Uses the same ordering rule as the standard retrieval, but stores the result in the
            // targeted callbacks suffix field.
            string systemSorter = SystemSortOrder();
            if (string.IsNullOrEmpty(systemSorter))
            {
                if (!string.IsNullOrEmpty(campSort))
                {
                    m_BaseTargetedCallbacksRetrievalCommandRequestSuffix = string.Format("ORDER BY {0}", campSort);
                }
            }
            else
            {
                if (string.IsNullOrEmpty(campSort))
                {
                    m_BaseTargetedCallbacksRetrievalCommandRequestSuffix = string.Format("ORDER BY {0}", systemSorter);
                }
                else
                {
                    m_BaseTargetedCallbacksRetrievalCommandRequestSuffix = string.Format("ORDER BY {0}, {1}", systemSorter, campSort);
                }
            }


            m_BaseTargetedCallbacksRetrievalCommandRequest = string.Format("{0} WHERE {1} AND {2} AND {3} ",
                    baseRetrieval,
                    currentActivityCondition, //Activities filter
                    conditionsContactProcessed, //Statistic conditions
                    conditionsWeArePreparing //Standard operation 2
                    );
        }
        /// <summary>
        /// Within one UPDATE, the State on the right-hand side still reads the pre-update value, so
        /// PreviousState receives the old state while State becomes processed. The filter skips
        /// rows already at the processed value, so locking twice does not overwrite the saved
        /// PreviousState with the lock value. The command covers the whole table named by
        /// m_SystemDataTable.
        /// </summary>
        private void InitializeLockCommand()
        {
            /*
             * update [<System Data Table Name>] set State=14, [PreviousState]=State where (State<>14 or State is null);
             * 14=enCampaignState.CS_PROCESSED
             */
            m_BaseLockCommandRequest = string.Format("update [{0}] set State={1}, [PreviousState]=State where (State<>{1} or State is null)",
                m_SystemDataTable,
                (int)enCampaignState.CS_PROCESSED);
        }
        /// <summary>
        /// Restores from PreviousState only the rows currently in the processed state, so it
        /// depends on the lock command having saved that column first. A row whose state was NULL
        /// before locking returns to NULL.
        /// </summary>
        private void InitializeUnlockCommand()
        {
            /*
             * update [<System Data Table Name>] set State=[PreviousState] where State=14;
             * 14=enCampaignState.CS_PROCESSED
             */
            m_BaseUnlockCommandRequest = string.Format("update [{0}] set State=[PreviousState] where State={1}",
                m_SystemDataTable,
                (int)enCampaignState.CS_PROCESSED);
        }
        /// <summary>
        /// Each request name is a fixed prefix followed by m_CampaignId; campaign 12 gives
        /// InternalSetNewActivity12. m_CampaignId therefore has to be set before these names are
        /// built.
        /// </summary>
        private void InitializeSetNewActivity()
        {
            m_BaseSetNewActivityRequest = "InternalSetNewActivity" + m_CampaignId;
        }
        private void InitializeCallbackRequest()
        {
            m_BaseSetCallbackRequest = "InternalSetCallback" + m_CampaignId;
        }
        private void InitializeRetryAtRequest()
        {
            m_BaseSetRetryAtRequest = "InternalSetRetryAt" + m_CampaignId;
        }
        private void InitializeRetryNotBeforeRequest()
        {
            m_BaseSetRetryNotBeforeRequest = "InternalSetRetryNotBefore" + m_CampaignId;
        }
        /// <summary>
        /// Builds two names from the same campaign id: one for the plain do-not-retry request and
        /// one for its agent variant.
        /// </summary>
        private void InitializeDoNotRetryRequest()
        {
            m_BaseSetDoNotRetryRequest = "InternalSetDoNotRetry" + m_CampaignId;
            m_BaseSetDoNotRetryAgentRequest = "InternalSetDoNotRetryAgent" + m_CampaignId;
        }
        private void InitializeGetSystemDataInformation(string datasource, string filter)
        {

            // Callbacks in progress: processing, dial window not yet ended, not excluded and with
            // attempts left. No start-date test is made here.
            string conditionsWeArePreparing = string.Format("(SD.State={0} AND SD.DialEndDate>@now) AND (SD.Excluded = 0 OR SD.Excluded is null) AND ( SD.MaxDialAttempts is null OR SD.MaxDialAttempts<0 OR SD.MaxDialAttempts>SD.TotalDialed)",
                        (int)enCampaignState.CS_PROCESSING);

            // Still to be dialled: no state, a state that is neither processed nor processing, or
            // processing with the dial window still open. The same exclusion and attempt tests
            // apply.
            string conditionsWeWillDial = string.Format("(SD.State is null OR (SD.State<>{0} AND SD.State<>{1}) OR (SD.State={1} AND SD.DialEndDate>@now) ) AND (SD.Excluded = 0 OR SD.Excluded is null) AND ( SD.MaxDialAttempts is null OR SD.MaxDialAttempts<0 OR SD.MaxDialAttempts>SD.TotalDialed )",
                        (int)enCampaignState.CS_PROCESSED,
                        (int)enCampaignState.CS_PROCESSING);

            // Uses the same activity filter as the retrieval commands, but without a leading AND,
            // because here it is embedded inside larger expressions.
            string currentActivityCondition = null;
            if (m_CurrentActivityFilter == null || m_CurrentActivityFilter.Parts.Count == 0)
            {
                currentActivityCondition = "(SD.CurrentActivity=@currentActivity or SD.CurrentActivity is null)";
            }
            else
            {
                List<string> curactConditions = new List<string>();
                for (int i = 0; i < m_CurrentActivityFilter.Parts.Count; i++)
                {
                    if (m_CurrentActivityFilter.Parts[i].Operator == OperatorsHelper.OperatorType.OP_NULL)
                    {
                        curactConditions.Add("SD.CurrentActivity is null");
                    }
                    else if (m_CurrentActivityFilter.Parts[i].Operator == OperatorsHelper.OperatorType.OP_DEFAULT)
                    {
                        curactConditions.Add("SD.CurrentActivity=@currentActivity");
                    }
                    else if (m_CurrentActivityFilter.Parts[i].Operator == OperatorsHelper.OperatorType.OP_NOT_BEGIN_WITH)
                    {
                        curactConditions.Add("substring(SD.CurrentActivity,1,1) <> '_'");
                    }
                    else if (m_CurrentActivityFilter.Parts[i].Operator == OperatorsHelper.OperatorType.OP_BEGINS_WITH)
                    {
                        curactConditions.Add("substring(SD.CurrentActivity,1,1) = '_'");
                    }
                    else if (m_CurrentActivityFilter.Parts[i].Operator == OperatorsHelper.OperatorType.OP_EQUAL)
                    {
                        curactConditions.Add(string.Format("SD.CurrentActivity = '{0}'", (m_CurrentActivityFilter.Parts[i].Operand ?? string.Empty).Replace("'", "''")));
                    }

                }
                currentActivityCondition = "(" + string.Join(" OR ", curactConditions.ToArray()) + ")";
            }

            // Campaign-wide counts leave out rows whose activity starts with '_'. The agent
            // condition replaces that test with the activity filter.
            string conditionsNonTargetedCallback = string.Format("(SD.CurrentActivity is null OR substring(SD.CurrentActivity,1,1) <> '_') AND {0}",
                conditionsWeWillDial);
            string conditionsTargetedCallbackAgent = string.Format("{0} AND {1}",
                        currentActivityCondition,
                        conditionsWeWillDial);   

            // Passing "{0}" as the argument leaves a literal {0} in the template for the second
            // formatting pass at the end. Because the joined lists later serve as format strings,
            // the filter, activity operands and the quota table name must contain no braces, or
            // string.Format will read them as placeholders and throw.
            string totalRequest = string.Format("(select count(*) from {0}) as CampTotal",
                "{0}");

            string onlyDialableRequest = string.Format("(select count(*) from {0} where {1}) as CampToDial",
                "{0}",
                conditionsNonTargetedCallback);

            // Fresh contacts add two tests to the dialable ones: TotalDialed is 0 and State is not
            // 15.
            string onlyFreshRequest = string.Format("(select count(*) from {0} where SD.TotalDialed=0 AND SD.State<>15 AND ({1})) as CampFresh",
                "{0}",
                conditionsNonTargetedCallback);


            string onlyCallbacksRequest = string.Format("(select count(*) from {0} where (SD.CurrentActivity is null OR substring(SD.CurrentActivity,1,1) <> '_') AND {1}) as CampCallbaks",
                "{0}",
                conditionsWeArePreparing);

            // Source for the joined variant: CD aliases datasource and SD the system data table,
            // matched on the column named by m_FieldContactId. The nolock hints read without
            // taking shared locks, so the counts may include uncommitted changes.
            string datasourceRequestSuffix = string.Format(
                "{0} CD with (nolock) inner join {1} SD with (nolock) on CD.[{2}]=SD.Internal__Id__",
                datasource,
                m_SystemDataTable,
                m_FieldContactId);

            // Source for the system-only variant. Only SD columns exist here, and the filtered
            // agent counts appear only in the joined variant.
            string systemdataRequestSuffix = string.Format(
                "{0} SD with (nolock)",
                m_SystemDataTable);

            // Besides rows that pass the activity filter, the agent total also counts rows whose
            // activity starts with '_' and whose LastHandlerActivity equals @currentActivity.
            string totalAgentRequest = string.Format("(select count(*) from {0} where ({1}) OR ( substring(SD.CurrentActivity,1,1) = '_' and SD.LastHandlerActivity=@currentActivity )) as ActTotal",
                "{0}",
                currentActivityCondition);

            string onlyDialableAgentRequest = string.Format("(select count(*) from {0} where ({1})) as ActToDial",
                "{0}",
                conditionsTargetedCallbackAgent);

            string onlyFreshAgentRequest = string.Format("(select count(*) from {0} where SD.TotalDialed=0 AND SD.State<>15 AND ({1})) as ActFresh",
                "{0}",
                conditionsTargetedCallbackAgent);


            string onlyCallbacksAgentRequest = string.Format("(select count(*) from {0} where ({1} AND {2})) as ActCallbaks",
                "{0}",
                currentActivityCondition,
                conditionsWeArePreparing);

            // Formatted completely at once, so it holds no placeholder and passes through the
            // second pass unchanged. m_QuotasTable completes the function name, and the delays and
            // granularity are inlined as numbers.
            string avgProgressRequest = string.Format("(select dbo.AvgProgressGlobal{0}(@now,{1},{2},{3})) as AvgQuotaProgress",
                m_QuotasTable,
                m_QuotasMinimumDelay,
                m_QuotasMaximumDelay,
                m_QuotasGranularity);

            // The nine-column list is captured before the agent templates are replaced below. As a
            // result, the system-only variant always uses the unfiltered agent counts.
            string campNoFilter = string.Join(", ", totalRequest,
                 onlyDialableRequest,
                 onlyFreshRequest,
                 onlyCallbacksRequest,
                 totalAgentRequest,
                 onlyDialableAgentRequest,
                 onlyFreshAgentRequest,
                 onlyCallbacksAgentRequest,
                 avgProgressRequest);
            // Only the four agent counts take the filter, each time ANDed inside its own
            // parentheses. In the agent total, the filter applies only to the activity-filter
            // branch, not to the '_' handler branch.
            if (!string.IsNullOrEmpty(filter))
            {
                totalAgentRequest = string.Format("(select count(*) from {0} where (({1}) AND ({2})) OR ( substring(SD.CurrentActivity,1,1) = '_' and SD.LastHandlerActivity=@currentActivity )) as ActTotal",
                    "{0}",
                    currentActivityCondition,
                    filter);

                onlyDialableAgentRequest = string.Format("(select count(*) from {0} where ({1}) AND ({2})) as ActToDial",
                    "{0}",
                    conditionsTargetedCallbackAgent, 
                    filter);

                onlyFreshAgentRequest = string.Format("(select count(*) from {0} where SD.TotalDialed=0 AND SD.State<>15 AND ({1}) AND ({2})) as ActFresh",
                    "{0}",
                    conditionsTargetedCallbackAgent,
                    filter);


                onlyCallbacksAgentRequest = string.Format("(select count(*) from {0} where ({1} AND {2}) AND ({3})) as ActCallbaks",
                    "{0}",
                    currentActivityCondition,
                    conditionsWeArePreparing,
                    filter);
            }

            // With an empty filter this list has the same text as campNoFilter, and the two differ
            // only by the source placed into {0}.
            string campSomeFilter = string.Join(", ", totalRequest,
                 onlyDialableRequest,
                 onlyFreshRequest,
                 onlyCallbacksRequest,
                 totalAgentRequest,
                 onlyDialableAgentRequest,
                 onlyFreshAgentRequest,
                 onlyCallbacksAgentRequest,
                 avgProgressRequest);

            // object_id returns NULL when no object named datasource exists, and the statement
            // then counts from the system table alone. string.Format replaces every {0} in each
            // list with the chosen source, and datasource is used both inside quotes and as a
            // table source.
            m_GetSystemDataInformationRequest = string.Format(@" if object_id('{0}') is not null select {1} else select {2}",
                datasource,
                string.Format(campSomeFilter, datasourceRequestSuffix),
                string.Format(campNoFilter, systemdataRequestSuffix));
        }
    }
}
