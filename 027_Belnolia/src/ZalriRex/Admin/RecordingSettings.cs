using System;

namespace ZalriRex.Admin
{
    /// <summary>
    /// How conversations are recorded, from the admin settings (RecordingMode and the
    /// Rec…Cmd settings)
    /// </summary>
    public class RecordingSettings
    {
        private RecordingMode m_Mode;
        private string m_RecStartMixedCmd;
        private string m_RecStopMixedCmd;
        private string m_RecStartUnmixedCmd;
        private string m_RecStopUnmixedCmd;

        public RecordingSettings(RecordingMode mode, string recStartMixedCmd, string recStopMixedCmd, string recStartUnmixedCmd, string recStopUnmixedCmd)
        {
            m_Mode = mode;
            m_RecStartMixedCmd = recStartMixedCmd;
            m_RecStopMixedCmd = recStopMixedCmd;
            m_RecStartUnmixedCmd = recStartUnmixedCmd;
            m_RecStopUnmixedCmd = recStopUnmixedCmd;
        }

        public RecordingMode Mode { get { return m_Mode; } }
        public string RecStartMixedCmd { get { return m_RecStartMixedCmd; } }
        public string RecStopMixedCmd { get { return m_RecStopMixedCmd; } }
        public string RecStartUnmixedCmd { get { return m_RecStartUnmixedCmd; } }
        public string RecStopUnmixedCmd { get { return m_RecStopUnmixedCmd; } }

        public override string ToString()
        {
            return string.Format("Mode={0}", m_Mode);
        }
    }
}
