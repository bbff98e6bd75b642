/*
 * Builds the WHERE-clause text that limits which contacts are retrieved, from the configured user
 * filter and system filter, and collects the SqlParameter objects that text refers to in
 * m_filterParams. User-filter parts test contact columns written as CD.[...] or quota-progress
 * expressions. System-filter parts test SD.[...] columns, functions in the appointments database,
 * or a MAX/MIN taken over formulas for every quota field. Operands that are not fields become
 * parameters named from the current size of m_filterParams, so the returned text only works
 * together with that list. The result is null when neither filter has parts; otherwise user and
 * system predicates are joined as (user) AND (system).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data.Common;
using static ZalriRex.Admin.DataFieldsConfiguration;
using DataFilter = ZalriRex.Admin.DataFilter;

namespace ZalriRex.Dialer
{
    public partial class SqlContactsProvider : BaseDBContactsDataSource8
    {
        /// <summary>
        /// Return the SQL query part of the filter construction reflecting the current configuration state
        /// </summary>
        private string BaseRetrievalFilterPart()
        {
            // param receives each operand parameter just before its name is written into the text.
            // param2 holds the quota-id parameter of the current aggregated user part and is
            // shared by all parts that name the same quota field.
            SqlParameter param, param2;

            // Stays null unless one of the two filters has parts; the final return passes that
            // null on as the sign that no filter clause applies.
            StringBuilder filterBuilder = null;
            // These two are added on every call, even when the method returns null, because the
            // AvgProgress calls inside the quota expressions read @minDate and @maxDate. They also
            // raise m_filterParams.Count, so every count-based name created later in this call is
            // at least 2.
            m_filterParams.Add(CreateParam("@minDate", DBTypes.Int, m_QuotasMinimumDelay));
            m_filterParams.Add(CreateParam("@maxDate", DBTypes.Int, m_QuotasMaximumDelay));

            // The user filter is optional. A null filter or one with no parts adds nothing and
            // leaves filterBuilder null for the system-filter step to create.
            if (m_UserFilter != null && m_UserFilter.Parts.Count > 0)
            {
                filterBuilder = new StringBuilder(512);
                // Each part appends its predicate followed by AND or OR, except the last part.
                // Parts are not grouped, so SQL's rule that AND binds tighter than OR applies to
                // the joined sequence. For example, A OR B AND C is read as A OR (B AND C).
                for (int i = 0; i < m_UserFilter.Parts.Count; i++)
                {
                    // Read once per part. True means Operand names a column rather than a value to
                    // bind, and the operand is then copied into the text instead of becoming a
                    // parameter.
                    bool boperandIsField = m_UserFilter.Parts[i].OperandIsField;

                    // A part with an aggregator filters on quota progress instead of the raw
                    // column. FieldName is then treated as a quota identifier: a SQL expression
                    // for its progress is built first and then wrapped according to the aggregator
                    // and operator.
                    if (m_UserFilter.Parts[i].Aggregator != DataFilter.Aggregator.None)
                    {
                        // The parameter name comes from the field name, so a part on a field named
                        // Q1 gets @quotaQ1, and every part on that field points at the same
                        // parameter.
                        string strQuotParamName = string.Format("@quota{0}", m_UserFilter.Parts[i].FieldName);

                        // Looks for a parameter already added under that name, so a second part on
                        // the same quota reuses it and the list never holds the same quota name
                        // twice.
                        param2 = m_filterParams.FirstOrDefault(p => p.ParameterName.Equals(strQuotParamName));
                        if (param2 == null)
                        {
                            // The parameter is bound as text, and its value is the field name
                            // itself. The subqueries below compare it with QuotaId in the quotas
                            // table.
                            param2 = CreateParam(strQuotParamName, DBTypes.Text, m_UserFilter.Parts[i].FieldName);
                            m_filterParams.Add(param2);
                        }

                        // Despite its name, this holds a SQL expression that gives a progress
                        // percentage or NULL, not a column name. Each aggregator case below wraps
                        // this expression.
                        string fieldName = null;

                        // A positive granularity picks the quota row whose Sequence equals
                        // dbo.GetTimeSequence of the time-related field and the granularity. Zero
                        // or less uses the overall row with Sequence -1.
                        if (m_QuotasGranularity > 0)
                        {
                            // When the time-related field is the current time and a minimum delay
                            // is set, progress is the constant 100. The contact's quota column
                            // then has no effect on this part.
                            if (m_QuotasTimeRelatedFieldIsNow && m_QuotasMinimumDelay > 0)
                            {
                                fieldName = "(100)";
                            }
                            else if (m_QuotasTimeRelatedFieldIsNow)
                            {
                                // The contact's quota column decides the value. A 0 makes the
                                // result NULL, so no comparison on it is true. A NULL takes the
                                // current sequence's RelativeProgress only if it is at least 100,
                                // and otherwise 99. Any other value takes that sequence's
                                // RelativeProgress, or 0 if there is no row. Example: a NULL
                                // column with no row at or above 100 gives 99, and a matching row
                                // of 120 gives 120.
                                fieldName = string.Format(@"(CASE WHEN CD.[{0}]=0 THEN 
                                                CAST(null as int) 
                                            WHEN CD.[{0}] is null then 
                                                    COALESCE((SELECT RelativeProgress FROM {1} WHERE QuotaId = {2} and 100 <= RelativeProgress and dbo.GetTimeSequence({3}, {4}) = Sequence), 99)
                                            ELSE 
                                                    COALESCE((SELECT RelativeProgress FROM {1} WHERE QuotaId = {2} and dbo.GetTimeSequence({3}, {4}) = Sequence), 0) 
                                            END)", 
                                m_UserFilter.Parts[i].FieldName, m_QuotasTable, param2.ParameterName, m_QuotasTimerelatedField, m_QuotasGranularity);
                            }
                            else
                            {
                                // Blends dbo.AvgProgress with the current sequence's progress. The
                                // function's name is the quotas table name appended to
                                // AvgProgress, and it is called with @now, @minDate, @maxDate and
                                // the granularity. An average of 100 or more is used as is, except
                                // for a NULL column with a non-NULL time field, which always
                                // averages. Example for a non-zero column with a time field set:
                                // average 40 and sequence progress 60 give (40 + 60) / 2.0 = 50.
                                // Average 110 gives 110. With no sequence row the result is 20.
                                fieldName =
                                string.Format(@"CASE WHEN CD.[{0}]=0 THEN 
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
                                        END",
                                            m_UserFilter.Parts[i].FieldName, m_QuotasTable, param2.ParameterName, m_QuotasTimerelatedField, m_QuotasGranularity);
                            }
                        }
                        else
                        {
                            // Without granularity, only the overall quota row with Sequence -1 is
                            // read, under the same rule. A 0 column gives NULL. A NULL column
                            // gives that row's RelativeProgress if it is at least 100, and
                            // otherwise 99. Any other value gives its RelativeProgress, or 0 if
                            // there is no row.
                            fieldName =
                            string.Format(@"CASE WHEN CD.[{0}]=0 THEN 
                                        CAST(null as int) 
                                    WHEN CD.[{0}] is null then 
                                        COALESCE((SELECT RelativeProgress FROM {1} WHERE QuotaId = {2} and 100 <= RelativeProgress and Sequence = -1), 99)
                                    ELSE 
                                        COALESCE((SELECT RelativeProgress FROM {1} WHERE QuotaId = {2} and Sequence=-1), 0)
                                    END",
                                            m_UserFilter.Parts[i].FieldName, m_QuotasTable, param2.ParameterName, m_QuotasTimerelatedField, m_QuotasGranularity);
                        }

                        // For aggregated parts, OperatorOr and OperatorAnd do not compare values.
                        // They turn the expression into a NULL test. OperatorOr keeps contacts
                        // whose expression is not NULL, which excludes, for example, contacts
                        // whose quota column holds 0.
                        if (m_UserFilter.Parts[i].Operator == DataFilter.OperatorsHelper.OperatorType.OperatorOr)
                        {
                            switch (m_UserFilter.Parts[i].Aggregator)
                            {
                                // Consequence multiplies progress by the quota's overall Target,
                                // read from the Sequence -1 row. Progress 30 and Target 200 give
                                // 6000, and a NULL in either factor makes the product NULL.
                                case DataFilter.Aggregator.Consequence:
                                    filterBuilder.AppendFormat("not {0}*(SELECT Target from {1} where QuotaId = {2} and Sequence = -1) is null ",
                                            fieldName, m_QuotasTable, param2.ParameterName);
                                    break;
                                // MinutesSum weights the remaining share instead of progress:
                                // progress 30 and Target 200 give (100 - 30) * 200 = 14000.
                                case DataFilter.Aggregator.MinutesSum:
                                    filterBuilder.AppendFormat("not (100-{0})*(SELECT Target from {1} where QuotaId = {2} and Sequence = -1) is null ",
                                            fieldName, m_QuotasTable, param2.ParameterName);
                                    break;
                                // Percent tests the progress expression alone, with no Target
                                // lookup. Its result is NULL only when the expression itself is
                                // NULL.
                                case DataFilter.Aggregator.Percent:
                                    filterBuilder.AppendFormat("not {0} is null ", fieldName);
                                    break;
                                // MinutesSum2 uses the remaining percentage without a Target
                                // factor; progress 30 becomes 70.
                                case DataFilter.Aggregator.MinutesSum2:
                                    filterBuilder.AppendFormat("not 100-{0} is null ", fieldName);
                                    break;
                            }
                        }
                        else if (m_UserFilter.Parts[i].Operator == DataFilter.OperatorsHelper.OperatorType.OperatorAnd)
                        {
                            // OperatorAnd writes the same four expressions without the leading
                            // not, so it keeps only contacts whose expression is NULL.
                            switch (m_UserFilter.Parts[i].Aggregator)
                            {
                                case DataFilter.Aggregator.Consequence:
                                    filterBuilder.AppendFormat("{0}*(SELECT Target from {1} where QuotaId = {2} and Sequence = -1) is null ",
                                            fieldName, m_QuotasTable, param2.ParameterName);
                                    break;
                                case DataFilter.Aggregator.MinutesSum:
                                    filterBuilder.AppendFormat("(100-{0})*(SELECT Target from {1} where QuotaId = {2} and Sequence = -1) is null ",
                                            fieldName, m_QuotasTable, param2.ParameterName);
                                    break;
                                case DataFilter.Aggregator.Percent:
                                    filterBuilder.AppendFormat("{0} is null ", fieldName);
                                    break;
                                case DataFilter.Aggregator.MinutesSum2:
                                    filterBuilder.AppendFormat("(100-{0}) is null ", fieldName);
                                    break;
                            }
                        }
                        else
                        {
                            // Maps the six comparison operators to their SQL symbols. Any other
                            // operator leaves strOperator null, and AppendFormat writes a null
                            // argument as an empty string.
                            string strOperator = null;
                            switch (m_UserFilter.Parts[i].Operator)
                            {
                                case DataFilter.OperatorsHelper.OperatorType.OperatorChecked:
                                    strOperator = @"=";
                                    break;
                                case DataFilter.OperatorsHelper.OperatorType.OperatorLess:
                                    strOperator = @"<";
                                    break;
                                case DataFilter.OperatorsHelper.OperatorType.OperatorLessEq:
                                    strOperator = @"<=";
                                    break;
                                case DataFilter.OperatorsHelper.OperatorType.OperatorNotEqual:
                                    strOperator = @"<>";
                                    break;
                                case DataFilter.OperatorsHelper.OperatorType.OperatorGreater:
                                    strOperator = @">";
                                    break;
                                case DataFilter.OperatorsHelper.OperatorType.OperatorGreaterEq:
                                    strOperator = @">=";
                                    break;
                            }

                            // Each case writes the left-hand expression and the operator. The
                            // right-hand side is then added from the operand, so a predicate
                            // reads, for example, expr >= @filter5.
                            switch (m_UserFilter.Parts[i].Aggregator)
                            {
                                case DataFilter.Aggregator.Consequence:
                                    // The left side is progress times the Sequence -1 Target. With
                                    // progress 30, Target 200 and >= against 5000, the predicate
                                    // holds because 6000 >= 5000.
                                    filterBuilder.AppendFormat("{0}*(SELECT Target from {2} where QuotaId = {3} and Sequence = -1) {1} ",
                                            fieldName, strOperator, m_QuotasTable, param2.ParameterName);
                                    // A field operand that already starts with SD.[ is written
                                    // unchanged as a system-data column. Any other field name is
                                    // wrapped as CD.[name] and read from the contact row.
                                    if (boperandIsField)
                                    {
                                        if (m_UserFilter.Parts[i].Operand.StartsWith("SD.["))
                                            filterBuilder.AppendFormat("{0} ", m_UserFilter.Parts[i].Operand);
                                        else
                                            filterBuilder.AppendFormat("CD.[{0}] ", m_UserFilter.Parts[i].Operand);
                                    }
                                    else
                                    {
                                        // A value operand is bound as a parameter of the part's
                                        // DBType. Its name uses the list size before the Add: with
                                        // five parameters already present it is @filter5, and the
                                        // next is @filter6. Names stay unique because the list
                                        // only grows during the call.
                                        param = CreateParam(string.Format("@filter{0}", m_filterParams.Count), m_UserFilter.Parts[i].DBType, m_UserFilter.Parts[i].Operand);
                                        m_filterParams.Add(param);

                                        filterBuilder.AppendFormat("{0} ", param.ParameterName);
                                    }
                                    break;

                                case DataFilter.Aggregator.MinutesSum:
                                    // Same comparison, but the left side is (100 - progress) times
                                    // Target. Progress 30 with Target 200 puts 14000 on the left.
                                    filterBuilder.AppendFormat("(100 -{0})*(SELECT Target from {2} where QuotaId = {3} and Sequence = -1) {1} ",
                                        fieldName, strOperator, m_QuotasTable, param2.ParameterName);
                                    if (boperandIsField)
                                    {
                                        if (m_UserFilter.Parts[i].Operand.StartsWith("SD.["))
                                            filterBuilder.AppendFormat("{0} ", m_UserFilter.Parts[i].Operand);
                                        else
                                            filterBuilder.AppendFormat("CD.[{0}] ", m_UserFilter.Parts[i].Operand);
                                    }
                                    else
                                    {
                                        // Bound exactly as in the Consequence case; the parameter
                                        // name again comes from the list size before this Add.
                                        param = CreateParam(string.Format("@filter{0}", m_filterParams.Count), m_UserFilter.Parts[i].DBType, m_UserFilter.Parts[i].Operand);
                                        m_filterParams.Add(param);

                                        filterBuilder.AppendFormat("{0} ", param.ParameterName);
                                    }
                                    break;

                                case DataFilter.Aggregator.Percent:
                                    // Compares the progress percentage directly. For example, <
                                    // @filter4 keeps contacts whose quota progress is below the
                                    // bound, and drops those whose expression is NULL.
                                    filterBuilder.AppendFormat("{0} {1} ",
                                        fieldName, strOperator);
                                    if (boperandIsField)
                                    {
                                        if (m_UserFilter.Parts[i].Operand.StartsWith("SD.["))
                                            filterBuilder.AppendFormat("{0} ", m_UserFilter.Parts[i].Operand);
                                        else
                                            filterBuilder.AppendFormat("CD.[{0}] ", m_UserFilter.Parts[i].Operand);
                                    }
                                    else
                                    {
                                        // The value operand is typed by the part's DBType, so a
                                        // percentage bound is compared with the numeric progress
                                        // expression.
                                        param = CreateParam(string.Format("@filter{0}", m_filterParams.Count), m_UserFilter.Parts[i].DBType, m_UserFilter.Parts[i].Operand);
                                        m_filterParams.Add(param);

                                        filterBuilder.AppendFormat("{0} ", param.ParameterName);
                                    }
                                    break;

                                case DataFilter.Aggregator.MinutesSum2:
                                    // Compares 100 minus progress with the operand. Progress 30
                                    // against >= 50 holds, since 70 >= 50.
                                    filterBuilder.AppendFormat("(100 - {0}) {1} ",
                                        fieldName, strOperator);
                                    if (boperandIsField)
                                    {
                                        if (m_UserFilter.Parts[i].Operand.StartsWith("SD.["))
                                            filterBuilder.AppendFormat("{0} ", m_UserFilter.Parts[i].Operand);
                                        else
                                            filterBuilder.AppendFormat("CD.[{0}] ", m_UserFilter.Parts[i].Operand);
                                    }
                                    else
                                    {
                                        // Same parameter handling as the other aggregator cases;
                                        // one new parameter is added per part.
                                        param = CreateParam(string.Format("@filter{0}", m_filterParams.Count), m_UserFilter.Parts[i].DBType, m_UserFilter.Parts[i].Operand);
                                        m_filterParams.Add(param);

                                        filterBuilder.AppendFormat("{0} ", param.ParameterName);
                                    }
                                    break;
                            }
                        }
                    }
                    else
                    {
                        // Parts without an aggregator test the contact column CD.[FieldName]
                        // directly, and each case below writes one predicate. Operator cases not
                        // listed write nothing for the part.
                        switch (m_UserFilter.Parts[i].Operator)
                        {
                            // OperatorChecked becomes equality with the operand column or a bound
                            // value.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorChecked:
                                if (boperandIsField)
                                {
                                    if (m_UserFilter.Parts[i].Operand.StartsWith("SD.["))
                                        filterBuilder.AppendFormat("CD.[{0}] = {1} ", m_UserFilter.Parts[i].FieldName, m_UserFilter.Parts[i].Operand);
                                    else
                                        filterBuilder.AppendFormat("CD.[{0}] = CD.[{1}] ", m_UserFilter.Parts[i].FieldName, m_UserFilter.Parts[i].Operand);
                                }
                                else
                                {
                                    // The operand is bound with the part's DBType under the next
                                    // count-based @filter name.
                                    param = CreateParam(string.Format("@filter{0}", m_filterParams.Count), m_UserFilter.Parts[i].DBType, m_UserFilter.Parts[i].Operand);
                                    m_filterParams.Add(param);

                                    filterBuilder.AppendFormat("CD.[{0}] = {1} ", m_UserFilter.Parts[i].FieldName, param.ParameterName);
                                }
                                break;
                            // OperatorLess and OperatorBefore produce the same < predicate, so
                            // dates and numbers share one path.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorLess:
                            case DataFilter.OperatorsHelper.OperatorType.OperatorBefore:
                                if (boperandIsField)
                                {
                                    if (m_UserFilter.Parts[i].Operand.StartsWith("SD.["))
                                        filterBuilder.AppendFormat("CD.[{0}] < {1} ", m_UserFilter.Parts[i].FieldName, m_UserFilter.Parts[i].Operand);
                                    else
                                        filterBuilder.AppendFormat("CD.[{0}] < CD.[{1}] ", m_UserFilter.Parts[i].FieldName, m_UserFilter.Parts[i].Operand);
                                }
                                else
                                {
                                    param = CreateParam(string.Format("@filter{0}", m_filterParams.Count), m_UserFilter.Parts[i].DBType, m_UserFilter.Parts[i].Operand);
                                    m_filterParams.Add(param);

                                    filterBuilder.AppendFormat("CD.[{0}] < {1} ", m_UserFilter.Parts[i].FieldName, param.ParameterName);
                                }
                                break;
                            // <= with the same operand rules: SD.[ columns verbatim, other fields
                            // as CD.[name], values as parameters.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorLessEq:
                                if (boperandIsField)
                                {
                                    if (m_UserFilter.Parts[i].Operand.StartsWith("SD.["))
                                        filterBuilder.AppendFormat("CD.[{0}] <= {1} ", m_UserFilter.Parts[i].FieldName, m_UserFilter.Parts[i].Operand);
                                    else
                                        filterBuilder.AppendFormat("CD.[{0}] <= CD.[{1}] ", m_UserFilter.Parts[i].FieldName, m_UserFilter.Parts[i].Operand);
                                }
                                else
                                {
                                    param = CreateParam(string.Format("@filter{0}", m_filterParams.Count), m_UserFilter.Parts[i].DBType, m_UserFilter.Parts[i].Operand);
                                    m_filterParams.Add(param);

                                    filterBuilder.AppendFormat("CD.[{0}] <= {1} ", m_UserFilter.Parts[i].FieldName, param.ParameterName);
                                }
                                break;
                            // Needs no operand. It matches a column equal to 0; a NULL column does
                            // not match, because NULL = 0 is not true.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorNotChecked:
                                filterBuilder.AppendFormat("CD.[{0}] = 0 ", m_UserFilter.Parts[i].FieldName);
                                break;
                            // OperatorChecked1 matches any non-NULL value, including 0.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorChecked1:
                                filterBuilder.AppendFormat("not CD.[{0}] is null ", m_UserFilter.Parts[i].FieldName);
                                break;
                            // OperatorNotChecked1 matches only NULL, the reverse of
                            // OperatorChecked1.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorNotChecked1:
                                filterBuilder.AppendFormat("CD.[{0}] is null ", m_UserFilter.Parts[i].FieldName);
                                break;
                            // Matches only the empty string. NULL does not match, since NULL = ''
                            // is not true.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorContainsEmpty:
                                filterBuilder.AppendFormat("CD.[{0}]='' ", m_UserFilter.Parts[i].FieldName);
                                break;
                            // Matches NULL or any non-empty value; that is, every row except one
                            // holding the empty string.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorNotContainsEmpty:
                                filterBuilder.AppendFormat("(CD.[{0}] is null OR CD.[{0}]<>'') ", m_UserFilter.Parts[i].FieldName);
                                break;
                            // Treats NULL and the empty string alike as empty.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorEmpty:
                                filterBuilder.AppendFormat("(CD.[{0}] is null OR CD.[{0}]='') ", m_UserFilter.Parts[i].FieldName);
                                break;
                            // Requires a value that is neither NULL nor empty, the exact reverse
                            // of OperatorEmpty.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorContains:
                                filterBuilder.AppendFormat("(not CD.[{0}] is null and CD.[{0}]<>'') ", m_UserFilter.Parts[i].FieldName);
                                break;
                            // Matches only the value 1, unlike OperatorChecked1, which accepts any
                            // non-NULL value.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorIs:
                                filterBuilder.AppendFormat("CD.[{0}]=1 ", m_UserFilter.Parts[i].FieldName);
                                break;
                            // The operand is a LIKE pattern, so % and _ inside a bound value act
                            // as wildcards rather than literal characters.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorLike:
                                if (boperandIsField)
                                {
                                    if (m_UserFilter.Parts[i].Operand.StartsWith("SD.["))
                                        filterBuilder.AppendFormat("CD.[{0}] like {1} ", m_UserFilter.Parts[i].FieldName, m_UserFilter.Parts[i].Operand);
                                    else
                                        filterBuilder.AppendFormat("CD.[{0}] like CD.[{1}] ", m_UserFilter.Parts[i].FieldName, m_UserFilter.Parts[i].Operand);
                                }
                                else
                                {
                                    // A LIKE value is bound like any other value operand, typed by
                                    // the part's DBType.
                                    param = CreateParam(string.Format("@filter{0}", m_filterParams.Count), m_UserFilter.Parts[i].DBType, m_UserFilter.Parts[i].Operand);
                                    m_filterParams.Add(param);

                                    filterBuilder.AppendFormat("CD.[{0}] like {1} ", m_UserFilter.Parts[i].FieldName, param.ParameterName);
                                }
                                break;
                            // Negated pattern match. A NULL column matches neither like nor not
                            // like.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorNotLike:
                                if (boperandIsField)
                                {
                                    if (m_UserFilter.Parts[i].Operand.StartsWith("SD.["))
                                        filterBuilder.AppendFormat("CD.[{0}] not like {1} ", m_UserFilter.Parts[i].FieldName, m_UserFilter.Parts[i].Operand);
                                    else
                                        filterBuilder.AppendFormat("CD.[{0}] not like CD.[{1}] ", m_UserFilter.Parts[i].FieldName, m_UserFilter.Parts[i].Operand);
                                }
                                else
                                {
                                    param = CreateParam(string.Format("@filter{0}", m_filterParams.Count), m_UserFilter.Parts[i].DBType, m_UserFilter.Parts[i].Operand);
                                    m_filterParams.Add(param);

                                    filterBuilder.AppendFormat("CD.[{0}] not like {1} ", m_UserFilter.Parts[i].FieldName, param.ParameterName);
                                }
                                break;
                            // <> does not match a NULL column, because any comparison with NULL is
                            // not true.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorNotEqual:
                                if (boperandIsField)
                                {
                                    if (m_UserFilter.Parts[i].Operand.StartsWith("SD.["))
                                        filterBuilder.AppendFormat("CD.[{0}] <> {1} ", m_UserFilter.Parts[i].FieldName, m_UserFilter.Parts[i].Operand);
                                    else
                                        filterBuilder.AppendFormat("CD.[{0}] <> CD.[{1}] ", m_UserFilter.Parts[i].FieldName, m_UserFilter.Parts[i].Operand);
                                }
                                else
                                {
                                    param = CreateParam(string.Format("@filter{0}", m_filterParams.Count), m_UserFilter.Parts[i].DBType, m_UserFilter.Parts[i].Operand);
                                    m_filterParams.Add(param);

                                    filterBuilder.AppendFormat("CD.[{0}] <> {1} ", m_UserFilter.Parts[i].FieldName, param.ParameterName);
                                }
                                break;
                            // OperatorGreater and OperatorAfter share the > predicate.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorGreater:
                            case DataFilter.OperatorsHelper.OperatorType.OperatorAfter:
                                if (boperandIsField)
                                {
                                    if (m_UserFilter.Parts[i].Operand.StartsWith("SD.["))
                                        filterBuilder.AppendFormat("CD.[{0}] > {1} ", m_UserFilter.Parts[i].FieldName, m_UserFilter.Parts[i].Operand);
                                    else
                                        filterBuilder.AppendFormat("CD.[{0}] > CD.[{1}] ", m_UserFilter.Parts[i].FieldName, m_UserFilter.Parts[i].Operand);
                                }
                                else
                                {
                                    param = CreateParam(string.Format("@filter{0}", m_filterParams.Count), m_UserFilter.Parts[i].DBType, m_UserFilter.Parts[i].Operand);
                                    m_filterParams.Add(param);

                                    filterBuilder.AppendFormat("CD.[{0}] > {1} ", m_UserFilter.Parts[i].FieldName, param.ParameterName);
                                }
                                break;
                            // >= with the same field and parameter handling as the other
                            // comparisons.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorGreaterEq:
                                if (boperandIsField)
                                {
                                    if (m_UserFilter.Parts[i].Operand.StartsWith("SD.["))
                                        filterBuilder.AppendFormat("CD.[{0}] >= {1} ", m_UserFilter.Parts[i].FieldName, m_UserFilter.Parts[i].Operand);
                                    else
                                        filterBuilder.AppendFormat("CD.[{0}] >= CD.[{1}] ", m_UserFilter.Parts[i].FieldName, m_UserFilter.Parts[i].Operand);
                                }
                                else
                                {
                                    param = CreateParam(string.Format("@filter{0}", m_filterParams.Count), m_UserFilter.Parts[i].DBType, m_UserFilter.Parts[i].Operand);
                                    m_filterParams.Add(param);

                                    filterBuilder.AppendFormat("CD.[{0}] >= {1} ", m_UserFilter.Parts[i].FieldName, param.ParameterName);
                                }
                                break;
                            // OperatorIn needs no operand. It keeps rows whose column lies after
                            // the server's current time.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorIn:
                                filterBuilder.AppendFormat("CD.[{0}] > getdate() ", m_UserFilter.Parts[i].FieldName);
                                break;
                            // OperatorOut keeps rows whose column lies before the server's current
                            // time. A value exactly equal to getdate() matches neither this case
                            // nor OperatorIn.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorOut:
                                filterBuilder.AppendFormat("CD.[{0}] < getdate() ", m_UserFilter.Parts[i].FieldName);
                                break;
                            // OperatorMore keeps rows whose column lies more than N minutes in the
                            // past. With the column at 10:00 and the server at 10:45, DATEDIFF
                            // gives 45, so N = 30 matches. DATEDIFF counts minute boundaries
                            // crossed, not whole elapsed minutes.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorMore:
                                if (boperandIsField)
                                {
                                    if (m_UserFilter.Parts[i].Operand.StartsWith("SD.["))
                                        filterBuilder.AppendFormat("DATEDIFF( minute, CD.[{0}], getdate()) > {1} ", m_UserFilter.Parts[i].FieldName, m_UserFilter.Parts[i].Operand);
                                    else
                                        filterBuilder.AppendFormat("DATEDIFF( minute, CD.[{0}], getdate()) > CD.[{1}] ", m_UserFilter.Parts[i].FieldName, m_UserFilter.Parts[i].Operand);
                                }
                                else
                                {
                                    // Bound as Int whatever the part's DBType, because the operand
                                    // is a count of minutes compared with DATEDIFF.
                                    param = CreateParam(string.Format("@filter{0}", m_filterParams.Count), DBTypes.Int, m_UserFilter.Parts[i].Operand);
                                    m_filterParams.Add(param);

                                    filterBuilder.AppendFormat("DATEDIFF( minute, CD.[{0}], getdate()) > {1} ", m_UserFilter.Parts[i].FieldName, param.ParameterName);
                                }
                                break;
                            // OperatorMore1 swaps the DATEDIFF arguments and keeps rows more than
                            // N minutes in the future. A value 45 minutes ahead matches N = 30.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorMore1:
                                if (boperandIsField)
                                {
                                    if (m_UserFilter.Parts[i].Operand.StartsWith("SD.["))
                                        filterBuilder.AppendFormat("DATEDIFF( minute, getdate(), CD.[{0}]) > {1} ", m_UserFilter.Parts[i].FieldName, m_UserFilter.Parts[i].Operand);
                                    else
                                        filterBuilder.AppendFormat("DATEDIFF( minute, getdate(), CD.[{0}]) > CD.[{1}] ", m_UserFilter.Parts[i].FieldName, m_UserFilter.Parts[i].Operand);
                                }
                                else
                                {
                                    // Minute count again bound as Int, independent of the column's
                                    // own type.
                                    param = CreateParam(string.Format("@filter{0}", m_filterParams.Count), DBTypes.Int, m_UserFilter.Parts[i].Operand);
                                    m_filterParams.Add(param);

                                    filterBuilder.AppendFormat("DATEDIFF( minute, getdate(), CD.[{0}]) > {1} ", m_UserFilter.Parts[i].FieldName, param.ParameterName);
                                }
                                break;
                            // OperatorLess1 holds when the column is earlier than N minutes from
                            // now. With N = 30, a value 20 minutes ahead gives -20 > -30 and
                            // matches; one 40 minutes ahead gives -40 and does not. Every past
                            // value matches.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorLess1:
                                if (boperandIsField)
                                {
                                    if (m_UserFilter.Parts[i].Operand.StartsWith("SD.["))
                                        filterBuilder.AppendFormat("DATEDIFF( minute, CD.[{0}], getdate()) > -{1} ", m_UserFilter.Parts[i].FieldName, m_UserFilter.Parts[i].Operand);
                                    else
                                        filterBuilder.AppendFormat("DATEDIFF( minute, CD.[{0}], getdate()) > -CD.[{1}] ", m_UserFilter.Parts[i].FieldName, m_UserFilter.Parts[i].Operand);
                                }
                                else
                                {
                                    // The bound count is negated in the SQL text, so the operand
                                    // is entered as a positive number of minutes.
                                    param = CreateParam(string.Format("@filter{0}", m_filterParams.Count), DBTypes.Int, m_UserFilter.Parts[i].Operand);
                                    m_filterParams.Add(param);

                                    filterBuilder.AppendFormat("DATEDIFF( minute, CD.[{0}], getdate()) > -{1} ", m_UserFilter.Parts[i].FieldName, param.ParameterName);
                                }
                                break;
                            // OperatorLess2 holds when the column is later than N minutes ago.
                            // With N = 30, a value 20 minutes old gives -20 > -30 and matches; one
                            // 40 minutes old does not. Every future value matches.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorLess2:
                                if (boperandIsField)
                                {
                                    if (m_UserFilter.Parts[i].Operand.StartsWith("SD.["))
                                        filterBuilder.AppendFormat("DATEDIFF( minute, getdate(), CD.[{0}]) > -{1} ", m_UserFilter.Parts[i].FieldName, m_UserFilter.Parts[i].Operand);
                                    else
                                        filterBuilder.AppendFormat("DATEDIFF( minute, getdate(), CD.[{0}]) > -CD.[{1}] ", m_UserFilter.Parts[i].FieldName, m_UserFilter.Parts[i].Operand);
                                }
                                else
                                {
                                    param = CreateParam(string.Format("@filter{0}", m_filterParams.Count), DBTypes.Int, m_UserFilter.Parts[i].Operand);
                                    m_filterParams.Add(param);

                                    filterBuilder.AppendFormat("DATEDIFF( minute, getdate(), CD.[{0}]) > -{1} ", m_UserFilter.Parts[i].FieldName, param.ParameterName);
                                }
                                break;
                            case DataFilter.OperatorsHelper.OperatorType.OperatorList:
                                {
                                    // The operand holds one value per line. Splitting on both \n
                                    // and \r with RemoveEmptyEntries turns A\r\nB\r\n into the two
                                    // items A and B.
                                    string[] items = m_UserFilter.Parts[i].Operand.Split(new string[] { "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
                                    List<string> paramnames = new List<string>();

                                    foreach (string item in items)
                                    {
                                        try
                                        {
                                            // Each item gets its own parameter only if
                                            // IsCompatible accepts it for the part's DBType. Items
                                            // that fail the check, or throw during the check or
                                            // CreateParam, are skipped, and the rest of the list
                                            // is still processed.
                                            if (IsCompatible(m_UserFilter.Parts[i].DBType, item))
                                            {
                                                param = CreateParam(string.Format("@filter{0}", m_filterParams.Count), m_UserFilter.Parts[i].DBType, item);
                                                m_filterParams.Add(param);

                                                paramnames.Add(param.ParameterName);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                        }
                                    }

                                    // With at least one accepted item, the column must be one of
                                    // them, as in CD.[F] in (@filter3,@filter4). If none was
                                    // accepted, the part becomes 1=1 and does not restrict
                                    // anything.
                                    if (paramnames.Count > 0)
                                        filterBuilder.AppendFormat("CD.[{0}] in ({1}) ", m_UserFilter.Parts[i].FieldName, String.Join(",", paramnames));
                                    else
                                        filterBuilder.AppendFormat("1=1 ");
                                }
                                break;
                        }
                    }

                    // Every part except the last gets a connector, and the current part's And flag
                    // decides whether it joins the next part with AND or OR.
                    if (i < m_UserFilter.Parts.Count - 1)
                    {
                        if (m_UserFilter.Parts[i].And)
                        {
                            filterBuilder.Append(" AND ");
                        }
                        else
                        {
                            filterBuilder.Append(" OR ");
                        }
                    }
                }
            }


            // System-filter predicates are added after the user ones. This block opens and closes
            // its own parentheses.
            if (m_SystemFilter != null && m_SystemFilter.Parts.Count > 0)
            {
                // With no user predicate, the builder is created here and only the system group is
                // opened.
                if (filterBuilder == null)
                {
                    filterBuilder = new StringBuilder(512);
                    filterBuilder.Append("(");
                }
                else
                {
                    // Wraps the finished user predicates in parentheses and opens the system
                    // group, giving (user) AND (system), so an OR inside either group cannot
                    // spread to the other. Example: (CD.[A] = @filter2 ) AND (SD.[B] is null ).
                    filterBuilder.Insert(0, "(");
                    filterBuilder.Append(") AND (");
                }
                // Same loop shape as the user loop, except that a part needing unconfigured
                // appointment data writes nothing and also gets no connector.
                for (int i = 0; i < m_SystemFilter.Parts.Count; i++)
                {
                    bool boperandIsField = m_SystemFilter.Parts[i].OperandIsField;

                    // Reset for every part. It is set when an appointment-function part cannot be
                    // written because the appointments context or the area field is empty.
                    bool brequiresActivity = false;
                    // A FieldName recognised by QuotaCombinationHelper means the part tests a
                    // combination over all quota fields instead of a single column.
                    if (DataFilter.QuotaCombinationHelper.IsValid(m_SystemFilter.Parts[i].FieldName))
                    {
                        bool bminimum = false, bdesintesified = false, binvar = false;

                        // Three flags describe the combination. bminimum, set by the Greatest
                        // variants, chooses MAX instead of MIN. binvar drops the Target factor.
                        // bdesintesified uses progress itself instead of 100 minus progress.
                        switch (DataFilter.QuotaCombinationHelper.GetCombination(m_SystemFilter.Parts[i].FieldName))
                        {
                            case DataFilter.QuotaCombination.GreatestDesintensification:
                                bminimum = true;
                                binvar = false;
                                bdesintesified = true;
                                break;
                            case DataFilter.QuotaCombination.GreatestIntensification:
                                bminimum = true;
                                binvar = false;
                                bdesintesified = false;
                                break;
                            case DataFilter.QuotaCombination.GreatestVarDesintensification:
                                bminimum = true;
                                binvar = true;
                                bdesintesified = true;
                                break;
                            case DataFilter.QuotaCombination.GreatestVarIntensification:
                                bminimum = true;
                                binvar = true;
                                bdesintesified = false;
                                break;
                            case DataFilter.QuotaCombination.SmallestDesintensification:
                                bminimum = false;
                                binvar = false;
                                bdesintesified = true;
                                break;
                            case DataFilter.QuotaCombination.SmallestIntensification:
                                bminimum = false;
                                binvar = false;
                                bdesintesified = false;
                                break;
                            case DataFilter.QuotaCombination.SmallestVarDesintensification:
                                bminimum = false;
                                binvar = true;
                                bdesintesified = true;
                                break;
                            case DataFilter.QuotaCombination.SmallestVarIntensification:
                                bminimum = false;
                                binvar = true;
                                bdesintesified = false;
                                break;
                        }

                        // Collects one parenthesised SQL expression per quota field. Each becomes
                        // one row of the VALUES list that MAX or MIN is taken over.
                        List<string> formulas = new List<string>();
                        SqlParameter quotaParam = null;

                        // Walks m_OtherMeaningFulFields by index and uses only entries whose value
                        // equals the SqlQuota type code. The entry's key is the quota field name.
                        for (int j = 0; j < m_OtherMeaningFulFields.Count; j++)
                        {
                            if (m_OtherMeaningFulFields.Values[j] == (int)DBTypes.SqlQuota)
                            {
                                // Unlike the user branch, each quota field gets a fresh parameter
                                // named from the list size, for example @quota7. No search for an
                                // existing one is needed, because the count changes after each
                                // Add.
                                quotaParam = CreateParam(string.Format("@quota{0}", m_filterParams.Count), DBTypes.Text, m_OtherMeaningFulFields.Keys[j]);
                                m_filterParams.Add(quotaParam);

                                string fieldName = null;

                                // The same progress expressions as for an aggregated user part,
                                // built here for this quota field and its own parameter.
                                if (m_QuotasGranularity > 0)
                                {
                                    // With the current time as the time-related field and a
                                    // minimum delay set, every quota counts as 100, so each
                                    // formula becomes a constant.
                                    if (m_QuotasTimeRelatedFieldIsNow && m_QuotasMinimumDelay > 0)
                                    {
                                        fieldName = "(100)";
                                    }
                                    else if (m_QuotasTimeRelatedFieldIsNow)
                                    {
                                        fieldName = string.Format(@"(CASE WHEN CD.[{0}]=0 THEN 
                                                CAST(null as int) 
                                            WHEN CD.[{0}] is null then 
                                                    COALESCE((SELECT RelativeProgress FROM {1} WHERE QuotaId = {2} and 100 <= RelativeProgress and dbo.GetTimeSequence({3}, {4}) = Sequence), 99)
                                            ELSE 
                                                    COALESCE((SELECT RelativeProgress FROM {1} WHERE QuotaId = {2} and dbo.GetTimeSequence({3}, {4}) = Sequence), 0) 
                                            END)",
                                        m_OtherMeaningFulFields.Keys[j], m_QuotasTable, quotaParam.ParameterName, m_QuotasTimerelatedField, m_QuotasGranularity);
                                    }
                                    else
                                    {
                                        // Same blend of dbo.AvgProgress and current-sequence
                                        // progress as in the user branch. For example, an average
                                        // of 40 with sequence progress 60 gives 50.
                                        fieldName =
                                        string.Format(@"CASE WHEN CD.[{0}]=0 THEN 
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
                                    END",
                                  m_OtherMeaningFulFields.Keys[j], m_QuotasTable, quotaParam.ParameterName, m_QuotasTimerelatedField, m_QuotasGranularity);
                                    }
                                }
                                else
                                {
                                    // With no positive granularity, this expression still picks
                                    // its row through dbo.GetTimeSequence, rather than the
                                    // Sequence -1 row used in the user branch.
                                    fieldName =
                                    string.Format(@"CASE WHEN CD.[{0}]=0 THEN 
                                        CAST(null as int) 
                                    WHEN CD.[{0}] is null then 
                                        COALESCE((SELECT RelativeProgress FROM {1} WHERE QuotaId = {2} and 100 <= RelativeProgress and dbo.GetTimeSequence({3}, {4}) = Sequence), 99)
                                    ELSE 
                                         COALESCE((SELECT RelativeProgress FROM {1} WHERE QuotaId = {2} and dbo.GetTimeSequence({3}, {4}) = Sequence), 0)
                                    END",
                                        m_OtherMeaningFulFields.Keys[j], m_QuotasTable, quotaParam.ParameterName, m_QuotasTimerelatedField, m_QuotasGranularity);
                                }

                                // Builds the row value from the flags. With progress 30 and Target
                                // 200: var and desintensified gives 30; var alone gives 70;
                                // desintensified without var gives 6000; neither gives 14000.
                                if (binvar)
                                {
                                    if (bdesintesified)
                                        formulas.Add(String.Format("({0} )", fieldName));
                                    else
                                        formulas.Add(String.Format("(100-{0} )", fieldName));
                                }
                                else
                                {
                                    if (bdesintesified)
                                        formulas.Add(String.Format("((SELECT Target from {1} where QuotaId = {2} and Sequence = -1)*({0}) )", fieldName, m_QuotasTable, quotaParam.ParameterName));
                                    else
                                        formulas.Add(String.Format("((SELECT Target from {1} where QuotaId = {2} and Sequence = -1)*(100-{0}) )", fieldName, m_QuotasTable, quotaParam.ParameterName));
                                }
                            }
                        }


                        // OperatorOr keeps the contact when the MAX or MIN over the rows is not
                        // NULL. Because MAX and MIN ignore NULL rows, one non-NULL quota formula
                        // is enough.
                        if (m_SystemFilter.Parts[i].Operator == DataFilter.OperatorsHelper.OperatorType.OperatorOr)
                        {
                            filterBuilder.AppendFormat("not (SELECT {0}(V) FROM (VALUES {2}) AS B(v)) is null",
                                bminimum ? "MAX" : "MIN",
                                bminimum ? int.MaxValue : int.MinValue,
                                String.Join(",", formulas));
                        }
                        else if (m_SystemFilter.Parts[i].Operator == DataFilter.OperatorsHelper.OperatorType.OperatorAnd)
                        {
                            // OperatorAnd keeps the contact only when every formula is NULL, for
                            // example when all of its quota columns hold 0.
                            filterBuilder.AppendFormat("(SELECT {0}(V) FROM (VALUES {2}) AS B(v)) is null",
                              bminimum ? "MAX" : "MIN",
                              bminimum ? int.MaxValue : int.MinValue,
                               String.Join(",", formulas));
                        }
                        else
                        {
                            // Same operator mapping as in the user branch. An unmapped operator
                            // writes nothing between the aggregate and the operand.
                            string strOperator = null;
                            switch (m_SystemFilter.Parts[i].Operator)
                            {
                                case DataFilter.OperatorsHelper.OperatorType.OperatorChecked:
                                    strOperator = @"=";
                                    break;
                                case DataFilter.OperatorsHelper.OperatorType.OperatorLess:
                                    strOperator = @"<";
                                    break;
                                case DataFilter.OperatorsHelper.OperatorType.OperatorLessEq:
                                    strOperator = @"<=";
                                    break;
                                case DataFilter.OperatorsHelper.OperatorType.OperatorNotEqual:
                                    strOperator = @"<>";
                                    break;
                                case DataFilter.OperatorsHelper.OperatorType.OperatorGreater:
                                    strOperator = @">";
                                    break;
                                case DataFilter.OperatorsHelper.OperatorType.OperatorGreaterEq:
                                    strOperator = @">=";
                                    break;

                            }

                            // For comparisons, COALESCE supplies the aggregate when every row is
                            // NULL, so the comparison still gets a value. The default depends on
                            // binvar and bdesintesified.
                            if (binvar)
                            {
                                // Var and desintensified: the aggregate falls back to 100. Example
                                // with MAX over rows 30 and 70 against >= @filter9: 70 is
                                // compared. A field operand is written verbatim if it starts with
                                // SD.[, otherwise as CD.[name].
                                if (bdesintesified)
                                {
                                    if (boperandIsField)
                                    {
                                        if (m_SystemFilter.Parts[i].Operand.StartsWith("SD.["))
                                            filterBuilder.AppendFormat("(SELECT COALESCE({0}(V), 100) FROM (VALUES {2}) AS B(v)) {3} {4}",
                                  bminimum ? "MAX" : "MIN",
                                  bminimum ? int.MaxValue : int.MinValue,
                                   String.Join(",", formulas), strOperator, m_SystemFilter.Parts[i].Operand);
                                        else
                                            filterBuilder.AppendFormat("(SELECT COALESCE({0}(V), 100) FROM (VALUES {2}) AS B(v)) {3} CD.[{4}]",
                                  bminimum ? "MAX" : "MIN",
                                  bminimum ? int.MaxValue : int.MinValue,
                                   String.Join(",", formulas), strOperator, m_SystemFilter.Parts[i].Operand);
                                    }
                                    else
                                    {
                                        // A value operand is bound with the part's DBType under a
                                        // count-based @filter name, as in the user branch.
                                        param = CreateParam(string.Format("@filter{0}", m_filterParams.Count), m_SystemFilter.Parts[i].DBType, m_SystemFilter.Parts[i].Operand);
                                        m_filterParams.Add(param);

                                        filterBuilder.AppendFormat("(SELECT COALESCE({0}(V), 100) FROM (VALUES {2}) AS B(v)) {3} {4}",
                                 bminimum ? "MAX" : "MIN",
                                 bminimum ? int.MaxValue : int.MinValue,
                                  String.Join(",", formulas), strOperator, param.ParameterName);
                                    }
                                }
                                else
                                {
                                    // Var intensified: remaining percentages, falling back to 0
                                    // when no quota formula gives a value.
                                    if (boperandIsField)
                                    {
                                        if (m_SystemFilter.Parts[i].Operand.StartsWith("SD.["))
                                            filterBuilder.AppendFormat("(SELECT COALESCE({0}(V), 0) FROM (VALUES {2}) AS B(v)) {3} {4}",
                                   bminimum ? "MAX" : "MIN",
                                   bminimum ? int.MaxValue : int.MinValue,
                                    String.Join(",", formulas), strOperator, m_SystemFilter.Parts[i].Operand);
                                        else
                                            filterBuilder.AppendFormat("(SELECT COALESCE({0}(V), 0) FROM (VALUES {2}) AS B(v)) {3} CD.[{4}]",
                                   bminimum ? "MAX" : "MIN",
                                   bminimum ? int.MaxValue : int.MinValue,
                                    String.Join(",", formulas), strOperator, m_SystemFilter.Parts[i].Operand);
                                    }
                                    else
                                    {
                                        // Same parameter binding as the desintensified case; one
                                        // parameter per part.
                                        param = CreateParam(string.Format("@filter{0}", m_filterParams.Count), m_SystemFilter.Parts[i].DBType, m_SystemFilter.Parts[i].Operand);
                                        m_filterParams.Add(param);

                                        filterBuilder.AppendFormat("(SELECT COALESCE({0}(V), 0) FROM (VALUES {2}) AS B(v)) {3} {4}",
                                 bminimum ? "MAX" : "MIN",
                                 bminimum ? int.MaxValue : int.MinValue,
                                  String.Join(",", formulas), strOperator, param.ParameterName);
                                    }
                                }
                            }
                            else
                            {
                                // Target-weighted progress falls back to the largest target in the
                                // Quotas table when every row is NULL.
                                if (bdesintesified)
                                {
                                    if (boperandIsField)
                                    {
                                        if (m_SystemFilter.Parts[i].Operand.StartsWith("SD.["))
                                            filterBuilder.AppendFormat("(SELECT COALESCE({0}(V), (select max(target) from Quotas)) FROM (VALUES {2}) AS B(v)) {3} {4}",
                                  bminimum ? "MAX" : "MIN",
                                  bminimum ? int.MaxValue : int.MinValue,
                                   String.Join(",", formulas), strOperator, m_SystemFilter.Parts[i].Operand);
                                        else
                                            filterBuilder.AppendFormat("(SELECT COALESCE({0}(V), (select max(target) from Quotas)) FROM (VALUES {2}) AS B(v)) {3} CD.[{4}]",
                                  bminimum ? "MAX" : "MIN",
                                  bminimum ? int.MaxValue : int.MinValue,
                                   String.Join(",", formulas), strOperator, m_SystemFilter.Parts[i].Operand);
                                    }
                                    else
                                    {
                                        // The operand is bound under the next @filter number and
                                        // compared with the weighted aggregate.
                                        param = CreateParam(string.Format("@filter{0}", m_filterParams.Count), m_SystemFilter.Parts[i].DBType, m_SystemFilter.Parts[i].Operand);
                                        m_filterParams.Add(param);

                                        filterBuilder.AppendFormat("(SELECT COALESCE({0}(V), (select max(target) from Quotas)) FROM (VALUES {2}) AS B(v)) {3} {4}",
                                 bminimum ? "MAX" : "MIN",
                                 bminimum ? int.MaxValue : int.MinValue,
                                  String.Join(",", formulas), strOperator, param.ParameterName);
                                    }
                                }
                                else
                                {
                                    // Target-weighted remaining share falls back to 0 when every
                                    // row is NULL.
                                    if (boperandIsField)
                                    {
                                        if (m_SystemFilter.Parts[i].Operand.StartsWith("SD.["))
                                            filterBuilder.AppendFormat("(SELECT COALESCE({0}(V), 0) FROM (VALUES {2}) AS B(v)) {3} {4}",
                                   bminimum ? "MAX" : "MIN",
                                   bminimum ? int.MaxValue : int.MinValue,
                                    String.Join(",", formulas), strOperator, m_SystemFilter.Parts[i].Operand);
                                        else
                                            filterBuilder.AppendFormat("(SELECT COALESCE({0}(V), 0) FROM (VALUES {2}) AS B(v)) {3} CD.[{4}]",
                                   bminimum ? "MAX" : "MIN",
                                   bminimum ? int.MaxValue : int.MinValue,
                                    String.Join(",", formulas), strOperator, m_SystemFilter.Parts[i].Operand);
                                    }
                                    else
                                    {
                                        param = CreateParam(string.Format("@filter{0}", m_filterParams.Count), m_SystemFilter.Parts[i].DBType, m_SystemFilter.Parts[i].Operand);
                                        m_filterParams.Add(param);

                                        filterBuilder.AppendFormat("(SELECT COALESCE({0}(V), 0) FROM (VALUES {2}) AS B(v)) {3} {4}",
                                 bminimum ? "MAX" : "MIN",
                                 bminimum ? int.MaxValue : int.MinValue,
                                  String.Join(",", formulas), strOperator, param.ParameterName);
                                    }
                                }
                            }
                        }
                    }
                    else
                        switch (m_SystemFilter.Parts[i].Operator)
                        {
                            // For ordinary system parts, each operator first checks
                            // AppointmentFunction. When it is set, FieldName names a function in
                            // the appointments database, applied to the contact's appointment-area
                            // column, instead of reading SD.[FieldName].
                            case DataFilter.OperatorsHelper.OperatorType.OperatorChecked:
                                if (m_SystemFilter.Parts[i].AppointmentFunction)
                                {
                                    // Both the appointments database name and the area column must
                                    // be non-empty. Otherwise the part is dropped through
                                    // brequiresActivity and adds no text.
                                    if (!String.IsNullOrEmpty(m_AppointmentsContext) && !String.IsNullOrEmpty(m_FieldAppointmentArea))
                                    {
                                        if (boperandIsField)
                                        {
                                            // A field operand is written exactly as given, with no
                                            // CD.[ or SD.[ wrapping, unlike in the user branch.
                                            // The predicate has the form
                                            // [context].dbo.Function(CD.[area]) = operand.
                                            filterBuilder.AppendFormat("[{0}].dbo.{1}(CD.[{2}]) = {3} ",
                                                 m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea, m_SystemFilter.Parts[i].Operand);
                                        }
                                        else
                                        {
                                            // System values use the @sfilter prefix with the same
                                            // count-based numbering, so their names stay distinct
                                            // from the @filter and @quota names.
                                            param = CreateParam(string.Format("@sfilter{0}", m_filterParams.Count), m_SystemFilter.Parts[i].DBType, m_SystemFilter.Parts[i].Operand);
                                            m_filterParams.Add(param);

                                            filterBuilder.AppendFormat("[{0}].dbo.{1}(CD.[{2}]) = {3} ",
                                                m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea, param.ParameterName);
                                        }
                                    }
                                    else
                                    {
                                        // Nothing is written for this part. The connector step
                                        // below skips it too, and the final trim removes a
                                        // connector left hanging by the part before it.
                                        brequiresActivity = true;
                                    }
                                }
                                else
                                {
                                    // Non-appointment parts compare the system-data column
                                    // SD.[FieldName] with the operand, written verbatim when it is
                                    // a field.
                                    if (boperandIsField)
                                    {
                                        filterBuilder.AppendFormat("SD.[{0}] = {1} ",
                                             m_SystemFilter.Parts[i].FieldName, m_SystemFilter.Parts[i].Operand);
                                    }
                                    else
                                    {
                                        // The value is bound with the part's DBType under the next
                                        // @sfilter number.
                                        param = CreateParam(string.Format("@sfilter{0}", m_filterParams.Count), m_SystemFilter.Parts[i].DBType, m_SystemFilter.Parts[i].Operand);
                                        m_filterParams.Add(param);

                                        filterBuilder.AppendFormat("SD.[{0}] = {1} ",
                                            m_SystemFilter.Parts[i].FieldName, param.ParameterName);
                                    }
                                }
                                break;
                            // Less and Before share <, as in the user branch.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorLess:
                            case DataFilter.OperatorsHelper.OperatorType.OperatorBefore:
                                if (m_SystemFilter.Parts[i].AppointmentFunction)
                                {
                                    if (!String.IsNullOrEmpty(m_AppointmentsContext) && !String.IsNullOrEmpty(m_FieldAppointmentArea))
                                    {
                                        if (boperandIsField)
                                        {
                                            filterBuilder.AppendFormat("[{0}].dbo.{1}(CD.[{2}]) < {3} ",
                                                 m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea, m_SystemFilter.Parts[i].Operand);
                                        }
                                        else
                                        {
                                            param = CreateParam(string.Format("@sfilter{0}", m_filterParams.Count), m_SystemFilter.Parts[i].DBType, m_SystemFilter.Parts[i].Operand);
                                            m_filterParams.Add(param);

                                            filterBuilder.AppendFormat("[{0}].dbo.{1}(CD.[{2}]) < {3} ",
                                                m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea, param.ParameterName);
                                        }
                                    }
                                    else
                                    {
                                        brequiresActivity = true;
                                    }
                                }
                                else
                                {
                                    if (boperandIsField)
                                    {
                                        filterBuilder.AppendFormat("SD.[{0}] < {1} ",
                                             m_SystemFilter.Parts[i].FieldName, m_SystemFilter.Parts[i].Operand);
                                    }
                                    else
                                    {
                                        param = CreateParam(string.Format("@sfilter{0}", m_filterParams.Count), m_SystemFilter.Parts[i].DBType, m_SystemFilter.Parts[i].Operand);
                                        m_filterParams.Add(param);

                                        filterBuilder.AppendFormat("SD.[{0}] < {1} ",
                                            m_SystemFilter.Parts[i].FieldName, param.ParameterName);
                                    }
                                }
                                break;
                            case DataFilter.OperatorsHelper.OperatorType.OperatorLessEq:
                                if (m_SystemFilter.Parts[i].AppointmentFunction)
                                {
                                    if (!String.IsNullOrEmpty(m_AppointmentsContext) && !String.IsNullOrEmpty(m_FieldAppointmentArea))
                                    {
                                        if (boperandIsField)
                                        {
                                            filterBuilder.AppendFormat("[{0}].dbo.{1}(CD.[{2}]) <= {3} ",
                                                 m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea, m_SystemFilter.Parts[i].Operand);
                                        }
                                        else
                                        {
                                            param = CreateParam(string.Format("@sfilter{0}", m_filterParams.Count), m_SystemFilter.Parts[i].DBType, m_SystemFilter.Parts[i].Operand);
                                            m_filterParams.Add(param);

                                            filterBuilder.AppendFormat("[{0}].dbo.{1}(CD.[{2}]) <= {3} ",
                                                m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea, param.ParameterName);
                                        }
                                    }
                                    else
                                    {
                                        brequiresActivity = true;
                                    }
                                }
                                else
                                {
                                    if (boperandIsField)
                                    {
                                        filterBuilder.AppendFormat("SD.[{0}] <= {1} ",
                                             m_SystemFilter.Parts[i].FieldName, m_SystemFilter.Parts[i].Operand);
                                    }
                                    else
                                    {
                                        param = CreateParam(string.Format("@sfilter{0}", m_filterParams.Count), m_SystemFilter.Parts[i].DBType, m_SystemFilter.Parts[i].Operand);
                                        m_filterParams.Add(param);

                                        filterBuilder.AppendFormat("SD.[{0}] <= {1} ",
                                            m_SystemFilter.Parts[i].FieldName, param.ParameterName);
                                    }
                                }
                                break;
                            // Needs no operand. The value from the appointment function or from
                            // SD.[FieldName] must equal 0.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorNotChecked:
                                if (m_SystemFilter.Parts[i].AppointmentFunction)
                                {
                                    if (!String.IsNullOrEmpty(m_AppointmentsContext) && !String.IsNullOrEmpty(m_FieldAppointmentArea))
                                    {
                                        filterBuilder.AppendFormat("[{0}].dbo.{1}(CD.[{2}]) = 0 ",
                                            m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea);
                                    }
                                    else
                                    {
                                        brequiresActivity = true;
                                    }
                                }
                                else
                                {
                                    filterBuilder.AppendFormat("SD.[{0}] = 0 ",
                                        m_SystemFilter.Parts[i].FieldName);
                                }
                                break;
                            // Non-NULL test. As in every appointment case, it is dropped when the
                            // appointments context is missing.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorChecked1:
                                if (m_SystemFilter.Parts[i].AppointmentFunction)
                                {
                                    if (!String.IsNullOrEmpty(m_AppointmentsContext) && !String.IsNullOrEmpty(m_FieldAppointmentArea))
                                    {
                                        filterBuilder.AppendFormat("not [{0}].dbo.{1}(CD.[{2}]) is null ",
                                            m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea);
                                    }
                                    else
                                    {
                                        brequiresActivity = true;
                                    }
                                }
                                else
                                {
                                    filterBuilder.AppendFormat("not SD.[{0}] is null ",
                                        m_SystemFilter.Parts[i].FieldName);
                                }
                                break;
                            // Empty-string test; NULL does not match.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorContainsEmpty:
                                if (m_SystemFilter.Parts[i].AppointmentFunction)
                                {
                                    if (!String.IsNullOrEmpty(m_AppointmentsContext) && !String.IsNullOrEmpty(m_FieldAppointmentArea))
                                    {
                                        filterBuilder.AppendFormat("[{0}].dbo.{1}(CD.[{2}])='' ",
                                            m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea);
                                    }
                                    else
                                    {
                                        brequiresActivity = true;
                                    }
                                }
                                else
                                {
                                    filterBuilder.AppendFormat("SD.[{0}] ='' ",
                                        m_SystemFilter.Parts[i].FieldName);
                                }
                                break;
                            // NULL or non-empty. The appointment form writes the function call
                            // twice in the text.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorNotContainsEmpty:
                                if (m_SystemFilter.Parts[i].AppointmentFunction)
                                {
                                    if (!String.IsNullOrEmpty(m_AppointmentsContext) && !String.IsNullOrEmpty(m_FieldAppointmentArea))
                                    {
                                        filterBuilder.AppendFormat("([{0}].dbo.{1}(CD.[{2}]) is null OR [{0}].dbo.{1}(CD.[{2}])<>'') ",
                                            m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea);
                                    }
                                    else
                                    {
                                        brequiresActivity = true;
                                    }
                                }
                                else
                                {
                                    filterBuilder.AppendFormat("(SD.[{0}] is null OR SD.[{0}]<>'') ",
                                        m_SystemFilter.Parts[i].FieldName);
                                }
                                break;
                            // NULL or the empty string both count as empty.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorEmpty:
                                if (m_SystemFilter.Parts[i].AppointmentFunction)
                                {
                                    if (!String.IsNullOrEmpty(m_AppointmentsContext) && !String.IsNullOrEmpty(m_FieldAppointmentArea))
                                    {
                                        filterBuilder.AppendFormat("([{0}].dbo.{1}(CD.[{2}]) is null OR [{0}].dbo.{1}(CD.[{2}])='') ",
                                            m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea);
                                    }
                                    else
                                    {
                                        brequiresActivity = true;
                                    }
                                }
                                else
                                {
                                    filterBuilder.AppendFormat("(SD.[{0}] is null OR SD.[{0}]='') ",
                                        m_SystemFilter.Parts[i].FieldName);
                                }
                                break;
                            // Requires a value that is neither NULL nor empty.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorContains:
                                if (m_SystemFilter.Parts[i].AppointmentFunction)
                                {
                                    if (!String.IsNullOrEmpty(m_AppointmentsContext) && !String.IsNullOrEmpty(m_FieldAppointmentArea))
                                    {
                                        filterBuilder.AppendFormat("(not [{0}].dbo.{1}(CD.[{2}]) is null AND [{0}].dbo.{1}(CD.[{2}])<>'') ",
                                            m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea);
                                    }
                                    else
                                    {
                                        brequiresActivity = true;
                                    }
                                }
                                else
                                {
                                    filterBuilder.AppendFormat("(not SD.[{0}] is null AND SD.[{0}]<>'') ",
                                        m_SystemFilter.Parts[i].FieldName);
                                }
                                break;
                            // Only NULL matches.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorNotChecked1:
                                if (m_SystemFilter.Parts[i].AppointmentFunction)
                                {
                                    if (!String.IsNullOrEmpty(m_AppointmentsContext) && !String.IsNullOrEmpty(m_FieldAppointmentArea))
                                    {
                                        filterBuilder.AppendFormat("[{0}].dbo.{1}(CD.[{2}]) is null ",
                                            m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea);
                                    }
                                    else
                                    {
                                        brequiresActivity = true;
                                    }
                                }
                                else
                                {
                                    filterBuilder.AppendFormat("SD.[{0}] is null ",
                                        m_SystemFilter.Parts[i].FieldName);
                                }
                                break;
                            // Only the value 1 matches.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorIs:
                                if (m_SystemFilter.Parts[i].AppointmentFunction)
                                {
                                    if (!String.IsNullOrEmpty(m_AppointmentsContext) && !String.IsNullOrEmpty(m_FieldAppointmentArea))
                                    {
                                        filterBuilder.AppendFormat("[{0}].dbo.{1}(CD.[{2}]) = 1 ",
                                            m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea);
                                    }
                                    else
                                    {
                                        brequiresActivity = true;
                                    }
                                }
                                else
                                {
                                    filterBuilder.AppendFormat("SD.[{0}]=1 ",
                                        m_SystemFilter.Parts[i].FieldName);
                                }
                                break;
                            // The operand is a LIKE pattern, so % and _ in a bound value act as
                            // wildcards.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorLike:
                                if (m_SystemFilter.Parts[i].AppointmentFunction)
                                {
                                    if (!String.IsNullOrEmpty(m_AppointmentsContext) && !String.IsNullOrEmpty(m_FieldAppointmentArea))
                                    {
                                        if (boperandIsField)
                                        {
                                            filterBuilder.AppendFormat("[{0}].dbo.{1}(CD.[{2}]) like {3} ",
                                                m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea, m_SystemFilter.Parts[i].Operand);
                                        }
                                        else
                                        {
                                            param = CreateParam(string.Format("@sfilter{0}", m_filterParams.Count), m_SystemFilter.Parts[i].DBType, m_SystemFilter.Parts[i].Operand);
                                            m_filterParams.Add(param);

                                            filterBuilder.AppendFormat("[{0}].dbo.{1}(CD.[{2}]) like {3} ",
                                                m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea, param.ParameterName);
                                        }
                                    }
                                    else
                                    {
                                        brequiresActivity = true;
                                    }
                                }
                                else
                                {
                                    if (boperandIsField)
                                    {
                                        filterBuilder.AppendFormat("SD.[{0}] like {1} ",
                                            m_SystemFilter.Parts[i].FieldName, m_SystemFilter.Parts[i].Operand);
                                    }
                                    else
                                    {
                                        param = CreateParam(string.Format("@sfilter{0}", m_filterParams.Count), m_SystemFilter.Parts[i].DBType, m_SystemFilter.Parts[i].Operand);
                                        m_filterParams.Add(param);

                                        filterBuilder.AppendFormat("SD.[{0}] like {1} ",
                                            m_SystemFilter.Parts[i].FieldName, param.ParameterName);
                                    }
                                }
                                break;
                            // Negated pattern match; NULL matches neither like nor not like.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorNotLike:
                                if (m_SystemFilter.Parts[i].AppointmentFunction)
                                {
                                    if (!String.IsNullOrEmpty(m_AppointmentsContext) && !String.IsNullOrEmpty(m_FieldAppointmentArea))
                                    {
                                        if (boperandIsField)
                                        {
                                            filterBuilder.AppendFormat("[{0}].dbo.{1}(CD.[{2}]) not like {3} ",
                                                m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea, m_SystemFilter.Parts[i].Operand);
                                        }
                                        else
                                        {
                                            param = CreateParam(string.Format("@sfilter{0}", m_filterParams.Count), m_SystemFilter.Parts[i].DBType, m_SystemFilter.Parts[i].Operand);
                                            m_filterParams.Add(param);

                                            filterBuilder.AppendFormat("[{0}].dbo.{1}(CD.[{2}]) not like {3} ",
                                                m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea, param.ParameterName);
                                        }
                                    }
                                    else
                                    {
                                        brequiresActivity = true;
                                    }
                                }
                                else
                                {
                                    if (boperandIsField)
                                    {
                                        filterBuilder.AppendFormat("SD.[{0}] not like {1} ",
                                            m_SystemFilter.Parts[i].FieldName, m_SystemFilter.Parts[i].Operand);
                                    }
                                    else
                                    {
                                        param = CreateParam(string.Format("@sfilter{0}", m_filterParams.Count), m_SystemFilter.Parts[i].DBType, m_SystemFilter.Parts[i].Operand);
                                        m_filterParams.Add(param);

                                        filterBuilder.AppendFormat("SD.[{0}] not like {1} ",
                                            m_SystemFilter.Parts[i].FieldName, param.ParameterName);
                                    }
                                }
                                break;
                            // <> does not match NULL values.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorNotEqual:
                                if (m_SystemFilter.Parts[i].AppointmentFunction)
                                {
                                    if (!String.IsNullOrEmpty(m_AppointmentsContext) && !String.IsNullOrEmpty(m_FieldAppointmentArea))
                                    {
                                        if (boperandIsField)
                                        {
                                            filterBuilder.AppendFormat("[{0}].dbo.{1}(CD.[{2}]) <> {3} ",
                                                m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea, m_SystemFilter.Parts[i].Operand);
                                        }
                                        else
                                        {
                                            param = CreateParam(string.Format("@sfilter{0}", m_filterParams.Count), m_SystemFilter.Parts[i].DBType, m_SystemFilter.Parts[i].Operand);
                                            m_filterParams.Add(param);

                                            filterBuilder.AppendFormat("[{0}].dbo.{1}(CD.[{2}]) <> {3} ",
                                                m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea, param.ParameterName);
                                        }
                                    }
                                    else
                                    {
                                        brequiresActivity = true;
                                    }
                                }
                                else
                                {
                                    if (boperandIsField)
                                    {
                                        filterBuilder.AppendFormat("SD.[{0}] <> {1} ",
                                            m_SystemFilter.Parts[i].FieldName, m_SystemFilter.Parts[i].Operand);
                                    }
                                    else
                                    {
                                        param = CreateParam(string.Format("@sfilter{0}", m_filterParams.Count), m_SystemFilter.Parts[i].DBType, m_SystemFilter.Parts[i].Operand);
                                        m_filterParams.Add(param);

                                        filterBuilder.AppendFormat("SD.[{0}] <> {1} ",
                                            m_SystemFilter.Parts[i].FieldName, param.ParameterName);
                                    }
                                }
                                break;
                            // Greater and After share >.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorGreater:
                            case DataFilter.OperatorsHelper.OperatorType.OperatorAfter:
                                if (m_SystemFilter.Parts[i].AppointmentFunction)
                                {
                                    if (!String.IsNullOrEmpty(m_AppointmentsContext) && !String.IsNullOrEmpty(m_FieldAppointmentArea))
                                    {
                                        if (boperandIsField)
                                        {
                                            filterBuilder.AppendFormat("[{0}].dbo.{1}(CD.[{2}]) > {3} ",
                                                m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea, m_SystemFilter.Parts[i].Operand);
                                        }
                                        else
                                        {
                                            param = CreateParam(string.Format("@sfilter{0}", m_filterParams.Count), m_SystemFilter.Parts[i].DBType, m_SystemFilter.Parts[i].Operand);
                                            m_filterParams.Add(param);

                                            filterBuilder.AppendFormat("[{0}].dbo.{1}(CD.[{2}]) > {3} ",
                                                m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea, param.ParameterName);
                                        }
                                    }
                                    else
                                    {
                                        brequiresActivity = true;
                                    }
                                }
                                else
                                {
                                    if (boperandIsField)
                                    {
                                        filterBuilder.AppendFormat("SD.[{0}] > {1} ",
                                            m_SystemFilter.Parts[i].FieldName, m_SystemFilter.Parts[i].Operand);
                                    }
                                    else
                                    {
                                        param = CreateParam(string.Format("@sfilter{0}", m_filterParams.Count), m_SystemFilter.Parts[i].DBType, m_SystemFilter.Parts[i].Operand);
                                        m_filterParams.Add(param);

                                        filterBuilder.AppendFormat("SD.[{0}] > {1} ",
                                            m_SystemFilter.Parts[i].FieldName, param.ParameterName);
                                    }
                                }
                                break;
                            // >= comparison with the same operand handling.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorGreaterEq:
                                if (m_SystemFilter.Parts[i].AppointmentFunction)
                                {
                                    if (!String.IsNullOrEmpty(m_AppointmentsContext) && !String.IsNullOrEmpty(m_FieldAppointmentArea))
                                    {
                                        if (boperandIsField)
                                        {
                                            filterBuilder.AppendFormat("[{0}].dbo.{1}(CD.[{2}]) >= {3} ",
                                                m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea, m_SystemFilter.Parts[i].Operand);
                                        }
                                        else
                                        {
                                            param = CreateParam(string.Format("@sfilter{0}", m_filterParams.Count), m_SystemFilter.Parts[i].DBType, m_SystemFilter.Parts[i].Operand);
                                            m_filterParams.Add(param);

                                            filterBuilder.AppendFormat("[{0}].dbo.{1}(CD.[{2}]) >= {3} ",
                                                m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea, param.ParameterName);
                                        }
                                    }
                                    else
                                    {
                                        brequiresActivity = true;
                                    }
                                }
                                else
                                {
                                    if (boperandIsField)
                                    {
                                        filterBuilder.AppendFormat("SD.[{0}] >= {1} ",
                                            m_SystemFilter.Parts[i].FieldName, m_SystemFilter.Parts[i].Operand);
                                    }
                                    else
                                    {
                                        param = CreateParam(string.Format("@sfilter{0}", m_filterParams.Count), m_SystemFilter.Parts[i].DBType, m_SystemFilter.Parts[i].Operand);
                                        m_filterParams.Add(param);

                                        filterBuilder.AppendFormat("SD.[{0}] >= {1} ",
                                            m_SystemFilter.Parts[i].FieldName, param.ParameterName);
                                    }
                                }
                                break;
                            // The value must lie after the server's current time.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorIn:
                                if (m_SystemFilter.Parts[i].AppointmentFunction)
                                {
                                    if (!String.IsNullOrEmpty(m_AppointmentsContext) && !String.IsNullOrEmpty(m_FieldAppointmentArea))
                                    {
                                        filterBuilder.AppendFormat("[{0}].dbo.{1}(CD.[{2}]) > getdate() ",
                                            m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea);
                                    }
                                    else
                                    {
                                        brequiresActivity = true;
                                    }
                                }
                                else
                                {
                                    filterBuilder.AppendFormat("SD.[{0}] > getdate() ",
                                        m_SystemFilter.Parts[i].FieldName);
                                }
                                break;
                            // The value must lie before the server's current time.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorOut:
                                if (m_SystemFilter.Parts[i].AppointmentFunction)
                                {
                                    if (!String.IsNullOrEmpty(m_AppointmentsContext) && !String.IsNullOrEmpty(m_FieldAppointmentArea))
                                    {
                                        filterBuilder.AppendFormat("[{0}].dbo.{1}(CD.[{2}]) < getdate() ",
                                            m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea);
                                    }
                                    else
                                    {
                                        brequiresActivity = true;
                                    }
                                }
                                else
                                {
                                    filterBuilder.AppendFormat("SD.[{0}] < getdate() ",
                                        m_SystemFilter.Parts[i].FieldName);
                                }
                                break;
                            // More than N minutes in the past, computed as in the user branch.
                            // With the value at 10:00, the server at 10:45 and N = 30, it matches.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorMore:
                                if (m_SystemFilter.Parts[i].AppointmentFunction)
                                {
                                    if (!String.IsNullOrEmpty(m_AppointmentsContext) && !String.IsNullOrEmpty(m_FieldAppointmentArea))
                                    {
                                        if (boperandIsField)
                                        {
                                            filterBuilder.AppendFormat("DATEDIFF( minute, [{0}].dbo.{1}(CD.[{2}]), getdate()) > {3} ",
                                                m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea, m_SystemFilter.Parts[i].Operand);
                                        }
                                        else
                                        {
                                            // Bound as Int because the operand is a minute count.
                                            param = CreateParam(string.Format("@sfilter{0}", m_filterParams.Count), DBTypes.Int, m_SystemFilter.Parts[i].Operand);
                                            m_filterParams.Add(param);

                                            filterBuilder.AppendFormat("DATEDIFF( minute, [{0}].dbo.{1}(CD.[{2}]), getdate()) > {3} ",
                                                m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea, param.ParameterName);
                                        }
                                    }
                                    else
                                    {
                                        brequiresActivity = true;
                                    }
                                }
                                else
                                {
                                    if (boperandIsField)
                                    {
                                        filterBuilder.AppendFormat("DATEDIFF( minute, SD.[{0}], getdate()) > {1} ",
                                            m_SystemFilter.Parts[i].FieldName, m_SystemFilter.Parts[i].Operand);
                                    }
                                    else
                                    {
                                        param = CreateParam(string.Format("@sfilter{0}", m_filterParams.Count), DBTypes.Int, m_SystemFilter.Parts[i].Operand);
                                        m_filterParams.Add(param);

                                        filterBuilder.AppendFormat("DATEDIFF( minute, SD.[{0}], getdate()) > {1} ",
                                            m_SystemFilter.Parts[i].FieldName, param.ParameterName);
                                    }
                                }
                                break;
                            // More than N minutes in the future. A value 45 minutes ahead matches
                            // N = 30.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorMore1:
                                if (m_SystemFilter.Parts[i].AppointmentFunction)
                                {
                                    if (!String.IsNullOrEmpty(m_AppointmentsContext) && !String.IsNullOrEmpty(m_FieldAppointmentArea))
                                    {
                                        if (boperandIsField)
                                        {
                                            filterBuilder.AppendFormat("DATEDIFF( minute, getdate(), [{0}].dbo.{1}(CD.[{2}])) > {3} ",
                                                m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea, m_SystemFilter.Parts[i].Operand);
                                        }
                                        else
                                        {
                                            param = CreateParam(string.Format("@sfilter{0}", m_filterParams.Count), DBTypes.Int, m_SystemFilter.Parts[i].Operand);
                                            m_filterParams.Add(param);

                                            filterBuilder.AppendFormat("DATEDIFF( minute, getdate(), [{0}].dbo.{1}(CD.[{2}])) > {3} ",
                                                m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea, param.ParameterName);
                                        }
                                    }
                                    else
                                    {
                                        brequiresActivity = true;
                                    }
                                }
                                else
                                {
                                    if (boperandIsField)
                                    {
                                        filterBuilder.AppendFormat("DATEDIFF( minute, getdate(), SD.[{0}]) > {1} ",
                                            m_SystemFilter.Parts[i].FieldName, m_SystemFilter.Parts[i].Operand);
                                    }
                                    else
                                    {
                                        param = CreateParam(string.Format("@sfilter{0}", m_filterParams.Count), DBTypes.Int, m_SystemFilter.Parts[i].Operand);
                                        m_filterParams.Add(param);

                                        filterBuilder.AppendFormat("DATEDIFF( minute, getdate(), SD.[{0}]) > {1} ",
                                            m_SystemFilter.Parts[i].FieldName, param.ParameterName);
                                    }
                                }
                                break;
                            // Earlier than N minutes from now. With N = 30, a value 20 minutes
                            // ahead gives -20 > -30 and matches.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorLess1:
                                if (m_SystemFilter.Parts[i].AppointmentFunction)
                                {
                                    if (!String.IsNullOrEmpty(m_AppointmentsContext) && !String.IsNullOrEmpty(m_FieldAppointmentArea))
                                    {
                                        if (boperandIsField)
                                        {
                                            filterBuilder.AppendFormat("DATEDIFF( minute, [{0}].dbo.{1}(CD.[{2}]), getdate()) > -{3} ",
                                                m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea, m_SystemFilter.Parts[i].Operand);
                                        }
                                        else
                                        {
                                            param = CreateParam(string.Format("@sfilter{0}", m_filterParams.Count), DBTypes.Int, m_SystemFilter.Parts[i].Operand);
                                            m_filterParams.Add(param);

                                            filterBuilder.AppendFormat("DATEDIFF( minute, [{0}].dbo.{1}(CD.[{2}]), getdate()) > -{3} ",
                                                m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea, param.ParameterName);
                                        }
                                    }
                                    else
                                    {
                                        brequiresActivity = true;
                                    }
                                }
                                else
                                {
                                    if (boperandIsField)
                                    {
                                        filterBuilder.AppendFormat("DATEDIFF( minute, SD.[{0}], getdate()) > -{1} ",
                                            m_SystemFilter.Parts[i].FieldName, m_SystemFilter.Parts[i].Operand);
                                    }
                                    else
                                    {
                                        param = CreateParam(string.Format("@sfilter{0}", m_filterParams.Count), DBTypes.Int, m_SystemFilter.Parts[i].Operand);
                                        m_filterParams.Add(param);

                                        filterBuilder.AppendFormat("DATEDIFF( minute, SD.[{0}], getdate()) > -{1} ",
                                            m_SystemFilter.Parts[i].FieldName, param.ParameterName);
                                    }
                                }
                                break;
                            // Later than N minutes ago. With N = 30, a value 20 minutes old gives
                            // -20 > -30 and matches.
                            case DataFilter.OperatorsHelper.OperatorType.OperatorLess2:
                                if (m_SystemFilter.Parts[i].AppointmentFunction)
                                {
                                    if (!String.IsNullOrEmpty(m_AppointmentsContext) && !String.IsNullOrEmpty(m_FieldAppointmentArea))
                                    {
                                        if (boperandIsField)
                                        {
                                            filterBuilder.AppendFormat("DATEDIFF( minute, getdate(), [{0}].dbo.{1}(CD.[{2}])) > -{3} ",
                                                m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea, m_SystemFilter.Parts[i].Operand);
                                        }
                                        else
                                        {
                                            param = CreateParam(string.Format("@sfilter{0}", m_filterParams.Count), DBTypes.Int, m_SystemFilter.Parts[i].Operand);
                                            m_filterParams.Add(param);

                                            filterBuilder.AppendFormat("DATEDIFF( minute, getdate(), [{0}].dbo.{1}(CD.[{2}])) > -{3} ",
                                                m_AppointmentsContext, m_SystemFilter.Parts[i].FieldName, m_FieldAppointmentArea, param.ParameterName);
                                        }
                                    }
                                    else
                                    {
                                        brequiresActivity = true;
                                    }
                                }
                                else
                                {
                                    if (boperandIsField)
                                    {
                                        filterBuilder.AppendFormat("DATEDIFF( minute, getdate(), SD.[{0}]) > -{1} ",
                                            m_SystemFilter.Parts[i].FieldName, m_SystemFilter.Parts[i].Operand);
                                    }
                                    else
                                    {
                                        param = CreateParam(string.Format("@sfilter{0}", m_filterParams.Count), DBTypes.Int, m_SystemFilter.Parts[i].Operand);
                                        m_filterParams.Add(param);

                                        filterBuilder.AppendFormat("DATEDIFF( minute, getdate(), SD.[{0}]) > -{1} ",
                                            m_SystemFilter.Parts[i].FieldName, param.ParameterName);
                                    }
                                }
                                break;
                            case DataFilter.OperatorsHelper.OperatorType.OperatorList:
                                {
                                    // Values are one per line, and each accepted item is bound as
                                    // its own @sfilter parameter. Items that fail or throw are
                                    // skipped, and if none is accepted the part becomes 1=1.
                                    string[] items = m_SystemFilter.Parts[i].Operand.Split(new string[] { "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
                                    List<string> paramnames = new List<string>();

                                    foreach (string item in items)
                                    {
                                        try
                                        {
                                            if (IsCompatible(m_SystemFilter.Parts[i].DBType, item))
                                            {
                                                param = CreateParam(string.Format("@sfilter{0}", m_filterParams.Count), m_SystemFilter.Parts[i].DBType, item);
                                                m_filterParams.Add(param);

                                                paramnames.Add(param.ParameterName);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                        }
                                    }

                                    if (paramnames.Count > 0)
                                        filterBuilder.AppendFormat("SD.[{0}] in ({1}) ", m_SystemFilter.Parts[i].FieldName, String.Join(",", paramnames));
                                    else
                                        filterBuilder.AppendFormat("1=1 ");
                                }
                                break;
                        }

                    // A skipped part gets no connector, so parts A, skipped B, C read A AND C or A
                    // OR C, joined by A's own And flag.
                    if (i < m_SystemFilter.Parts.Count - 1)
                    {
                        if (!brequiresActivity)
                        {
                            if (m_SystemFilter.Parts[i].And)
                            {
                                filterBuilder.Append(" AND ");
                            }
                            else
                            {
                                filterBuilder.Append(" OR ");
                            }
                        }
                    }
                }
                // Removes a connector left at the end when the final system parts were skipped. '
                // AND ' is 5 characters and ' OR ' is 4.
                string builtFilter = filterBuilder.ToString();
                if (builtFilter.EndsWith(" AND "))
                    filterBuilder.Length -= 5;
                else if (builtFilter.EndsWith(" OR "))
                    filterBuilder.Length -= 4;
                // If every system part was skipped, the group is still open and empty. 1=1 fills
                // it, giving for example (user) AND (1=1).
                if (filterBuilder.ToString().EndsWith("("))
                    filterBuilder.Append("1=1");
                // Closes the group opened at the start of the system section.
                filterBuilder.Append(")");
            }
            // Null when neither filter had parts. A user-only result is returned without
            // surrounding parentheses.
            return filterBuilder != null ? filterBuilder.ToString() : null;
        }
    }
}
