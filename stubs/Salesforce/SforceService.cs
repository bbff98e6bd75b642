// Stand-in for Salesforce's SOAP partner API, the web service proxy (SforceService and its
// types) that the dialer's Salesforce contact providers (046, SFContactsProvider and
// SFContactsProvider2) call. Salesforce cannot be reached here, so this proxy answers from data
// it holds: the service Url is the path of an XML file whose elements are records, named after
// their object type and holding their fields as attributes, e.g.
//   <salesforce>
//     <User Id="005A" UserName="dialer@example.com" Password="secret"/>
//     <Lead Id="00QA" Phone="+3212345678" MobilePhone=""/>
//     <CampaignMember Id="00vA" CampaignId="701A" LeadId="00QA" Status="ToCall"/>
//   </salesforce>
// login checks a User's UserName and Password; query runs the SOQL subset the providers use
// (SELECT fields, relationship.field, FROM, WHERE with AND/OR/NOT, =, <>, <, <=, >, >=, NULL,
// ORDER BY, LIMIT); update and create change the records in memory, shared by every proxy on
// the same file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Services.Protocols;
using System.Xml;

namespace SFContactsProvider.SFS
{
    public class SforceService
    {
        public string Url { get; set; }

        public SessionHeader SessionHeaderValue { get; set; }

        public LoginResult login(string username, string password)
        {
            SalesforceStore store = SalesforceStore.Open(Url);
            lock (store)
            {
                foreach (Dictionary<string, string> user in store.Records("User"))
                {
                    if (string.Equals(SalesforceStore.Get(user, "UserName"), username, StringComparison.OrdinalIgnoreCase)
                        && SalesforceStore.Get(user, "Password") == password)
                    {
                        string sessionId = Guid.NewGuid().ToString("N");
                        store.Sessions.Add(sessionId);
                        return new LoginResult { sessionId = sessionId, serverUrl = Url };
                    }
                }
            }
            throw new SoapException("INVALID_LOGIN: Invalid username, password, security token; or user locked out.", SoapException.ClientFaultCode);
        }

        public QueryResult query(string queryString)
        {
            SalesforceStore store = Session();
            lock (store)
            {
                sObject[] records = new SoqlQuery(queryString).Run(store);
                return new QueryResult { records = records, size = records.Length, done = true };
            }
        }

        public SaveResult[] update(sObject[] sObjects)
        {
            SalesforceStore store = Session();
            List<SaveResult> results = new List<SaveResult>();
            lock (store)
            {
                foreach (sObject item in sObjects)
                {
                    Dictionary<string, string> record = store.Find(item.type, item.Id);
                    if (record == null)
                    {
                        results.Add(new SaveResult { id = item.Id, errors = new Error[] { new Error { statusCode = "INVALID_CROSS_REFERENCE_KEY", message = "invalid cross reference id" } } });
                        continue;
                    }
                    Set(record, item);
                    results.Add(new SaveResult { id = item.Id, success = true, errors = new Error[0] });
                }
            }
            return results.ToArray();
        }

        public SaveResult[] create(sObject[] sObjects)
        {
            SalesforceStore store = Session();
            List<SaveResult> results = new List<SaveResult>();
            lock (store)
            {
                foreach (sObject item in sObjects)
                {
                    Dictionary<string, string> record = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    record["Id"] = store.NewId(item.type);
                    Set(record, item);
                    store.Records(item.type).Add(record);
                    results.Add(new SaveResult { id = record["Id"], success = true, errors = new Error[0] });
                }
            }
            return results.ToArray();
        }

        private static void Set(Dictionary<string, string> record, sObject item)
        {
            if (item.Any == null)
                return;
            foreach (XmlElement field in item.Any)
                record[field.LocalName] = field.InnerText;
        }

        private SalesforceStore Session()
        {
            SalesforceStore store = SalesforceStore.Open(Url);
            lock (store)
            {
                if (SessionHeaderValue == null || !store.Sessions.Contains(SessionHeaderValue.sessionId))
                    throw new SoapException("INVALID_SESSION_ID: Invalid Session ID found in SessionHeader", SoapException.ClientFaultCode);
            }
            return store;
        }
    }

    public class SessionHeader
    {
        public string sessionId;
    }

    public class LoginResult
    {
        public string sessionId;
        public string serverUrl;
    }

    public class QueryResult
    {
        public bool done;
        public int size;
        public sObject[] records;
    }

    public class sObject
    {
        public string type;
        public string Id;
        public XmlElement[] Any;
    }

    public class SaveResult
    {
        public string id;
        public bool success;
        public Error[] errors;
    }

    public class Error
    {
        public string statusCode;
        public string message;

        public override string ToString()
        {
            return statusCode + ": " + message;
        }
    }

