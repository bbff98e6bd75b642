using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    public class ActivitySummary : Summary
    {
        [DataMember(Order = 10, IsRequired = true)]
        [Description("The activity's campaign")]
        public CampaignSummary Campaign { get; set; }

        [DataMember(Order = 11, IsRequired = true)]
        [Description("Indicates if the activity is inbound")]
        public Boolean Inbound { get; set; }
    }
}
