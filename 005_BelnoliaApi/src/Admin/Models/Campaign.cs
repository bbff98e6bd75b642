/*
 * Full representation of a campaign, serialized as a data contract. Every member is marked
 * required, so a deserializer rejects a payload that omits any element. Related entities such as
 * owner, workflow, number format and security context appear as summary objects.
 * CampaignCreationData and CampaignData refer to the same entities only through
 * Nullable<Identifier>. Descriptive members use orders 0 to 25 and audit members use orders 200 to
 * 203.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    #region Models

    [Serializable]
    [DataContract]
    [Description("Represents a campaign")]
    public class Campaign
    {
        #region Properties

        /// <summary>
        /// Order 0 places the identifier ahead of every other member in the serialized output.
        /// Neither the creation model nor the update model has an Id member at all.
        /// </summary>
        [DataMember(Order = 0, IsRequired = true)]
        [Description("The campaign's identifier")]
        public String Id { get; set; }

	[DataMember(Order = 1, IsRequired = true)]
        [Description("The campaign's state")]
        public AdminObjectState State { get; set; }

        /// <summary>
        /// The timestamp is kept as a raw byte array and this class does not interpret it. The
        /// creation and update models carry no timestamp.
        /// </summary>
        [DataMember(Order = 2, IsRequired = true)]
        [Description("The campaign's timestamp")]
        public Byte[] TimeStamp { get; set; }

        [DataMember(Order = 3, IsRequired = true)]
        [Description("Campaign's description")]
        public String Description { get; set; }

        [DataMember(Order = 4, IsRequired = true)]
        [Description("Campaign's administration group")]
        public String GroupKey { get; set; }

        [DataMember(Order = 5, IsRequired = true)]
        [Description("Indicates if the campaign is advanced")]
        public Boolean Advanced { get; set; }

        /// <summary>
        /// Because the type is Object, the runtime type of any assigned value must be known to the
        /// contract serializer, or serialization fails. ExternalData below follows the same rule.
        /// </summary>
        [DataMember(Order = 6, IsRequired = true)]
        [Description("Campaign's custom configuration")]
        public Object CustomConfig { get; set; }

        [DataMember(Order = 7, IsRequired = true)]
        [Description("Campaign's external data")]
        public Object ExternalData { get; set; }

        /// <summary>
        /// The input models carry this relation as a Nullable&lt;Identifier&gt; instead of a
        /// summary.
        /// </summary>
        [DataMember(Order = 8, IsRequired = true)]
        [Description("Campaign's appointement context")]
        public AppointmentsContextSummary AppointmentsContext { get; set; }

        [DataMember(Order = 9, IsRequired = true)]
        [Description("Campaign's import export plugin")]
        public String ImportExportPlugin { get; set; }

        [DataMember(Order = 10, IsRequired = true)]
        [Description("Campaign's export fields settings")]
        public String ExportFields { get; set; }

        [DataMember(Order = 11, IsRequired = true)]
        [Description("Campaign's number format")]
        public NumberFormatSummary NumberFormat { get; set; }

        /// <summary>
        /// The value is nullable yet required: the element must be present, but it may be nil. That
        /// gives three states: true, false and null.
        /// </summary>
        [DataMember(Order = 12, IsRequired = true)]
        [Description("Indicates if recording sould be automatically started")]
        public Nullable<Boolean> AutomaticRecording { get; set; }

        [DataMember(Order = 13, IsRequired = true)]
        [Description("Campaign's database name")]
        public String DatabaseName { get; set; }

        [DataMember(Order = 14, IsRequired = true)]
        [Description("Campaign's user table name")]
        public String UserTable { get; set; }

        [DataMember(Order = 15, IsRequired = true)]
        [Description("Campaign's system table name")]
        public String SystemTable { get; set; }

        [DataMember(Order = 16, IsRequired = true)]
        [Description("Campaign's quotas table name")]
        public String QuotasTable { get; set; }

        [DataMember(Order = 17, IsRequired = true)]
        [Description("Campaign's security context")]
        public SecurityContextSummary SecurityContext { get; set; }

        [DataMember(Order = 18, IsRequired = true)]
        [Description("Campaign's owner")]
        public UserSummary OwnerUser { get; set; }

        /// <summary>
        /// These are non-nullable Int32 values, so every campaign carries a concrete number, 0
        /// included. Both input models declare them as Nullable&lt;Int32&gt; instead.
        /// </summary>
        [DataMember(Order = 19, IsRequired = true)]
        [Description("Campaign's quotas granularity")]
        public Int32 QuotasGranularity { get; set; }

        [DataMember(Order = 20, IsRequired = true)]
        [Description("Campaign's quotas maximum delays")]
        public Int32 QuotasMaximumDelay { get; set; }

        [DataMember(Order = 21, IsRequired = true)]
        [Description("Campaign's quotas minimum delays")]
        public Int32 QuotasMinimumDelay { get; set; }

        /// <summary>
        /// This flag and QuotasTimeRelatedField below are independent members. Each is serialized
        /// on its own.
        /// </summary>
        [DataMember(Order = 22, IsRequired = true)]
        [Description("Indicates if time related field is related to present time")]
        public Boolean QuotasTimeRelatedFieldIsNow { get; set; }

        [DataMember(Order = 23, IsRequired = true)]
        [Description("Campaign's quota time related field")]
        public String QuotasTimeRelatedField { get; set; }

        [DataMember(Order = 24, IsRequired = true)]
        [Description("Campaign's workflow")]
        public WorkflowSummary Workflow { get; set; }

        [DataMember(Order = 25, IsRequired = true)]
        [Description("Campaign's GDPR provider")]
        public GDPRProviderSummary GDPRProvider { get; set; }

        /// <summary>
        /// Audit members start at order 200. Any member later numbered between 26 and 199 would
        /// still serialize before them.
        /// </summary>
        [DataMember(Order = 200, IsRequired = true)]
        [Description("The campaign's creator")]
        public UserSummary CreatedBy { get; set; }

        /// <summary>
        /// DateTime values are written in xs:dateTime form, which reflects their Kind. A UTC time,
        /// a local time and an unspecified time therefore produce different text.
        /// </summary>
        [DataMember(Order = 201, IsRequired = true)]
        [Description("The campaign's creation time")]
        public DateTime Created { get; set; }

        [DataMember(Order = 202, IsRequired = true)]
        [Description("The campaign's last modificator")]
        public UserSummary ModifiedBy { get; set; }

        [DataMember(Order = 203, IsRequired = true)]
        [Description("The campaign's last modification time")]
        public DateTime Modified { get; set; }

        #endregion // Properties
    }
    #endregion // Models
} // namespace Belnolia.Api.Admin.Models
