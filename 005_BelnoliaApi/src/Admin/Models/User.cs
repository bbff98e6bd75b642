using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents an user")]
    public class User
    {
        [DataMember(Order = 0, IsRequired = true)]
        [Description("user's identifier")]
        public String Id { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        [Description("user's state")]
        public AdminObjectState State { get; set; }

        [DataMember(Order = 2, IsRequired = true)]
        [Description("User's login")]
        public String Login { get; set; }

        [DataMember(Order = 3, IsRequired = true)]
        [Description("User's first name")]
        public String FirstName { get; set; }

        [DataMember(Order = 4, IsRequired = true)]
        [Description("User's last name")]
        public String LastName { get; set; }

        [DataMember(Order = 5, IsRequired = true)]
        [Description("User's profile")]
        public UserProfileSummary Profile { get; set; }

        [DataMember(Order = 100, IsRequired = true)]
        [Description("The user's timestamp")]
        public Byte[] TimeStamp { get; set; }

        [DataMember(Order = 200, IsRequired = true)]
        [Description("The user's creator")]
        public UserSummary CreatedBy { get; set; }

        [DataMember(Order = 201, IsRequired = true)]
        [Description("The user's creation time")]
        public DateTime Created { get; set; }

        [DataMember(Order = 202, IsRequired = true)]
        [Description("The user's last modificator")]
        public UserSummary ModifiedBy { get; set; }

        [DataMember(Order = 203, IsRequired = true)]
        [Description("The user's last modification time")]
        public DateTime Modified { get; set; }
    }
}
