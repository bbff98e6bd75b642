/*
 * Describes a MIME entity as header fields, raw body bytes and a delimiter, linked to the
 * multipart entity that contains it.
 */
using System.Collections.Generic;

using MIMER.RFC822;

namespace MIMER.RFC2045
{
    public interface IEntity
    {
        IList<Field> Fields
        {
            get;
            set;
        }

        byte[] Body
        {
            get;
            set;
        }

        string Delimiter
        {
            get;
            set;
        }

        IMultipartEntity Parent
        {
            get;
            set;
        }
    }
}
