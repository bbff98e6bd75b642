using System;
using ZalriRex.Data;
using System.Text.RegularExpressions;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A numbering rule: which numbers may be called from a location, through which carrier, with which replacements (admin table NumberingRules)
    /// </summary>
    [DBSerializable(Description = "A numbering rule: which numbers may be called from a location, through which carrier, with which replacements", TableName = "NumberingRules")]
    public class NumberingRule
    {
        private string m_Id;
        private string m_LocationId;
        private int m_Rank;
        private int m_CallTypes;
        private string m_SourcePattern;
        private string m_DestinationPattern;
        private bool m_Allowed;
        private string m_CarrierSelection;
        private string m_SourceReplace;
        private string m_DestinationReplace;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 50)]
        public string LocationId
        {
            get { return m_LocationId; }
            set { m_LocationId = value; }
        }

        [DBSerializableField()]
        public int Rank
        {
            get { return m_Rank; }
            set { m_Rank = value; }
        }

        [DBSerializableField()]
        public int CallTypes
        {
            get { return m_CallTypes; }
            set { m_CallTypes = value; }
        }

        [DBSerializableField(Length = 200)]
        public string SourcePattern
        {
            get { return m_SourcePattern; }
            set { m_SourcePattern = value; }
        }

        [DBSerializableField(Length = 200)]
        public string DestinationPattern
        {
            get { return m_DestinationPattern; }
            set { m_DestinationPattern = value; }
        }

        [DBSerializableField()]
        public bool Allowed
        {
            get { return m_Allowed; }
            set { m_Allowed = value; }
        }

        [DBSerializableField(Length = 50)]
        public string CarrierSelection
        {
            get { return m_CarrierSelection; }
            set { m_CarrierSelection = value; }
        }

        [DBSerializableField(Length = 200)]
        public string SourceReplace
        {
            get { return m_SourceReplace; }
            set { m_SourceReplace = value; }
        }

        [DBSerializableField(Length = 200)]
        public string DestinationReplace
        {
            get { return m_DestinationReplace; }
            set { m_DestinationReplace = value; }
        }

        public NumberingCallType CallType
        {
            get { return (NumberingCallType)m_CallTypes; }
        }

        /// <summary>
        /// True when the rule applies to a call of this type from this location, source and
        /// destination (an empty pattern or location matches any)
        /// </summary>
        public bool Matches(string locationId, string source, string destination, NumberingCallType callType)
        {
            if ((CallType & callType) == 0)
                return false;
            if (!string.IsNullOrEmpty(m_LocationId) && !string.Equals(m_LocationId, locationId, StringComparison.OrdinalIgnoreCase))
                return false;
            if (!string.IsNullOrEmpty(m_SourcePattern) && (source == null || !Regex.IsMatch(source, m_SourcePattern)))
                return false;
            if (!string.IsNullOrEmpty(m_DestinationPattern) && (destination == null || !Regex.IsMatch(destination, m_DestinationPattern)))
                return false;
            return true;
        }

        /// <summary>
        /// The source with SourcePattern replaced by SourceReplace
        /// </summary>
        public string ApplySourceReplacement(string source)
        {
            if (string.IsNullOrEmpty(m_SourceReplace) || source == null)
                return source;
            return string.IsNullOrEmpty(m_SourcePattern) ? m_SourceReplace : Regex.Replace(source, m_SourcePattern, m_SourceReplace);
        }

        /// <summary>
        /// The destination with DestinationPattern replaced by DestinationReplace
        /// </summary>
        public string ApplyDestinationReplacement(string destination)
        {
            if (string.IsNullOrEmpty(m_DestinationReplace) || destination == null)
                return destination;
            return string.IsNullOrEmpty(m_DestinationPattern) ? m_DestinationReplace : Regex.Replace(destination, m_DestinationPattern, m_DestinationReplace);
        }
    }
}
