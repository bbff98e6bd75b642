using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Belnolia.Api.Models
{

	/// <summary>
	/// Generic class of a list
	/// </summary>
	[Serializable]
	[DataContract, Description("Generic class of a list")]
	public class List<T>
		: IEnumerable<T>
		where T : class
	{

		public List()
		{
		}

		public List(IEnumerable<T> source)
		{
			// Items may be null here; enumerating a list built from null throws in GetEnumerator.
			Items = source;
		}

		/// <summary>
		/// Flag that indicates that more items are available
		/// </summary>
		[DataMember, Description("Flag that indicates that more items are available")]
		public bool HasMore { get; set; }

		/// <summary>
		/// Marker to be passed to next call in order to retrieve more items
		/// </summary>
		[DataMember, Description("Marker to be passed to next call in order to retrieve more items")]
		public string NextMarker { get; set; }

		/// <summary>
		/// Retrieved items
		/// </summary>
		[DataMember, Description("Retrieved items")]
		public IEnumerable<T> Items { get; set; }

		public IEnumerator<T> GetEnumerator()
		{
			// Throws NullReferenceException when Items was never set, so callers must assign Items
			// before enumerating.
			return Items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return Items.GetEnumerator();
		}

	}

}
