/*
 * A string-keyed sorted list of SupervisionInfo objects, with no added behavior.
 */
using System.Collections.Generic;

namespace Belnolia.Applications
{
    class SupInfoCache : SortedList<string, SupervisionInfo>
    {
        #region constructors

        public SupInfoCache()
        {
        }

        #endregion
    }
}
