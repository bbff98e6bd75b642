using System;

namespace ZalriRex.Admin
{
    public partial class DataFilter
    {
        /// <summary>
        /// Reads the quota combination a sort field names
        /// </summary>
        public static class QuotaCombinationHelper
        {
            /// <summary>
            /// True when the field name is the name of a quota combination
            /// </summary>
            public static bool IsValid(string fieldName)
            {
                DataFilter.QuotaCombination combination;
                return !string.IsNullOrEmpty(fieldName) && Enum.TryParse(fieldName, true, out combination) && combination != DataFilter.QuotaCombination.None
                    && Enum.IsDefined(typeof(DataFilter.QuotaCombination), combination);
            }

            /// <summary>
            /// The quota combination a field names; None when it names none
            /// </summary>
            public static DataFilter.QuotaCombination GetCombination(string fieldName)
            {
                return IsValid(fieldName) ? DataFilter.ParseEnum(fieldName, DataFilter.QuotaCombination.None) : DataFilter.QuotaCombination.None;
            }
        }
    }
}

namespace ZalriRex.Admin.Quotas
{
    // The quota helpers live in DataFilter; files name this namespace in their usings.
}
