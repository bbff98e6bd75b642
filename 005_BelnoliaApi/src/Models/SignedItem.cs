/*
 * Wraps an item of any reference type with a signature string and a SignatureAlgorithm value in
 * one data contract.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Models
{

	/// <summary>
	/// Generic class of a signed request
	/// </summary>
	[Serializable]
	[DataContract, Description("Generic class of a signed request")]
	public class SignedItem<T>
		where T : class
	{

		/// <summary>
		/// DefaultValue(0) names the enum's zero value, which is also what an unset property holds.
		/// </summary>
		[DataMember]
		[Description("Signature")]
		[DefaultValue(0)]
		public SignatureAlgorithm SignatureAlgorithm { get; set; }

		[DataMember]
		[Description("Signature")]
		public string Signature { get; set; }

		[DataMember]
		[Description("Item")]
		public T Item { get; set; }

	}

}
