using System.Xml;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// Hands out the blacklist provider matching an activity's blacklist settings; published in
    /// the domain as "BlackListProcessor".
    /// </summary>
    public interface IBlackListFactory
    {
        IBlackListProvider GetBlackListProvider(XmlDocument settings);
    }
}
