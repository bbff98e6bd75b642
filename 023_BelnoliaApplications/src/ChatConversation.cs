/*
 * Keeps a process-wide registry of chat conversations, each with a member list keyed by session id
 * and an append-only event history. Speaking, leaving, wait-state changes and joining with a
 * welcome message append a ChatEvent to that history. Each such event can also be written as a
 * tab-separated line to a per-conversation log file and is passed to the owning ChatApp through
 * DispatchChatEvent; most of them also reach the handlers of members that registered one. Polling
 * clients call GetMyHistory with the position they last saw and receive copies flagged for
 * themselves. Conversations enter the registry through NewConversation and leave it through
 * DisposeConversation or Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections;
using Microsoft.JScript;

namespace Belnolia.Applications
{
	public class ChatConversation : IDisposable
	{

		/// <summary>
		/// Per-session state inside one conversation; the conversation's member list holds one
		/// instance per session id.
		/// </summary>
		public class ConversationMemberInfo
		{
			public string SessionId;
			public string DisplayName;
			public Int32 LastHistory;
			public string AgentId;
			public ChatEventHandler EventHandler;
			/// <summary>
			/// Highest sequence number accepted by Say for this member; starting at -1 lets a first
			/// sequence of 0 through.
			/// </summary>
			public Int32 LastTransmit = -1;
			public bool Verbose = true;

			public ConversationMemberInfo(string sessionId, string displayName, ChatEventHandler eventHandler, bool verbose)
			{
				SessionId = sessionId;
				DisplayName = displayName;
				EventHandler = eventHandler;
				Verbose = verbose;
			}

		}

		private ChatApp _application;
		private string _conversationId;
		private bool _isWaiting;
		private string _waitMessage;
		private bool _disposed = false;
		private string _logFile;

		/// <summary>
		/// Members keyed by session id; AddMember refuses a second entry for the same key.
		/// </summary>
		private SortedList<string, ConversationMemberInfo> _members = new SortedList<string, ConversationMemberInfo>();
		/// <summary>
		/// Events in arrival order; each event's EventIndex is its 1-based position, so the first
		/// event gets 1.
		/// </summary>
		private List<ChatEvent> _history = new List<ChatEvent>();

		private ChatConversation() { }

		private ChatConversation(ChatApp application)
		{
            _application = application;
            // The "n" format gives 32 hex digits with no hyphens, so the id can be used directly
            // as a file name.
            _conversationId = Guid.NewGuid().ToString("n");
			// Any failure while reading settings is swallowed and leaves _logFile null, which
			// switches file logging off for this conversation.
			try {
				string logFolder = _application.Settings["LogFolder"];
				if (!string.IsNullOrEmpty(logFolder))
					_logFile = System.IO.Path.Combine(logFolder, _conversationId + ".chat");
			} catch { };
		}

		/// <summary>
		/// Registry shared by all conversations in the process, keyed by ConversationId; every
		/// access locks the list itself.
		/// </summary>
		private static SortedList<string, ChatConversation> _conversations = new SortedList<string, ChatConversation>();

		public static ChatConversation NewConversation(ChatApp application)
		{
			ChatConversation c = new ChatConversation(application);
			lock (_conversations)
			{
				_conversations.Add(c.ConversationId, c);
			}
			return c;
		}

		public static ChatConversation GetConversation(string conversationId)
		{
			ChatConversation c = null;
			lock (_conversations)
			{
				_conversations.TryGetValue(conversationId, out c);
			}
			return c;
		}

		public static ChatConversation GetConversation(ChatApp application, string conversationId)
		{
			ChatConversation c = null;
			lock (_conversations)
			{
				_conversations.TryGetValue(conversationId, out c);
			}
			// The application check applies only when both sides have an application; if either is
			// null, the conversation is returned unchecked.
			if (c != null && c._application != null && application != null)
			{
				if (c._application.ApplicationID != application.ApplicationID) return null;
			}
			return c;
		}

		/// <summary>
		/// Removing the entry under the lock and disposing outside it keeps the registry lock
		/// short; the removal that Dispose attempts then finds nothing.
		/// </summary>
		public static void DisposeConversation(string conversationId)
		{
			ChatConversation c = null;
			lock (_conversations)
			{
				if (_conversations.TryGetValue(conversationId, out c))
				{
					_conversations.Remove(conversationId);
				}
			}
			if (c != null) {
				c.Dispose();
			}
		}

		/// <summary>
		/// Returns a snapshot array, so callers can iterate it while conversations are added or
		/// removed.
		/// </summary>
		public static ChatConversation[] Conversations
		{
			get
			{
				lock (_conversations)
				{
					ChatConversation[] list = new ChatConversation[_conversations.Count];
					_conversations.Values.CopyTo(list, 0);
					return list;
				}
			}
		}

		public string ConversationId {
			get {
				return _conversationId;
			}
		}

		public bool AddMember(string sessionId, string displayName)
		{
			return AddMember(sessionId, displayName, null, null, null, true);
		}

		public bool AddMember(string sessionId, string displayName, string welcomeMessage)
		{
			return AddMember(sessionId, displayName, null, welcomeMessage, null, true);
		}

		public bool AddMember(string sessionId, string displayName, string agentId, string welcomeMessage, ChatEventHandler eventHandler, bool verbose)
		{
			lock (_members)
			{
				// A session that is already a member is not added again; instead the current
				// member list is logged and false is returned.
				if (_members.ContainsKey(sessionId))
				{
                    StringBuilder sb = new StringBuilder();
                    sb.Append(string.Format("-- Can't find member '{0}' in conversation {1}; List of actual members: ", sessionId, _conversationId));
                    foreach (ConversationMemberInfo m in _members.Values)
                        sb.AppendLine().Append("    ").Append(m.SessionId ?? "").Append(": ").Append(m.DisplayName??"").Append('/').Append(m.AgentId??"");
                    
                    if (_application != null)
                        _application.ChatMonitoring.Log(sb.ToString(),"CHAT");
                    else
                        System.Diagnostics.Trace.WriteLine(sb.ToString(), "CHAT");
                    return false;
				}
				ConversationMemberInfo memberInfo = new ConversationMemberInfo(sessionId, displayName, eventHandler, verbose);
				memberInfo.AgentId = agentId;
				_members.Add(sessionId, memberInfo);
				// Someone joining ends a wait state, which records Wait and Activate events
				// through the IsWaiting setter.
				if (this.IsWaiting) this.IsWaiting = false;
				if (welcomeMessage != null)
				{
					if (_logFile != null)
					{
						try
						{
							// Log line: milliseconds since the Unix epoch (tick difference divided
							// by 10000), event type as a number, agent id, then the
							// JScript-escaped display name and text, separated by tabs. Write
							// errors are ignored.
							System.IO.File.AppendAllText(_logFile, (DateTime.Now.ToUniversalTime().Ticks - (new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks) / 10000 + "	" + ((int)(ChatEventType.Say)).ToString() + "	" + (memberInfo.AgentId ?? "") + "	" + GlobalObject.escape(memberInfo.DisplayName) + "	" + GlobalObject.escape(welcomeMessage) + System.Environment.NewLine);
						}
						catch (Exception)
						{
						}
					}
					ChatEvent ev = new ChatEvent(ChatEventType.Say, memberInfo, null, welcomeMessage);
					lock (_history)
					{
						_history.Add(ev);
						ev.EventIndex = _history.Count;
					}
                    if (_application != null)
						_application.DispatchChatEvent(this,ev);
					// Handlers are gathered first and called afterwards; this also happens while
					// _members is still locked.
					List<ConversationMemberInfo> eventHandlers = new List<ConversationMemberInfo>();
					foreach (ConversationMemberInfo member in _members.Values)
					{
						if (member.EventHandler != null)
						{
							eventHandlers.Add(member);
						}
					}

					foreach (ConversationMemberInfo member in eventHandlers)
					{
						// Every handler receives the same event object, so Flags is reset before
						// each call; 0x02 marks a sender that has an agent id.
						ev.Flags = 0;
						if (!string.IsNullOrEmpty(member.AgentId)) ev.Flags |= 0x02;
						try
						{
							member.EventHandler(_conversationId, ev);
						}
						catch { }
					}
				}
			}
			return true;
		}

		public ConversationMemberInfo GetMember(string sessionId)
		{
			ConversationMemberInfo mi;
			lock (this._members)
			{
				if (!this._members.TryGetValue(sessionId, out mi))
				{
					return null;
				}
			}
			return mi;
		}
		public void RemoveMember(ConversationMemberInfo member)
		{
			RemoveMember(member, null);
		}

		/// <summary>
		/// The Leave event is recorded and sent to the application before the member is removed, so
		/// the history names the member who left.
		/// </summary>
		public void RemoveMember(ConversationMemberInfo member, string leaveMessage)
		{
			ChatEvent ev = null;
			lock (_history)
			{
				if (_logFile != null)
				{
					try
					{
						System.IO.File.AppendAllText(_logFile, (DateTime.Now.ToUniversalTime().Ticks - (new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks) / 10000 + "	" + ((int)(ChatEventType.Leave)).ToString() + "	" + (member.AgentId ?? "") + "	" + GlobalObject.escape(member.DisplayName) + "	" + GlobalObject.escape(leaveMessage ?? "") + System.Environment.NewLine);
					}
					catch (Exception)
					{
					}
				}
				ev = new ChatEvent(ChatEventType.Leave, member, null, leaveMessage ?? "");
				_history.Add(ev);
				ev.EventIndex = _history.Count;

                if (_application != null)
					_application.DispatchChatEvent(this,ev);
			}
			lock (_members)
			{
				_members.Remove(member.SessionId);
			}

			// Handlers are collected after the removal, so the member who left is not notified of
			// their own departure.
			List<ConversationMemberInfo> eventHandlers = new List<ConversationMemberInfo>();
			lock (_members)
			foreach (ConversationMemberInfo m in _members.Values)
			{
				if (m.EventHandler != null)
				{
					eventHandlers.Add(m);
				}
			}

			foreach (ConversationMemberInfo m in eventHandlers)
			{
				ev.Flags = 0;
				if (!string.IsNullOrEmpty(member.AgentId)) ev.Flags |= 0x02;
				try
				{
					m.EventHandler(_conversationId, ev);
				}
				catch { }
			}

		}

		public IList<ConversationMemberInfo> Members
		{
			get
			{
				lock (_members)
				{
					return _members.Values;
				}
			}
		}

		public bool IsWaiting
		{
			get
			{
				return _isWaiting;
			}

			// Setting the same value does nothing. Setting true records a Wait event with the
			// current wait message and passes it only to the application.
			set
			{
				lock (_history)
				if (_isWaiting != value)
				{
					_isWaiting = value;
					if (_isWaiting)
					{
						if (_logFile != null)
						{
							try
							{
								System.IO.File.AppendAllText(_logFile, (DateTime.Now.ToUniversalTime().Ticks - (new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks) / 10000  + "	" + ((int)(ChatEventType.Wait)).ToString() + "	" + "" + "	" + GlobalObject.escape("") + "	" + GlobalObject.escape(_waitMessage) + System.Environment.NewLine);
							}
							catch (Exception)
							{
							}
						}
						ChatEvent ev = new ChatEvent(ChatEventType.Wait, null,null,_waitMessage);
						_history.Add(ev);
						ev.EventIndex = _history.Count;

                        if (_application != null)
							_application.DispatchChatEvent(this,ev);
					}
					else
					{
						// Ending the wait records an empty Wait event followed by an Activate
						// event that carries the old wait message; only the Activate event reaches
						// member handlers.
						ChatEvent ev = new ChatEvent(ChatEventType.Wait, null, null, "");
						_history.Add(ev);
						ev.EventIndex = _history.Count;

                        if (_application != null)
							_application.DispatchChatEvent(this,ev);

						ev = new ChatEvent(ChatEventType.Activate, null, null, _waitMessage);
						_history.Add(ev);
						ev.EventIndex = _history.Count;

                        if (_application != null)
							_application.DispatchChatEvent(this,ev);

						foreach (ConversationMemberInfo member in _members.Values)
						{
							if (member.EventHandler != null)
							{
								try
								{
									member.EventHandler(_conversationId, ev);
								}
								catch { }
							}
						}
					}
	
				}
			}

		}

		public bool Say(ConversationMemberInfo member, int sequence, string content)
		{
			// Drops resends: with LastTransmit 4, sequence 4 is ignored and 5 is accepted. A
			// negative sequence is accepted regardless and resets LastTransmit to that value. The
			// result is true in either case.
			if (sequence > member.LastTransmit || sequence < 0)
			{
				member.LastTransmit = sequence;
				// Empty content still advances LastTransmit but records no event.
				if (!string.IsNullOrEmpty(content))
				{
					lock (_members)
					lock (_history)
					{
						if (_logFile != null)
						{
							try
							{
								System.IO.File.AppendAllText(_logFile, (DateTime.Now.ToUniversalTime().Ticks - (new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks) / 10000 + "	" + ((int)(ChatEventType.Say)).ToString() + "	" + (member.AgentId ?? "") + "	" + GlobalObject.escape(member.DisplayName) + "	" + GlobalObject.escape(content) + System.Environment.NewLine);
							}
							catch (Exception)
							{
							}
						}
						ChatEvent ev = new ChatEvent(ChatEventType.Say, member, null, content);
						_history.Add(ev);
						ev.EventIndex = _history.Count;

                        if (_application != null)
							_application.DispatchChatEvent(this, ev);
						
						List<ConversationMemberInfo> eventHandlers = new List<ConversationMemberInfo>();
						foreach (ConversationMemberInfo m in _members.Values)
						{
							if (m.EventHandler != null)
							{
								eventHandlers.Add(m);
							}
						}

						foreach (ConversationMemberInfo m in eventHandlers)
						{
							ev.Flags = 0;
							if (!string.IsNullOrEmpty(member.AgentId)) ev.Flags |= 0x02;
							try
							{
								m.EventHandler(_conversationId, ev);
							}
							catch { }
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// If the conversation is already waiting, the new message is stored but no new Wait event
		/// is recorded.
		/// </summary>
		public void SetWaitMessage(string message)
		{
			_waitMessage = message;
			IsWaiting = true;
		}
		/// <summary>
		/// fromIndex is a 0-based position, so passing the last EventIndex seen returns only newer
		/// events. With 5 events and fromIndex 3, the events with EventIndex 4 and 5 are returned.
		/// Non-members get null.
		/// </summary>
		public ChatEvent[] GetMyHistory(string sessionId, Int32 fromIndex)
		{
			ConversationMemberInfo memberInfo = null;
			lock (_members)
			{
				if (!_members.TryGetValue(sessionId, out memberInfo))
				{
					return null;
				}
			}

			// Nothing new returns null rather than an empty array.
			if (fromIndex >= _history.Count) return null;

			if (fromIndex < 0) fromIndex = 0;

			lock (_history)
			{
				ChatEvent[] evList = new ChatEvent[_history.Count - fromIndex];
				_history.CopyTo(fromIndex, evList, 0, _history.Count - fromIndex);
				for (int i = 0; i < evList.Length; i++)
				{
					// the flags are the reader's own: they are set on a copy, not on the shared event
					evList[i] = new ChatEvent(evList[i]) { EventIndex = evList[i].EventIndex };
					evList[i].Flags = 0;
					// Reader-relative flags: 0x01 the reader sent it, 0x02 the sender has an agent
					// id, 0x04 it was addressed to the reader, 0x08 the recipient has an agent id.
					if (evList[i].From != null && evList[i].From.SessionId == sessionId) evList[i].Flags |= 0x01;
					if (evList[i].From != null && !string.IsNullOrEmpty(evList[i].From.AgentId)) evList[i].Flags |= 0x02;
					if (evList[i].To != null && evList[i].To.SessionId == sessionId) evList[i].Flags |= 0x04;
					if (evList[i].To != null && !string.IsNullOrEmpty(evList[i].To.AgentId)) evList[i].Flags |= 0x08;
				}
				return evList;
			}
		}

		/// <summary>
		/// Appends copies of the source history after this one's own events and renumbers them.
		/// With 2 local and 3 source events, the copies get 3, 4 and 5, and 5 is returned.
		/// </summary>
		public Int32 CopyHistory(ChatConversation source)
		{
			lock(_history)
			{
				lock (source._history)
				{
					foreach(ChatEvent sourceEvent in source._history)
					{
						ChatEvent copyEvent = new ChatEvent(sourceEvent);
						_history.Add(copyEvent);
						copyEvent.EventIndex = _history.Count;
					}
				}
				return _history.Count;
			}
		}      

		/// <summary>
		/// A second call does nothing. The only cleanup is removing the conversation from the
		/// registry; members and history are left in place.
		/// </summary>
		public void Dispose()
		{
			if (!_disposed) { 
				_disposed = true;
				GC.SuppressFinalize(this);
				lock (_conversations)
				{
					if (_conversations.ContainsKey(_conversationId)) _conversations.Remove(_conversationId);
				}
			}
		}
	}
}
