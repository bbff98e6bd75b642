/*
 * Calls a remote context-data service by HTTP GET, naming a procedure on a source, packing typed
 * parameters into the query string and returning the XML body it answers with. DataParameter turns
 * each name and value into a compact name=type,value token. DataClient appends those tokens to the
 * service location, traces the request and response through System.Diagnostics.Trace, and parses
 * the response stream into an XmlDocument. The parameter list is stored on the client, so it
 * carries over to later calls until replaced.
 */
using System;
using System.Net;
using System.Text;
using System.Xml;
using System.Diagnostics;

namespace ZalriRex.ContextData
{
    public class DataParameter
    {
        public string Name;
        public object Value;
        public DataParameterType Type;

        public DataParameter (string name, DataParameterType type, object  value)
        {
            Name = name;
            Type = type;
            Value = value;
        }

        /// <summary>
        /// Infers the wire type from the runtime type: int or long gives Integer, and double or
        /// float gives Double. Types not listed, such as decimal or short, fall back to String and
        /// travel as escaped text.
        /// </summary>
        public DataParameter(string name, object value)
        {
            if (value == null)
            {
                Type = DataParameterType.Null;
            }
            else
            {
                if (typeof(Int32).IsInstanceOfType(value) || typeof(Int64).IsInstanceOfType(value))
                    Type = DataParameterType.Integer;
                else if (typeof(double).IsInstanceOfType(value) || typeof(float).IsInstanceOfType(value))
                    Type = DataParameterType.Double;
                else if (typeof(DateTime).IsInstanceOfType(value))
                    Type = DataParameterType.DateTime;
                else if (typeof(bool).IsInstanceOfType(value))
                    Type = DataParameterType.Boolean;
                else
                    Type = DataParameterType.String;
            }
            Name = name;
            Value = value;
        }

        /// <summary>
        /// Examples: ("count", 5) gives count=i,5; ("x", 1.5) gives x=f,1.5 whatever the current
        /// culture; ("s", "a b") gives s=s,a%20b; a null value gives count=n. Only the string case
        /// is URI-escaped.
        /// </summary>
        override public string ToString ()
        {
            switch (Type)
            {
                case DataParameterType.Null:
                    return Name + "=n";
                case DataParameterType.Integer:
                    return Name + "=i," + Value.ToString();
                case DataParameterType.Double:
                    return Name + "=f," + Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
                case DataParameterType.DateTime:
                    return Name + "=d," + ((DateTime)Value).ToString("yyyyMMddHHmmss");
                case DataParameterType.Boolean:
                    // bool.ToString gives True or False, so the token reads b,True or b,False.
                    return Name + "=b," + Value.ToString();
                default:
                    return Name + "=s," + Uri.EscapeDataString(Value.ToString());
            }
        }
    }

    /// <summary>
    /// Base objet to perform general ContextData service named procedures.
    /// </summary>
    public class DataClient
    {
        public string ContextDataServiceLocation
        {
            get;
            set;
		}
		
		public DataParameter[] Parameters
		{
			get;
			set;
		}
		
        public DataClient ()
		{}
		
		public DataClient (string contextDataServiceLocation)
		{
			ContextDataServiceLocation = contextDataServiceLocation;
		}

        private void TraceWebRequest(HttpWebRequest request)
        {
            TraceWebRequest(request, null);
        }

        /// <summary>
        /// Each trace entry starts with a local timestamp, method and URI. Any body text has its
        /// carriage returns removed and each line break turned into CRLF plus a tab, so multi-line
        /// XML appears indented under the header.
        /// </summary>
        private void TraceWebRequest(HttpWebRequest request, string data)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff"));
            sb.Append(" HWR ").Append(request.Method).Append(" ");
            sb.Append(request.RequestUri.ToString());
            sb.AppendLine();
            if (!string.IsNullOrEmpty(data))
                sb.Append("\t").AppendLine(data.Replace("\r", "").Replace("\n", "\r\n\t"));
            Trace.WriteLine(sb.ToString());
        }

        private void TraceWebResponse(HttpStatusCode statusCode, string data)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff"));
            sb.Append(" HWR ").Append((int)statusCode).Append(" ");
            sb.AppendLine();
            if (!string.IsNullOrEmpty(data))
                sb.Append("\t").AppendLine(data.Replace("\r", "").Replace("\n", "\r\n\t"));
            Trace.WriteLine(sb.ToString());
        }

        /// <summary>
        /// The URL is location + "?action=RemoteData&amp;source=" + source + "&amp;exec=" +
        /// procedure, followed by "&amp;" and each parameter token in array order. Because "?" is
        /// appended, the location is taken to end before any query string.
        /// </summary>
        public XmlDocument Execute(string source, string procedure)
        {
            StringBuilder sb = new StringBuilder(ContextDataServiceLocation);
			sb.Append ("?action=RemoteData&source=").Append (source).Append ("&exec=").Append(procedure);

			if (Parameters != null && Parameters.Length != 0)
			{
				foreach (DataParameter p in Parameters)
				{
					sb.Append ('&').Append (p.ToString ());
				}
			}

			HttpWebRequest webRequest = WebRequest.Create(sb.ToString ()) as HttpWebRequest;

			TraceWebRequest (webRequest);

			// GetResponse raises a WebException for error statuses, so the response trace records
			// only answers that reach this block. A body that is not XML makes Load throw before
			// it is traced.
			using (HttpWebResponse webResponse = webRequest.GetResponse () as HttpWebResponse)
			{
                XmlDocument resultDoc = new XmlDocument ();
				resultDoc.Load (webResponse.GetResponseStream());
                TraceWebResponse(webResponse.StatusCode, resultDoc.OuterXml);
				return resultDoc;
			}
        }

        /// <summary>
        /// Replaces the stored Parameters, so a later Execute(source, procedure) call reuses these
        /// same parameters.
        /// </summary>
        public XmlDocument Execute(string source, string procedure, params DataParameter[] parameters)
        {
            Parameters = parameters;
            return Execute(source, procedure);
        }

    }
}
