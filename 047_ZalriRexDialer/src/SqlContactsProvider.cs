using ZalriRex.DataAccess;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

using ZalriRex.Admin;
using Net.Calrinia.WCF.ServiceCatalogs;
using Net.Calrinia.ServiceIntegration;
using SDNDateServices;

using ZalriRex.Dialer.DataLogger;
using System.Linq;

namespace ZalriRex.Dialer
{
    #region public class SqlContactsProvider

    /// <summary>
    /// A sql server based implementation of <see cref="BaseDBContactsDataSource8">BaseDBContactsDataSource8</see>
    /// </summary>
    public partial class SqlContactsProvider : BaseDBContactsDataSource8
    {
        #region ISharedDBContactsProvider Members

        #region Private Fields

        /// <summary>
        /// The base command used at the time of locking records. 
        /// </summary>
        private string m_BaseLockCommandRequest;

        /// <summary>
        /// The base lock command is concatenated with
        /// this command to build up the unlocking command
        /// </summary>
        private string m_BaseUnlockCommandRequest;

        /// <summary>
        /// Stored procedure to mark progressive dial records
        /// as having done a tick
        /// </summary>
        private string m_BaseSetNewActivityRequest;

        /// <summary>
        /// Stored proc to mark a dial record as dial at time - callback created
        /// </summary>
        private string m_BaseSetCallbackRequest;

        /// <summary>
        /// Stored proc to mark a dial record as retry
        /// </summary>
        private string m_BaseSetRetryAtRequest;

        /// <summary>
        /// Stored proc to mark a record as retry not before
        /// </summary>
        private string m_BaseSetRetryNotBeforeRequest;

        /// <summary>
        /// Stored proc to mark a dial record as do not retry
        /// </summary>
        private string m_BaseSetDoNotRetryRequest;

        /// <summary>
        /// Stored proc to mark a dial record as do not retry agent
        /// </summary>
        private string m_BaseSetDoNotRetryAgentRequest;

        /// <summary>
        /// Retrieve by id commands. 
        /// </summary>
        private string m_BaseRetrievalByIdCommandRequest;

        /// <summary>
        /// Retrieve by customer id commands.
        /// </summary>
        private string m_BaseRetrievalByCustomerIdCommandRequest;

        /// <summary>
        /// The base retrieve command
        /// </summary>
        private string m_BaseRetrievalCommandRequest;
        /// <summary>
        /// The column list for retrieval command
        /// </summary>
        private string m_BaseRetrievalCommandRequestSuffix;

        /// <summary>
        /// The base progressive retrieve command
        /// </summary>
        private string m_BaseProgressiveRetrievalCommandRequest;
        /// <summary>
        /// The column list for progressive retrieval command
        /// </summary>
        private string m_BaseProgressiveRetrievalCommandRequestSuffix;
        /// <summary>
        /// The base targeted callbacks retrieve command
        /// </summary>
        private string m_BaseTargetedCallbacksRetrievalCommandRequest;
        /// <summary>
        /// The column list for targeted callbacks retrieval command
        /// </summary>
        private string m_BaseTargetedCallbacksRetrievalCommandRequestSuffix;
        /// <summary>
        /// Stored Procedure request to set the status
        /// </summary>
        private string m_BaseSetStatusRequest;
        /// <summary>
        /// Stored Procedure request to set the qualification
        /// </summary>
        private string m_BaseSetQualificationRequest;
        /// <summary>
        /// Stored Procedure request to get data information
        /// </summary>
        private string m_GetSystemDataInformationRequest;
        /// <summary>
        /// The sp to verify timeslot-callback list
        /// </summary>
        private string m_VerifyMissedRequest;
        /// <summary>
        /// The base nontargeted callbacks retrieve command
        /// </summary>
        private string m_BaseNonTargetedCallbacksRetrievalCommandRequest;
        /// <summary>
        /// The column list for nontargeted callbacks retrieval command
        /// </summary>
        private string m_BaseNonTargetedCallbacksRetrievalCommandRequestSuffix;
        /// <summary>
        /// The appointments context
        /// </summary>
        private string m_AppointmentsContext;


        #endregion
        /// <summary>
        /// Generate actual parameter based on SqlParameter. Used for things like
        /// IN/OUT parameters for stored procedure.
        /// </summary>
        /// <param name="paramToCopy">SqlParameter to copy</param>
        /// <returns>The copied SqlParameter</returns>
        private static SqlParameter CreateParam(SqlParameter paramToCopy)
        {
            // A new parameter is built rather than reusing the given one, because a SqlParameter
            // can belong to only one SqlParameterCollection at a time. Only name, direction, type,
            // value and size are carried over; precision, scale and other settings fall back to
            // their defaults.
            SqlParameter rc = new SqlParameter();

            rc.ParameterName = paramToCopy.ParameterName;
            rc.Direction = paramToCopy.Direction;
            rc.SqlDbType = paramToCopy.SqlDbType;
            rc.SqlValue = paramToCopy.SqlValue;
            rc.Size = paramToCopy.Size;

            return rc;

        }

