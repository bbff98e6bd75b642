using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;

namespace Belnolia.Api.Models.Chat
{
	/// <summary>
	/// Request to create a new conversation
	/// </summary>
	[Serializable]
	[DataContract, Description("Request to create a new conversation")]
	public class ChatConversationRequest
		: ChatPartyRequest
	{

		/// <summary>
		/// Subject of the conversation
		/// </summary>
		[DataMember, Description("Subject of the conversation")]
		public string Subject { get; protected set; }

	}



	/// <summary>
	/// Description of a chat conversation
	/// </summary>
	[Serializable]
	[DataContract, Description("Description of a chat conversation")]
	public class ChatConversationSummary
	{

		/// <summary>
		/// Unique identifier of the conversation
		/// </summary>
		[DataMember, Description("Unique identifier of the conversation")]
		public string ConversationId { get; protected set; }

		/// <summary>
		/// Subject of the conversation
		/// </summary>
		[DataMember, Description("Subject of the conversation")]
		public string Subject { get; protected set; }

		/// <summary>
		/// Party owning the conversation
		/// </summary>
		[DataMember, Description("Party owning the conversation")]
		public ChatParty Owner { get; protected set; }

		/// <summary>
		/// Time of the last change of state
		/// </summary>
		[DataMember, Description("Time of the last change of state")]
		public DateTime StateTime { get; protected set; }

		/// <summary>
		/// Parties in the conversation
		/// </summary>
		protected IEnumerable<ChatParty> Parties { get; set; }

		/// <summary>
		/// Count of parties in the conversation
		/// </summary>
		[DataMember, Description("Count of parties in the conversation")]
		public int PartiesCount
		{ get { return Parties == null ? 0 : Parties.Count(); } }

		/// <summary>
		/// Identifier of the last action
		/// </summary>
		[DataMember, Description("Identifier of the last action")]
		public string LastActionId { get; protected set; }

		/// <summary>
		/// Time of the last action
		/// </summary>
		[DataMember, Description("Time of the last action")]
		public DateTime LastActionTime { get; protected set; }

		/// <summary>
		/// Time of the beginning of the conversation
		/// </summary>
		[DataMember, Description("Time of the beginning of the conversation")]
		public DateTime StartTime { get; protected set; } = DateTime.Now;

		/// <summary>
		/// Current state of the conversation
		/// </summary>
		[DataMember, Description("Current state of the conversation")]
		public ChatConversationState State { get; protected set; } = ChatConversationState.Undefined;

		/// <summary>
		/// StartTime is set by its initializer before this body runs, so StateTime starts equal to
		/// StartTime.
		/// </summary>
		public ChatConversationSummary()
		{
			StateTime = StartTime;
		}

	}


	/// <summary>
	/// Description of a chat conversation
	/// </summary>
	[Serializable]
	[DataContract, Description("Description of a chat conversation")]
	public class ChatConversation
		: ChatConversationSummary
	{

		/// <summary>
		/// Hides the protected base property so the full conversation serializes the party list,
		/// while the summary exposes only PartiesCount; both share the same storage.
		/// </summary>
		[DataMember, Description("Parties in the conversation")]
		public new IEnumerable<ChatParty> Parties
		{ get { return base.Parties; } protected set { base.Parties = value; } }


	}

}
