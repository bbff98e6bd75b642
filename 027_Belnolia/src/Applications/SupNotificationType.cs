/*
 * Combinable bit flags for supervision notifications: voice listening, voice recording and screen
 * viewing.
 */
using System;

namespace Belnolia.Applications
{
    [Flags]
    public enum SupNotificationType
    {
        None = 0,
        VoiceListen = 1,
        VoiceRecord = 2,
        ViewScreen = 4
    }
}
