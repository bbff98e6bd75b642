/*
 * Holds one chat event passed between conversation members: its kind, sender, recipient, text and
 * flags.
 */
using System;

namespace Belnolia.Applications
{
	public class ChatEvent
	{
		public Int32 EventIndex;
		public ChatEventType EventType;
		public ChatConversation.ConversationMemberInfo From;
		public ChatConversation.ConversationMemberInfo To;
		public string Content;
		public Int32 Flags;

		public ChatEvent(ChatEventType eventType, ChatConversation.ConversationMemberInfo from, ChatConversation.ConversationMemberInfo to, string content)
		{
			EventType = eventType;
			From = from;
			To = to;
			Content = content;
		}

		/// <summary>
		/// Copies every field except EventIndex, which stays zero here, as both fields do in the
		/// first constructor.
		/// </summary>
		public ChatEvent(ChatEvent source)
		{
			EventType = source.EventType;
			From = source.From;
			To = source.To;
			Content = source.Content;
			Flags = source.Flags;
		}

	}
}
