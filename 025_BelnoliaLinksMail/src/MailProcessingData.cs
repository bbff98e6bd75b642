/*
 * Public fields carried with a mail item through the pre-processor calls; nothing is validated or
 * defaulted except Skills, which starts as an empty list.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;

namespace Belnolia.Links.Mail
{
    /// <summary />
    public class MailProcessingData
    {
        /// <summary>
        /// Pairs a skill id with requested and minimum levels; the constructor only assigns, so no
        /// order between the levels is enforced.
        /// </summary>
        public class Skill
        {
            public Skill(string id, int requestedLevel, int minimumLevel)
            {
                Id = id; RequestedLevel = requestedLevel; MinimumLevel = minimumLevel;
            }
            public string Id;
            public int RequestedLevel;
            public int MinimumLevel;
        }

        public int Status;
        public string ActivityId;
        public string QueueId;
        public float InitialProfit;
        public DateTime NextPolling;
        public int ContentType;
        public string Title;
        public Skill Language;
        public string ContactListId;
        public string CustomerId;
        public List<Skill> Skills = new List<Skill>();
        public NameValueCollection DynamicParameters;
    }
}
