/*
 * Input for creating a campaign. Description is the only required member, and every other member
 * may be omitted. Value-type members are nullable, so an omitted one stays null, and related
 * entities are referenced by Nullable<Identifier> rather than by summary objects. The DefaultValue
 * attributes are component-model metadata only and assign nothing. A new instance therefore holds
 * null for Advanced and the three quota delays until a caller sets them.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
    [Serializable]
    [DataContract]
    [Description("Represents campaign's creation data")]
    [TrackModifiedProperties(true)]
    public class CampaignCreationData
    {
        /// <summary>
        /// This is the single required member. A payload without a Description element fails
        /// deserialization.
        /// </summary>
        [DataMember(Order = 1, IsRequired = true)]
        [Description("Campaign's description")]
        public String Description { get; set; }

        [DataMember(Order = 2, IsRequired = false)]
        [Description("Campaign's administration group")]
        public String GroupKey { get; set; }

        /// <summary>
        /// EmitDefaultValue = true, which is also the serializer's default, writes the member even
        /// when it is null, so it appears as a nil element instead of being dropped. For example,
        /// new CampaignCreationData { Description = "x" } serializes Advanced as nil, not as false,
        /// because DefaultValue(false) never sets the property.
        /// </summary>
        [DataMember(Order = 3, IsRequired = false, EmitDefaultValue = true)]
        [DefaultValue(false)]
        [Description("Indicates if the campaign is advanced")]
        public Nullable<Boolean> Advanced { get; set; }

        /// <summary>
        /// As in Campaign, an assigned object's runtime type must be serializable by the contract
        /// serializer. ExternalData below has the same requirement.
        /// </summary>
        [DataMember(Order = 4, IsRequired = false)]
        [Description("Campaign's custom configuration")]
        public Object CustomConfig { get; set; }

        [DataMember(Order = 5, IsRequired = false)]
        [Description("Campaign's external data")]
        public Object ExternalData { get; set; }

        /// <summary>
        /// The related entity is referenced by identifier. Identifier is a value type, since
        /// Nullable&lt;T&gt; accepts only structs.
        /// </summary>
        [DataMember(Order = 6, IsRequired = false)]
        [Description("Campaign's appointement context")]
        public Nullable<Identifier> AppointmentsContext { get; set; }

        [DataMember(Order = 7, IsRequired = false)]
        [Description("Campaign's import export plugin")]
        public String ImportExportPlugin { get; set; }

        [DataMember(Order = 8, IsRequired = false)]
        [Description("Campaign's export fields settings")]
        public String ExportFields { get; set; }

        [DataMember(Order = 9, IsRequired = false)]
        [Description("Campaign's number format")]
        public Nullable<Identifier> NumberFormat { get; set; }

        [DataMember(Order = 10, IsRequired = false)]
        [Description("Indicates if recording sould be automatically started")]
        public Nullable<Boolean> AutomaticRecording { get; set; }

        [DataMember(Order = 11, IsRequired = false)]
        [Description("Campaign's database name")]
        public String DatabaseName { get; set; }

        [DataMember(Order = 12, IsRequired = false)]
        [Description("Campaign's user table name")]
        public String UserTable { get; set; }

        [DataMember(Order = 13, IsRequired = false)]
        [Description("Campaign's system table name")]
        public String SystemTable { get; set; }

        [DataMember(Order = 14, IsRequired = false)]
        [Description("Campaign's quotas table name")]
        public String QuotasTable { get; set; }

        [DataMember(Order = 15, IsRequired = false)]
        [Description("Campaign's security context")]
        public Nullable<Identifier> SecurityContext { get; set; }

        [DataMember(Order = 16, IsRequired = false)]
        [Description("Campaign's owner")]
        public Nullable<Identifier> OwnerUser { get; set; }

        /// <summary>
        /// This follows the same pattern as Advanced. DefaultValue(0) documents 0, yet an unset
        /// value serializes as nil. The same applies to QuotasMaximumDelay and QuotasMinimumDelay.
        /// </summary>
        [DataMember(Order = 17, IsRequired = false, EmitDefaultValue = true)]
        [DefaultValue(0)]
        [Description("Campaign's quotas granularity")]
        public Nullable<Int32> QuotasGranularity { get; set; }

        [DataMember(Order = 18, IsRequired = false, EmitDefaultValue = true)]
        [DefaultValue(0)]
        [Description("Campaign's quotas maximum delays")]
        public Nullable<Int32> QuotasMaximumDelay { get; set; }

        [DataMember(Order = 19, IsRequired = false, EmitDefaultValue = true)]
        [DefaultValue(0)]
        [Description("Campaign's quotas minimum delays")]
        public Nullable<Int32> QuotasMinimumDelay { get; set; }

        /// <summary>
        /// This nullable Boolean has no DefaultValue attribute and no explicit EmitDefaultValue,
        /// unlike Advanced.
        /// </summary>
        [DataMember(Order = 20, IsRequired = false)]
        [Description("Indicates if time related field is related to present time")]
        public Nullable<Boolean> QuotasTimeRelatedFieldIsNow { get; set; }

        [DataMember(Order = 21, IsRequired = false)]
        [Description("Campaign's quota time related field")]
        public String QuotasTimeRelatedField { get; set; }

        /// <summary>
        /// Workflow and GDPRProvider are identifier references like the others. Campaign exposes
        /// them as WorkflowSummary and GDPRProviderSummary.
        /// </summary>
        [DataMember(Order = 22, IsRequired = false)]
        [Description("Campaign's workflow")]
        public Nullable<Identifier> Workflow { get; set; }

        [DataMember(Order = 23, IsRequired = false)]
        [Description("Campaign's GDPR provider")]
        public Nullable<Identifier> GDPRProvider { get; set; }
    }
}
