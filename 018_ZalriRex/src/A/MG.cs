using System;
using System.IO;

namespace A
{
	/// <summary>
	/// Decoder of the part's hidden string table and embedded assemblies (EmbeddedStringTable,
	/// EmbeddedAssemblyLoader); its member is missing and is not rebuilt, so reading them stops
	/// here.
	/// </summary>
	internal static class MG
	{
		internal static byte[] J(long seed, Stream stream)
		{
			throw new NotSupportedException("Hidden string table decoder is not available");
		}
	}
}
