using ZalriRex.Data;
using ZalriRex.Dispatcher;

namespace ZalriRex.ApplicationServer
{
	#region Argument Classes

	/// <summary>
	/// Agent related contact event delegate
	/// </summary>
	public class ContactAgentArgs : ContactArgs
	{
		/// <summary>
		/// Agent associated with the event
		/// </summary>
		public string AgentId
		{
			// DistributionFoundArgs derives from this type, so AgentId is set by the ACD
			// distribution handler.
			get;
			set;
		}
	}

	/// <summary>
	/// <see cref="Chat.Reply"/> event delegate
	/// </summary> <remarks>
	/// Set <see cref="ContactArgs.Cancel">Cancel</see> to true to disable the
	/// zalrirex controller reply code for this contact and agent
	/// </remarks>
	public class ReplyArgs : ContactAgentArgs
	{
		/// <summary>
		/// Destination of the reply
		/// </summary>
		public string Destination
		{
			get;
			set;
		}

		/// <summary>
		/// Reply destination type
		/// </summary>
		public ForwardDestinationType DestinationType
		{
			get;
			set;
		}
	}

	/// <summary>
	/// <see cref="Chat.Forward"/> event delegate
	/// </summary> <remarks>
	/// Set <see cref="ContactArgs.Cancel">Cancel</see> to true to disable the
	/// zalrirex controller forward code for this contact and agent
	/// </remarks>
	public class ForwardArgs : ReplyArgs
	{
		/// <summary>
		/// Delay in seconds to execute the forward (not supported in email)
		/// </summary>
		public int Delay
		{
			// In seconds.
			get;
			set;
		}

		/// <summary>
		/// Flag if a reply should be also be sent
		/// </summary>
		public bool SendReply
		{
			// ForwardArgs inherits Destination and DestinationType from ReplyArgs, so a forward
			// carries both its target and the reply settings.
			get;
			set;
		}
	}

	#endregion

}
