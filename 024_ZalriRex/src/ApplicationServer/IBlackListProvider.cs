using System;
using System.Collections.Generic;
using System.Xml;
using ZalriRex.Admin;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// A blacklist of numbers (a national do-not-call register or the site's own), built by the
    /// blacklist application for an activity's provider settings.
    /// </summary>
    public interface IBlackListProvider
    {
        /// <summary>Raised with a line of trace text.</summary>
        event EventHandler<string> Trace;

        void InitializeProvider(XmlDocument settings, IApplicationDefinition appDefinition);

        /// <summary>
        /// Blacklist level of a number for the given category and dialing mode; a negative
        /// value means the number is not blacklisted.
        /// </summary>
        int CheckNumber(string number, FieldMeanings numberType, int? category, DialingMode dialingMode, IList<Tuple<FieldMeanings, object>> meanings);

        void AddNumber(string number, int level, string categories, string description, DateTime? addedDate, int source, string contactId);

        void RemoveNumber(string number);
    }
}
