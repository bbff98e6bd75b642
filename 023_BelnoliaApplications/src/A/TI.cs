using System;

namespace A
{
	/// <summary>
	/// Accessor of the part's hidden string table (names and trace texts of the chat extension
	/// functions); the table and its decoder are not rebuilt, so reading it stops here.
	/// </summary>
	internal static class TI
	{
		internal static string A(int offset)
		{
			throw new NotSupportedException("Hidden string table TI is not decoded in this build.");
		}
	}
}
