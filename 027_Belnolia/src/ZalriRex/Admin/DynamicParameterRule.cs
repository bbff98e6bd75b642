using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// The value a dynamic parameter of the contacts takes for a location, an activity, or both (admin table DynamicParameterRules)
    /// </summary>
    [DBSerializable(Description = "The value a dynamic parameter of the contacts takes for a location, an activity, or both", TableName = "DynamicParameterRules")]
    public class DynamicParameterRule
    {
        private string m_Id;
        private string m_ParameterId;
        private string m_LocationId;
        private string m_ActivityId;
        private string m_Value;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 50)]
        public string ParameterId
        {
            get { return m_ParameterId; }
            set { m_ParameterId = value; }
        }

        [DBSerializableField(Length = 50)]
        public string LocationId
        {
            get { return m_LocationId; }
            set { m_LocationId = value; }
        }

        [DBSerializableField(Length = 50)]
        public string ActivityId
        {
            get { return m_ActivityId; }
            set { m_ActivityId = value; }
        }

        [DBSerializableField(Length = 1000)]
        public string Value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }

        /// <summary>
        /// How closely the rule fits a location and an activity: -1 when it does not apply, else
        /// 0 (neither given), 1 (location), 2 (activity), 3 (both)
        /// </summary>
        public int Fit(string locationId, string activityId)
        {
            int fit = 0;
            if (!string.IsNullOrEmpty(m_LocationId))
            {
                if (!string.Equals(m_LocationId, locationId, StringComparison.OrdinalIgnoreCase))
                    return -1;
                fit += 1;
            }
            if (!string.IsNullOrEmpty(m_ActivityId))
            {
                if (!string.Equals(m_ActivityId, activityId, StringComparison.OrdinalIgnoreCase))
                    return -1;
                fit += 2;
            }
            return fit;
        }
    }
}
