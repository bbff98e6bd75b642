/*
 * Call lifecycle states; Unknown is first, so it is the default value.
 */
namespace ZalriRex.SipServer
{
	public enum CallState
	{
		Unknown,
		Established,
		Dropping,
	}
}