    /// <summary>
    /// The records of one data file, by object type; field names are case-insensitive.
    /// </summary>
    internal class SalesforceStore
    {
        private static readonly Dictionary<string, SalesforceStore> s_Stores = new Dictionary<string, SalesforceStore>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, List<Dictionary<string, string>>> m_Records = new Dictionary<string, List<Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);
        internal readonly HashSet<string> Sessions = new HashSet<string>();

        internal static SalesforceStore Open(string url)
        {
            string path = Path.GetFullPath(url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(url).LocalPath : url);
            lock (s_Stores)
            {
                SalesforceStore store;
                if (!s_Stores.TryGetValue(path, out store))
                {
                    store = new SalesforceStore();
                    XmlDocument doc = new XmlDocument();
                    doc.Load(path);
                    foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                    {
                        if (node.NodeType != XmlNodeType.Element)
                            continue;
                        Dictionary<string, string> record = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (XmlAttribute attribute in node.Attributes)
                            record[attribute.Name] = attribute.Value;
                        store.Records(node.Name).Add(record);
                    }
                    s_Stores.Add(path, store);
                }
                return store;
            }
        }

        internal List<Dictionary<string, string>> Records(string type)
        {
            List<Dictionary<string, string>> records;
            if (!m_Records.TryGetValue(type, out records))
            {
                records = new List<Dictionary<string, string>>();
                m_Records.Add(type, records);
            }
            return records;
        }

        internal Dictionary<string, string> Find(string type, string id)
        {
            if (id == null)
                return null;
            foreach (Dictionary<string, string> record in Records(type))
                if (id.Equals(Get(record, "Id")))
                    return record;
            return null;
        }

