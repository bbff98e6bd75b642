/*
 * Subclass of Summary that adds no members, so it serializes only what Summary defines.
 */
using System;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    public class TeamQueueSummary : Summary
    {
    }
}
