using System;

namespace ZalriRex.ApplicationServer
{
	/// <summary>
	/// Outcome of a CTI request: a code, and a description of what went wrong. Success and
	/// AppliedRouting (handled without a new call) are successes.
	/// </summary>
	public class CtiResult
	{
		private ResultCode m_Code;
		private string m_Description;

		public CtiResult(ResultCode code)
			: this(code, null)
		{
		}

		public CtiResult(ResultCode code, string description)
		{
			m_Code = code;
			m_Description = description;
		}

		public CtiResult(Exception x)
			: this(ResultCode.AdapterError, x == null ? null : x.Message)
		{
		}

		public ResultCode Code
		{
			get { return m_Code; }
		}

		public string Description
		{
			get { return m_Description; }
		}

		public bool IsSuccess
		{
			get { return m_Code == ResultCode.Success || m_Code == ResultCode.AppliedRouting; }
		}
	}

	public class PartyResult : CtiResult
	{
		private ICtiParty m_Party;

		public PartyResult(ICtiParty party)
			: base(party == null ? ResultCode.Failure : ResultCode.Success)
		{
			m_Party = party;
		}

		public PartyResult(ResultCode code) : base(code) { }
		public PartyResult(ResultCode code, string description) : base(code, description) { }
		public PartyResult(Exception x) : base(x) { }

		public ICtiParty Party
		{
			get { return m_Party; }
		}
	}

	public class PartyArrayResult : CtiResult
	{
		private ICtiParty[] m_Parties;

		public PartyArrayResult(ICtiParty[] parties)
			: base(parties == null ? ResultCode.Failure : ResultCode.Success)
		{
			m_Parties = parties;
		}

		public PartyArrayResult(ResultCode code) : base(code) { }
		public PartyArrayResult(ResultCode code, string description) : base(code, description) { }
		public PartyArrayResult(Exception x) : base(x) { }

		public ICtiParty[] Parties
		{
			get { return m_Parties; }
		}
	}

	public class ConversationResult : CtiResult
	{
		private ICtiConversation m_Conversation;

		public ConversationResult(ICtiConversation conversation)
			: base(conversation == null ? ResultCode.Failure : ResultCode.Success)
		{
			m_Conversation = conversation;
		}

		public ConversationResult(ResultCode code) : base(code) { }
		public ConversationResult(ResultCode code, string description) : base(code, description) { }
		public ConversationResult(Exception x) : base(x) { }

		public ICtiConversation Conversation
		{
			get { return m_Conversation; }
		}
	}
}
