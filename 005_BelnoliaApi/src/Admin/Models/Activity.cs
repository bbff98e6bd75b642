using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    /// <summary>
    /// Base of the inbound and outbound activities.
    /// </summary>
    [Serializable]
    [DataContract]
    [Description("Represents an activity")]
    [KnownType(typeof(InboundActivity))]
    [KnownType(typeof(OutboundActivity))]
    public abstract class Activity
    {
    }
}
