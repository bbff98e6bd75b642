/*
 * Internal exception type carrying a message and an optional inner cause.
 */
using System;

namespace CRPop3Link
{
	class LinkException : Exception
	{
		/// <summary>
		/// The passed exception becomes InnerException, keeping the underlying cause.
		/// </summary>
		internal LinkException(string msg , Exception ex) : base(msg, ex){}
        internal LinkException(string msg) : base(msg){}
        }
}
