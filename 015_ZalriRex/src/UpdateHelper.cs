/*
 * Collects field name/value pairs and writes them in one SQL Server command to the Data table of
 * the campaign linked to an activity. Callers queue pairs with AddUpdatedField, call ApplyUpdate
 * with the ids, and can reset the queue with ClearUpdatedField. The two parallel lists are the
 * shared state and stay aligned by index. ApplyUpdate looks up the activity, its campaign and the
 * campaign's data field configuration through AdminAccess. It then builds an update-or-insert
 * statement keyed on Internal__Id__, and optionally on a customer id column, binds every value as
 * a parameter, and logs rather than rethrows any failure.
 */
using System;
using System.Collections.Generic;

using ZalriRex.Admin;

namespace ZalriRex
{
    public class UpdateHelper
    {
        AdminAccess m_AdminAccess;
        List<string> m_Fields = new List<string>();
        List<string> m_Values = new List<string>();
        
        public UpdateHelper(AdminAccess aa)
        {
            m_AdminAccess = aa;
        }

        public void AddUpdatedField(string strFieldName, string strFieldValue)
        {
            m_Fields.Add(strFieldName);
            m_Values.Add(strFieldValue);
        }

        public void ClearUpdatedField()
        {
            m_Fields = new List<string>();
            m_Values = new List<string>();
        }

        /// <summary>
        /// Doubles every closing bracket so the name can sit inside [ ] as a SQL Server identifier;
        /// for example a]b becomes a]]b, giving [a]]b]. A null name passes through as null.
        /// </summary>
        private static string QuoteName(string name)
        {
            return name == null ? null : name.Replace("]", "]]");
        }

