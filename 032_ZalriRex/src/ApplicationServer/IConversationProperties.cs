using System.Collections.Specialized;

namespace ZalriRex.ApplicationServer
{
	/// <summary>
	/// The named string properties a conversation carries (SIP x-cr-* headers and IVR data).
	/// </summary>
	public interface IConversationProperties
	{
		int Count { get; }
		string this[int index] { get; }
		string this[string key] { get; set; }
		string PropertyName(int index);
		bool Contains(string key);
		void Add(string name, string value);
		void Remove(string property);
		void Clear();
		string EncodedString { get; }
		NameValueCollection ToNameValueCollection();
		string ToString(string separator);
		string ToString(string separator, params string[] tofilterOut);
	}
}
