using System;

namespace ZalriRex.Data.Scripts
{
    /// <summary>
    /// Texts and versions of the reporting database's SQL functions. The script texts are not
    /// part of this build: reading one throws, and the reporting tables are created without them.
    /// </summary>
    public static class Common
    {
        public static string fn_FunctionSplit { get { throw new NotSupportedException("fn_FunctionSplit"); } }
        public static int fn_FunctionSplitVersion { get { throw new NotSupportedException("fn_FunctionSplit"); } }
    }

    /// <summary>
    /// Texts and versions of the recording stored procedures; not part of this build, as Common.
    /// </summary>
    public static class Recording
    {
        public static string sp_SearchRecordings { get { throw new NotSupportedException("sp_SearchRecordings"); } }
        public static int sp_SearchRecordingsVersion { get { throw new NotSupportedException("sp_SearchRecordings"); } }
        public static string sp_UpdateContactData { get { throw new NotSupportedException("sp_UpdateContactData"); } }
        public static int sp_UpdateContactDataVersion { get { throw new NotSupportedException("sp_UpdateContactData"); } }
        public static string sp_UpdateKeepRecording { get { throw new NotSupportedException("sp_UpdateKeepRecording"); } }
        public static int sp_UpdateKeepRecordingVersion { get { throw new NotSupportedException("sp_UpdateKeepRecording"); } }
        public static string sp_GetContactHistory { get { throw new NotSupportedException("sp_GetContactHistory"); } }
        public static int sp_GetContactHistoryVersion { get { throw new NotSupportedException("sp_GetContactHistory"); } }
    }
}
