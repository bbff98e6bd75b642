using System;

namespace ZalriRex.Statistics
{
    /// <summary>
    /// The state machine's resource texts (Ressource, AppLng.Txt, Res). Their resources are not
    /// part of this build: reading one throws NotSupportedException.
    /// </summary>
    internal static class Ressource
    {
        internal static string StateMachine_Message21 { get { throw new NotSupportedException("StateMachine_Message21"); } }
        internal static string StateMachine_Message36 { get { throw new NotSupportedException("StateMachine_Message36"); } }
        internal static string StateMachine_Message37 { get { throw new NotSupportedException("StateMachine_Message37"); } }
        internal static string StateMachine_Message38 { get { throw new NotSupportedException("StateMachine_Message38"); } }
        internal static string StateMachine_Message39 { get { throw new NotSupportedException("StateMachine_Message39"); } }
        internal static string StateMachine_Message40 { get { throw new NotSupportedException("StateMachine_Message40"); } }
        internal static string StateMachine_Message41 { get { throw new NotSupportedException("StateMachine_Message41"); } }
        internal static string StateMachine_Message42 { get { throw new NotSupportedException("StateMachine_Message42"); } }
        internal static string StateMachine_Message43 { get { throw new NotSupportedException("StateMachine_Message43"); } }
        internal static string StateMachine_Message44 { get { throw new NotSupportedException("StateMachine_Message44"); } }
        internal static string StateMachine_Message45 { get { throw new NotSupportedException("StateMachine_Message45"); } }
    }

    internal static class AppLng
    {
        internal static class Txt
        {
            internal static string m_DialerErr_233 { get { throw new NotSupportedException("m_DialerErr_233"); } }
            internal static string m_DialerErr_240_1 { get { throw new NotSupportedException("m_DialerErr_240_1"); } }
            internal static string m_DialerErr_240_2 { get { throw new NotSupportedException("m_DialerErr_240_2"); } }
            internal static string m_DialerLogErr_240 { get { throw new NotSupportedException("m_DialerLogErr_240"); } }
            internal static string m_DialerLogErr_240_1 { get { throw new NotSupportedException("m_DialerLogErr_240_1"); } }
            internal static string m_DialerLogErr_240_2 { get { throw new NotSupportedException("m_DialerLogErr_240_2"); } }
            internal static string m_DialerLogErr_244 { get { throw new NotSupportedException("m_DialerLogErr_244"); } }
            internal static string m_DialerLog_178 { get { throw new NotSupportedException("m_DialerLog_178"); } }
            internal static string m_DialerLog_178_0 { get { throw new NotSupportedException("m_DialerLog_178_0"); } }
            internal static string m_DialerLog_178_1 { get { throw new NotSupportedException("m_DialerLog_178_1"); } }
            internal static string m_DialerLog_178_2 { get { throw new NotSupportedException("m_DialerLog_178_2"); } }
        }
    }

    internal static class Res
    {
        internal static string ND_SIP_MultiServer_Core_VoiceAgentID { get { throw new NotSupportedException("ND_SIP_MultiServer_Core_VoiceAgentID"); } }
        internal static string ND_yes { get { throw new NotSupportedException("ND_yes"); } }
    }
}
