using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Models.Chat
{

	/// <summary>
	/// Request to publish a chat action
	/// </summary>
	[Serializable]
	[DataContract, Description("Request to publish a chat action")]
	public class ChatActionRequest
	{

		/// <summary>
		/// User-readable content of the action
		/// </summary>
		[DataMember, Description("User-readable content of the action")]
		public string Content { get; protected set; }

		/// <summary>
		/// Additional content of the action, used to transmit system to system data
		/// </summary>
		[DataMember, Description("Additional content of the action, used to transmit system to system data")]
		public string SystemContent { get; protected set; }

	}



	/// <summary>
	/// Summary of a chat action
	/// </summary>
	[Serializable]
	[DataContract, Description("Summary of a chat action")]
	public class ChatActionSummary
	{

		/// <summary>
		/// Identifier of the action
		/// </summary>
		[DataMember, Description("Identifier of the action")]
		public string ActionId { get; protected set; }

		/// <summary>
		/// Creation time of the action
		/// </summary>
		[DataMember, Description("Creation time of the action")]
		public DateTime ActionTime { get; protected set; }

		/// <summary>
		/// Type of the action
		/// </summary>
		[DataMember, Description("Type of the action")]
		public ChatActionType ActionType { get; protected set; }

		/// <summary>
		/// Unique identifier of the party posting the action
		/// </summary>
		[DataMember, Description("Unique identifier of the party posting the action")]
		public string PostingPartyId { get; protected set; }

		/// <summary>
		/// Unique identifier of the party related the action
		/// </summary>
		[DataMember, Description("Unique identifier of the party related the action")]
		public string RelatedPartyId { get; protected set; }

	}



	/// <summary>
	/// Description of a chat action
	/// </summary>
	[Serializable]
	[DataContract, Description("Description of a chat action")]
	public class ChatAction
		: ChatActionSummary
	{

		/// <summary>
		/// User-readable content of the action
		/// </summary>
		[DataMember, Description("User-readable content of the action")]
		public string Content { get; protected set; }

		/// <summary>
		/// Additional content of the action, used to transmit system to system data
		/// </summary>
		[DataMember, Description("Additional content of the action, used to transmit system to system data")]
		public string SystemContent { get; protected set; }

	}

}
