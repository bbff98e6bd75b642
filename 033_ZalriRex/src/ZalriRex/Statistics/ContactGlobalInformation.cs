/*
 * Holds per-contact data that applies to every media type: identifiers, dialing mode, direction,
 * endpoints, disconnect details, recording state, agent disposition ids and the last dialer
 * action. Every property except ContactTypeDescription is a plain get/set over a private backing
 * field with no validation. Callers may therefore store any value, including null, and the
 * properties can be set in any order. Most string fields start as empty strings and most int ids
 * start at -1, but the four dialer-action fields keep the runtime defaults. ContactTypeDescription
 * is computed on each read from the media type, direction, activity id and campaign id.
 */
using System;
using ZalriRex.Data;

namespace ZalriRex.Statistics
{
	#region ContactGlobalInformation - VersionH

	/// <summary>
	/// Represents information about the contact that is global, as in, makes sense for
	/// every contact type.
	/// </summary>
	[Serializable]
	public class ContactGlobalInformation
	{
		/// <summary>
		/// All starting values come from the field initializers, which run before this empty body.
		/// </summary>
		public ContactGlobalInformation()
		{
		}

        /// <summary>
        /// Stays NotSet until a caller assigns a mode; nothing in this class derives it from the
        /// other fields.
        /// </summary>
        private Data.OutboundMode m_DialingMode = Data.OutboundMode.NotSet;

        public Data.OutboundMode DialingMode
        {
            get
            {
                return m_DialingMode;
            }
            set
            {
                m_DialingMode = value;
            }
        }

        private bool m_LockedDialing = false;

        public bool LockedDialing
        {
            get
            {
                return m_LockedDialing;
            }
            set
            {
                m_LockedDialing = value;
            }
        }

		private string m_ContactId = "";
		/// <summary>
		/// Gets/sets The ContactId of the connect.
		/// </summary>
		public string ContactId
		{
			get
			{
				return m_ContactId;
			}

			set
			{
				m_ContactId = value;
			}
		}

		private string m_ContactListId = "";
		/// <summary>
		/// Gets/sets The ContactListId of the connect.
		/// </summary>
		public string ContactListId
		{
			get
			{
				return m_ContactListId;
			}

			set
			{
				m_ContactListId = value;
			}
		}

		private string m_CustomerId = "";
		/// <summary>
		/// Gets/sets The CustomerId of the connect.
		/// </summary>
		public string CustomerId
		{
			get
			{
				return m_CustomerId;
			}

			set
			{
				m_CustomerId = value;
			}
		}

		/// <summary>
		/// The empty-string default matters because ContactTypeDescription tests this field with ==
		/// "". A null assigned here is not equal to "", so it counts as present and yields an
		/// "Agent" label.
		/// </summary>
		private string m_CampaignId = "";
		/// <summary>
		/// Gets/sets The CampaignId of the connect.
		/// </summary>
		public string CampaignId
		{
			get
			{
				return m_CampaignId;
			}

			set
			{
				m_CampaignId = value;
			}
		}

		/// <summary>
		/// Like CampaignId, this defaults to "" so that a voice contact with neither id set gets
		/// the plain "Inbound" or "Outbound" label. The value also appears as the third part of the
		/// fallback description.
		/// </summary>
		private string m_ActivityId = "";
		/// <summary>
		/// Gets/sets The ActivityId of the connect.
		/// </summary>
		public string ActivityId
		{
			get
			{
				return m_ActivityId;
			}

			set
			{
				m_ActivityId = value;
			}
		}

		/// <summary>
		/// None is the default, so a new instance falls through to the formatted fallback in
		/// ContactTypeDescription rather than a voice label.
		/// </summary>
		private MediaType m_ContactType = MediaType.None;
		/// <summary>
		/// Gets/sets the contact type.
		/// </summary>
		public MediaType ContactType
		{
			get
			{
				return m_ContactType;
			}

			set
			{
				m_ContactType = value;
			}
		}

		private ContactDirection m_ContactDirection = ContactDirection.None;
		/// <summary>
		/// Gets/sets the contact direction.
		/// </summary>
		public ContactDirection ContactDirection
		{
			get
			{
				return m_ContactDirection;
			}

			set
			{
				m_ContactDirection = value;
			}
		}

