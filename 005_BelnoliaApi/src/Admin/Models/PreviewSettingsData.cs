/*
 * Defines three data contracts over the same three preview dialing settings: a delay, whether that
 * delay can be extended, and whether destinations are limited to list entries. PreviewSettings
 * makes every member required and non-nullable, so the data contract serializer rejects input that
 * omits one. PreviewSettingsCreationData and PreviewSettingsData use nullable members so any of
 * them can be left out. Only the creation variant declares DefaultValue attributes, which
 * HelperDefaultValueAttribute copies into its sample instance because EmitDefaultValue is true.
 * Order gives the members the same sequence in all three contracts.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Admin.Models
{
	/// <summary>
	/// Represents preview dialing mode settings
	/// </summary>
	[Serializable]
	[DataContract]
	[Description("Represents preview dialing mode settings")]
	public class PreviewSettings
	{

		[DataMember(IsRequired = true, Order = 1)]
		[Description("Auto dial delay")]
		public int AutoDialDelay { get; set; }

		[DataMember(IsRequired = true, Order = 2)]
		[Description("Indicates if auto dial delay can be extended")]
		public bool AutoDialDelayExtendable { get; set; }

		[DataMember(IsRequired = true, Order = 3)]
		[Description("Indicates if detsination is restricted to record entries")]
		public bool DestinationRestrictedToList { get; set; }

	}

	/// <summary>
	/// Represents preview dialing mode settings
	/// </summary>
	[Serializable]
	[DataContract, TrackModifiedProperties(true)]
	[Description("Represents preview dialing mode settings")]
	public class PreviewSettingsCreationData
	{

		/// <summary>
		/// The declared default delay is -1, while null is what a deserialized instance holds when
		/// the member was absent.
		/// </summary>
		[DataMember(IsRequired = false, Order = 1, EmitDefaultValue=true)]
		[Description("Auto dial delay")]
		[DefaultValue(-1)]
		public int? AutoDialDelay { get; set; }

		[DataMember(IsRequired = false, Order = 2,EmitDefaultValue=true)]
		[Description("Indicates if auto dial delay can be extended")]
		[DefaultValue(false)]
		public bool? AutoDialDelayExtendable { get; set; }

		[DataMember(IsRequired = false, Order = 3, EmitDefaultValue=true)]
		[DefaultValue(false)]
		[Description("Indicates if detsination is restricted to record entries")]
		public bool? DestinationRestrictedToList { get; set; }

	}


	/// <summary>
	/// Represents preview dialing mode settings
	/// </summary>
	[Serializable]
	[DataContract, TrackModifiedProperties(true)]
	[Description("Represents preview dialing mode settings")]
	public class PreviewSettingsData
	{

		/// <summary>
		/// With no DefaultValue attributes here, a sample built by HelperDefaultValueAttribute
		/// leaves these members null.
		/// </summary>
		[DataMember(IsRequired = false, Order = 1)]
		[Description("Auto dial delay")]
		public int? AutoDialDelay { get; set; }

		[DataMember(IsRequired = false, Order = 2)]
		[Description("Indicates if auto dial delay can be extended")]
		public bool? AutoDialDelayExtendable { get; set; }

		[DataMember(IsRequired = false, Order = 3)]
		[Description("Indicates if detsination is restricted to record entries")]
		public bool? DestinationRestrictedToList { get; set; }

	}
}
