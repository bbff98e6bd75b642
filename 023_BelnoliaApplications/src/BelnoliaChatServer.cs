/*
 * Plugs a chat application into a host application server and defines agent extension functions
 * for it. An installer adds the installer of a shared counter registration, and the add-on
 * registers a type factory on load, binds those counters and stores the settings path. On start it
 * supplies a default settings path if none was given, and on stop it removes the factory. The
 * factory builds ChatApp objects from activation data. Each extension function traces its
 * arguments, and one keeps a shared, locked list linking each agent to its current conversation.
 */
#pragma warning disable CS1591
#define TRACE

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Threading;
using System.ComponentModel;
using System.Configuration.Install;

using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Tools.Diagnostics;

using Belnolia.Applications;
using Belnolia.Applications.AgentExtensions;

namespace Belnolia.Applications
{
	#region Server
	/// <summary>
	/// With RunInstaller(true), installer tools pick up this class, and its constructor adds the
	/// installer exposed by the static counter registration.
	/// </summary>
	[global::System.ComponentModel.RunInstaller(true)]
	public class ChatAppInstaller : System.Configuration.Install.Installer
	{
		public ChatAppInstaller()
		{
			Installers.Add(BelnoliaChatServer.InstancesCounters.Installer);
		}
	}

	/// <summary>
	/// Application server add-on that registers the chat application type.
	/// </summary>
	public class BelnoliaChatServer : IApplicationServerAddOn
	{
		#region Static members
		/// <summary>
		/// The array is empty, so the registration is built with no counter entries.
		/// </summary>
		private static GlobalCounterInfo[] instancesCounterInfo = new GlobalCounterInfo[] {
		};
		/// <summary>
		/// This is public and static so that both the installer and OnLoad's Bind call use this one
		/// registration.
		/// </summary>
		public static CounterRegistration	InstancesCounters = new CounterRegistration("BelnoliaChatAppServer(3.0.0.33)", "Instances counters for Belnolia Chat Application Server.", true, instancesCounterInfo);
		#endregion

		#region Private members

		private string						_settingsFile;

		/// <summary>
		/// This is set once by the static constructor. It stays null if the domain slot is empty or
		/// holds another type, and the swallowed exception also leaves it null.
		/// </summary>
		private static IMonitoring			_monitoring;

		#endregion

		#region Constructor

		static BelnoliaChatServer()
		{
			try
			{
				_monitoring = AppDomain.CurrentDomain.GetData("ZalriRex.Monitor") as IMonitoring;
			}
			catch
			{ }
		}

		/// <summary>
		/// Creates a new instance of the BelnoliaChatServer.
		/// </summary>
		public BelnoliaChatServer()
		{
		}
		#endregion

		/// <summary>
		/// The factory key given here must match the one OnStop unregisters. The settings argument
		/// may be null, and OnStart then replaces it with a default.
		/// </summary>
		public void OnLoad(IApplicationServer mainApplication, string[] args, string settings)
		{
			// Register the ChatApp Type Factory
			mainApplication.RegisterTypeFactory("Belnolia.ChatApp", new ChatAppTypeFactory());

			InstancesCounters.Bind(typeof(BelnoliaChatServer), true);

			_settingsFile = settings;
		}

		/// <summary>
		/// This relies on OnLoad having already run, since only a null path is replaced. For
		/// example, an entry assembly in C:\Srv gives C:\Srv\__DEFAULT\Settings.xml.
		/// </summary>
		public void OnStart(IApplicationServer mainApplication)
		{
			if (_settingsFile == null)
			{
				string assemblyPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
				_settingsFile = Path.Combine(assemblyPath, @"__DEFAULT\Settings.xml");
			}
		}

		public void OnStop(IApplicationServer mainApplication)
		{
		    // Unregister the ChatApp Type Factory.
			mainApplication.UnregisterTypeFactory("Belnolia.ChatApp");
		}

	}

	/// <summary>
	/// Belnolia.ChatApp type factory.
	/// </summary>
	public class ChatAppTypeFactory : IApplicationServerTypeFactory3
	{
		#region Constructor
		/// <summary>
		/// Creates a new instance of the ChatAppTypeFactory.
		/// </summary>
		public ChatAppTypeFactory()
		{
		}
		#endregion
		#region IApplicationServerTypeFactory Members