        /// <summary>
        /// Attempts to determine whether the given value is compatible with the given DBType
        /// </summary>
        /// <param name="dbtype">The DBTypes enumeration value to evaluate against</param>
        /// <param name="paramValue">The source object to evaluate</param>
        /// <returns>True if the source object can be safely cast to the given DBTypes enumeration; otherwise false</returns>
        private static bool IsCompatible(DataFieldsConfiguration.DBTypes dbtype, object paramValue)
        {
            // Each case only checks whether Convert can produce the target type, and the converted
            // value is thrown away. A null value converts without throwing to the type's default
            // (false, '\0', 0, DateTime.MinValue, empty string), so null counts as compatible for
            // every type except None.
            switch (dbtype)
            {
                case DataFieldsConfiguration.DBTypes.BitType:
                    try
                    {
                        // Convert.ToBoolean accepts numbers (non-zero is true) and the strings
                        // "True"/"False" in any case. The string "1" throws a FormatException, so
                        // it is reported as incompatible.
                        bool value = Convert.ToBoolean(paramValue);
                        return true;

                    }
                    catch (Exception)
                    {
                        return false;
                    }
                case DataFieldsConfiguration.DBTypes.CharType:
                    try
                    {
                        // A string converts only if it has exactly one character, so "AB" or "" is
                        // incompatible. Integers outside the char range throw an
                        // OverflowException.
                        char value = Convert.ToChar(paramValue);
                        return true;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                case DataFieldsConfiguration.DBTypes.DateTimeType:
                    try
                    {
                        // String parsing follows the current culture, so the same text can pass on
                        // one server and fail on another.
                        DateTime value = Convert.ToDateTime(paramValue);
                        return true;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                case DataFieldsConfiguration.DBTypes.DoubleType:
                    try
                    {
                        // The string is parsed with the current culture's decimal separator.
                        double value = Convert.ToDouble(paramValue);
                        return true;

                    }
                    catch (Exception)
                    {
                        return false;
                    }
                case DataFieldsConfiguration.DBTypes.IntType:
                    try
                    {
                        // Floating-point input is rounded, not rejected: 12.7 gives 13 and 2.5
                        // gives 2 (round half to even). A string such as "12.7" throws, and
                        // 3000000000 overflows, so both are incompatible.
                        int value = Convert.ToInt32(paramValue);
                        return true;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                case DataFieldsConfiguration.DBTypes.StringType:
                    try
                    {
                        // Any object, including null, converts to a string, so this case always
                        // returns true.
                        string value = Convert.ToString(paramValue);
                        return true;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                case DataFieldsConfiguration.DBTypes.None:
                    return false;
                // Enum values added later are treated as incompatible until a case is added for
                // them.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Create a SqlParameter that can be passed to 'SqlCommand.Parameters.Add'
        /// </summary>
        /// <param name="paramName">The name of the parameter. Must match the sproc</param>
        /// <param name="dbtype">The type of the DB param.</param>
        /// <param name="paramValue">The input value.</param>
        /// <returns>SqlParameter for use in 'SqlCommand.Parameters.Add'</returns>
        private static SqlParameter CreateParam(string paramName, DataFieldsConfiguration.DBTypes dbtype,
                                                object paramValue)
        {
            // Builds an input-only parameter. When conversion to the configured type fails, the
            // raw value is kept and SqlDbType is left for SqlClient to infer from that value, so
            // the command can still run with an untyped parameter.
            SqlParameter rc = new SqlParameter();

            rc.ParameterName = paramName;
            rc.Direction = ParameterDirection.Input;

            // Like IsCompatible, a null value is turned into the type's default, not into DBNull,
            // wherever Convert accepts it. A dbtype with no matching case leaves Value unset.
            switch (dbtype)
            {
                case DataFieldsConfiguration.DBTypes.BitType:

                    rc.Value = paramValue;
                    // Try to convert the input to a bool
                    try
                    {
                        rc.Value = Convert.ToBoolean(paramValue);
                        // SqlDbType is set only after the conversion succeeds, so a failed
                        // conversion never leaves a typed parameter holding an unconverted value.
                        rc.SqlDbType = SqlDbType.Bit;
                    }
                    catch (Exception)
                    {
                        rc.Value = paramValue;
                    }
                    break;

                case DataFieldsConfiguration.DBTypes.CharType:

                    // Try the convert the input to a char
                    try
                    {
                        rc.Value = Convert.ToChar(paramValue);
                        rc.SqlDbType = SqlDbType.Char;
                    }
                    catch (Exception)
                    {
                        rc.Value = paramValue;
                    }
                    break;


                case DataFieldsConfiguration.DBTypes.DateTimeType:

                    // Try to convert the input to a datetime
                    try
                    {

                        // SqlDbType.DateTime holds only dates from 1753 onward, so an earlier
                        // converted value is rejected when the command runs, not here.
                        rc.Value = Convert.ToDateTime(paramValue);
                        rc.SqlDbType = SqlDbType.DateTime;
                    }
                    catch (Exception)
                    {
                        rc.Value = paramValue;
                    }
                    break;

                case DataFieldsConfiguration.DBTypes.DoubleType:

                    // Try to convert the input to a double
                    try
                    {
                        rc.Value = Convert.ToDouble(paramValue);
                        rc.SqlDbType = SqlDbType.Float;
                    }
                    catch (Exception)
                    {
                        rc.Value = paramValue;
                    }
                    break;

                case DataFieldsConfiguration.DBTypes.IntType:

                    //Try to convert to a int
                    try
                    {
                        // Same rounding as in IsCompatible: 2.5 becomes 2 and 3.5 becomes 4.
                        rc.Value = Convert.ToInt32(paramValue);
                        rc.SqlDbType = SqlDbType.Int;
                    }
                    catch (Exception)
                    {
                        rc.Value = paramValue;
                    }
                    break;

                case DataFieldsConfiguration.DBTypes.StringType:

                    // Try to convert to a string
                    try
                    {
                        rc.Value = Convert.ToString(paramValue);
                        rc.SqlDbType = SqlDbType.VarChar;
                        // With a fixed Size on a VarChar input, SqlClient sends at most 250
                        // characters, so longer text is cut off instead of raising an error. A
                        // fixed size also keeps the parameter declaration the same from call to
                        // call.
                        rc.Size = 250;

                    }
                    catch (Exception)
                    {
                        rc.Value = paramValue;
                        // The size is applied even when the value stays untyped, so the length
                        // limit is the same on both paths.
                        rc.Size = 250;
                    }
                    break;

                case DataFieldsConfiguration.DBTypes.None:

                    // None type. Just use the input val
                    rc.Value = paramValue;
                    break;
            }

            return rc;
        }
        #region	string BaseRetrievalRowCountPart()
        /// <summary>
        /// Builds up the row count piece of the select command
        /// </summary>
        private string BaseRetrievalRowCountPart()
        {
            // This caps the rows returned by the statements that follow in the same batch, so it
            // must come before the select. The setting lasts for the whole session until "set
            // rowcount 0" is run, and @number has to be added as a parameter by the caller.
            return @"set rowcount @number";
        }
        #endregion

        #region	string BaseRetrievalSelectPart(string dataSource)
        /// <summary>
        /// Returns the base select part so that the table name can be substituted as appropriate.
        /// </summary>
        private string BaseRetrievalSelectPart(string dataSource)
        {
            string s;

            // Only destination fields whose Value is -1 are pulled from the contact table,
            // together with every other meaningful field. Each one is aliased with a "CD" prefix
            // so a reader can tell contact columns apart from system-data columns, which use the
            // "SD" prefix.
            List<string> lstCopiedFields = new List<string>();
            for (int i = 0; i < m_DestinationFields.Count; i++)
            {
                // Field names are placed inside square brackets. The dataSource and system-data
                // table names, however, are inserted exactly as given, so any quoting they need
                // must already be part of those strings.
                if (m_DestinationFields.Values[i].Value == -1)
                {
                    lstCopiedFields.Add(string.Format(
                                @"CD.[{0}] as [CD{0}]", m_DestinationFields.Values[i].Name));
                }
            }
            for (int i = 0; i < m_OtherMeaningFulFields.Count; i++)
            {
                lstCopiedFields.Add(string.Format(
                                @"CD.[{0}] as [CD{0}]", m_OtherMeaningFulFields.Keys[i]));
            }

            // There are six shapes of select, depending on whether a description field, a customer
            // id field and copied fields exist. The placeholder numbers move between the shapes,
            // so when a column is added, each format string has to be checked against its own
            // argument list.
            if (string.IsNullOrEmpty(m_FieldDescription))
            {
                if (string.IsNullOrEmpty(m_FieldCustomerId))
                {
                    if (lstCopiedFields.Count == 0)
                    {
                        // A user filter or sort order may refer to contact columns, so the contact
                        // table is joined even when no contact column is selected.
                        if ((m_UserFilter != null && m_UserFilter.Parts.Count > 0) ||
                            m_UserSortOrder != null && m_UserSortOrder.Parts.Count > 0)
                            s = string.Format(
                                                @"select SD.Internal__Id__ as SDInternal__Id__, SD.DialEndDate as SDDialEndDate, SD.State as SDState, SD.ExpectedProfit as SDExpectedProfit, SD.TargetDestination as SDTargetDestination, SD.TargetMedia as SDTargetMedia, SD.TargetHandler as SDTargetHandler, SD.LastDialStatusCount as SDLastDialStatusCount, SD.LastDialStatus as SDLastDialStatus, SD.TotalDialed as SDTotalDialed, SD.ImportTag as SDImportTag, SD.ImportSequence as SDImportSequence, SD.Voicemail as SDVoicemail, SD.DialingModeOverride as SDDialingModeOverride, SD.VoicemailResource as SDVoicemailResource, SD.LastOriginator as SDLastOriginator, SD.OriginatorStrategy as SDOriginatorStrategy, SD.UUI as SDUUI from {2} CD inner join {3} SD on CD.[{0}]=SD.Internal__Id__ ",
                                                m_FieldContactId, string.Join(",", lstCopiedFields.ToArray()), dataSource, m_SystemDataTable);
                        else
                            s = string.Format(
                                                @"select SD.Internal__Id__ as SDInternal__Id__, SD.DialEndDate as SDDialEndDate, SD.State as SDState, SD.ExpectedProfit as SDExpectedProfit, SD.TargetDestination as SDTargetDestination, SD.TargetMedia as SDTargetMedia, SD.TargetHandler as SDTargetHandler, SD.LastDialStatusCount as SDLastDialStatusCount, SD.LastDialStatus as SDLastDialStatus, SD.TotalDialed as SDTotalDialed, SD.ImportTag as SDImportTag, SD.ImportSequence as SDImportSequence, SD.Voicemail as SDVoicemail, SD.DialingModeOverride as SDDialingModeOverride, SD.VoicemailResource as SDVoicemailResource, SD.LastOriginator as SDLastOriginator, SD.OriginatorStrategy as SDOriginatorStrategy, SD.UUI as SDUUI from {3} SD ",
                                                m_FieldContactId, string.Join(",", lstCopiedFields.ToArray()), dataSource, m_SystemDataTable);
                    }
                    else
                    {
                        // An inner join means that a contact row without a matching Internal__Id__
                        // in the system-data table, or the other way round, is left out of the
                        // result.
                        s = string.Format(
                                            @"select SD.Internal__Id__ as SDInternal__Id__, CD.[{0}] as [CD{0}], {1}, SD.DialEndDate as SDDialEndDate, SD.State as SDState, SD.ExpectedProfit as SDExpectedProfit, SD.TargetDestination as SDTargetDestination, SD.TargetMedia as SDTargetMedia, SD.TargetHandler as SDTargetHandler, SD.LastDialStatusCount as SDLastDialStatusCount, SD.LastDialStatus as SDLastDialStatus, SD.TotalDialed as SDTotalDialed, SD.ImportTag as SDImportTag, SD.ImportSequence as SDImportSequence, SD.Voicemail as SDVoicemail, SD.DialingModeOverride as SDDialingModeOverride, SD.VoicemailResource as SDVoicemailResource, SD.LastOriginator as SDLastOriginator, SD.OriginatorStrategy as SDOriginatorStrategy, SD.UUI as SDUUI from {2} CD inner join {3} SD on CD.[{0}]=SD.Internal__Id__ ",
                                            m_FieldContactId, string.Join(",", lstCopiedFields.ToArray()), dataSource, m_SystemDataTable);
                    }
                }
                else
                {
                    if (lstCopiedFields.Count == 0)
                    {
                        s = string.Format(
                                            @"select SD.Internal__Id__ as SDInternal__Id__, CD.[{0}] as [CD{0}], CD.[{1}] as [CD{1}], SD.DialEndDate as SDDialEndDate, SD.State as SDState, SD.ExpectedProfit as SDExpectedProfit, SD.TargetDestination as SDTargetDestination, SD.TargetMedia as SDTargetMedia, SD.TargetHandler as SDTargetHandler, SD.LastDialStatusCount as SDLastDialStatusCount, SD.LastDialStatus as SDLastDialStatus, SD.TotalDialed as SDTotalDialed, SD.ImportTag as SDImportTag, SD.ImportSequence as SDImportSequence, SD.Voicemail as SDVoicemail, SD.DialingModeOverride as SDDialingModeOverride, SD.VoicemailResource as SDVoicemailResource, SD.LastOriginator as SDLastOriginator, SD.OriginatorStrategy as SDOriginatorStrategy, SD.UUI as SDUUI from {3} CD inner join {4} SD on CD.[{0}]=SD.Internal__Id__ ",
                                            m_FieldContactId, m_FieldCustomerId, string.Join(",", lstCopiedFields.ToArray()), dataSource, m_SystemDataTable);

                    }
                    else
                    {
                        s = string.Format(
                                            @"select SD.Internal__Id__ as SDInternal__Id__, CD.[{0}] as [CD{0}], CD.[{1}] as [CD{1}], {2}, SD.DialEndDate as SDDialEndDate, SD.State as SDState, SD.ExpectedProfit as SDExpectedProfit, SD.TargetDestination as SDTargetDestination, SD.TargetMedia as SDTargetMedia, SD.TargetHandler as SDTargetHandler, SD.LastDialStatusCount as SDLastDialStatusCount,  SD.LastDialStatus as SDLastDialStatus, SD.TotalDialed as SDTotalDialed, SD.ImportTag as SDImportTag, SD.ImportSequence as SDImportSequence, SD.Voicemail as SDVoicemail, SD.DialingModeOverride as SDDialingModeOverride, SD.VoicemailResource as SDVoicemailResource, SD.LastOriginator as SDLastOriginator, SD.OriginatorStrategy as SDOriginatorStrategy, SD.UUI as SDUUI from {3} CD inner join {4} SD on CD.[{0}]=SD.Internal__Id__ ",
                                            m_FieldContactId, m_FieldCustomerId, string.Join(",", lstCopiedFields.ToArray()), dataSource, m_SystemDataTable);
                    }
                }

            }
            else
            {
                if (string.IsNullOrEmpty(m_FieldCustomerId))
                {
                    s = string.Format(
                                        @"select SD.Internal__Id__ as SDInternal__Id__, CD.[{0}] as [CD{0}], CD.[{1}] as [CD{1}]{2}, SD.DialEndDate as SDDialEndDate, SD.State as SDState, SD.ExpectedProfit as SDExpectedProfit, SD.TargetDestination as SDTargetDestination, SD.TargetMedia as SDTargetMedia, SD.TargetHandler as SDTargetHandler, SD.LastDialStatusCount as SDLastDialStatusCount, SD.LastDialStatus as SDLastDialStatus, SD.TotalDialed as SDTotalDialed, SD.ImportTag as SDImportTag, SD.ImportSequence as SDImportSequence, SD.Voicemail as SDVoicemail, SD.DialingModeOverride as SDDialingModeOverride, SD.VoicemailResource as SDVoicemailResource, SD.LastOriginator as SDLastOriginator, SD.OriginatorStrategy as SDOriginatorStrategy, SD.UUI as SDUUI from {3} CD inner join {4} SD on CD.[{0}]=SD.Internal__Id__ ",
                                        m_FieldContactId, m_FieldDescription, string.Concat(lstCopiedFields.ConvertAll(f => "," + f)), dataSource, m_SystemDataTable);
                }
                else
                {
                    s = string.Format(
                                        @"select SD.Internal__Id__ as SDInternal__Id__, CD.[{0}] as [CD{0}], CD.[{1}] as [CD{1}], CD.[{2}] as [CD{2}]{3}, SD.DialEndDate as SDDialEndDate, SD.State as SDState, SD.ExpectedProfit as SDExpectedProfit, SD.TargetDestination as SDTargetDestination, SD.TargetMedia as SDTargetMedia, SD.TargetHandler as SDTargetHandler, SD.LastDialStatusCount as SDLastDialStatusCount, SD.LastDialStatus as SDLastDialStatus, SD.TotalDialed as SDTotalDialed, SD.ImportTag as SDImportTag, SD.ImportSequence as SDImportSequence, SD.Voicemail as SDVoicemail, SD.DialingModeOverride as SDDialingModeOverride, SD.VoicemailResource as SDVoicemailResource, SD.LastOriginator as SDLastOriginator, SD.OriginatorStrategy as SDOriginatorStrategy, SD.UUI as SDUUI from {4} CD inner join {5} SD on CD.[{0}]=SD.Internal__Id__ ",
                                        m_FieldContactId, m_FieldDescription, m_FieldCustomerId, string.Concat(lstCopiedFields.ConvertAll(f => "," + f)), dataSource, m_SystemDataTable);

                }
            }

            return s;
        }
        #endregion
        #endregion
    }
    #endregion
}
