/*
 * Holds five lists of admin objects under a parent AdminObject: agents, qualifications, campaigns,
 * inbound activities and outbound activities. Code outside the assembly can read each list but
 * cannot replace it, because every setter is internal.
 */
namespace Belnolia.Client.Admin
{
    public class AdminInactiveItems : AdminObject
    {
        /// <summary>
        /// Only code in this assembly can create the object, and the parent goes to the AdminObject
        /// base unchanged.
        /// </summary>
        internal AdminInactiveItems(AdminObject parent)
            : base(parent)
        {
        }

        #region Properties

        /// <summary>
        /// Stays null until the internal setter assigns a list; the getter returns that same
        /// reference.
        /// </summary>
        AdminObjectList<Agent> agents;
        public AdminObjectList<Agent> Agents
        {
            get
            {
                return this.agents;
            }
            internal set
            {
                this.agents = value;
            }
        }

        AdminObjectList<Qualification> qualifications;
        public AdminObjectList<Qualification> Qualifications
        {
            get
            {
                return this.qualifications;
            }
            internal set
            {
                this.qualifications = value;
            }
        }

        AdminObjectList<Campaign> campaigns;
        public AdminObjectList<Campaign> Campaigns
        {
            get
            {
                return this.campaigns;
            }
            internal set
            {
                this.campaigns = value;
            }
        }

        AdminObjectList<InboundActivity> inboundActivities;
        public AdminObjectList<InboundActivity> InboundActivities
        {
            get
            {
                return this.inboundActivities;
            }
            internal set
            {
                this.inboundActivities = value;
            }
        }

        AdminObjectList<OutboundActivity> outboundActivities;
        public AdminObjectList<OutboundActivity> OutboundActivities
        {
            get
            {
                return this.outboundActivities;
            }
            // Like the other four setters, this one does no check, so null replaces any earlier
            // list.
            internal set
            {
                this.outboundActivities = value;
            }
        }

        #endregion
    }
}
