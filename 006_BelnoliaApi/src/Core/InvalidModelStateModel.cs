/*
 * Serializable type described as "Invalid model state", carrying a message and a map from each key
 * to an array of strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Core
{
    [Description("Invalid model state")]
    [Serializable]
    public class InvalidModelStateModel
    {
        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public Dictionary<string, string[]> ModelState { get; set; }
    }
}
