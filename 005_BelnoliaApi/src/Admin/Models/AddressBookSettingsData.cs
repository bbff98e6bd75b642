/*
 * Update input for address book settings. Both members are optional and nullable, so a payload may
 * carry either one, both or neither.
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
    public class AddressBookSettingsData
    {
        /// <summary>
        /// If the element is omitted, the property reads as null rather than as the enum's zero
        /// value. The same holds for AddressBook.
        /// </summary>
        [DataMember(Order = 1, IsRequired = false)]
        [Description("Address book action")]
        public Nullable<AddressBookOptionRestricted> Action { get; set; }

        [DataMember(Order = 2, IsRequired = false)]
        [Description("Address book identifier")]
        public Nullable<Identifier> AddressBook { get; set; }
    }
}
