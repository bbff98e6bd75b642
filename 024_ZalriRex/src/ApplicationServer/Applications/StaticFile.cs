/*
 * Serves, uploads, deletes and copies files under the directory named by the localPath setting,
 * with the action chosen by HTTP verb and query. AcceptBodyTransfer makes request bodies spool to
 * a temporary file and delays handling until the body is complete, which the PUT branch relies on
 * through TempFileName. URL paths are mapped by cutting off the application ID, turning '/' into
 * the platform separator and appending the result to localPath. Any path containing ".." gets a
 * 404. A GET whose query names action=copy copies one file to another. PUT, DELETE and every other
 * verb act on the path itself.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;

using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ApplicationServer.Configuration;

namespace ZalriRex.ApplicationServer.Applications
{
	public class StaticFile : BaseApplication
	{
		/// <summary>
		/// Splits the query into name=value pairs.
		/// </summary>
		private static char[] QuerySeparator = { '&' };
		/// <summary>
		/// Splits each pair into name and value.
		/// </summary>
		private static char[] ValueSeparator = { '=' };

		public StaticFile()
		{
		}

		/// <summary>
		/// Accepts every body: it is written to a temp file, and ProcessRequest runs only once the
		/// transfer has finished.
		/// </summary>
		public override bool AcceptBodyTransfer(IHttpRequest request)
		{
            ((IHttpPacket2)request).UseTempFile = true;
            ((IHttpPacket2)request).HandleAfterCompletion = true;
			return true;
		}

		public override void ProcessRequest(IHttpRequest request)
		{
		    // Check for file copy via query
            if (request.Verb.Equals("GET") && request.Url.Query.Length > 0)
            {
                // Substring(1) drops the leading '?', and RemoveEmptyEntries skips empty pairs, so
                // "?action=copy&&src=a" yields two parts.
                string[] parts = request.Url.Query.Substring(1).Split(QuerySeparator, StringSplitOptions.RemoveEmptyEntries);

                // Keys are lowercased before Add, so "src=a&SRC=b" is a duplicate key; Add then
                // throws, and nothing here catches it.
                SortedDictionary<string, string> valuesDictionary = new SortedDictionary<string, string>();

                foreach (string part in parts)
                {
                    // The split happens only at the first '=', so "dst=a=b" keeps "a=b" as the
                    // value; a part with no '=' stores a null value.
                    string[] subparts = part.Split(ValueSeparator, 2);
                    
                    if (subparts.Length > 1)
                        valuesDictionary.Add(subparts[0].ToLowerInvariant(), subparts[1]);
                    else
                        valuesDictionary.Add(subparts[0].ToLowerInvariant(), null);
                }

                // The key match ignores case but the value "copy" must match exactly. If this test
                // fails, the request falls through to normal file handling and the query is
                // ignored.
                if (valuesDictionary.ContainsKey("action") && "copy".Equals(valuesDictionary["action"]) && valuesDictionary.ContainsKey("src") && valuesDictionary["src"] != null && valuesDictionary.ContainsKey("dst") && valuesDictionary["dst"] != null)
                {
                    string source = string.Empty;
                    source = valuesDictionary["src"].Replace('/', Path.DirectorySeparatorChar);

                    // Any "..", even inside a name like "a..b", is rejected.
                    if (source.IndexOf("..") >= 0)
                    {
                        request.Reject(404);
                        Monitoring.Log(string.Format("File copy rejected because source {0} is invalid", source), "StaticFileApp");
                        return;
                    }

                    string destination = string.Empty;
                    destination = valuesDictionary["dst"].Replace('/', Path.DirectorySeparatorChar);

                    if (destination.IndexOf("..") >= 0)
                    {
                        request.Reject(404);
                        Monitoring.Log(string.Format("File copy rejected because destination {0} is invalid", destination), "StaticFileApp");
                        return;
                    }

                    // Plain concatenation: whether a separator lies between localPath and the
                    // relative path depends on localPath's ending or src's leading '/'.
                    string realSource = m_Settings["localPath"] + source;

                    string realDestination = m_Settings["localPath"] + destination;

                    // Creates the destination's parent folder so the copy can land in a new
                    // subfolder.
                    if (!Directory.Exists(Path.GetDirectoryName(realDestination)))
                        Directory.CreateDirectory(Path.GetDirectoryName(realDestination));

                    try
                    {
                        // Without an overwrite flag this throws if the destination exists, which
                        // ends in the 500 below.
                        File.Copy(realSource, realDestination);
                    }
                    catch (Exception ex)
                    {
                        Monitoring.Log(ex.ToString(), "StaticFileApp");
                        request.Reject(500);
                        return;
                    }

                    // Reject is used with a success code to end the request with that status.
                    request.Reject(200);

                    Monitoring.Log(string.Format("File copy sucessfully executed from {0} to {1}", realSource, realDestination), "StaticFileApp");
                    return;
                }
            }
            {
                // Stays empty when the path is no longer than the app ID, so the name then
                // resolves to localPath itself.
                string fileName = string.Empty;
                // Skips the app ID plus one more character. With m_AppID "/files" and path
                // "/files/img/a.png", Substring(7) gives "img/a.png".
                if (m_AppID.Length < request.Url.LocalPath.Length)
                    fileName = request.Url.LocalPath.Substring(m_AppID.Length + 1).Replace('/', Path.DirectorySeparatorChar);

                if (fileName.IndexOf("..") >= 0)
                {
                    request.Reject(404);
                    return;
                }

                string completeFileName = m_Settings["localPath"] + fileName;

                // Unlike the copy check, which compares "GET" exactly, the verbs here are compared
                // ignoring case.
                if (request.Verb.Equals("PUT", StringComparison.OrdinalIgnoreCase))
                {
                    // An empty TempFileName means no body was spooled, and then this branch does
                    // nothing.
                    if (!string.IsNullOrEmpty(((IHttpPacket2)request).TempFileName))
                    {
                        try
                        {
                            if (!Directory.Exists(Path.GetDirectoryName(completeFileName)))
                                Directory.CreateDirectory(Path.GetDirectoryName(completeFileName));

                            // Overwrites any existing file and answers 204; a failure is only
                            // logged.
                            File.Copy(((IHttpPacket2)request).TempFileName, completeFileName, true);
                            request.Reject(204);
                            Monitoring.Log(string.Format("A new file has been uploaded to {0}", completeFileName), "StaticFileApp");
                        }
                        catch (Exception ex)
                        {
                            Monitoring.Log(ex.ToString(), "StaticFileApp");
                        }
                    }
                }
                else if (request.Verb.Equals("DELETE", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // A missing file still yields 204, so repeated deletes give the same
                        // answer.
                        if (File.Exists(completeFileName))
                            File.Delete(completeFileName);

                        request.Reject(204);
                        Monitoring.Log(string.Format("File {0} has been deleted", completeFileName), "StaticFileApp");
                    }
                    catch (Exception ex)
                    {
                        Monitoring.Log(ex.ToString(), "StaticFileApp");
                    }
                }
                else
                {
                    // Every remaining verb, including GET and HEAD, needs an existing file.
                    if (!File.Exists(completeFileName))
                    {
                        request.Reject(404);
                        return;
                    }

                    // The content type comes from the file extension; the header is set only when
                    // the lookup finds a value.
                    string contentType = ZalriRex.ApplicationServer.BasePacket.GetHttpString(Path.GetExtension(completeFileName));
                    if (contentType != null)
                    {
                        request.Response.Headers.Add("content-type", contentType);
                    }

                    if (request.Verb.Equals("HEAD", StringComparison.OrdinalIgnoreCase))
                    {
                        // HEAD reports the size on disk and sends no body.
                        request.Response.Headers.Add("Content-Length", new FileInfo(completeFileName).Length.ToString());
                        request.Reject(200);
                    }
                    else
                    {

                        // Only "chunked" (any case) changes delivery; an empty, missing or other
                        // value sends the file with SendFile.
                        string sendOptions = m_Settings["sendOptions"];

                        if (!string.IsNullOrEmpty(sendOptions))
                        {
                            // Streaming needs the concrete HttpResponse, since GetResponseStream
                            // is called on that type.
                            if (sendOptions.Equals("chunked", StringComparison.OrdinalIgnoreCase) && request.Response is HttpResponse)
                            {
                                long fileLength = new FileInfo(completeFileName).Length;

                                // Gives the full size in a custom header, because a chunked reply
                                // carries no Content-Length.
                                request.Response.Headers.Add("x-cr-length", fileLength.ToString());

                                bool chunked = true;

                                // Clients whose User-Agent starts with "NSPlayer" get a
                                // Content-Length and SendFile instead of chunks.
                                if (request.Headers["User-Agent"] != null)
                                {
                                    chunked = !request.Headers["User-Agent"].Value.StartsWith("NSPlayer");
                                }

                                if (!chunked)
                                    request.Response.Headers.Add("Content-Length", fileLength.ToString());

                                if (chunked)
                                {
                                    // Both streams are disposed when the copy ends. FileShare.Read
                                    // lets other readers open the file at the same time.
                                    using (Stream target = ((HttpResponse)request.Response).GetResponseStream(chunked, false))
                                    {
                                        using (Stream source = File.Open(completeFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                                        {
                                            byte[] buffer = new byte[1024];
                                            int length;

                                            // Copies in 1024-byte blocks until Read returns 0 at
                                            // end of file.
                                            while ((length = source.Read(buffer, 0, buffer.Length)) > 0)
                                                target.Write(buffer, 0, length);
                                        }
                                    }
                                }
                                else
                                {
                                    request.Response.SendFile(completeFileName);
                                }
                            }
                            else
                            {
                                request.Response.SendFile(completeFileName);
                            }
                        }
                        else
                        {
                            request.Response.SendFile(completeFileName);
                        }
                    }
                }
            }
        }
    }
}
