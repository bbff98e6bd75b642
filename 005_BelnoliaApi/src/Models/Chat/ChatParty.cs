using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Models.Chat
{

	/// <summary>
	/// Description of a chat conversation party
	/// </summary>
	[Serializable]
	[DataContract, Description("Description of a chat conversation party")]
	public class ChatParty
		: IChatParty
	{

		/// <summary>
		/// Unique identifier of the conversation
		/// </summary>
		[DataMember, Description("Unique identifier of the conversation")]
		public string ConversationId { get; protected set; }

		/// <summary>
		/// Unique identifier of the party
		/// </summary>
		[DataMember, Description("Unique identifier of the party")]
		public string PartyId { get; protected set; }

		/// <summary>
		/// Public name of the party
		/// </summary>
		[DataMember, Description("Public name of the party")]
		public string Name { get; protected set; }

		/// <summary>
		/// Role of the party in the conversation
		/// </summary>
		[DataMember, Description("Role of the party in the conversation")]
		public ChatPartyRole Role { get; protected set; }

		/// <summary>
		/// State of the party in the conversation
		/// </summary>
		[DataMember, Description("State of the party in the conversation")]
		public ChatPartyState State { get; protected set; }

		/// <summary>
		/// Time when the party joined the conversation
		/// </summary>
		[DataMember, Description("Time when the party joined the conversation")]
		public DateTime ConnectionTime { get; protected set; }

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
		/// Signature key of the party
		/// </summary>
		[DataMember, Description("Signature key of the party")]
		public string Signature { get; protected set; }

	}



	/// <summary>
	/// Request to add a chat conversation party
	/// </summary>
	[Serializable]
	[DataContract, Description("Request to add a chat conversation party")]
	public class ChatPartyRequest
	{

		/// <summary>
		/// Public name of the new party
		/// </summary>
		[DataMember, Description("Public name of the new party")]
		public string Name { get; protected set; }

		/// <summary>
		/// Role of the new party in the conversation
		/// </summary>
		[DataMember, Description("Role of the new party in the conversation")]
		public ChatPartyRole Role { get; protected set; }

		/// <summary>
		/// Credential needed to authorize the request
		/// </summary>
		[DataMember, Description("Credential needed to authorize the request")]
		public string Credential { get; protected set; }

	}



	/// <summary>
	/// Request to publish a chat action
	/// </summary>
	[Serializable]
	[DataContract, Description("Request to publish a chat action")]
	public class ChatPartyUpdate
	{

		/// <summary>
		/// State of the party in the conversation
		/// </summary>
		[DataMember, Description("State of the party in the conversation")]
		public ChatPartyState State { get; protected set; }

	}

}
