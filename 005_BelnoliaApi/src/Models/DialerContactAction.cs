/*
 * Pairs a dialer action type with a TimeSpan delay in a serializable data contract.
 */
using System;
using System.Runtime.Serialization;

namespace Belnolia.Api.Models
{
    [Serializable]
    [DataContract]
    public class DialerContactAction
    {

        [DataMember]
        public DialerActionType ActionType { get; set; }

        [DataMember]
        public TimeSpan Delay { get; set; }

    }

}
