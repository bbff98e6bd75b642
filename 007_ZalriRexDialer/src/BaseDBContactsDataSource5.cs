/*
 * Records a callback the agent suggested during a call. Under the instance lock, it opens the
 * callback command's connection and first makes sure the contacts table has a row for the contact.
 * It then lets the abstract PrepareSetCallback fill m_SetCallbackCommand and runs it on the same
 * open connection. Errors are logged and not rethrown, and the connection is closed in every case.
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
	public abstract class BaseDBContactsDataSource5 : BaseDBContactsDataSource4, IContactsDataSource6
	{
		/// <summary>
		/// Racchiude un nome di tabella o di campo tra parentesi quadre.
		/// </summary>
		protected static string QuoteIdentifier(string name)
		{
			// Doubling ] keeps the name inside one bracketed identifier, so a]b becomes [a]]b];
			// null gives [].
			return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
		}

		#region Inibiti
		protected abstract void PrepareSetCallback(string internalId, string agentId, string targetHandler, string targetActivityId, string previousActivity, string targetDestination, DateTime dialStartDate, DateTime dialEndDate, int dialingModeOverride, bool increaseDialed, string voicemail, string voicemailResource);

		public void SuggestNextActionIsCallback(string contactId, string agentId, string targetHandler, string targetActivityId, string previousActivity, string targetDestination, DateTime dialStartDate, DateTime dialEndDate, int dialingModeOverride, bool increaseDialed, string voicemail, string voicemailResource)
		{
			lock(this)
			{
				try
				{
					OpenConnection(m_SetCallbackCommand);
					// The row is added only when a contact-id column is configured, and always
					// before the callback command runs.
					if(!String.IsNullOrEmpty(m_FieldContactId))
					{	// Update contact table
						SqlCommand updateCallbackCmd = m_SetCallbackCommand.Connection.CreateCommand() as SqlCommand;
						// The table name goes into the N'...' literal for OBJECT_ID with its
						// single quotes doubled, and into the statement as a bracketed identifier.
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
						// The insert runs only if the table exists and has no row with this
						// Internal__Id__. Every Destination column gets the same @Phone value; for
						// example, columns Tel1 and Tel2 give (Internal__Id__, [Tel1],[Tel2])
						// values (@InternalID, @Phone,@Phone).
						if(fields.Count > 0)
							updateCallbackCmd.CommandText = String.Format("if OBJECT_ID(N'{2}',N'U') is not null if not exists (select * from {3} where Internal__Id__=@InternalID)  insert into {3} (Internal__Id__, {0}) values (@InternalID, {1})", String.Join(",", fields.ToArray()), String.Join(",", fieldvalues.ToArray()), tableLiteral, tableName);
						else
							updateCallbackCmd.CommandText = String.Format("if OBJECT_ID(N'{0}',N'U') is not null if not exists (select * from {1} where Internal__Id__=@InternalID)  insert into {1} (Internal__Id__) values (@InternalID)", tableLiteral, tableName);

						updateCallbackCmd.Parameters.AddWithValue("@InternalID", contactId);
						// A null destination is sent as DBNull, so the destination columns are
						// stored as SQL NULL.
						if(targetDestination != null)
							updateCallbackCmd.Parameters.AddWithValue("@Phone", targetDestination);
						else
							updateCallbackCmd.Parameters.AddWithValue("@Phone", DBNull.Value);

						updateCallbackCmd.ExecuteNonQuery();
					}

					PrepareSetCallback(contactId, agentId, targetHandler, targetActivityId, previousActivity, targetDestination, dialStartDate, dialEndDate, dialingModeOverride, increaseDialed, voicemail, voicemailResource);

					m_SetCallbackCommand.ExecuteNonQuery();
				}
				catch(Exception exc)
				{
					Monitoring.Log(string.Format("While executing {0}: {1}", m_SetCallbackCommand.CommandText, exc), m_ContextTrace, MonitoringLevel.Errors);
				}
				finally
				{
					try { m_SetCallbackCommand.Connection.Close(); }
					catch { }
				}
			}
		}

		#endregion
	}
}