		private ContactExternalTypes m_ContactExternalType = ContactExternalTypes.Unknown;
		/// <summary>
		/// Gets/sets the contact external type.
		/// </summary>
		public ContactExternalTypes ContactExternalType
		{
			get
			{
				return m_ContactExternalType;
			}

			set
			{
				m_ContactExternalType = value;
			}
		}

		/// <summary>
		/// Gets a string description of the contact type.
		/// </summary>
		public string ContactTypeDescription
		{
			// Only voice contacts with an Inbound or Outbound direction get a fixed label. For
			// example, Voice, Inbound, ActivityId "" and CampaignId "" gives "Inbound", and
			// setting CampaignId to "C1" makes it "Inbound Agent". Voice with any other direction,
			// and every non-voice type, reaches the format call below.
			get
			{
				if (m_ContactType == MediaType.Voice)
				{
					if (m_ContactDirection == ContactDirection.Inbound)
					{
						// Both ids must be empty for the plain label; a non-empty value in either
						// one selects the Agent variant.
						if (m_ActivityId == "" && m_CampaignId == "")
						{
							return "Inbound";
						}
						else
						{
							return "Inbound Agent";
						}
					}
					else if (m_ContactDirection == ContactDirection.Outbound)
					{
						if (m_ActivityId == "" && m_CampaignId == "")
						{
							return "Outbound";
						}
						else
						{
							return "Outbound Agent";
						}
					}
				}

				// Uses the enum names and the activity id; the campaign id is left out here. A
				// fresh instance yields "None/None/", since the activity id defaults to "".
				return string.Format("{0}/{1}/{2}", m_ContactType.ToString(), m_ContactDirection.ToString(), m_ActivityId);
			}
		}

		private string m_Originator = "";
		/// <summary>
		/// Gets/sets who the contact was from
		/// </summary>
		public string Originator
		{
			get
			{
				return m_Originator;
			}

			set
			{
				m_Originator = value;
			}
		}

		private string m_Destination = "";
		/// <summary>
		/// Gets/sets who the contact was to
		/// </summary>
		public string Destination
		{
			get
			{
				return m_Destination;
			}

			set
			{
				m_Destination = value;
			}
		}

		/// <summary>
		/// Starts as Unknown until the party that ended the contact is recorded.
		/// </summary>
		private Data.DisconnectParty m_DisconnectParty = Data.DisconnectParty.Unknown;
		/// <summary>
		/// Gets/sets who hung up. Agent/Customer.
		/// </summary>
		public Data.DisconnectParty DisconnectParty
		{
			get
			{
				return m_DisconnectParty;
			}
			set
			{
				m_DisconnectParty = value;
			}
		}

        /// <summary>
        /// The default of -1 has every bit set in two's complement, so code testing a flag with a
        /// bitwise AND on an unset value sees every flag as present.
        /// </summary>
        private int m_DisconnectReasons = -1;
        /// <summary>
        /// Gets/sets the bitwise sum of the DisconnectReason flag(s)
        /// </summary>
        public int DisconnectReasons
        {
            get
            {
                return m_DisconnectReasons;
            }
            set
            {
                m_DisconnectReasons = value;
            }
        }

		private string m_ServerId = "";
		public string ServerId
		{
			get
			{
				return m_ServerId;
			}
			set
			{
				m_ServerId = value;
			}
		}

		private string m_SiteId = "";
		public string SiteId
		{
			get
			{
				return m_SiteId;
			}
			set
			{
				m_SiteId = value;
			}
		}

		/// <summary>
		/// Starts as a zero offset built from zero ticks, the same value as TimeSpan.Zero.
		/// </summary>
		private TimeSpan m_TimeZone = new TimeSpan(0);
		public TimeSpan TimeZone
		{
			get
			{
				return m_TimeZone;
			}
			set
			{
				m_TimeZone = value;
			}
		}

		private string m_UUI = "";
		public string UUI
		{
			get
			{
				return m_UUI;
			}
			set
			{
				m_UUI = value;
			}
		}

		private string m_AssData = "";
		public string AssData
		{
			get
			{
				return m_AssData;
			}
			set
			{
				m_AssData = value;
			}
		}

