/*
 * Extends the statistics state machine's handlers for monitoring, voice listening, screen viewing
 * and recording events so that each one, after the base handler runs, raises a realtime agent
 * supervision change for every id the base handler returned. The base result is passed back
 * unchanged, so callers of these overrides see exactly what the base state machine produced. A
 * null id from the single-id handlers means no notification is raised.
 */
using System;
using ZalriRex.Supervision;

namespace ZalriRex.Statistics
{
    public partial class StateMachineSupervisor : StateMachine
    {
        /// <summary>
        /// Calls the base handler first, so the change notification is raised only after the base
        /// handler has finished with this event.
        /// </summary>
        protected override String MonitorStart(Data.MonitorStart info)
        {
            String Id = base.MonitorStart(info);
            // A null id means the base handler gave no agent id for this event, so no change is
            // announced.
            if (Id != null)
            {
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(Id, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));
            }
            return Id;
        }

        protected override String MonitorEnd(Data.MonitorEnd info)
        {
            String Id = base.MonitorEnd(info);
            if (Id != null)
            {
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(Id, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));
            }
            return Id;
        }

        protected override String VoiceListeningStart(Data.VoiceListeningStart info)
        {
            String Id = base.VoiceListeningStart(info);
            if (Id != null)
            {
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(Id, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));
            }
            return Id;
        }

        protected override String VoiceListeningStop(Data.VoiceListeningStop info)
        {
            String Id = base.VoiceListeningStop(info);
            if (Id != null)
            {
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(Id, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));
            }
            return Id;
        }

        protected override String ViewScreenStart(Data.ViewScreenStart info)
        {
            String Id = base.ViewScreenStart(info);
            if (Id != null)
            {
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(Id, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));
            }
            return Id;
        }

        protected override String ViewScreenStop(Data.ViewScreenStop info)
        {
            String Id = base.ViewScreenStop(info);
            if (Id != null)
            {
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(Id, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));
            }
            return Id;
        }

        /// <summary>
        /// Unlike the single-id handlers, recording start can report several ids, and each one gets
        /// its own notification.
        /// </summary>
        protected override String[] RecordingStart(Data.RecordingStart info)
        {
            String[] Ids = base.RecordingStart(info);
            // The array has no null check here; an empty array raises no events, and an array of
            // two ids raises two separate realtime agent changes.
            foreach (var Id in Ids)
            {
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(Id, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));
            }
            return Ids;
        }

        protected override String[] RecordingStop(Data.RecordingStop info)
        {
            String[] Ids = base.RecordingStop(info);
            foreach (var Id in Ids)
            {
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(Id, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));
            }
            return Ids;
        }

        /// <summary>
        /// Uses the same null-checked pattern as the monitoring handlers, raising at most one agent
        /// change.
        /// </summary>
        protected override String AddRecordingRequest(Data.AddRecordingRequest info)
        {
            String Id = base.AddRecordingRequest(info);
            if (Id != null)
            {
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(Id, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));
            }
            return Id;
        }

        /// <summary>
        /// Mirrors the add handler, raising one realtime agent change when the base returns a
        /// non-null id.
        /// </summary>
        protected override String RemoveRecordingRequest(Data.RemoveRecordingRequest info)
        {
            String Id = base.RemoveRecordingRequest(info);
            if (Id != null)
            {
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(Id, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));
            }
            return Id;
        }
    }
}