        public void ApplyUpdate(string ActivityId, string InternalId, string customerId)
        {
            // With nothing queued, no lookup or connection happens and nothing is written.
            if (m_Fields.Count == 0)
                return;

            // Both ids must be non-empty; otherwise the call returns without doing anything.
            if (string.IsNullOrEmpty(ActivityId) == false && string.IsNullOrEmpty(InternalId) == false)
            {
                IActivity activity = m_AdminAccess.GetActivity(ActivityId);
                string campaignId = activity.CampaignId;

                if (string.IsNullOrEmpty(campaignId) == false)
                {
                    Campaign campaign = m_AdminAccess.GetCampaign(campaignId);
                    if (campaign != null)
                    {
                        DataFieldsConfiguration dataFieldsConfiguration = campaign.DataFieldsConfiguration;
                        if (dataFieldsConfiguration != null)
                        {
                            System.Data.SqlClient.SqlConnection sqlConnection = null;
                            System.Data.SqlClient.SqlCommand sqlCommand = null;

                            try
                            {
                                sqlConnection = campaign.ConnectionProperties.CreateConnection(null);
                                sqlConnection.Open();
                                sqlCommand = new System.Data.SqlClient.SqlCommand();
                                sqlCommand.Connection = sqlConnection;

                                // Each queued field i yields three pieces: "[name]=@Param{i}" for
                                // the UPDATE SET list, "[name]" for the INSERT column list and
                                // "@Param{i}" for the VALUES list. With fields Name and Age, the
                                // SET list becomes [Name]=@Param0,[Age]=@Param1.
                                string[] strInternalUp = new string[m_Fields.Count];
                                List<string> fieldList = new List<string>();
                                List<string> dataList = new List<string>();
                                for (int i = 0; i < m_Fields.Count; i++)
                                {
                                    strInternalUp[i] = string.Format("[{0}]=@Param{1}", QuoteName(m_Fields[i]), i);
                                    fieldList.Add(string.Format("[{0}]", QuoteName(m_Fields[i])));
                                    dataList.Add(string.Format("@Param{0}", i));
                                }

                                String strInternalFields = String.Join(",", fieldList.ToArray());
                                String strInternalInsert_Data = String.Join(",", dataList.ToArray());

                                System.Data.SqlClient.SqlParameter sqlparam = null;
                                // Matching on the customer id is used only when the configuration
                                // names a customer id column and a non-empty customer id was
                                // passed.
                                if ((((dataFieldsConfiguration.CustomerIdField != null && !String.IsNullOrEmpty(dataFieldsConfiguration.CustomerIdField.Name)) && !String.IsNullOrEmpty(customerId))))
                                {
                                    // The statement first tries the row with the internal id, then
                                    // a row with the customer id. It inserts a new row holding
                                    // both ids plus the fields only when neither exists. {3} is
                                    // the quoted customer column name, and {1} and {2} get a
                                    // leading comma so they append to the fixed id columns.
                                    sqlCommand.CommandText = string.Format(@"if exists (select * from Data where Internal__Id__=@InternalID) UPDATE Data SET {0} WHERE Internal__Id__=@InternalID else if exists (select * from Data where [{3}]=@CustomerId) UPDATE Data SET {0} WHERE [{3}]=@CustomerId else insert into Data (Internal__Id__, [{3}]{1}) values (@InternalID, @CustomerId{2})", String.Join(",", strInternalUp), string.IsNullOrEmpty(strInternalFields) == true ? string.Empty : "," + strInternalFields, string.IsNullOrEmpty(strInternalInsert_Data) == true ? string.Empty : "," + strInternalInsert_Data, QuoteName(dataFieldsConfiguration.CustomerIdField.Name));

                                    sqlparam = sqlCommand.CreateParameter();
                                    sqlparam.ParameterName = "@CustomerId";
                                    sqlparam.SqlValue = customerId;
                                    sqlparam.SqlDbType = System.Data.SqlDbType.Char;
                                    sqlparam.Size = 32;
                                    sqlCommand.Parameters.Add(sqlparam);
                                }
                                else
                                    sqlCommand.CommandText = string.Format("if exists (select * from Data where Internal__Id__=@InternalID) UPDATE Data SET {0} WHERE Internal__Id__=@InternalID else insert into Data (Internal__Id__{1}) values (@InternalID{2})", string.Join(",", strInternalUp), string.IsNullOrEmpty(strInternalFields) == true ? string.Empty : "," + strInternalFields, string.IsNullOrEmpty(strInternalInsert_Data) == true ? string.Empty : "," + strInternalInsert_Data);
                                
                                // then the internal id field
                                sqlparam = sqlCommand.CreateParameter();
                                sqlparam.ParameterName = "@InternalID";
                                if (InternalId == null)
                                {
                                    sqlparam.SqlValue = System.DBNull.Value;
                                }
                                else
                                {
                                    sqlparam.SqlValue = InternalId;
                                }
                                // The internal id is bound as fixed-length char of size 32, the
                                // same way as the customer id.
                                sqlparam.SqlDbType = System.Data.SqlDbType.Char;
                                sqlparam.Size = 32;
                                sqlCommand.Parameters.Add(sqlparam);

                                for (int i = 0; i < m_Fields.Count; i++)
                                {
                                    sqlparam = sqlCommand.CreateParameter();
                                    sqlparam.ParameterName = string.Format("@Param{0}", i);
                                    // No type is set here, so SqlClient infers one from the string
                                    // value. The names match the @Param{i} placeholders built
                                    // above by the same index.
                                    sqlparam.SqlValue = m_Values[i];
                                    sqlCommand.Parameters.Add(sqlparam);
                                }

                                // One batch does both the existence checks and the write, so a
                                // single round trip performs either the update or the insert.
                                sqlCommand.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                // Any exception from connecting, building or running the command
                                // is written to trace under the category CrBaseDataScript and
                                // swallowed, so callers get no signal that the write failed.
                                System.Diagnostics.Trace.WriteLine(ex.ToString(), "CrBaseDataScript");
                            }
                            finally
                            {
                                // Runs whether or not the command succeeded; the connection is
                                // still null if CreateConnection threw.
                                if (sqlConnection != null)
                                    sqlConnection.Close();
                            }
                        }
                    }
                }
            }
        }
    }
}
