using System;
using System.Collections.Generic;

namespace Belnolia.Api
{
    /// <summary>
    /// The qualifications of a campaign, parents before their children.
    /// </summary>
    [Serializable]
    public class DirectDataQualificationsDefinition
    {
        [Serializable]
        public class DirectDataQualificationDefinition
        {
            public string QualificationId { get; set; }
            public string ParentId { get; set; }
            public string Description { get; set; }
            public int Positive { get; set; }
            public bool Argued { get; set; }
        }

        public DirectDataQualificationsDefinition(string campaignId, IEnumerable<DirectDataQualificationDefinition> qualifications)
        {
            CampaignId = campaignId;
            Qualifications = qualifications;
        }

        public string CampaignId { get; private set; }

        public IEnumerable<DirectDataQualificationDefinition> Qualifications { get; private set; }
    }
}
