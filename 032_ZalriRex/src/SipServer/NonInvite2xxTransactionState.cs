/*
 * Two termination states; PreTerminated comes first, so it is the default value.
 */
namespace ZalriRex.SipServer
{
	using System.Timers;

	public enum NonInvite2xxTransactionState
	{
		PreTerminated,
		Terminated,
	}
}
