using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents user creation data")]
    [TrackModifiedProperties(true)]
    public class UserCreationData
    {
        [DataMember(Order = 1, IsRequired = true)]
        [Description("User's login")]
        public String Login { get; set; }

        [DataMember(Order = 2, IsRequired = false)]
        [Description("User's first name")]
        public String FirstName { get; set; }

        [DataMember(Order = 3, IsRequired = false)]
        [Description("User's last name")]
        public String LastName { get; set; }

        [DataMember(Order = 4, IsRequired = false)]
        [Description("User's password")]
        public String Password { get; set; }

        [DataMember(Order = 5, IsRequired = false)]
        [Description("User's profile")]
        public Nullable<Identifier> Profile { get; set; }
    }
}
