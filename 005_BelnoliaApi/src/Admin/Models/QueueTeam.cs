/*
 * Full representation of one queue-team crosspoint. It names the related team by a summary and
 * holds the level, a minimum and maximum waiting time, a timestamp and audit members. Every member
 * is required on deserialization. The class has no queue member, and TeamQueue has the same layout
 * with a queue summary in place of the team.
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
    [Description("Represents a queue-team crosspoint")]
    public class QueueTeam
    {
        #region Properties

        [DataMember(Order = 1, IsRequired = true)]
        [Description("The related team")]
        public TeamSummary Team { get; set; }

	[DataMember(Order = 2, IsRequired = true)]
        [Description("The queue team's state")]
        public AdminObjectState State { get; set; }

        /// <summary>
        /// The level and both wait times are single-precision floats.
        /// </summary>
        [DataMember(Order = 3, IsRequired = true)]
        [Description("The crosspoint level")]
        public Single Level { get; set; }

        /// <summary>
        /// These are non-nullable, so every crosspoint carries a number. The creation model lists
        /// -1 as the default for both wait times.
        /// </summary>
        [DataMember(Order = 4, IsRequired = true)]
        [Description("The minimum waiting time to take the crosspoint into consideration")]
        public Single MinWaitTime { get; set; }

        [DataMember(Order = 5, IsRequired = true)]
        [Description("The maximum waiting time to take the crosspoint into consideration")]
        public Single MaxWaitTime { get; set; }

        /// <summary>
        /// The timestamp is kept as raw bytes and is not interpreted by this class.
        /// </summary>
        [DataMember(Order = 6, IsRequired = true)]
        [Description("The queue team's timestamp")]
        public Byte[] TimeStamp { get; set; }

        /// <summary>
        /// Audit members start at order 200, after the crosspoint members at orders 1 to 6.
        /// </summary>
        [DataMember(Order = 200, IsRequired = true)]
        [Description("The queue team's creator")]
        public UserSummary CreatedBy { get; set; }

        [DataMember(Order = 201, IsRequired = true)]
        [Description("The queue team's creation time")]
        public DateTime Created { get; set; }

        [DataMember(Order = 202, IsRequired = true)]
        [Description("The queue team's last modificator")]
        public UserSummary ModifiedBy { get; set; }

        [DataMember(Order = 203, IsRequired = true)]
        [Description("The queue team's last modification time")]
        public DateTime Modified { get; set; }

        #endregion // Properties
    }
    #endregion // Models
} // namespace Belnolia.Api.Admin.Models
