using ZalriRex.ApplicationServer;

namespace ZalriRex.Dialer
{
    /// <summary>
    /// A contacts provider that checks its contacts against the activity's blacklist itself.
    /// </summary>
    public interface IBlackListVerifier
    {
        /// <summary>
        /// Hands the provider the blacklist and the activity's categories; true when the provider
        /// takes the verification over.
        /// </summary>
        bool InitBlackListVerification(IBlackListProvider provider, int categories);
    }
}