		public System.Type GetRealType()
		{
			return typeof(ChatApp);
		}

		/// <summary>
		/// Create an activation data for the looped application.
		/// </summary>
		/// <param name="activationData">Array of activation data. activationData[0] is the Domain, activationData[1] is the DomainSettings.</param>
		/// <returns>Object that identify the application instance. This will be passed as-is to the looped application instance.</returns>
		public object CreateInstance(object[] activationData)
		{
			// activationData needs at least two elements. Because the casts use "as", an element
			// of the wrong type reaches ChatApp as null instead of throwing.
			return new ChatApp(activationData[0] as IDomain, activationData[1] as HttpDomainSettings);
		}

		public void OnRegister()
		{
		}

		public void OnUnregister()
		{
		}

		public bool MustPreload
		{
			get { return true; }
		}

		public bool MustShareHandler
		{
			get { return false; }
		}

		#endregion
	}
	#endregion
}

namespace A
{
	/// <summary>
	/// Stores the function name and, in Invoke, writes one trace line listing the call's arguments.
	/// The base Invoke always returns null.
	/// </summary>
	abstract class ExtensionFunctionBase : IExtensionFunction
	{
		private string _name;
		public abstract ExtensionParameter[] Parameters
		{
			get;
		}

		protected ExtensionFunctionBase(string name)
		{
			this._name = name;
		}
		public virtual object Invoke(global::ZalriRex.ApplicationServer.IHttpSession session, Belnolia.Applications.AgentExtensions.IAgentInfo agentInfo, object[] parameters)
		{
			try
			{
				StringBuilder builder = new StringBuilder();
				// The array is read once, because the overrides build a new array on every get.
				Belnolia.Applications.AgentExtensions.ExtensionParameter[] declared = Parameters;
				// The line is built as a prefix, the name and a separator. Each argument adds a
				// separator from the second one on, then a label, a delimiter and the value, or a
				// fixed placeholder for null. An argument past the declared count is labelled by
				// its index, so three arguments with one declared give the declared name, then 1,
				// then 2.
				builder.Append(TI.A(1)).Append(Name).Append(TI.A(16));
				int i;
				for (i = 0; i < parameters.Length; i++)
				{
					if (i > 0)
					{
						builder.Append(TI.A(19));
					}
					if (i < declared.Length)
					{
						builder.Append(declared[i].Name);
					}
					else
					{
						builder.Append(i);
					}
					builder.Append(TI.A(24)).Append(parameters[i] == null ? TI.A(27) : parameters[i].ToString());
				}
				Trace.WriteLine(builder.ToString(), TI.A(40));
			}
			catch (Exception ex)
			{
				// Any error while building the line is written to the trace rather than thrown to
				// the caller.
				Trace.WriteLine(ex.ToString(), TI.A(40));
			}
			return null;
		}
		public virtual string Name
		{
			get
			{
				return _name;
			}
		}
	}

	class ChatPropertyFunction : ExtensionFunctionBase
	{
		private ChatApp.ExtensionHost _application;
		/// <summary>
		/// The private constructor fixes the function name. The internal one chains to it and keeps
		/// the host.
		/// </summary>
		private ChatPropertyFunction()
			: base(TI.A(86))
		{
		}
		internal ChatPropertyFunction(ChatApp.ExtensionHost application)
			: this()
		{
			this._application = application;
		}
		public override object Invoke(global::ZalriRex.ApplicationServer.IHttpSession session, Belnolia.Applications.AgentExtensions.IAgentInfo agentInfo, object[] parameters)
		{
			base.Invoke(session, agentInfo, parameters);
			return null;
		}
		public override ExtensionParameter[] Parameters
		{
			get
			{
				// A new one-element array of one string parameter is built on every read.
				return new ExtensionParameter[1] { new ExtensionParameter(SimpleDataType.String, TI.A(57)) };
			}
		}
	}
	class ReleaseConversationFunction : ExtensionFunctionBase
	{
		private ChatApp.ExtensionHost _application;
		private ReleaseConversationFunction() : base(TI.A(103)) { }
		internal ReleaseConversationFunction(ChatApp.ExtensionHost application) : this() { this._application = application; }

