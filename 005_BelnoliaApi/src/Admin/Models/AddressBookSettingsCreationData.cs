/*
 * Input for creating address book settings. The action and the target address book are both
 * required, and the book is referenced by Identifier rather than by a summary object.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents address book settings")]
    [TrackModifiedProperties(true)]
    public class AddressBookSettingsCreationData
    {
        [DataMember(Order = 1, IsRequired = true)]
        [Description("Address book action")]
        public AddressBookOptionRestricted Action { get; set; }

        /// <summary>
        /// A payload without this element fails deserialization. Because the update model wraps
        /// Identifier in Nullable, Identifier must be a value type.
        /// </summary>
        [DataMember(Order = 2, IsRequired = true)]
        [Description("Address book identifier")]
        public Identifier AddressBook { get; set; }
    }
}