        private Data.MappedReason m_MappedReason = Data.MappedReason.Unknown;
        public Data.MappedReason MappedReason
        {
            get
            {
                return m_MappedReason;
            }
            set
            {
                m_MappedReason = value;
            }
        }

        private string m_RecordingId = "";
        /// <summary>
        /// Gets/sets The Id of the Recording.
        /// </summary>
        public string RecordingId
        {
            get
            {
                return m_RecordingId;
            }

            set
            {
                m_RecordingId = value;
            }
        }

        /// <summary>
        /// string.Empty and "" hold the same value, so this default behaves like the "" used on the
        /// other string fields.
        /// </summary>
        private string m_LastRecordingSuffix = string.Empty;
        public string LastRecordingSuffix
        {
            get
            {
                return m_LastRecordingSuffix;
            }

            set
            {
                m_LastRecordingSuffix = value;
            }
        }

        private string m_LastResourceId = string.Empty;
        public string LastResourceId
        {
            get
            {
                return m_LastResourceId;
            }

            set
            {
                m_LastResourceId = value;
            }
        }
        
        /// <summary>
        /// False by default, so recording is not blocked unless a caller sets it.
        /// </summary>
        private bool m_RecordingForbidden = false;
        public bool RecordingForbidden
        {
            get
            {
                return m_RecordingForbidden;
            }

            set
            {
                m_RecordingForbidden = value;
            }
        }
        
        private string m_Subject = "";
		/// <summary>
		/// Gets/sets the subject of an Outbound Email or Acknowledgement E-mail.
		/// </summary>
		public string Subject
		{
			get
			{
                return m_Subject;
			}

			set
			{
				m_Subject = value;
			}
		}

        /// <summary>
        /// Starts at -1 until a dial reason is assigned.
        /// </summary>
        private int m_DialReason = -1;
        public int DialReason
        {
            get
            {
                return m_DialReason;
            }
            set
            {
                m_DialReason = value;
            }
        }

        /// <summary>
        /// Starts at -1 until an agent disposition id is stored.
        /// </summary>
        private int m_LastAgentActionId = -1;
        /// <summary>
        /// The id of the last disposition made by an agent.
        /// </summary>
        public int LastAgentActionId
        {
            get
            {
                return m_LastAgentActionId;
            }

            set
            {
                m_LastAgentActionId = value;
            }
        }

        /// <summary>
        /// Kept separate from LastAgentActionId, so a dialing disposition can be tracked without
        /// overwriting the last general one; it also starts at -1.
        /// </summary>
        private int m_LastAgentDialingActionId = -1;
        /// <summary>
        /// The id of the last disposition made by an agent for dialing.
        /// </summary>
        public int LastAgentDialingActionId
        {
            get
            {
                return m_LastAgentDialingActionId;
            }

            set
            {
                m_LastAgentDialingActionId = value;
            }
        }

        private string m_Memo = "";
        /// <summary>
        /// Gets/sets the memo.
        /// </summary>
        public string Memo
        {
            get
            {
                return m_Memo;
            }

            set
            {
                m_Memo = value;
            }
        }

        /// <summary>
        /// None of the four dialer-action fields has an initializer. Before a dialer action is
        /// recorded, the trigger name and activity change read as null, the action as 0 and the
        /// time as DateTime.MinValue, not the "" and -1 defaults used elsewhere.
        /// </summary>
        private string m_TriggerName;
        public string DialerActionTriggerName
        {
            get
            {
                return m_TriggerName;
            }
            set
            {
                m_TriggerName = value;
            }
        }

        private int m_Action;
        public int DialerAction
        {
            get
            {
                return m_Action;
            }
            set
            {
                m_Action = value;
            }
        }

        /// <summary>
        /// DateTime carries no time-zone offset, and nothing here combines it with the TimeZone
        /// property; any adjustment is left to the caller.
        /// </summary>
        private DateTime m_Time;
        public DateTime DialerActionTime
        {
            get
            {
                return m_Time;
            }
            set
            {
                m_Time = value;
            }
        }

        private string m_ActivityChange;
        public string DialerActionActivityChange
        {
            get
            {
                return m_ActivityChange;
            }
            set
            {
                m_ActivityChange = value;
            }
        }
    }

	#endregion
}