        /// <summary>
        /// The record whose Id is the given one, whatever its type.
        /// </summary>
        internal Dictionary<string, string> Find(string id, out string type)
        {
            type = null;
            if (string.IsNullOrEmpty(id))
                return null;
            foreach (KeyValuePair<string, List<Dictionary<string, string>>> records in m_Records)
            {
                foreach (Dictionary<string, string> record in records.Value)
                {
                    if (id.Equals(Get(record, "Id")))
                    {
                        type = records.Key;
                        return record;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A new 18-character id with the key prefix of the type's existing ids ("a00" when none).
        /// </summary>
        internal string NewId(string type)
        {
            string prefix = "a00";
            foreach (Dictionary<string, string> record in Records(type))
            {
                string id = Get(record, "Id");
                if (id != null && id.Length >= 3)
                {
                    prefix = id.Substring(0, 3);
                    break;
                }
            }
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 15).ToUpperInvariant();
        }

        internal static string Get(Dictionary<string, string> record, string field)
        {
            string value;
            return record != null && record.TryGetValue(field, out value) ? value : null;
        }
    }

    /// <summary>
    /// A parsed SOQL query and its evaluation over a store.
    /// </summary>
    internal class SoqlQuery
    {
        private const string PartnerNamespace = "urn:sobject.partner.soap.sforce.com";

        private readonly List<string> m_Tokens = new List<string>();
        private int m_Position;
        private readonly List<string> m_Fields = new List<string>();
        private string m_Type;
        private Node m_Where;
        private readonly List<KeyValuePair<string, bool>> m_OrderBy = new List<KeyValuePair<string, bool>>();
        private int m_Limit = int.MaxValue;

        private abstract class Node
        {
            internal abstract bool Eval(SalesforceStore store, Dictionary<string, string> record);
        }

        private class Logical : Node
        {
            internal string Operator;
            internal Node Left, Right;

            internal override bool Eval(SalesforceStore store, Dictionary<string, string> record)
            {
                if (Operator == "NOT")
                    return !Left.Eval(store, record);
                if (Operator == "AND")
                    return Left.Eval(store, record) && Right.Eval(store, record);
                return Left.Eval(store, record) || Right.Eval(store, record);
            }
        }

        private class Comparison : Node
        {
            internal string Field, Operator, Value;

            internal override bool Eval(SalesforceStore store, Dictionary<string, string> record)
            {
                string actual = Resolve(store, record, Field);
                if (actual == null || Value == null)
                {
                    bool same = actual == null && Value == null;
                    return Operator == "=" ? same : (Operator == "<>" || Operator == "!=") ? !same : false;
                }
                int c = Compare(actual, Value);
                switch (Operator)
                {
                    case "=": return c == 0;
                    case "<>":
                    case "!=": return c != 0;
                    case "<": return c < 0;
                    case "<=": return c <= 0;
                    case ">": return c > 0;
                    default: return c >= 0;
                }
            }
        }

        internal SoqlQuery(string soql)
        {
            Tokenize(soql);
            Expect("SELECT");
            do
            {
                m_Fields.Add(Next());
            }
            while (Accept(","));
            Expect("FROM");
            m_Type = Next();
            if (Accept("WHERE"))
                m_Where = ParseOr();
            if (Accept("ORDER"))
            {
                Expect("BY");
                do
                {
                    string field = Next();
                    bool descending = Accept("DESC");
                    if (!descending)
                        Accept("ASC");
                    m_OrderBy.Add(new KeyValuePair<string, bool>(field, descending));
                }
                while (Accept(","));
            }
            if (Accept("LIMIT"))
                m_Limit = int.Parse(Next(), CultureInfo.InvariantCulture);
            if (m_Position < m_Tokens.Count)
                throw Malformed("unexpected token '" + m_Tokens[m_Position] + "'");
        }

        internal sObject[] Run(SalesforceStore store)
        {
            List<Dictionary<string, string>> matches = new List<Dictionary<string, string>>();
            foreach (Dictionary<string, string> record in store.Records(m_Type))
                if (m_Where == null || m_Where.Eval(store, record))
                    matches.Add(record);

            if (m_OrderBy.Count > 0)
            {
                Dictionary<string, string>[] sorted = matches.ToArray();
                int[] order = new int[sorted.Length];
                for (int i = 0; i < order.Length; i++)
                    order[i] = i;
                // Stable: equal keys keep the file order. Nulls come first ascending, last
                // descending.
                Array.Sort(order, (a, b) =>
                {
                    foreach (KeyValuePair<string, bool> key in m_OrderBy)
                    {
                        string x = Resolve(store, sorted[a], key.Key), y = Resolve(store, sorted[b], key.Key);
                        int c = x == null ? (y == null ? 0 : -1) : y == null ? 1 : Compare(x, y);
                        if (c != 0)
                            return key.Value ? -c : c;
                    }
                    return a.CompareTo(b);
                });
                matches.Clear();
                foreach (int i in order)
                    matches.Add(sorted[i]);
            }

            List<sObject> result = new List<sObject>();
            XmlDocument doc = new XmlDocument();
            foreach (Dictionary<string, string> record in matches)
            {
                if (result.Count >= m_Limit)
                    break;
                List<XmlElement> any = new List<XmlElement>();
                Dictionary<string, XmlElement> relations = new Dictionary<string, XmlElement>(StringComparer.OrdinalIgnoreCase);
                foreach (string field in m_Fields)
                {
                    int dot = field.IndexOf('.');
                    if (dot < 0)
                    {
                        any.Add(Element(doc, Name(record, field), SalesforceStore.Get(record, field)));
                        continue;
                    }
                    // A relationship's fields are grouped under one element named after the
                    // related object, in the place of its first field.
                    string relation = field.Substring(0, dot);
                    string relatedType;
                    Dictionary<string, string> related = store.Find(SalesforceStore.Get(record, relation + "Id"), out relatedType);
                    XmlElement group;
                    if (!relations.TryGetValue(relation, out group))
                    {
                        group = doc.CreateElement("sf", relatedType ?? Capitalize(relation), PartnerNamespace);
                        relations.Add(relation, group);
                        any.Add(group);
                    }
                    string subField = field.Substring(dot + 1);
                    string value = Related(store, record, relation, subField);
                    // A related record's empty field is still sent (nil), as Salesforce does.
                    if (value != null || related != null)
                        group.AppendChild(Element(doc, related == null ? Capitalize(subField) : Name(related, subField), value));
                }
                result.Add(new sObject { type = m_Type, Id = SalesforceStore.Get(record, "Id"), Any = any.ToArray() });
            }
            return result.ToArray();
        }

        private static XmlElement Element(XmlDocument doc, string name, string value)
        {
            XmlElement element = doc.CreateElement("sf", name, PartnerNamespace);
            if (value != null)
                element.AppendChild(doc.CreateTextNode(value));
            return element;
        }

        /// <summary>
        /// The field's name as the record spells it.
        /// </summary>
        private static string Name(Dictionary<string, string> record, string field)
        {
            foreach (string key in record.Keys)
                if (string.Equals(key, field, StringComparison.OrdinalIgnoreCase))
                    return key;
            return Capitalize(field);
        }

        private static string Capitalize(string name)
        {
            return char.ToUpperInvariant(name[0]) + name.Substring(1);
        }

        /// <summary>
        /// A field's value, following one relationship ("lead.phone" reads Phone of the record
        /// named by LeadId, "campaign.id" reads CampaignId); null when empty or missing.
        /// </summary>
        private static string Resolve(SalesforceStore store, Dictionary<string, string> record, string field)
        {
            int dot = field.IndexOf('.');
            string value;
            if (dot < 0)
            {
                value = SalesforceStore.Get(record, field);
            }
            else
            {
                value = Related(store, record, field.Substring(0, dot), field.Substring(dot + 1));
            }
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>
        /// A field of the record a relationship names; its Id is the relationship's own Id
        /// field, even when the related record is not held.
        /// </summary>
        private static string Related(SalesforceStore store, Dictionary<string, string> record, string relation, string field)
        {
            string id = SalesforceStore.Get(record, relation + "Id");
            if (string.Equals(field, "Id", StringComparison.OrdinalIgnoreCase))
                return string.IsNullOrEmpty(id) ? null : id;
            string type;
            return SalesforceStore.Get(store.Find(id, out type), field);
        }

        /// <summary>
        /// Dates and numbers compare by value, anything else as text ignoring case.
        /// </summary>
        private static int Compare(string x, string y)
        {
            DateTimeOffset dx, dy;
            if (DateTimeOffset.TryParse(x, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dx)
                && DateTimeOffset.TryParse(y, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dy))
                return dx.CompareTo(dy);
            decimal nx, ny;
            if (decimal.TryParse(x, NumberStyles.Number, CultureInfo.InvariantCulture, out nx)
                && decimal.TryParse(y, NumberStyles.Number, CultureInfo.InvariantCulture, out ny))
                return nx.CompareTo(ny);
            return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
        }

        #region Parsing

        private Node ParseOr()
        {
            Node left = ParseAnd();
            while (Accept("OR"))
                left = new Logical { Operator = "OR", Left = left, Right = ParseAnd() };
            return left;
        }

        private Node ParseAnd()
        {
            Node left = ParseNot();
            while (Accept("AND"))
                left = new Logical { Operator = "AND", Left = left, Right = ParseNot() };
            return left;
        }

        private Node ParseNot()
        {
            if (Accept("NOT"))
                return new Logical { Operator = "NOT", Left = ParseNot() };
            if (Accept("("))
            {
                Node inner = ParseOr();
                Expect(")");
                return inner;
            }
            Comparison comparison = new Comparison { Field = Next(), Operator = Next() };
            if (Array.IndexOf("= <> != < <= > >=".Split(' '), comparison.Operator) < 0)
                throw Malformed("unknown operator '" + comparison.Operator + "'");
            string value = Next();
            // An empty literal is null, as Salesforce stores no empty text.
            if (value.StartsWith("'"))
                comparison.Value = value.Length > 1 ? value.Substring(1) : null;
            else if (!value.Equals("NULL", StringComparison.OrdinalIgnoreCase))
                comparison.Value = value;
            return comparison;
        }

        private void Tokenize(string soql)
        {
            int i = 0;
            while (i < soql.Length)
            {
                char c = soql[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '\'')
                {
                    // A string literal keeps its opening quote as a marker; \' and \\ are escapes.
                    StringBuilder text = new StringBuilder("'");
                    for (i++; i < soql.Length && soql[i] != '\''; i++)
                    {
                        if (soql[i] == '\\' && i + 1 < soql.Length)
                            i++;
                        text.Append(soql[i]);
                    }
                    if (i >= soql.Length)
                        throw Malformed("unterminated string");
                    i++;
                    m_Tokens.Add(text.ToString());
                }
                else if ("(),".IndexOf(c) >= 0)
                {
                    m_Tokens.Add(c.ToString());
                    i++;
                }
                else if ("=<>!".IndexOf(c) >= 0)
                {
                    int start = i;
                    while (i < soql.Length && "=<>!".IndexOf(soql[i]) >= 0)
                        i++;
                    m_Tokens.Add(soql.Substring(start, i - start));
                }
                else
                {
                    // Names, numbers and date literals such as 2026-12-13T14:00:00+01:00.
                    int start = i;
                    while (i < soql.Length && !char.IsWhiteSpace(soql[i]) && "(),'=<>!".IndexOf(soql[i]) < 0)
                        i++;
                    m_Tokens.Add(soql.Substring(start, i - start));
                }
            }
        }

        private string Next()
        {
            if (m_Position >= m_Tokens.Count)
                throw Malformed("unexpected end of query");
            return m_Tokens[m_Position++];
        }

        private bool Accept(string token)
        {
            if (m_Position < m_Tokens.Count && string.Equals(m_Tokens[m_Position], token, StringComparison.OrdinalIgnoreCase))
            {
                m_Position++;
                return true;
            }
            return false;
        }

        private void Expect(string token)
        {
            if (!Accept(token))
                throw Malformed("expecting '" + token + "'");
        }

        private static SoapException Malformed(string detail)
        {
            return new SoapException("MALFORMED_QUERY: " + detail, SoapException.ClientFaultCode);
        }

        #endregion
    }
}
