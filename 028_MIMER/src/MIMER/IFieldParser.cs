using System.Collections.Generic;

using MIMER.RFC822;

namespace MIMER
{
    /// <summary>
    /// Declares a method that can parse a field string (headers part of a mail message)
    /// and tokenize it into a set of RFC822 fields.
    /// </summary>
    public interface IFieldParser
    {
        /// <summary>
        /// Parses the specified field string into a set of RFC822 fields.
        /// </summary>
        /// <param name="fields">(output) RFC822 fields.</param>
        /// <param name="fieldString">Field string passed by reference to remove a 
        /// part of a string after parsing.</param>
        void Parse(ref IList<Field> fields, ref string fieldString);

        /// <summary>
        /// Compiles a pattern used for RFC822 fields tokenization.
        /// </summary>
        /// <note>Method MUST be called before actual parsing.</note>
        void CompilePattern();
    }
}
