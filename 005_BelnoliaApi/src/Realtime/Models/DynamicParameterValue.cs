using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using Belnolia.Client.Admin;

namespace Belnolia.Api.Realtime.Models
{
    /// <summary>
    /// Value of a contact's dynamic parameter, with its children when asked
    /// </summary>
    [Serializable]
    [DataContract, Description("Value of a dynamic parameter")]
    public class DynamicParameterValue
    {
        [DataMember, Description("Unique identifier of the parameter")]
        public string ParameterId { get; set; }

        [DataMember, Description("Short code of the parameter")]
        public string ParameterCode { get; set; }

        [DataMember, Description("Name of the parameter")]
        public string ParameterName { get; set; }

        [DataMember, Description("Type of the parameter")]
        public DynamicParameterType ParameterType { get; set; }

        [DataMember, Description("Value of the parameter as received")]
        public string ParameterRawValue { get; set; }

        [DataMember, Description("Value of the parameter")]
        public string ParameterValue { get; set; }

        [DataMember, Description("Child parameters")]
        public IEnumerable<DynamicParameterValue> ParameterDetails { get; set; }
    }
}
