/*
 * Streams the results of a prepared SqlCommand into an HTTP response, either as delimited text or
 * as XML. Each worker unpacks a state array holding the request, the parsed settings and the
 * command, in that order. It reads its options from the settings, rejects the request with 400 if
 * the command fails to execute, and otherwise writes to the response stream. Once the try block is
 * entered, the command's connection is closed in finally on every path. AssemblyData is a plain
 * holder for a name and a settings string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using IO = System.IO;
using System.Xml;

namespace ZalriRex.ContextData
{
    public partial class HttpApplication : ZalriRex.ApplicationServer.BaseApplication, IContextDataAccessor, Belnolia.Api.IBelnoliaDirectDataApi, Belnolia.Api.ContextData.IContextDataApi
    {
        /// <summary>
        /// Writes every result set as separator-delimited lines, with an optional header row per
        /// result set. Options come from settings: skip, schema, encoding, fmt and the csv* keys.
        /// </summary>
        private void CsvAsyncExec(object state)
        {
            ZalriRex.ApplicationServer.IHttpRequest request = (ZalriRex.ApplicationServer.IHttpRequest)(((object[])state)[0]);
            SortedDictionary<string, string> settings = (SortedDictionary<string, string>)(((object[])state)[1]);
            SqlCommand cmd = (SqlCommand)(((object[])state)[2]);
            SqlConnection cnn = cmd.Connection;
            SqlDataReader rdr = null;
            int skip = 0;
            int timeout = 0;
            bool headers = true;
            string encoding = "UTF-8";
            bool fmtUri = false;
            if (settings.ContainsKey("skip")) skip = int.Parse(settings["skip"]);
            if (settings.ContainsKey("timeout")) timeout = int.Parse(settings["timeout"]);
            if (settings.ContainsKey("schema")) headers = bool.Parse(settings["schema"]);
            if (settings.ContainsKey("encoding")) encoding = settings["encoding"];
            if (settings.ContainsKey("fmt") && settings["fmt"].Equals("uri", StringComparison.OrdinalIgnoreCase)) fmtUri = true;
            try
            {
                // By default the separator is ",", the text qualifier is a double quote,
                // qualifiers inside values are doubled, and NULL is written as nothing. With these
                // defaults, the value He said "hi" is written as "He said ""hi""".
                string sep = ",";
                string empty = "";
                string text = "\"";
                string quotes;
                string replacenl = null;
                if (settings.ContainsKey("csvseparator")) sep = settings["csvseparator"];
                if (settings.ContainsKey("csvtext")) text = settings["csvtext"];
                quotes = text + text;
                if (settings.ContainsKey("csvtextreplace")) quotes = settings["csvtextreplace"];
                if (settings.ContainsKey("csvnull")) empty = settings["csvnull"];
                if (settings.ContainsKey("csvline")) replacenl = settings["csvline"];
                try { rdr = cmd.ExecuteReader(); }
                catch (Exception ex) { Monitoring.Log("While executing remote data [" + cmd.CommandText + "]: " + ex.Message, "ContextData"); request.Reject(400); return; }
                ((ZalriRex.ApplicationServer.IHttpPacket)request.Response).Headers.Add("Content-Type", "text/plain");
                using (IO.Stream stream = request.Response is ZalriRex.ApplicationServer.HttpResponse ? ((ZalriRex.ApplicationServer.HttpResponse)request.Response).GetResponseStream(true, true) : request.Response.GetResponseStream())
                using (IO.StreamWriter w = new IO.StreamWriter(stream, Encoding.GetEncoding(encoding)))
                {
                    do
                    {
                        // Thanks to the short-circuit, skip is counted down only by result sets
                        // that have columns. With skip=1, the first result set that has columns is
                        // left out and later ones are written.
                        if (rdr.FieldCount > 0 && skip-- <= 0)
                        {
                            object[] values = new object[rdr.FieldCount];
                            bool[] needsQuotes = new bool[rdr.FieldCount];
                            // Only columns whose schema DataType is string are quoted. An empty
                            // csvtext turns quoting off, and a failed schema lookup leaves that
                            // column unquoted.
                            if (string.IsNullOrEmpty(text))
                                for (int i = 0; i < rdr.FieldCount; i++) needsQuotes[i] = false;
                            else
                            {
                                DataTable schema = rdr.GetSchemaTable();
                                for (int i = 0; i < rdr.FieldCount; i++)
                                    try { needsQuotes[i] = ((Type)schema.Rows[i]["DataType"]).Equals(typeof(string)) || ((Type)schema.Rows[i]["DataType"]).IsSubclassOf(typeof(string)); }
                                    catch { }
                            }

                            if (headers)
                            {
                                for (int f = 0; f < rdr.FieldCount; f++)
                                {
                                    if (f > 0) w.Write(sep);
                                    // The separator is removed from header names, and a blank name
                                    // becomes "Untitled" followed by its 1-based position, so an
                                    // unnamed third column is written as "Untitled3".
                                    string n = rdr.GetName(f).Replace(sep, "");
                                    if (string.IsNullOrEmpty(n)) n = "Untitled" + (f + 1);
                                    w.Write(n);
                                }
                                w.WriteLine();
                            }

                            while (rdr.Read())
                            {
                                rdr.GetValues(values);
                                for (int f = 0; f < rdr.FieldCount; f++)
                                {
                                    if (f > 0) w.Write(sep);
                                    // DBNull values are written as the csvnull text, which is
                                    // never quoted.
                                    if (rdr.IsDBNull(f)) w.Write(empty);
                                    else
                                    {
                                        string s = values[f].ToString();
                                        // Each "\r" becomes csvline and each "\n" is dropped, so
                                        // "a\r\nb" with csvline "|" becomes "a|b".
                                        if (replacenl != null) s = s.Replace("\r", replacenl).Replace("\n", "");
                                        // URI escaping happens before quoting, so qualifiers added
                                        // afterwards are not escaped.
                                        if (fmtUri) s = Microsoft.JScript.GlobalObject.escape(s);
                                        // String columns are wrapped in the qualifier with inner
                                        // qualifiers replaced by csvtextreplace. Other values have
                                        // the separator removed instead.
                                        if (needsQuotes[f])
                                        {
                                            w.Write(text);
                                            w.Write(s.Replace(text, quotes));
                                            w.Write(text);
                                        }
                                        else w.Write(s.Replace(sep, ""));
                                    }
                                }
                                w.WriteLine();
                            }

                        }
                    } while (rdr.NextResult());
                }
            }
            catch { }
            finally
            {
                // The empty catch above swallows errors raised while streaming, and the connection
                // is closed either way.
                cnn.Close();
            }
        }

        /// <summary>
        /// Runs the command as an XML reader, loads the whole result into an XmlDocument, and saves
        /// it to the response stream as text/xml.
        /// </summary>
        private void RawXmlAsyncExec(object state)
        {
            ZalriRex.ApplicationServer.IHttpRequest request = (ZalriRex.ApplicationServer.IHttpRequest)(((object[])state)[0]);
            SortedDictionary<string, string> settings = (SortedDictionary<string, string>)(((object[])state)[1]);
            SqlCommand cmd = (SqlCommand)(((object[])state)[2]);
            SqlConnection cnn = cmd.Connection;
            XmlReader rdr = null;
            int skip = 0;
            int timeout = 0;
            string encoding = "UTF-8";
            if (settings.ContainsKey("skip")) skip = int.Parse(settings["skip"]);
            if (settings.ContainsKey("timeout")) timeout = int.Parse(settings["timeout"]);
            if (settings.ContainsKey("encoding")) encoding = settings["encoding"];
            try
            {
                // If execution fails, the error is logged and the request is rejected with 400.
                // The return still passes through finally, so the connection is closed.
                try { rdr = cmd.ExecuteXmlReader(); }
                catch (Exception ex) { Monitoring.Log(ex); request.Reject(400); return; }
                ((ZalriRex.ApplicationServer.IHttpPacket)request.Response).Headers.Add("Content-Type", "text/xml");
                using (IO.Stream stream = request.Response is ZalriRex.ApplicationServer.HttpResponse ? ((ZalriRex.ApplicationServer.HttpResponse)request.Response).GetResponseStream(true, true) : request.Response.GetResponseStream())
                {
                    XmlDocument xml = new XmlDocument();
                    xml.Load(rdr);
                    xml.Save(stream);
                }
            }
            catch (Exception ex) { Monitoring.Log(ex); }
            finally
            {
                cnn.Close();
            }
        }

        /// <summary>
        /// Plain holder pairing a name with a settings string.
        /// </summary>
        private class AssemblyData
        {
            public string Name;
            public string Settings;
        }
    }
}
