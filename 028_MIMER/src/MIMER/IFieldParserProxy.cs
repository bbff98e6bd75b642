using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using MIMER.RFC822;

namespace MIMER
{
    /// <summary>
    /// Provides functionality to parse a field string (mail message headers part)
    /// and tokenize them into a set of RFC822 fields.
    /// </summary>
    public interface IFieldParserProxy
    {
        /// <summary>
        /// Compiles regular expressions. 
        /// This method is a pre-requered action to be done before parsing process.
        /// </summary>
        void CompilePattern();

        /// <summary>
        /// Gets a predifined regular expression used to tokenize RFC2045 multipart type
        /// in the MIME-Version field.
        /// </summary>
        Regex CompositeType { get; }
        /// <summary>
        /// Gets a predifined regular expression used to tokenize RFC2045 discrete type
        /// in the MIME-Version field.
        /// </summary>
        Regex DescriteType { get; }
        /// <summary>
        /// Gets a boundary used to start RFC2046 MIME entity.
        /// </summary>
        Regex StartBoundary { get; }
        /// <summary>
        /// Gets a boundary used to end RFC2046 MIME entity.
        /// </summary>
        Regex EndBoundary { get; }
        /// <summary>
        /// Gets RFC822 standart MIME-Version field divided by groups by predifined RFC2045 types.
        /// </summary>
        Regex MIMEVersion { get; }
        /// <summary>
        /// Gets RFC822 standart addr-spec element divided by groups 
        /// to simplify separation local-part and domain.
        /// </summary>
        Regex AddrSpec { get; }

        /// <summary>
        /// Parses a field string (mail message headers part) to tokenize then into 
        /// a set of RFC822 fields.
        /// </summary>
        /// <param name="fields">(output) A list of RFC822 fields.</param>
        /// <param name="fieldString">Field string (mail message headers part) being
        /// extracted from the mail message after passing it to this function. </param>
        void Parse(ref IList<Field> fields, ref string fieldString);

        /// <summary>
        /// Unfolds a header fields.
        /// </summary>
        /// <param name="headers">A set of RFC822 header fields.</param>
        /// <returns>An unfolded set of RFC822 header fields.</returns>
        string Unfold(string headers);
    }
}
