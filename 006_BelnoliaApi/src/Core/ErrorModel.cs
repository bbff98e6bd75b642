/*
 * Serializable type described as "Error" that carries a single message string field.
 */
using System.Runtime.Serialization;

namespace Belnolia.Api.Core
{
    using System;
    using System.ComponentModel;
    using System.Runtime.Serialization;

    [Description("Error")]
    [Serializable]
    public class ErrorModel
    {
        [DataMember]
        public string Message;
    }

}
