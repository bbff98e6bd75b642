/*
 * Checks support for an encoding name and decodes a string or stream into bytes.
 */
using System.IO;

namespace MIMER.RFC2045
{
    public interface IDecoder
    {
        bool CanDecode(string encodign);

        byte[] Decode(ref string data);
        byte[] Decode(ref Stream dataStream);
    }
}
