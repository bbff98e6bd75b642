using ZalriRex.ApplicationServer.Formatting;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// An event queued in an <see cref="IHttpSession"/> for its client
    /// </summary>
    public interface IHttpSessionEvent
    {
        /// <summary>
        /// Writes the event for <see cref="HttpSessionEventFormat.DotNetBinary"/>
        /// </summary>
        void Format(HttpSessionEventFormat format, DataFormatter formatter);

        /// <summary>
        /// Writes the event as text at offset in buffer (which holds at least
        /// <see cref="GetFormattedByteCount"/> bytes from there)
        /// </summary>
        /// <returns>Bytes written</returns>
        int Format(HttpSessionEventFormat format, byte[] buffer, int offset);

        /// <summary>
        /// Bytes the event takes when formatted as text
        /// </summary>
        int GetFormattedByteCount(HttpSessionEventFormat format);
    }
}
