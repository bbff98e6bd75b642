using System;
using System.Collections.Generic;

namespace ZalriRex.ApplicationServer.Applications
{
    /// <summary>
    /// A blacklist provider that adds a whole uploaded list at once; returns the count added.
    /// </summary>
    public interface IBlackListProviderBulkAdder
    {
        int AddNumbers(IList<string> numbers, IList<int> levels, IList<string> categories, IList<string> comments, IList<DateTime?> addedDates, IList<int> sources, IList<string> contactIds);
    }
}
