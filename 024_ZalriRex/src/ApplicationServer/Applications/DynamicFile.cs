/*
 * Sends the file under the "localPath" setting that is named by the URL path after the application
 * id, and sets a content type taken from the file extension when one is known.
 */
using System;
using System.CodeDom.Compiler;
using System.Reflection.Emit;
using System.CodeDom;
using System.Security.Policy;
using System.Diagnostics;
using System.IO;

using NCS;

using Microsoft.Win32;

using Belnolia.ServerAppUtilities;
using ZalriRex.ApplicationServer.DbTransactionLogObject;


using ZalriRex.Data;


using ZalriRex.ApplicationServer.ClientSessionObject;

namespace ZalriRex.ApplicationServer.Applications
{
	/// <summary>
	/// DynamicFile Application
	/// </summary>
	public class DynamicFile : BaseApplication
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public DynamicFile() : base()
		{
		}

		/// <summary>
		/// Process a request.
		/// </summary>
		/// <param name="request"></param>
		public override void ProcessRequest(IHttpRequest request)
		{
			// Send file
			string relName = string.Empty;
			// Skips as many characters as the application id has, plus one more, and turns slashes
			// into backslashes. A path no longer than the id leaves relName empty.
			if (m_AppID.Length < request.Url.AbsolutePath.Length) relName = request.Url.AbsolutePath.Substring(m_AppID.Length + 1).Replace('/', '\\');
			// Any ".." in the name is rejected, including names such as "a..b".
			if (relName.IndexOf("..") >= 0) {
				request.Reject(404);
				return;
			}
			// The two strings are joined without a separator, so localPath has to end with one to
			// give a valid path.
			string fileName = m_Settings["localPath"] + relName;
			if (!File.Exists(fileName)) {
				request.Reject(404);
				return;
			}
			// A null result for an unknown extension means no content-type header is added.
			string httpStr = BasePacket.GetHttpString(Path.GetExtension(fileName));
			if (httpStr != null) {
				request.Response.Headers.Add("content-type", httpStr);
			}
			request.Response.SendFile(fileName);
		}
	}
}
