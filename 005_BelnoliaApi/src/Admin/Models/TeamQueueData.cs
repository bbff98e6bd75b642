/*
 * Update input for a team-queue crosspoint. It matches QueueTeamData: level and both wait times
 * are optional and nullable, so any subset may be supplied.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents a team-queue crosspoint updatable data")]
    [TrackModifiedProperties(true)]
    public class TeamQueueData
    {
        /// <summary>
        /// Making the level nullable keeps an omitted level (null) distinct from an explicit 0.
        /// </summary>
        [DataMember(Order = 1, IsRequired = false)]
        [Description("The crosspoint level")]
        public Nullable<Single> Level { get; set; }

        /// <summary>
        /// No default is documented here, in contrast to the creation model. Omitted wait times
        /// read as null.
        /// </summary>
        [DataMember(Order = 2, IsRequired = false)]
        [Description("The minimum waiting time to take the crosspoint into consideration")]
        public Nullable<Single> MinWaitTime { get; set; }

        [DataMember(Order = 3, IsRequired = false)]
        [Description("The maximum waiting time to take the crosspoint into consideration")]
        public Nullable<Single> MaxWaitTime { get; set; }
    }
}
