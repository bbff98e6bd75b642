/*
 * Input for creating a team-queue crosspoint. Only the level is required, and the minimum and
 * maximum wait times may be omitted. The class holds no reference to the team or the queue.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents a team-queue crosspoint creation data")]
    [TrackModifiedProperties(true)]
    public class TeamQueueCreationData
    {
        [DataMember(Order = 1, IsRequired = true)]
        [Description("The crosspoint level")]
        public Single Level { get; set; }

        /// <summary>
        /// The -1f in DefaultValue is only descriptive metadata. For example, new
        /// TeamQueueCreationData { Level = 2f } serializes both wait times as nil elements, because
        /// EmitDefaultValue is true and the properties are still null.
        /// </summary>
        [DataMember(Order = 2, IsRequired = false, EmitDefaultValue = true)]
        [DefaultValue(-1f)]
        [Description("The minimum waiting time to take the crosspoint into consideration")]
        public Nullable<Single> MinWaitTime { get; set; }

        [DataMember(Order = 3, IsRequired = false, EmitDefaultValue = true)]
        [DefaultValue(-1f)]
        [Description("The maximum waiting time to take the crosspoint into consideration")]
        public Nullable<Single> MaxWaitTime { get; set; }
    }
}
