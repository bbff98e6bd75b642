/*
 * Full representation of one team-queue crosspoint. It names the related queue by a summary and
 * holds the level, a waiting-time window, a timestamp and audit members, and every member is
 * required. QueueTeam mirrors this layout with a team summary in place of the queue. This class
 * has no team member.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    #region Models

    [Serializable]
    [DataContract]
    [Description("Represents a team-queue crosspoint")]
    public class TeamQueue
    {
        #region Properties

        [DataMember(Order = 1, IsRequired = true)]
        [Description("The related queue")]
        public QueueSummary Queue { get; set; }

	[DataMember(Order = 2, IsRequired = true)]
        [Description("The team queue's state")]
        public AdminObjectState State { get; set; }

        /// <summary>
        /// The level and the wait times are single-precision floats.
        /// </summary>
        [DataMember(Order = 3, IsRequired = true)]
        [Description("The crosspoint level")]
        public Single Level { get; set; }

        /// <summary>
        /// These are plain Single values, so a crosspoint always carries numbers.
        /// TeamQueueCreationData documents -1 as their default.
        /// </summary>
        [DataMember(Order = 4, IsRequired = true)]
        [Description("The minimum waiting time to take the crosspoint into consideration")]
        public Single MinWaitTime { get; set; }

        [DataMember(Order = 5, IsRequired = true)]
        [Description("The maximum waiting time to take the crosspoint into consideration")]
        public Single MaxWaitTime { get; set; }

        /// <summary>
        /// The timestamp is raw bytes that this class stores without interpreting.
        /// </summary>
        [DataMember(Order = 6, IsRequired = true)]
        [Description("The team queue's timestamp")]
        public Byte[] TimeStamp { get; set; }

        /// <summary>
        /// Orders 200 to 203 keep the audit members after the crosspoint members at orders 1 to 6
        /// in the serialized output.
        /// </summary>
        [DataMember(Order = 200, IsRequired = true)]
        [Description("The team queue's creator")]
        public UserSummary CreatedBy { get; set; }

        [DataMember(Order = 201, IsRequired = true)]
        [Description("The team queue's creation time")]
        public DateTime Created { get; set; }

        [DataMember(Order = 202, IsRequired = true)]
        [Description("The team queue's last modificator")]
        public UserSummary ModifiedBy { get; set; }

        [DataMember(Order = 203, IsRequired = true)]
        [Description("The team queue's last modification time")]
        public DateTime Modified { get; set; }

        #endregion // Properties
    }
    #endregion // Models
} // namespace Belnolia.Api.Admin.Models