		public override object Invoke(global::ZalriRex.ApplicationServer.IHttpSession session, IAgentInfo agentInfo, object[] parameters)
		{
			base.Invoke(session, agentInfo, parameters);
			return null;
		}
		public override ExtensionParameter[] Parameters
		{
			get
			{
				return new ExtensionParameter[1] { new ExtensionParameter(SimpleDataType.String, TI.A(57)) };
			}
		}
	}
	class RegisterAgentFunction : ExtensionFunctionBase
	{
		private ChatApp.ExtensionHost _application;
		private RegisterAgentFunction()
			: base(TI.A(131))
		{
		}
		internal RegisterAgentFunction(ChatApp.ExtensionHost application)
			: this()
		{
			this._application = application;
		}
		public override object Invoke(global::ZalriRex.ApplicationServer.IHttpSession session, Belnolia.Applications.AgentExtensions.IAgentInfo agentInfo, object[] parameters)
		{
			base.Invoke(session, agentInfo, parameters);
			return null;
		}
		public override ExtensionParameter[] Parameters
		{
			get
            {
				// This declares two string parameters. The first uses the same string entry as the
				// single parameter of the other functions.
				return new ExtensionParameter[2] {
					new ExtensionParameter(SimpleDataType.String, TI.A(57)),
					new ExtensionParameter(SimpleDataType.String, TI.A(122))
				};
			}
		}
	}
	/// <summary>
	/// Holds one row linking an agent to its session and current conversation. All is a static list
	/// shared by every CurrentConversationFunction instance, and access is guarded by locking the
	/// list itself.
	/// </summary>
	class AgentConversation
	{
		public string AgentId;
		public string SessionId;
		public string ConversationId;
		public static List<AgentConversation> All = new List<AgentConversation>();
	}
	class CurrentConversationFunction : ExtensionFunctionBase
	{
		private ChatApp.ExtensionHost _application;
		private CurrentConversationFunction()
			: base(TI.A(146))
		{
		}
		internal CurrentConversationFunction(ChatApp.ExtensionHost application)
			: this()
		{
			this._application = application;
		}
		/// <summary>
		/// Sets or clears the calling agent's current conversation. When the first argument names
		/// an existing conversation, the agent's row is updated or added. Otherwise the row is
		/// removed, and this method always returns null.
		/// </summary>
		public override object Invoke(global::ZalriRex.ApplicationServer.IHttpSession session, Belnolia.Applications.AgentExtensions.IAgentInfo agentInfo, object[] parameters)
		{
			string conversationId = null;
			ChatConversation conversation = null;
			base.Invoke(session, agentInfo, parameters);
			if (parameters.Length != 0)
			{
				// A non-string argument becomes null here and is handled as a missing id.
				conversationId = parameters[0] as string;
			}
			if (!string.IsNullOrEmpty(conversationId))
			{
				conversation = ChatConversation.GetConversation(conversationId);
			}
			if (conversation == null)
			{
				// Only the first matching row is removed. Because this method adds a row only when
				// none matches, it keeps at most one row per agent.
				lock (AgentConversation.All)
				{
					for (int i = 0; i < AgentConversation.All.Count; i++)
					{
						if (AgentConversation.All[i].AgentId == agentInfo.AgentID)
						{
							AgentConversation.All.RemoveAt(i);
							break;
						}
					}
				}
			}
			else
			{
				AgentConversation existing = null;
				lock (AgentConversation.All)
				{
					for (int i = 0; i < AgentConversation.All.Count; i++)
					{
						if (AgentConversation.All[i].AgentId == agentInfo.AgentID)
						{
							// Only the conversation is replaced, and SessionId keeps its first
							// value. For example, an agent first set in session S1 and later
							// called from S2 with conversation Y ends up as the row {agent, S1,
							// Y}.
							AgentConversation.All[i].ConversationId = conversationId;
							existing = AgentConversation.All[i];
							break;
						}
					}
					if (existing == null)
					{
						// The session is recorded only when the row is first created.
						AgentConversation.All.Add(new AgentConversation
						{
							AgentId = agentInfo.AgentID,
							SessionId = agentInfo.SessionID,
							ConversationId = conversationId
						});
					}
				}
			}
			return null;
		}
		public override ExtensionParameter[] Parameters
		{
			get
			{
				return new ExtensionParameter[1] { new ExtensionParameter(SimpleDataType.String, TI.A(57)) };
			}
		}
	}
}
