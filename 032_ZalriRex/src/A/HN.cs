using System;
using System.IO;

namespace A
{
	/// <summary>
	/// Decoder of the part's hidden string table and embedded assemblies (StringPool,
	/// AssemblyResolver); its member is missing and is not rebuilt, so reading them stops here.
	/// </summary>
	internal static class HN
	{
		internal static byte[] J(int seed, Stream stream)
		{
			throw new NotSupportedException("Hidden string table decoder is not available");
		}
	}
}
