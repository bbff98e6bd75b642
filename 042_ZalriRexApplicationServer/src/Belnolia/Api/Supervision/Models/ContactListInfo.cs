using System.Runtime.Serialization;

namespace Belnolia.Api.Supervision.Models
{
    /// <summary>
    /// The contact lists of an outbound activity or a campaign, as published under
    /// "@@ContactListInfo": the dialer's counts of records (SystemDataInformation). DataMember
    /// Order is the position of the value in the published array.
    /// </summary>
    [DataContract]
    public class ContactListInfo
    {
        [DataMember(Order = 0)]
        public int Total { get; set; }
        [DataMember(Order = 1)]
        public int ToCall { get; set; }
        [DataMember(Order = 2)]
        public int Fresh { get; set; }
        [DataMember(Order = 3)]
        public int Callbacks { get; set; }
        [DataMember(Order = 4)]
        public int AvgQuotaProgress { get; set; }
    }
}
