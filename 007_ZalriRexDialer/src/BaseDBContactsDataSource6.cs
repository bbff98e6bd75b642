/*
 * Adds a SuggestNextActionIsCallback overload that carries a uui string, alongside the
 * twelve-argument version inherited from BaseDBContactsDataSource5. It repeats that flow: lock,
 * open the callback command's connection, and insert a bare contact row when needed. It then lets
 * the new abstract PrepareSetCallback overload, which also receives uui, fill and run
 * m_SetCallbackCommand.
 */
namespace ZalriRex.Dialer
{
	using System;
	using System.Data.SqlClient;
	using System.Collections.Generic;

	using ZalriRex;
	using ZalriRex.ApplicationServer.Diagnostics;

	/// <summary>
	/// Implementa la funzione per la gestione dei callback impostati dall'agente durante la telefonata.
	/// </summary>
	public abstract class BaseDBContactsDataSource6 : BaseDBContactsDataSource5, IContactsDataSource7
	{
		#region Inibiti
		/// <summary>
		/// Takes the same arguments as the inherited hook, plus uui; the inserting step in this
		/// class never reads uui.
		/// </summary>
		protected abstract void PrepareSetCallback(string internalId, string agentId, string targetHandler, string targetActivityId, string previousActivity, string targetDestination, DateTime dialStartDate, DateTime dialEndDate, int dialingModeOverride, bool increaseDialed, string voicemail, string voicemailResource, string uui);

		public void SuggestNextActionIsCallback(string contactId, string agentId, string targetHandler, string targetActivityId, string previousActivity, string targetDestination, DateTime dialStartDate, DateTime dialEndDate, int dialingModeOverride, bool increaseDialed, string voicemail, string voicemailResource, string uui)
		{
            lock(this)
			{
				try
				{
					OpenConnection(m_SetCallbackCommand);
					// Skipped when no contact-id column is configured; in that case only the
					// callback command runs.
					if(!String.IsNullOrEmpty(m_FieldContactId))
					{	// Update contact table
						// The insert shares the connection opened for the callback command. If
						// that connection creates a command that is not a SqlCommand, the result
						// is null and the call fails into the catch.
						SqlCommand updateCallbackCmd = m_SetCallbackCommand.Connection.CreateCommand() as SqlCommand;
						string tableLiteral = (m_UserDataTable ?? string.Empty).Replace("'", "''");
						string tableName = QuoteIdentifier(m_UserDataTable);
						List<string> fields = new List<string>();
						List<string> fieldvalues = new List<string>();

                        for(int i = 0; i < m_DestinationFields.Count; i++)
						{
							// Searching for destination fields
							if(m_DestinationFields.Values[i].Meaning == DestinationFieldMeaning.Destination)
							{
								fields.Add(QuoteIdentifier(m_DestinationFields.Values[i].Name));
								fieldvalues.Add("@Phone");
							}
						}
						// Inserts only into an existing table that lacks this Internal__Id__. It
						// writes the destination to every Destination-meaning column or, when none
						// is configured, inserts just the id.
						if(fields.Count > 0)
							updateCallbackCmd.CommandText = String.Format("if OBJECT_ID(N'{2}',N'U') is not null if not exists (select * from {3} where Internal__Id__=@InternalID)  insert into {3} (Internal__Id__, {0}) values (@InternalID, {1})", String.Join(",", fields.ToArray()), String.Join(",", fieldvalues.ToArray()), tableLiteral, tableName);
						else
							updateCallbackCmd.CommandText = String.Format("if OBJECT_ID(N'{0}',N'U') is not null if not exists (select * from {1} where Internal__Id__=@InternalID)  insert into {1} (Internal__Id__) values (@InternalID)", tableLiteral, tableName);

						updateCallbackCmd.Parameters.AddWithValue("@InternalID", contactId);
						if(targetDestination != null)
							updateCallbackCmd.Parameters.AddWithValue("@Phone", targetDestination);
						else
							updateCallbackCmd.Parameters.AddWithValue("@Phone", DBNull.Value);

						updateCallbackCmd.ExecuteNonQuery();
					}

					PrepareSetCallback(contactId, agentId, targetHandler, targetActivityId, previousActivity, targetDestination, dialStartDate, dialEndDate, dialingModeOverride, increaseDialed, voicemail, voicemailResource, uui);

					m_SetCallbackCommand.ExecuteNonQuery();
				}
				catch(Exception exc)
				{
					// A failing insert also prevents the callback command from running; both kinds
					// of failure end up in this single log entry.
					Monitoring.Log(string.Format("While executing {0}: {1}", m_SetCallbackCommand.CommandText, exc), m_ContextTrace, MonitoringLevel.Errors);
				}
				finally
				{
					try
					{
						m_SetCallbackCommand.Connection.Close();
					}
					catch
					{
					}
				}
			}
		}

		#endregion
	}
}
