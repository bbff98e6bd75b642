using System;
using System.Collections.Generic;
using System.Text;

using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;

using Belnolia.Applications.AgentExtensions;

namespace Belnolia.Applications
{
	/// <summary>
	/// Chat HTTP application (type "Belnolia.ChatApp" registered by BelnoliaChatServer): its
	/// sessions start, join, talk in and leave the conversations (?action=new|join|say|leave|history),
	/// and every conversation event is queued on the sessions of its members.
	/// </summary>
	public class ChatApp : BaseApplication
	{
		/// <summary>
		/// The application as seen by the agent extension functions it registers on ClientApp
		/// </summary>
		internal class ExtensionHost
		{
			internal readonly ChatApp Application;

			internal ExtensionHost(ChatApp application)
			{
				Application = application;
			}
		}

		private static char[] QuerySeparator = new char[] { '&' };
		private static char[] ValueSeparator = new char[] { '=' };

		internal IMonitoring ChatMonitoring = BaseApplication.Monitoring;

		private HttpDomainSettings m_DomainSettings;
		private ExtensionHost m_Extension;
		private List<IExtensionFunction> m_ExtensionFunctions = new List<IExtensionFunction>();
		private SortedList<string, IHttpSession> m_Sessions = new SortedList<string, IHttpSession>();

		public ChatApp(IDomain domain, HttpDomainSettings domainSettings)
		{
			m_DomainSettings = domainSettings;
			m_Extension = new ExtensionHost(this);
		}

		public override bool Start()
		{
			if (!base.Start())
				return false;

			IAgentExtensionRegistrar registrar = Domain["AgentSessionManager"] as IAgentExtensionRegistrar;
			if (registrar != null)
			{
				try
				{
					m_ExtensionFunctions.Add(new A.ChatPropertyFunction(m_Extension));
					m_ExtensionFunctions.Add(new A.ReleaseConversationFunction(m_Extension));
					m_ExtensionFunctions.Add(new A.RegisterAgentFunction(m_Extension));
					m_ExtensionFunctions.Add(new A.CurrentConversationFunction(m_Extension));
					foreach (IExtensionFunction function in m_ExtensionFunctions)
						registrar.RegisterExtensionFunction(function);
				}
				catch (Exception ex)
				{
					ChatMonitoring.Log("Chat extension functions not registered: " + ex.Message, "CHAT", MonitoringLevel.Warning);
				}
			}
			return true;
		}

		public override bool Unload()
		{
			IAgentExtensionRegistrar registrar = Domain == null ? null : Domain["AgentSessionManager"] as IAgentExtensionRegistrar;
			if (registrar != null)
			{
				foreach (IExtensionFunction function in m_ExtensionFunctions)
					registrar.UnregisterExtensionFunction(function);
			}
			return base.Unload();
		}

		/// <summary>
		/// Queues the event on the session of each member that joined through this application
		/// </summary>
		internal void DispatchChatEvent(ChatConversation conversation, ChatEvent chatEvent)
		{
			foreach (ChatConversation.ConversationMemberInfo member in conversation.Members)
			{
				IHttpSession session;
				lock (m_Sessions)
				{
					if (!m_Sessions.TryGetValue(member.SessionId, out session))
						continue;
				}
				session.AddEvent(new BaseSessionEvent("chat", conversation.ConversationId, chatEvent.EventIndex, (int)chatEvent.EventType,
					chatEvent.From == null ? "" : chatEvent.From.DisplayName, chatEvent.Content));
			}
		}

		public override void ProcessRequest(IHttpRequest request)
		{
			if (request.Session == null)
			{
				request.Reject(500, "<html><head></head><body><h2>No valid session</h2></body></html>");
				return;
			}

			SortedDictionary<string, string> values = new SortedDictionary<string, string>();
			if (!string.IsNullOrEmpty(request.Url.Query))
			{
				foreach (string part in request.Url.Query.Substring(1).Split(QuerySeparator, StringSplitOptions.RemoveEmptyEntries))
				{
					string[] keyVal = part.Split(ValueSeparator, 2);
					values[keyVal[0].ToLowerInvariant()] = keyVal.Length > 1 ? Uri.UnescapeDataString(keyVal[1].Replace('+', ' ')) : string.Empty;
				}
			}

			string action, conversationId, name, text, seq;
			values.TryGetValue("action", out action);
			values.TryGetValue("conversation", out conversationId);
			values.TryGetValue("text", out text);
			if (!values.TryGetValue("name", out name)) name = request.Session.SessionID;

			string sessionId = request.Session.SessionID;
			ChatConversation conversation = string.IsNullOrEmpty(conversationId) ? null : ChatConversation.GetConversation(this, conversationId);
			ChatConversation.ConversationMemberInfo member = conversation == null ? null : conversation.GetMember(sessionId);
			StringBuilder sb = new StringBuilder();

			switch ((action ?? "").ToLowerInvariant())
			{
				case "new":
					conversation = ChatConversation.NewConversation(this);
					AddSession(request.Session);
					conversation.AddMember(sessionId, name, null, text, null, true);
					if (values.ContainsKey("wait"))
						conversation.SetWaitMessage(values["wait"]);
					sb.Append("conversation=").Append(conversation.ConversationId);
					break;
				case "join":
					if (conversation == null) { request.Reject(404, "Unknown conversation"); return; }
					AddSession(request.Session);
					if (!conversation.AddMember(sessionId, name, values.ContainsKey("agent") ? values["agent"] : null, text, null, true))
					{
						request.Reject(409, "Already a member");
						return;
					}
					sb.Append("conversation=").Append(conversation.ConversationId);
					break;
				case "say":
					if (member == null) { request.Reject(404, "Not a member"); return; }
					int sequence;
					if (!values.TryGetValue("seq", out seq) || !int.TryParse(seq, out sequence)) sequence = -1;
					conversation.Say(member, sequence, text);
					break;
				case "leave":
					if (member == null) { request.Reject(404, "Not a member"); return; }
					conversation.RemoveMember(member, text);
					if (conversation.Members.Count == 0)
						ChatConversation.DisposeConversation(conversation.ConversationId);
					break;
				case "history":
					if (member == null) { request.Reject(404, "Not a member"); return; }
					int from;
					if (!values.TryGetValue("from", out seq) || !int.TryParse(seq, out from)) from = 0;
					ChatEvent[] history = conversation.GetMyHistory(sessionId, from);
					if (history != null)
					{
						foreach (ChatEvent ev in history)
							new BaseSessionEvent(ev.EventIndex, (int)ev.EventType, ev.Flags, ev.From == null ? "" : ev.From.DisplayName, ev.Content)
								.ToStringBuilder(HttpSessionEventFormat.Text, sb);
					}
					break;
				default:
					request.Reject(400, "Unknown action");
					return;
			}

			request.Response.Headers.Add("content-type", "text/plain");
			request.Response.SendText(sb.ToString());
		}

		private void AddSession(IHttpSession session)
		{
			lock (m_Sessions)
			{
				if (m_Sessions.ContainsKey(session.SessionID))
					return;
				m_Sessions.Add(session.SessionID, session);
			}
			session.SessionClosed += OnSessionClosed;
		}

		private void OnSessionClosed(IHttpSession session)
		{
			lock (m_Sessions)
			{
				m_Sessions.Remove(session.SessionID);
			}
			foreach (ChatConversation conversation in ChatConversation.Conversations)
			{
				ChatConversation.ConversationMemberInfo member = conversation.GetMember(session.SessionID);
				if (member != null)
					conversation.RemoveMember(member);
			}
		}
	}
}
