/*
 * Declares more parameter kinds, each with its name fixed to a lowercase static ParamName.
 * HeaderParameter.CreateParameter matches ttl, received, rport, branch and tag by these names,
 * ignoring case. It does not check for "id", so text parsed as "id=…" comes back as a plain
 * HeaderParameter with the name as written. ViaHeaderParametersCollection reads ttl, received,
 * rport and branch through these names.
 */
namespace ZalriRex.ApplicationServer
{
    public class TtlHeaderParameter : HeaderParameter
    {
        public TtlHeaderParameter(string val) : base(ParamName, val)
        {
        }

        static public string ParamName = "ttl";
    }

    public class ReceivedHeaderParameter : HeaderParameter
    {
        public ReceivedHeaderParameter(string val) : base(ParamName, val)
        {
        }

        static public string ParamName = "received";

    }

    public class RportHeaderParameter : HeaderParameter
    {
        public RportHeaderParameter(string val) : base(ParamName, val)
        {
        }

        static public string ParamName = "rport";
    }

    public class BranchHeaderParameter : HeaderParameter
    {
        public BranchHeaderParameter(string val) : base(ParamName, val)
        {
        }

        static public string ParamName = "branch";

        /// <summary>
        /// "magic cookie" used in transaction key $13.3.1.1+
        /// </summary>
        static public string MagicCookie = "z9hG4bK";
    }

    public class TagHeaderParameter : HeaderParameter
    {
        public TagHeaderParameter(string val)
            : base(ParamName, val)
        {
        }

        static public string ParamName = "tag";

    }

    public class IdHeaderParameter : HeaderParameter
    {
        public IdHeaderParameter(string val)
            : base(ParamName, val)
        {
        }

        static public string ParamName = "id";

    }

}
