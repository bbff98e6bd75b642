/*
 * Input that carries a single required single-precision level for an agent and a team. A payload
 * without the Level element fails deserialization.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents agent's knowledge about a team")]
    [TrackModifiedProperties(true)]
    public class AgentTeamData
    {
        [DataMember(Order = 1, IsRequired = true)]
        [Description("The agent's knowledge of team")]
        public Single Level { get; set; }
    }
}
