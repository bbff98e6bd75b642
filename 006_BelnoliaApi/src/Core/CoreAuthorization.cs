/*
 * Serializable data contract pairing an authorization mode, whose only defined value is
 * bearerToken, with a token string.
 */
using Belnolia.Api.Annotations;
using System.Runtime.Serialization;
using System;

namespace Belnolia.Api.Core
{
    [Serializable]
    public class CoreAuthorization
    {
        public enum CoreAuthorizationMode
        {
            bearerToken
        };

        [DataMember]
        public CoreAuthorizationMode mode;

        [DataMember]
        public string token;
    }
}
