/*
 * Address book settings as returned data: an address book action paired with a summary of the
 * address book. Both members are required, so deserialization fails if either element is missing.
 */
using System;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Belnolia.Api.Admin.Models
{
    #region Models

    [Serializable]
    [DataContract]
    [Description("Represents address book settings")]
    public class AddressBookSettings
    {
        #region Properties

        [DataMember(Order = 1, IsRequired = true)]
        [Description("Address book action")]
        public AddressBookOptionRestricted Action { get; set; }

        /// <summary>
        /// This member holds a summary object, while the creation and update models refer to the
        /// address book only by an Identifier.
        /// </summary>
        [DataMember(Order = 2, IsRequired = true)]
        [Description("Address book identifier")]
        public AddressBookSummary AddressBook { get; set; }

        #endregion // Properties
    }
    #endregion // Models
} // namespace Belnolia.Api.Admin.Models
