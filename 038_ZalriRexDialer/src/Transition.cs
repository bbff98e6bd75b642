/*
 * One stored sample of an agent's wrapup outcome, mapped by the DBSerializable attributes to a row
 * of the AgentStats table with Id as primary key.
 */
using System;
using ZalriRex.Data;

namespace ZalriRex.Dialer
{
	[DBSerializable( Description="Agents statisics", TableName="AgentStats")]
	public class Transition
	{
		public Transition()
		{}

		/// <summary>
		/// string.Intern throws on null, so agentId and contactAssociation must be set; interning
		/// lets equal identifiers share one string instance.
		/// </summary>
		public Transition(string id, string agentId, MediaType media, string contactAssociation, bool ready, int onlineDuration, int wrapupDuration)
		{
			m_Id = id;
			m_AgentId = string.Intern(agentId);
			m_Media = media;
			m_ContactAssociation = string.Intern(contactAssociation);
			m_Ready = ready;
			m_OnlineDuration = onlineDuration;
			m_WrapupDuration = wrapupDuration; 
		}

		private string m_Id;
		/// <summary>
		/// Char(32) fits a GUID in "N" format, which is how AgentDialingStats makes new ids.
		/// </summary>
		[DBSerializableField( Length=32, Collate="Latin1_General_BIN", Nullable=false,
			 FieldType=System.Data.SqlDbType.Char, Description="The record identifier.")]
		[DBPrimaryKeyField()]
		public string Id 
		{
			get {return m_Id;}
			set {m_Id = value;}
		}

		private string m_AgentId;
		[DBSerializableField( Length=32, Collate="Latin1_General_BIN", Nullable=false, FieldType=System.Data.SqlDbType.Char, Description="The agent identifier.")]
		public string AgentId
		{
			get{ return m_AgentId ;}
			// Interned again on set, so a null value throws here as well.
			set{ m_AgentId = string.Intern(value) ;}
		}

        private string m_ContactAssociation;
        [DBSerializableField(Length = 32, Collate = "Latin1_General_BIN", Nullable = false,
                FieldType = System.Data.SqlDbType.Char, Description = "The agent identifier.")]
        public string ContactAssociation
        {
            get { return m_ContactAssociation; }
            set { m_ContactAssociation = string.Intern(value); }
        }

		private MediaType m_Media;
		[DBSerializableField( Nullable = false)]
		public int MediaCode
		{
			// The enum is exposed as an int because the column stores the numeric media code; any
			// int is accepted on set.
			get{ return (int) m_Media ;}
			set{ m_Media = (MediaType)value ;}
		}

		private int m_OnlineDuration;
		[DBSerializableField( Nullable= false)]
		public int OnlineDuration 
		{
			get {return m_OnlineDuration;}
			set {m_OnlineDuration = value;}
		}

		private int m_WrapupDuration;
		[DBSerializableField( Nullable= false)]
		public int WrapupDuration 
		{
			get {return m_WrapupDuration;}
			set {m_WrapupDuration = value;}
		}

		private bool               m_Ready;
		[DBSerializableField( Nullable = false)]
		public bool  Ready
		{
			get{ return m_Ready ;}
			set{ m_Ready = value ;}
		}

		/// <summary>
		/// Has no DBSerializableField attribute; it is set for rows loaded from the database so
		/// Transitions.Add does not queue them for insert.
		/// </summary>
		private bool m_ComingFromDB =false;
		public bool IsComingFromDb
		{
			get {return m_ComingFromDB;}
			set {m_ComingFromDB = value;}
		}
	}
}
