/*
 * Update input for a queue-team crosspoint. Level and both wait times are optional and nullable,
 * so a payload may change any subset of them.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents a queue-team crosspoint updatable data")]
    [TrackModifiedProperties(true)]
    public class QueueTeamData
    {
        /// <summary>
        /// A nullable Single lets an omitted level read as null instead of 0, which is itself a
        /// valid float value.
        /// </summary>
        [DataMember(Order = 1, IsRequired = false)]
        [Description("The crosspoint level")]
        public Nullable<Single> Level { get; set; }

        /// <summary>
        /// Unlike the creation model, no -1 default is documented here. An omitted wait time simply
        /// reads as null.
        /// </summary>
        [DataMember(Order = 2, IsRequired = false)]
        [Description("The minimum waiting time to take the crosspoint into consideration")]
        public Nullable<Single> MinWaitTime { get; set; }

        [DataMember(Order = 3, IsRequired = false)]
        [Description("The maximum waiting time to take the crosspoint into consideration")]
        public Nullable<Single> MaxWaitTime { get; set; }
    }
}
