/*
 * Saves and restores any serializable object for the state machine by running BinaryFormatter over
 * a file stream. Saving first creates the configured directory, then writes the object, and only
 * logs failures, so the caller gets no error signal. Loading returns the deserialized object. For
 * a missing directory, a missing file or a serialization error it logs and rethrows; for any other
 * exception it returns null. Both methods close the stream in a finally block.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using ZalriRex.Data;

namespace ZalriRex.Statistics
{
    public abstract partial class StateMachine
    {
        /// <summary>
        /// Writes ob to filename. Any failure in directory creation, opening or serialization is
        /// logged at Error level and not passed to the caller.
        /// </summary>
        internal void SaveStateMachineObject( object ob ,string filename)
        {
            Stream stream = null;

            try
            {
                // Create directory.
                DirectoryInfo dir = System.IO.Directory.CreateDirectory( m_Config.File_Path );
                stream = File.OpenWrite(filename);
                BinaryFormatter bf = new BinaryFormatter();
                bf.Serialize(stream,ob);
            }
            catch(Exception exception)
            {
                MonitoringLog(global::A.CO.A(16174),ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Error);
                MonitoringLog(exception.ToString(),ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Error);
            }
            finally
            {
                // Errors from Close are ignored, including when the stream is still null because
                // opening failed. This keeps the finally block from throwing over the caught
                // exception.
                try{stream.Close();}catch{}
            }
        }

        /// <summary>
        /// Callers must handle the three rethrown exception types as well as a null result.
        /// </summary>
        internal object LoadStateMachineObject(string filename)
        {
            BinaryFormatter bf = null;
            Stream stream = null;

            try
            {
                stream = File.OpenRead(filename);
                bf = new BinaryFormatter();
                return bf.Deserialize(stream);
            }
            catch( System.IO.DirectoryNotFoundException dirnotfound )
            {
                MonitoringLog(string.Format(global::A.CO.A(16245), filename),ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.WarningInformation);
                throw dirnotfound;
            }
            catch (System.IO.FileNotFoundException filenotfound)
            {
                MonitoringLog(string.Format(global::A.CO.A(16383), filename), ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.WarningInformation);
                throw filenotfound;
            }
            catch (SerializationException serializationerror)
            {
                MonitoringLog(string.Format(global::A.CO.A(16517), filename), ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.WarningInformation);
                // The full exception text is logged at Error level, after the warning that names
                // the file.
                MonitoringLog(string.Format(global::A.CO.A(16673), serializationerror.ToString()), ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Error);
                throw serializationerror;
            }
            catch (Exception exception)
            {
                MonitoringLog(string.Format(global::A.CO.A(16673), exception.ToString()), ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Error);
                // A null result here stands for any failure other than the three rethrown cases.
                return null;
            }
            finally
            {
                try{stream.Close();}catch{}
            }

        }
    }
}
