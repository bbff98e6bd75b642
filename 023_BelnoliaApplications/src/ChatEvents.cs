/*
 * Defines the chat event callback signature and the kinds of chat event.
 */
namespace Belnolia.Applications
{
	public delegate void ChatEventHandler(string conversationId, ChatEvent chatEvent);  

	public enum ChatEventType
	{
		Enter = 0,
		Leave = 1,
		Say	= 2,
		Whisper = 3,
		Activate = 4,
		Wait = 5,
		Hold = 6,
		Retrieve = 7
	}  
}
