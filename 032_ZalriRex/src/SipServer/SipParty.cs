/*
 * Models one party of a conversation as a group of one or more SipCall objects. The constructor
 * seeds the group with the first call, and AddRef and Release grow and shrink it. Most accessors
 * and commands act on the latest call, the one at index m_RefCount - 1. SipCallStateChanged is the
 * exception: it rebuilds the party's logical state from every call by keeping the highest state
 * value, then reports any change to the triggering call's conversation. A ReaderWriterLock, taken
 * through UACore helpers with a tag string, guards the call list. Several commands read the target
 * call under the lock and invoke it after releasing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;

namespace ZalriRex.SipServer
{
    /// <summary> 
    ///     Represents a logical entity that contains state about a party. Contains a list of SIP calls sothat
    ///     state can be derived from the all incomming/outgoing calls.  
    /// </summary>
    /// 
    public class SipParty : ApplicationServer.ICtiParty
    {
        /// <summary>
        /// Copied from the SessionProgress of whichever call last reported through
        /// SipCallStateChanged. It is not combined across calls the way the logical state is.
        /// </summary>
        private ProgressStep m_ProgressState = ProgressStep.None;
        /// <summary>
        /// Aggregated state of all calls, recomputed in SipCallStateChanged. InitNewConversation
        /// and ChangeConversation also copy it into the party they return, so that party does not
        /// start from Wait.
        /// </summary>
        private PartyState m_LogicalState = PartyState.Wait;
        /// <summary>
        /// Holds the logical state as it was before the last recompute. Comparing it with the new
        /// value decides whether a state change event is raised.
        /// </summary>
        private PartyState m_OldLogicalState = PartyState.Wait;

        /// <summary>
        /// Number of calls in the group, kept in step with m_Refs by AddRef and Release; the
        /// constructor sets it to 1. It also serves as the index source for the latest call. Once
        /// it reaches zero, m_RefCount - 1 is -1, and members that index without a check throw from
        /// the list indexer.
        /// </summary>
        private int m_RefCount = 0;                             
        /// <summary>
        /// Starts at -1 and is only stored here for other code to set and read.
        /// </summary>
        private int m_PublicSequenceNumber = -1;


        /// <summary>
        /// Party-level device, replaced by ChangeDevice and read by DeviceDescription and
        /// ResourceId. PopupCapabilities, AllowsRefer, Capabilities and DeviceId read the Device of
        /// an individual call instead.
        /// </summary>
        private Device m_Device;        
        /// <summary>
        /// Starts from the first call's Type. It is changed by the Role setter and by EnsureAgent,
        /// and tested bit by bit in the IsRole properties.
        /// </summary>
        private ApplicationServer.PartyRole m_Role = ApplicationServer.PartyRole.Unknown;
        /// <summary>
        /// Fixed at construction; unlike PublicSequenceNumber it cannot be reassigned.
        /// </summary>
        readonly private int m_SequenceNumber;

        /// <summary>
        /// EnsureAgent compares this against an association id to decide whether the party must be
        /// turned into an agent.
        /// </summary>
        private string m_Address = string.Empty;

        /// <summary>
        /// Guards m_Refs and m_RefCount. It is always acquired and released through UACore with the
        /// same tag string on both sides.
        /// </summary>
        readonly private System.Threading.ReaderWriterLock m_SyncObject = new System.Threading.ReaderWriterLock();
        /// <summary>
        /// Calls in the order they were added; the last entry is the one most members delegate to.
        /// </summary>
        readonly private List<SipCall> m_Refs = new List<SipCall>();


        private string m_Location = null;

        /// <summary>
        /// Makes Ring a one-shot operation for the life of the party.
        /// </summary>
        private bool m_RingSent = false;

        /// <summary>
        /// Both timestamps stay at DateTime.MinValue until the first SipCallStateChanged copies
        /// them from a call.
        /// </summary>
        private DateTime m_LastProgress = DateTime.MinValue;
        private DateTime m_FirstProgress = DateTime.MinValue;

        /// <summary>
        /// Builds a party that owns exactly one call, taking its role from that call's Type.
        /// </summary>
        public SipParty(Device device, SipCall call, int sequence, string address, string location)
        {
            m_Address = address;
            m_Role = call.Type;
            m_SequenceNumber = sequence;
            m_Device = device;
            m_Location = location;
            // Count and list must agree from the start, because every delegating member indexes
            // the list with m_RefCount - 1.
            m_RefCount = 1;
            m_Refs.Add(call);
        }

        public string Location
        {
            get
            {
                return m_Location;
            }
            set
            {
                m_Location = value;
            }
        }

        /// <summary>
        /// Reflects only the most recently reporting call, not all calls.
        /// </summary>
        public ProgressStep ProgressState
        {
            get
            {
                return m_ProgressState;
            }
        }

        public PartyState PreviousState
        {
            get
            {
                return m_OldLogicalState;
            }
        }
        public PartyState State
        {
            get
            {
                return m_LogicalState;
            }
        }


        /// <summary>
        /// Falls back to the text "Unknown" when no device is set, whereas ResourceId returns null
        /// in the same case.
        /// </summary>
        public string DeviceDescription
        {
            get
            {
                if (m_Device != null)
                    return m_Device.ID;
                else return "Unknown";
            }
        }

        public string ResourceId
        {
            get
            {
                if (m_Device != null)
                    return m_Device.ResourceId;
                else return null;
            }
        }


        /// <summary>
        /// Returns the full DNIS URI of the latest call as a string; ShortDNIS gives only its user
        /// part.
        /// </summary>
        public string DNIS
        {
            get
            {
                UACore.LockRead(m_SyncObject, "A085298C-BB3B-4F7A-A338-65DBA2B127AF", "ZalriRex.SipServer.SipParty");
                    try
                    {
                        return m_Refs[m_RefCount - 1].DNIS.ToString();
                    }
                    finally
                    {
                        UACore.UnlockRead(m_SyncObject, "A085298C-BB3B-4F7A-A338-65DBA2B127AF");
                    }
            }
        }

        /// <summary>
        /// Because it reads the latest call, the value changes when AddRef appends another call.
        /// </summary>
        public string ID
        {
            get
            {
                UACore.LockRead(m_SyncObject, "A085298C-BB3B-4F7A-A338-65DBA2B127AZ", "ZalriRex.SipServer.SipParty");
                try
                {
                    return m_Refs[m_RefCount - 1].ID;
                }
                finally
                {
                    UACore.UnlockRead(m_SyncObject, "A085298C-BB3B-4F7A-A338-65DBA2B127AZ");
                }
            }
        }

        public string ShortDNIS
        {
            get
            {
                UACore.LockRead(m_SyncObject, "FDE24503-78BA-496F-8FF3-6FB66AD38C5B",
                    "ZalriRex.SipServer.SipParty");
                    try
                    {
                        return m_Refs[m_RefCount - 1].DNIS.User;
                    }
                    finally
                    {
                        UACore.UnlockRead(m_SyncObject, "FDE24503-78BA-496F-8FF3-6FB66AD38C5B");
                    }
            }
        }

        /// <summary>
        /// Masks the caller identity when the HiddenAniPattern from the latest call's core settings
        /// matches the ANI user part. In that case it returns a new SipURI with the user set to
        /// Hidden, keeping the secure flag, password, host and port. Otherwise it returns the ANI
        /// unchanged.
        /// </summary>
        public string ANI
        {
            get
            {
                UACore.LockRead(m_SyncObject, "DB24260C-7F9B-46B4-A09E-E86340C7C093", "ZalriRex.SipServer.SipParty");
                    try
                    {
                        System.Text.RegularExpressions.Regex pattern = m_Refs[m_RefCount - 1].Core.Settings.HiddenAniPattern;  
                        // No masking happens when the pattern is null or the user part is empty,
                        // so the original ANI text is returned.
                        if (pattern != null && !string.IsNullOrEmpty(m_Refs[m_RefCount - 1].ANI.User) && pattern.Match(m_Refs[m_RefCount - 1].ANI.User).Success)
                        {
                            return (new SipURI(
                                m_Refs[m_RefCount - 1].ANI.Secure,
                                "Hidden",
                                m_Refs[m_RefCount - 1].ANI.Password,
                                m_Refs[m_RefCount - 1].ANI.Host,
                                m_Refs[m_RefCount - 1].ANI.Port)).ToString();
                        }

                        return m_Refs[m_RefCount - 1].ANI.ToString();
                    }
                    finally
                    {
                        UACore.UnlockRead(m_SyncObject, "DB24260C-7F9B-46B4-A09E-E86340C7C093");
                    }
            }
        }

        /// <summary>
        /// Applies the same pattern test as ANI but returns only the word Hidden. Unmasked, it
        /// returns the user part, or an empty string when that is null.
        /// </summary>
        public string ShortANI
        {
            get
            {
                UACore.LockRead(m_SyncObject, "5172C332-66D6-48EB-A7DC-8532DDB63E19", "ZalriRex.SipServer.SipParty");
                try
                {
                    System.Text.RegularExpressions.Regex pattern = m_Refs[m_RefCount - 1].Core.Settings.HiddenAniPattern;  

                    if (pattern != null && !string.IsNullOrEmpty(m_Refs[m_RefCount - 1].ANI.User) && pattern.Match(m_Refs[m_RefCount - 1].ANI.User).Success)
                        return "Hidden";
                    
                    return m_Refs[m_RefCount - 1].ANI.User == null ? String.Empty : m_Refs[m_RefCount - 1].ANI.User;
                    
                }
                finally
                {
                    UACore.UnlockRead(m_SyncObject, "5172C332-66D6-48EB-A7DC-8532DDB63E19");
                }
            }
        }

         /// <summary>
         /// Returns the raw user part of the latest call's ANI without applying the hidden pattern.
         /// It maps null to an empty string.
         /// </summary>
         public string RestrictedShortANI
        {
            get
            {
                UACore.LockRead(m_SyncObject, "AD0D2AF2-129A-41FA-B525-B2DB55608F5E", "ZalriRex.SipServer.SipParty");
                try
                {
                    return m_Refs[m_RefCount - 1].ANI.User == null ? String.Empty : m_Refs[m_RefCount - 1].ANI.User;
                }
                finally
                {
                    UACore.UnlockRead(m_SyncObject, "AD0D2AF2-129A-41FA-B525-B2DB55608F5E");
                }
            }
        }
        /// <summary>
        /// Hands back the latest call's SipURI object itself rather than its text form.
        /// </summary>
        public SipURI DNISURI
        {
            get
            {
                UACore.LockRead(m_SyncObject, "7B05B51D-3BE8-430B-8410-F2C8AC654F31", "ZalriRex.SipServer.SipParty");
                    try
                    {
                        return m_Refs[m_RefCount - 1].DNIS;
                    }
                    finally
                    {
                        UACore.UnlockRead(m_SyncObject, "7B05B51D-3BE8-430B-8410-F2C8AC654F31");
                    }
            }
        }

        /// <summary>
        /// Any exception while locking or reading is caught and the party reports Internal. This
        /// includes an index failure when no calls remain.
        /// </summary>
        public PartyDirection Direction
        {
            get
            {
                try
                {
                    UACore.LockRead(m_SyncObject, "8CC46653-1751-4BA4-AB53-B69212CBB44A", "ZalriRex.SipServer.SipParty");
                        try
                        {
                            return m_Refs[m_RefCount - 1].Direction;
                        }
                        finally
                        {
                            UACore.UnlockRead(m_SyncObject, "8CC46653-1751-4BA4-AB53-B69212CBB44A");
                        }
                }
                catch 
                { 
    
                }
                return PartyDirection.Internal;
            }
        }

        /// <summary>
        /// Scans every call and returns the one with the latest LastConnected time. The comparison
        /// is &gt;=, so ties go to the later index. For example, with times t1 &lt; t2 = t2, the
        /// third call wins. With all times at MinValue the last call is chosen. Null comes back
        /// only when m_RefCount is 0.
        /// </summary>
        public SipCall LastActive
        {
            get
            {
                int deepest = -1;
                DateTime deepestTime = DateTime.MinValue;
                UACore.LockRead(m_SyncObject, "47C69173-2BBB-4000-A8AB-4C7885E1E14A", "ZalriRex.SipServer.SipParty");
                    try
                    {
                        for (int i = 0; i < m_RefCount; i++)
                        {
                            if (m_Refs[i].LastConnected >= deepestTime)
                            {
                                deepestTime = m_Refs[i].LastConnected;
                                deepest = i;
                            }
                        }

                        if (deepest >= 0)
                            return m_Refs[deepest];
                        return null;
                    }
                    finally
                    {
                        UACore.UnlockRead(m_SyncObject, "47C69173-2BBB-4000-A8AB-4C7885E1E14A");
                    }
                }
        }


        /// <summary>
        /// Any failure reading the latest call, such as an empty list, returns null instead of
        /// throwing.
        /// </summary>
        public string HeldByAssociationId
        {
            get
            {
                try
                {
                    UACore.LockRead(m_SyncObject, "F10A04D4-AE7C-40E2-A734-DBCB4A829C25",
                                    "ZalriRex.SipServer.SipParty");
                    try
                    {
                        return m_Refs[m_RefCount - 1].HeldByAssociationId;
                    }
                    finally
                    {
                        UACore.UnlockRead(m_SyncObject, "F10A04D4-AE7C-40E2-A734-DBCB4A829C25");
                    }
                }
                catch
                {
                    return null;
                }
            }

            set
            {
                UACore.LockRead(m_SyncObject, "A49F5647-F819-46D5-8FE4-F3A08C40686E", "ZalriRex.SipServer.SipParty");
                try
                {
                    m_Refs[m_RefCount - 1].HeldByAssociationId = null;
                }
                finally
                {
                    UACore.UnlockRead(m_SyncObject, "A49F5647-F819-46D5-8FE4-F3A08C40686E");
                }
            }
        }

        public int SequenceNumber
        {
            get
            {
                return m_SequenceNumber;
            }
        }

        /// <summary>
        /// Defaults to -1 and is only stored and returned here.
        /// </summary>
        public int PublicSequenceNumber
        {
            get
            {
                return m_PublicSequenceNumber;
            }
            set
            {
                m_PublicSequenceNumber = value;
            }
        }

        /// <summary>
        /// Assigning replaces the whole role mask rather than adding a flag.
        /// </summary>
        public ApplicationServer.PartyRole Role
        {
            get
            {
                return m_Role;
            }


            set
            {
                m_Role = value;
            }
        }

        public string Address
        {
            get
            {
                return m_Address;
            }
            set
            {
                m_Address = value;
            }
        }

        /// <summary>
        /// Returns null instead of throwing when there are no calls.
        /// </summary>
        public string MonitorId
        {
            get
            {
                UACore.LockRead(m_SyncObject, "A085298C-BB3B-4F7A-A338-65DBA2B127AF", "ZalriRex.SipServer.SipParty");
                    try
                    {
                        if (m_RefCount > 0)
                            return m_Refs[m_RefCount - 1].MonitorId;
                        return null;
                    }
                    finally
                    {
                        UACore.UnlockRead(m_SyncObject, "A085298C-BB3B-4F7A-A338-65DBA2B127AF");
                    }
            }
        }

        /// <summary>
        /// Conversation of the latest call, or null when the party holds no calls.
        /// </summary>
        public ICtiConversation Conversation
        {
            get
            {
                if (m_RefCount > 0)
                    return m_Refs[m_RefCount - 1].Conversation;
                return null;
            }
        }

        /// <summary>
        /// True only when every call is hidden. With zero calls the loop does not run, so the
        /// result is true.
        /// </summary>
        public bool Hidden
        {
            get
            {
                UACore.LockRead(m_SyncObject, "E5C96BAF-72E4-4871-A0C9-30FB92FB0811", "ZalriRex.SipServer.SipParty");
                    try
                    {
                        for (int i = 0; i < m_RefCount; i++)
                            if (!m_Refs[i].Hidden)
                            return false;
                        return true;
                    }
                    finally
                    {
                        UACore.UnlockRead(m_SyncObject, "E5C96BAF-72E4-4871-A0C9-30FB92FB0811");
                    }
            }
        }

        /// <summary>
        /// Reads the capabilities of the latest call's own device, not m_Device. The value is 0
        /// when there are no calls.
        /// </summary>
        public PopupCapabilities PopupCapabilities
        {
            get
            {
                UACore.LockRead(m_SyncObject, "E91E73BE-9513-4F64-91A2-15056C4AAF27", "ZalriRex.SipServer.SipParty");
                try
                {

                    if (m_RefCount > 0)
                    {
                        SipCall call = m_Refs[m_RefCount - 1];
                        return call.Device.PopupCapabilities;
                    }
                }
                finally
                {
                    UACore.UnlockRead(m_SyncObject, "E91E73BE-9513-4F64-91A2-15056C4AAF27");
                }
                return 0;
            }
        }

        #region RoleProperties

        /// <summary>
        /// Role is tested as a bit mask, so a party can carry several roles at once. Each property
        /// below is true when every bit of its flag is present in Role.
        /// </summary>
        public bool IsRoleUnknown
        {
            get
            {
                return (Role & PartyRole.Unknown) == PartyRole.Unknown;
            }
        }

        public bool IsRoleAgent
        {
            get
            {
                return (Role & PartyRole.Agent) == PartyRole.Agent;
            }
        }

        public bool IsRoleConsultedAgent
        {
            get
            {
                return (Role & PartyRole.ConsultedAgent) == PartyRole.ConsultedAgent;
            }
        }

        public bool IsRoleCustomer
        {
            get
            {
                return (Role & PartyRole.Customer) == PartyRole.Customer;
            }
        }

        public bool IsRoleHoldServer
        {
            get
            {
                return (Role & PartyRole.HoldServer) == PartyRole.HoldServer;
            }
        }

        public bool IsRoleQueueServer
        {
            get
            {
                return (Role & PartyRole.QueueServer) == PartyRole.QueueServer;
            }
        }

        public bool IsRolePreprocessor
        {
            get
            {
                return (Role & PartyRole.Preprocessor) == PartyRole.Preprocessor;
            }
        }

        public bool IsRoleRinger
        {
            get
            {
                return (Role & PartyRole.Ringer) == PartyRole.Ringer;
            }
        }

        public bool IsRoleConferenceBridge
        {
            get
            {
                return (Role & PartyRole.ConferenceBridge) == PartyRole.ConferenceBridge;
            }
        }

        public bool IsRoleAmdServer
        {
            get
            {
                return (Role & PartyRole.AmdServer) == PartyRole.AmdServer;
            }
        }

        public bool IsRoleMonitoringServer
        {
            get
            {
                return (Role & PartyRole.MonitoringServer) == PartyRole.MonitoringServer;
            }
        }

        public bool IsRoleRecordingServer
        {
            get
            {
                return (Role & PartyRole.RecordingServer) == PartyRole.RecordingServer;
            }
        }

        public bool IsRoleAnnouncer
        {
            get
            {
                return (Role & PartyRole.Announcer) == PartyRole.Announcer;
            }
        }



        #endregion


        /// <summary>
        /// Only the party-level device changes; each call keeps its own Device.
        /// </summary>
        public void ChangeDevice(Device device)
        {
            m_Device = device;
        }

        // returns reference counter
        public int AddRef(SipCall call)
        {
            // The call is appended before the count rises, so the new call becomes the latest one
            // for all delegating members. For example, a party built with one call returns 2 here
            // after a second call is added.
            UACore.LockWrite(m_SyncObject, "B7079372-F006-4290-964C-5D7C774DED8F", "ZalriRex.SipServer.SipParty");
            try
            {
                m_Refs.Add(call);
                return System.Threading.Interlocked.Increment(ref m_RefCount);
            }
            finally
            {
                UACore.UnlockWrite(m_SyncObject, "B7079372-F006-4290-964C-5D7C774DED8F");
            }
        }

        // returns reference counter
        public int Release(SipCall call)
        {
            // Removes the first matching entry and returns the decremented count. A result of 0
            // means the party has no calls left.
            UACore.LockWrite(m_SyncObject, "12FD27E5-EC63-49EA-920C-1E490BE85048", "ZalriRex.SipServer.SipParty");
            try
            {
                m_Refs.Remove(call);
                return System.Threading.Interlocked.Decrement(ref m_RefCount);
            }
            finally
            {
                UACore.UnlockWrite(m_SyncObject, "12FD27E5-EC63-49EA-920C-1E490BE85048");
            }
        }

        // Event propagation from Refs

        public void ProcessDtmf(SipCall call, byte[] dtmf)
        {
            // Passes the received digits to the reporting call's conversation with this party as
            // the source. The event is raised while the write lock is held.
            UACore.LockWrite(m_SyncObject, "059014AF-C984-4878-90D5-772BBED1AD04", "ZalriRex.SipServer.SipParty");
                try
                {
                    SipConversation conv = call.Conversation;
                    conv.EvtDtmfReceived(this, dtmf);
                }
                finally
                {
                    UACore.UnlockWrite(m_SyncObject, "059014AF-C984-4878-90D5-772BBED1AD04");
                }
        }

        /// <summary>
        /// Aggregates the state of all calls by casting each PartyState to byte and keeping the
        /// largest, so the enum order decides which call state dominates. A Hold call parked on a
        /// hold server counts as OnHold, and only if OnHold beats the current maximum. A Hold call
        /// connected to an announcer sets InConference directly, without a comparison. With no
        /// calls the result is the state whose value is 0. The aggregated value is returned to the
        /// reporting call.
        /// </summary>
        public PartyState SipCallStateChanged(SipCall call)
        {
            SipConversation conv;
            UACore.LockWrite(m_SyncObject, "4225BEE8-C255-4167-AA8E-DFEAE458BCD9", "ZalriRex.SipServer.SipParty");
                try
                {
                    conv = call.Conversation;
                    int deepest = 0;
                    for (int index = 0; index < m_RefCount; index++)
                    {
                        // The substitutions below are considered only when the raw state of this
                        // call exceeds the maximum found so far.
                        if (((byte)m_Refs[index].State) > deepest)
                        {
                            if (m_Refs[index].State == PartyState.Hold && m_Refs[index].HoldServer != null)
                            {
                                if ((byte)PartyState.OnHold > deepest)
                                    deepest = (byte)PartyState.OnHold;
                            }
                            else if (m_Refs[index].State == PartyState.Hold && m_Refs[index].ConnectedTo != null && m_Refs[index].ConnectedTo.IsRoleAnnouncer)
                            {
                                deepest = (byte)PartyState.InConference;
                            }
                            else
                            {
                                deepest = (byte)m_Refs[index].State;
                            }
                        }
                    }
                    // Progress values come from the reporting call alone; only the logical state
                    // is aggregated.
                    m_ProgressState = call.SessionProgress;
                    m_LastProgress = call.LastProgress;
                    m_FirstProgress = call.FirstProgress;
                    // The previous value must be saved before the overwrite so the check below can
                    // detect a change.
                    m_OldLogicalState = m_LogicalState;
                    m_LogicalState = (PartyState)deepest;
                }
                finally
                {
                    UACore.UnlockWrite(m_SyncObject, "4225BEE8-C255-4167-AA8E-DFEAE458BCD9");
                }

            // The event is raised outside the lock. It fires when the aggregated state changed, or
            // when the party stays in Hold but the reporting call's session progress moved, so
            // progress during a hold still reaches the conversation. Exceptions from handlers are
            // swallowed so the state is still returned.
            try
            {
                if (m_OldLogicalState != m_LogicalState ||
                    (m_LogicalState == PartyState.Hold && call.SessionProgress != call.OldSessionProgress))
                    conv.EvtPartyStateChanged(this, m_OldLogicalState, m_LogicalState, call.ClearInfo);
            }
            catch
            {
            }

           return m_LogicalState;
        }

        // ICtiParty 
        public void Ring()
        {
            // Only the first Ring on a party reaches a call; the flag is set before the call is
            // rung.
            if (m_RingSent)
                return;
            m_RingSent = true;
            UACore.LockWrite(m_SyncObject, "11FC6AD3-95B2-4013-B146-6ED838976406", "ZalriRex.SipServer.SipParty");
                try
                {
                    m_Refs[m_RefCount - 1].Ring();
                }
                finally
                {
                    UACore.UnlockWrite(m_SyncObject, "11FC6AD3-95B2-4013-B146-6ED838976406");
                }
        }

        /// <summary>
        /// Digits are sent on the latest call while the write lock is held.
        /// </summary>
        public void SendDtmf(string dtmf)
        {
            UACore.LockWrite(m_SyncObject, "1FB49A1F-F06A-4840-A063-9A9E2F9DBC70", "ZalriRex.SipServer.SipParty");
                try
                {
                    m_Refs[m_RefCount - 1].SendDtmf(dtmf);
                }
                finally
                {
                    UACore.UnlockWrite(m_SyncObject, "1FB49A1F-F06A-4840-A063-9A9E2F9DBC70");
                }
        }

        /// <summary>
        /// Sends custom info with an empty payload.
        /// </summary>
        public void SendCustomInfo()
        {
            SendCustomInfo(string.Empty);
        }

        /// <summary>
        /// The latest call is captured under the read lock and the info is sent after releasing it.
        /// </summary>
        public void SendCustomInfo(string data)
        {
            SipCall cur = null;
            UACore.LockRead(m_SyncObject, "C889C74D-2F37-48A3-BB85-DC8E582DEF71", "ZalriRex.SipServer.SipParty");
                try
                {
                    cur = m_Refs[m_RefCount - 1];
                }
                finally
                {
                    UACore.UnlockRead(m_SyncObject, "C889C74D-2F37-48A3-BB85-DC8E582DEF71");
                }
            if (cur != null)
                cur.SendCustomInfo(data);

        }

        /// <summary>
        /// Same capture-then-send pattern as SendCustomInfo, but for a message.
        /// </summary>
        public void SendMessage(string data)
        {
            SipCall cur = null;
            UACore.LockRead(m_SyncObject, "71E16DDF-2A7D-4816-B413-84CF9ADCC0C0", "ZalriRex.SipServer.SipParty");
                try
                {
                    cur = m_Refs[m_RefCount - 1];
                }
                finally
                {
                    UACore.UnlockRead(m_SyncObject, "71E16DDF-2A7D-4816-B413-84CF9ADCC0C0");
                }
            if (cur != null)
                cur.SendMessage(data);
        }

        /// <summary>
        /// Checks both that calls exist and that the count does not exceed the list size before
        /// indexing. It returns false when either check fails, otherwise the latest call's result.
        /// </summary>
        public bool BlackHole()
        {
            UACore.LockWrite(m_SyncObject, "B4FFFB88-24ED-49E5-80BE-F2B0E925E67D", "ZalriRex.SipServer.SipParty");
                try
                {
                    if (m_RefCount > 0 && m_RefCount <= m_Refs.Count)
                        return m_Refs[m_RefCount - 1].BlackHole();
                    return false;
                }
                finally
                {
                    UACore.UnlockWrite(m_SyncObject, "B4FFFB88-24ED-49E5-80BE-F2B0E925E67D");
                }
        }

        /// <summary>
        /// Picks the latest call under the bounds check and kills it after the lock is released. It
        /// does nothing when there is no valid latest call.
        /// </summary>
        public void Kill()
        {
            SipCall cur = null;
            UACore.LockRead(m_SyncObject, "6B618155-AC66-4F6C-A25B-CF8B49F79C7W", "ZalriRex.SipServer.SipParty");
                try
                {
                    if (m_RefCount > 0 && m_RefCount <= m_Refs.Count)
                        cur = m_Refs[m_RefCount - 1];
                }
                finally
                {
                    UACore.UnlockRead(m_SyncObject, "6B618155-AC66-4F6C-A25B-CF8B49F79C7W");
                }
            if (cur != null)
                cur.Kill();
        }

        /// <summary>
        /// Same pattern as Kill, clearing the latest call without a reason.
        /// </summary>
        public void Clear()
        {
            SipCall cur = null;
            UACore.LockRead(m_SyncObject, "6B618155-AC66-4F6C-A25B-CF8B49F79C78", "ZalriRex.SipServer.SipParty");
                try
                {
                    if (m_RefCount > 0 && m_RefCount <= m_Refs.Count)
                        cur = m_Refs[m_RefCount - 1];
                }
                finally
                {
                    UACore.UnlockRead(m_SyncObject, "6B618155-AC66-4F6C-A25B-CF8B49F79C78");
                }
            if (cur != null)
                cur.Clear();
        }

        /// <summary>
        /// Same as Clear, but passes the reason code through to the call.
        /// </summary>
        public void Clear(int reason)
        {
            SipCall cur = null;
            UACore.LockRead(m_SyncObject, "5B608E27-F92D-4BEA-827A-BC586B961F2C", "ZalriRex.SipServer.SipParty");
                try
                {
                    if (m_RefCount > 0 && m_RefCount <= m_Refs.Count)
                        cur = m_Refs[m_RefCount - 1];
                }
                finally
                {
                    UACore.UnlockRead(m_SyncObject, "5B608E27-F92D-4BEA-827A-BC586B961F2C");
                }
            if (cur != null)
                cur.Clear(reason);
        }

        /// <summary>
        /// Looks for the text "refer" anywhere in the latest call's device Allow list, ignoring
        /// case. For example, "INVITE, ACK, REFER, BYE" gives true. A null or empty list, or no
        /// calls, gives false.
        /// </summary>
        public bool AllowsRefer
        {
            get
            {
                UACore.LockWrite(m_SyncObject, "6498AEBB-67CC-4509-A26C-94E9FFBAF509",
                                 "ZalriRex.SipServer.SipParty");
                try
                {
                    if (m_RefCount > 0)
                    {
                        SipCall refer = m_Refs[m_RefCount - 1];
                        if (string.IsNullOrEmpty(refer.Device.Allow)) return false;
                        return (refer.Device.Allow.ToLower().Contains("refer"));
                    }
                }
                finally
                {
                    UACore.UnlockWrite(m_SyncObject, "6498AEBB-67CC-4509-A26C-94E9FFBAF509");
                }
                return false;
            }
        }

        /// <summary>
        /// Capabilities of the latest call's device, or 0 when no calls remain.
        /// </summary>
        public DeviceCapabilities Capabilities
        {
            get
            {
                UACore.LockRead(m_SyncObject, "464F8711-FC7E-4D0A-AFB1-D39A549437ED",
                                "ZalriRex.SipServer.SipParty");
                try
                {
                    if (m_RefCount > 0)
                    {
                        SipCall capabilities = m_Refs[m_RefCount - 1];
                        return capabilities.Device.Capabilities;
                    }
                }
                finally
                {
                    UACore.UnlockRead(m_SyncObject, "464F8711-FC7E-4D0A-AFB1-D39A549437ED");
                }
                return 0;
            }
        }

        /// <summary>
        /// Parses the destination's raw value as an identity header and adds an x-cr-id header
        /// carrying the conversation Id to its URI. It then rebuilds the destination with the same
        /// role and address and sends the result as a refer on the latest call. Nothing is sent
        /// when the party has no calls.
        /// </summary>
        public void SendRefer(Destination destination)
        {
            UACore.LockWrite(m_SyncObject, "494607DA-810D-4C0F-80EC-6B36FF60C675", "ZalriRex.SipServer.SipParty");
                try
                {
                    if (m_RefCount > 0)
                    {
                        SipCall refer = m_Refs[m_RefCount - 1];
                        IdentityHeader identity = new IdentityHeader(destination.RawValue);
                        identity.Uri.Headers.Add("x-cr-id", Conversation.Id);
                        destination = new Destination(identity.ToString(), destination.Role, destination.Address);
                        refer.SendRefer(destination.RawValue);
                    }
                }
                finally
                {
                    UACore.UnlockWrite(m_SyncObject, "494607DA-810D-4C0F-80EC-6B36FF60C675");
                }
        }

        /// <summary>
        /// Sends the given URL as a refer on the latest call as-is, without the identity header
        /// rewrite used by SendRefer.
        /// </summary>
        public void Popup(string url)
        {
            UACore.LockWrite(m_SyncObject, "06FAA30F-877D-4B31-83E1-42CC4EF91627", "ZalriRex.SipServer.SipParty");
                try
                {
                    if (m_RefCount > 0)
                    {
                        SipCall refer = m_Refs[m_RefCount - 1];
                        refer.SendRefer(url);
                    }
                }
                finally
                {
                    UACore.UnlockWrite(m_SyncObject, "06FAA30F-877D-4B31-83E1-42CC4EF91627");
                }
        }

        /// <summary>
        /// Dials without a secure role check.
        /// </summary>
        public ApplicationServer.ICtiParty ConnectTo(Destination destination, bool dropPrevious, bool hidden)
        {
            return ConnectTo(destination, dropPrevious, hidden, false);
        }

        /// <summary>
        /// With bSecure set, the dial is refused and null returned when the latest call's connected
        /// party is in Talk and its Role is numerically lower than the destination's role.
        /// Otherwise the latest call dials the destination after the lock is released. The value
        /// that call returns is used as the key into the conversation's SipParties to find the new
        /// party. Null is returned when there are no calls.
        /// </summary>
        public ApplicationServer.ICtiParty ConnectTo(Destination destination, bool dropPrevious, bool hidden, bool bSecure)
        {
            SipCall cur = null;
            UACore.LockWrite(m_SyncObject, "8D435F6A-0DD7-4738-BA94-58D0553ED9EE", "ZalriRex.SipServer.SipParty");
                try
                {
                    if (m_RefCount > 0)
                    {
                        cur = m_Refs[m_RefCount - 1];
                        if (bSecure)
                        {
                            if (cur.ConnectedTo != null)
                            {
                                if (cur.ConnectedTo.State == PartyState.Talk && cur.ConnectedTo.Role < destination.Role)
                                {
                                    return null;
                                }
                            }
                        }
                    }
                }
                finally
                {
                    UACore.UnlockWrite(m_SyncObject, "8D435F6A-0DD7-4738-BA94-58D0553ED9EE");
                }
            if (cur != null)
            {
                // The dial runs outside this party's lock, so the call may take its own locks
                // without this one held.
                SipParty party = cur.Conversation.SipParties[cur.ConnectTo(
                    new SipURI(destination.RawValue),
                    destination.Role,
                    dropPrevious, hidden,
                    destination.Address,
                    destination.ExternalLine,
                    destination.DialerRequest, destination.AutoAnswer)];

                return party;
            }
            else return null;
        }



        /// <summary>
        /// Dials as a non-hidden, non-secure connection.
        /// </summary>
        public ApplicationServer.ICtiParty ConnectTo(Destination destination, bool dropPrevious)
        {
            return ConnectTo(destination, dropPrevious, false, false);
        }


        /// <summary>
        /// Same as the other overloads but with the secure role check enabled.
        /// </summary>
        public ApplicationServer.ICtiParty SecureConnectTo(Destination destination, bool dropPrevious)
        {
            return ConnectTo(destination, dropPrevious, false, true);
        }

        /// <summary>
        /// Needs at least one call on both parties; a destination that is not a SipParty yields
        /// null. On success it redirects the latest call toward the destination's latest call and
        /// returns the destination passed in.
        /// </summary>
        public ApplicationServer.ICtiParty ChangeDestination(ApplicationServer.ICtiParty destination)
        {
            UACore.LockWrite(m_SyncObject, "2C6E8FD9-B924-4E4E-8B57-47133F93669F", "ZalriRex.SipServer.SipParty");
                try
                {
                    if (m_RefCount > 0)
                    {
                        SipParty sipDestination = destination as SipParty;
                        if (sipDestination is SipParty && sipDestination.m_RefCount > 0)
                        {
                            m_Refs[m_RefCount - 1].ChangeDestination(sipDestination.m_Refs[sipDestination.m_RefCount - 1]);
                            return destination;
                        }
                    }
                }
                finally
                {
                    UACore.UnlockWrite(m_SyncObject, "2C6E8FD9-B924-4E4E-8B57-47133F93669F");
                }

            return null;
        }

        /// <summary>
        /// Same precondition and return rule as ChangeDestination. It connects the two latest calls
        /// and passes dropPrevious through.
        /// </summary>
        public ApplicationServer.ICtiParty ConnectTo(ApplicationServer.ICtiParty destination, bool dropPrevious)
        {
            UACore.LockWrite(m_SyncObject, "05C6C514-FB59-4889-96ED-BF893384FF8B", "ZalriRex.SipServer.SipParty");
                try
                {
                    if (m_RefCount > 0)
                    {
                        SipParty sipDestination = destination as SipParty;
                        if (sipDestination is SipParty && sipDestination.m_RefCount > 0)
                        {
                            m_Refs[m_RefCount - 1].ConnectTo(sipDestination.m_Refs[sipDestination.m_RefCount - 1], dropPrevious);
                            return destination;
                        }
                    }
                }
                finally
                {
                    UACore.UnlockWrite(m_SyncObject, "05C6C514-FB59-4889-96ED-BF893384FF8B");
                }

            return null;
        }

        /// <summary>
        /// Same precondition and return rule as ChangeDestination, using the device-level connect
        /// on the latest call.
        /// </summary>
        public ApplicationServer.ICtiParty DevConnectTo(ApplicationServer.ICtiParty destination)
        {
            UACore.LockWrite(m_SyncObject, "612DB164-A51C-46A4-B75E-927698C2A238", "ZalriRex.SipServer.SipParty");
                try
                {
                    if (m_RefCount > 0)
                    {
                        SipParty sipDestination = destination as SipParty;
                        if (sipDestination is SipParty && sipDestination.m_RefCount > 0)
                        {
                            m_Refs[m_RefCount - 1].DevConnectTo(sipDestination.m_Refs[sipDestination.m_RefCount - 1]);
                            return destination;
                        }
                    }
                }
                finally
                {
                    UACore.UnlockWrite(m_SyncObject, "612DB164-A51C-46A4-B75E-927698C2A238");
                }
            return null;
        }


        /// <summary>
        /// Starts a new conversation from the latest call and looks up that call's party in the new
        /// conversation. It copies this party's current and previous logical state onto it, so the
        /// returned party does not start at Wait. It returns null when there are no calls.
        /// </summary>
        public ApplicationServer.ICtiParty InitNewConversation(ICtiController controller)
        {
            UACore.LockWrite(m_SyncObject, "8D6238B6-E5FE-48E8-B0DF-F713CDFD5171", "ZalriRex.SipServer.SipParty");
                try
                {
                    if (m_RefCount > 0)
                    {
                        SipCall cur = m_Refs[m_RefCount - 1];
                        SipConversation cnv = cur.InitNewConversation(controller, true) as SipConversation;
                        SipParty party = cnv.SipParties[cur];
                        party.m_LogicalState = m_LogicalState;
                        party.m_OldLogicalState = m_OldLogicalState;
                        return party;
                    }
                }
                finally
                {
                    UACore.UnlockWrite(m_SyncObject, "8D6238B6-E5FE-48E8-B0DF-F713CDFD5171");
                }

            return null;
        }


        /// <summary>
        /// Moves the latest call into the given conversation, passing doNotCleanRelated through. It
        /// returns the party that conversation maps to the call, carrying this party's current and
        /// previous logical state. Null is returned when there are no calls.
        /// </summary>
        public ApplicationServer.ICtiParty ChangeConversation(SipConversation conversation, bool doNotCleanRelated)
        {
            UACore.LockWrite(m_SyncObject, "D95412F2-94AA-4069-B228-0C570941B133", "ZalriRex.SipServer.SipParty");
                try
                {
                    if (m_RefCount > 0)
                    {
                        SipCall cur = m_Refs[m_RefCount - 1];
                        SipConversation cnv = cur.ChangeConversation(conversation, doNotCleanRelated) as SipConversation;
                        SipParty party = cnv.SipParties[cur];
                        party.m_LogicalState = m_LogicalState;
                        party.m_OldLogicalState = m_OldLogicalState;
                        return party;
                    }
                }
                finally
                {
                    UACore.UnlockWrite(m_SyncObject, "D95412F2-94AA-4069-B228-0C570941B133");
                }

            return null;
        }

        /// <summary>
        /// Both values are MinValue until a call has reported through SipCallStateChanged.
        /// </summary>
        public DateTime FirstProgress
        {
            get { return m_FirstProgress; }
        }

        public DateTime LastProgress
        {
            get { return m_LastProgress; }
        }

        /// <summary>
        /// Unlike most members it reads the first call, not the latest, and it checks the list size
        /// rather than m_RefCount. It returns null when the list is empty.
        /// </summary>
        public string DeviceId
        {
            get
            {
                UACore.LockRead(m_SyncObject, "5172y332-66D6-48EB-A7DC-8532DDB63E1Z",
                    "ZalriRex.SipServer.SipParty");
                try
                {
                    if (m_Refs.Count > 0)
                    {
                        return m_Refs[0].Device.ID;
                    }
                }
                finally
                {
                    UACore.UnlockRead(m_SyncObject, "5172y332-66D6-48EB-A7DC-8532DDB63E1Z");
                }
                return null;
            }
        }

        /// <summary>
        /// Runs only when Address is null or differs from associationId. It then sets Address and
        /// makes Role exactly Agent, and marks the first call's Type as Agent. When that call's
        /// device ID does not start with '#', it returns '#' + monitoringUniqueId + device ID. For
        /// example, "M1" and "100" give "#M1100". In every other case it returns null.
        /// </summary>
        public string EnsureAgent(string associationId, string monitoringUniqueId)
        {
            string pseudoAgent = null;
            // Address and Role are updated before the lock is taken; the lock covers only the
            // access to the first call.
            if (Address == null || !Address.Equals(associationId))
            {
                Address = associationId;
                Role = PartyRole.Agent;
                UACore.LockRead(m_SyncObject, "5172C332-66D6-48EB-A7DC-8532DDB63E1Z", "ZalriRex.SipServer.SipParty");
                try
                {
                    if (m_Refs.Count > 0)
                    {
                        m_Refs[0].Type = PartyRole.Agent;
                        if (!m_Refs[0].Device.ID.StartsWith("#"))
                        {
                            pseudoAgent = "#" + monitoringUniqueId + (m_Refs[0]).Device.ID;
                        }
                    }
                }
                finally
                {
                    UACore.UnlockRead(m_SyncObject, "5172C332-66D6-48EB-A7DC-8532DDB63E1Z");
                }
            }
            return pseudoAgent;
        }
    }
}
