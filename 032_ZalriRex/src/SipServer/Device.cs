using System;
using System.Collections.Generic;
using ZalriRex.ApplicationServer;
using UACore = ZalriRex.SipServer.UACore;
using ZalriRex.Tools;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;
namespace ZalriRex.SipServer
{
    /// <summary>
    /// Represents one registered phone or line and the calls it currently holds. Instances are
    /// ordered by ID through CompareTo.
    /// </summary>
    public class Device : IComparable
    {
        private static DevicesSettingsContainer m_DevicesSettings;
        /// <summary>
        /// Resolved lazily from the AppDomain on first access and then cached. If the data slot is
        /// missing or of another type, the property stays null and every call through it retries
        /// the lookup.
        /// </summary>
        private static DevicesSettingsContainer DeviceSettings
        {
            get
            {
                if (m_DevicesSettings == null)
                    m_DevicesSettings = AppDomain.CurrentDomain.GetData("DevicesSettings") as DevicesSettingsContainer;

                return m_DevicesSettings;
            }
        }
        private string m_ID;
        private string m_UserAgent;
        private string m_RegistrationId;
        private string m_AssociationId = null;
        private bool m_AssociationIdIsDynamic = false;
        private string m_Allow;
        private string m_Location;
        private List<SipCall> m_Calls = new List<SipCall>();
        private bool m_KeepConnectionOpened = false;
        private string m_StaticAssociationId = null;
        private string m_ChannelId = null;
        private bool m_Volatile = false;
        private bool m_ExternalLine = false;
        private bool m_DialerRequest = false;
        private bool m_DialerRequestCounted = false;
        private bool m_AdminExternal = false;
        private string m_ResourceId = null;
        private string m_AutoAnswer = null;
        private bool m_AdminAutoAnswer = false;
        private int m_AdminAutoAnswerDelay = 0;
        private bool m_AdminIntegratedSoftphone = false;
        private DateTime m_LastUsage = DateTime.Now;
        private Devices m_Devices = null;
        #region Constructor(s)
        /// <summary>
        /// Copy constructor. The call list is deliberately not shared and starts empty, so the copy
        /// begins with no active calls. DialerRequestFlagged is not copied and starts as false. The
        /// Devices owner is shared with the source.
        /// </summary>
        public Device(Device src)
        {
            m_AdminAutoAnswer = src.m_AdminAutoAnswer;
            m_AdminAutoAnswerDelay = src.m_AdminAutoAnswerDelay;
            m_AdminIntegratedSoftphone = src.m_AdminIntegratedSoftphone;
            m_AdminExternal = src.m_AdminExternal;
            m_Allow = src.m_Allow;
            m_AssociationId = src.m_AssociationId;
            m_AssociationIdIsDynamic = src.m_AssociationIdIsDynamic;
            m_AutoAnswer = src.m_AutoAnswer;
            m_Calls = new List<SipCall>();
            m_ChannelId = src.m_ChannelId;
            m_DialerRequest = src.m_DialerRequest;
            m_ExternalLine = src.m_ExternalLine;
            m_ID = src.m_ID;
            m_KeepConnectionOpened = src.m_KeepConnectionOpened;
            m_LastUsage = src.m_LastUsage;
            m_Location = src.m_Location;
            m_RegistrationId = src.m_RegistrationId;
            m_ResourceId = src.m_ResourceId;
            m_StaticAssociationId = src.m_StaticAssociationId;
            m_UserAgent = src.m_UserAgent;
            m_Volatile = src.m_Volatile;
            m_Devices = src.m_Devices;
        }
        public Device(string id, string userAgent, Devices devices)
        {
            m_ID = id;
            m_UserAgent = userAgent;
            m_Devices = devices;
        }
        #endregion
        public bool KeepConnectionOpened
        {
            get 
            {
                return m_KeepConnectionOpened;
            }
            set 
            {
                m_KeepConnectionOpened = value;
            }
        }
        #region public void  AddToCall(SipCall call, string callId)
        /// <summary>
        /// Update device calls collection.
        /// </summary>
        /// <param name="call">the call to add to the device calls collection (if null, the collection will simply be updated).</param>
        /// <remarks>Also update the device calls counter</remarks>
        public void AddToCall(SipCall call, string callId)
        {
            // oldCount and newCount bracket the list changes, and their difference is the delta
            // passed to the outbound channel counter. Example: 3 calls, one of them terminated,
            // plus one new call gives 3 - 3 = 0.
            int oldCount=0;
            int newCount=0;
            int newInbound=0;

            try
            {
                // The old count is taken before the purge, so terminated calls removed here are
                // included in the delta reported below.
                oldCount = m_Calls.Count;
                for (int i = 0; i < m_Calls.Count; i++)
                {
                    // Null entries are dropped so they do not keep inflating the count.
                    // RemoveAt(i--) steps the index back so the element that shifts into slot i is
                    // still checked.
                    if (m_Calls[i] == null)
                    {
                        UACore.Monitoring.Log(String.Format("Possible inbound counter failure due to null call in device {0} calls collection!", this.ID), "Devices");
                        // this possible inbound failure is caused by the SendParams being erased after sent requests 
                        // (if a stream is not kept open)
                        m_Calls.RemoveAt(i--);
                    }
                    else if (m_Calls[i].State == PartyState.Terminated)
                    {
                        // Each terminated inbound call contributes -1. A new inbound call added
                        // below then adds +1 to the inbound delta.
                        if(m_Calls[i].Direction == PartyDirection.In)
                            newInbound--;
                        m_Calls.RemoveAt(i--); // correctly update the counter
                    }
                }

                // A null call only purges null and terminated entries, which lets callers
                // resynchronise the counter without adding anything.
                if (call != null)
                {
                    m_Calls.Add(call);
                    if(call.Direction == PartyDirection.In)
                    {
                        newInbound++;
                    }
                }

                newCount = m_Calls.Count;
            }
            catch { }

            // The line-counter log is written only for external lines with a resource. Dialer
            // devices that are already flagged log only when the count drops.
            if (ResourceId != null && ExternalLine && (!DialerRequest || !DialerRequestFlagged || newCount-oldCount<0))
            {
                UACore.Monitoring.Log(String.Format("{0} {1} ({2} {3})-B", ResourceId, newCount - oldCount, callId, this.ID), "LinesCounter");
            }
            // This always runs, even when the delta is zero.
            m_Devices.ModifyOutboundChannelCounter(this, newCount - oldCount, newInbound);
        }

        #endregion
        #region public void  RemoveCall(SipCall call)
        /// <summary>
        /// Update Device calls collection and device calls counter.
        /// </summary>
        /// <param name="call">the call to remove from the device calls collection.</param>
        public void RemoveCall(SipCall call)
        {
            // The delta stays at 0 when the call is null or was not in the list. The counter
            // update below still runs in that case with zero deltas.
            int decCount = 0;
            int newInbound=0;

            try
            {
                if (call != null)
                {
                    // The direction is read before removal, so only a call actually removed
                    // adjusts the inbound delta.
                    bool direction = call.Direction == PartyDirection.In;
                    if (m_Calls.Remove(call))
                    {
                        decCount = -1;
                        if(direction)
                            newInbound = -1;
                    }
                }
            }
            catch { }
            if (ResourceId != null && ExternalLine && (!DialerRequest || !DialerRequestFlagged || decCount<0))
                UACore.Monitoring.Log(String.Format("{0} {1} ({2} {3})-C", ResourceId, decCount, call == null ? "*" : call.ID, this.ID), "LinesCounter");

            m_Devices.ModifyOutboundChannelCounter(this, decCount,newInbound);
        }

        #endregion
        #region	public SipCall[]	Calls { get; }
        /// <summary>
        /// Returns an array of currently active SIP calls for this device.
        /// </summary>
        public SipCall[] Calls
        {
            // Returns a snapshot copy, so callers can enumerate it while the list is being
            // changed.
            get { return m_Calls.ToArray(); }
        }
        #endregion
        #region	public DeviceProfiles.DeviceCapabilities Capabilities { get; }
        /// <summary>
        /// Gets the Device Capabilities
        /// </summary>
        public DeviceCapabilities Capabilities
        {
            get
            {
                return DeviceSettings.GetDeviceCapabilities(m_UserAgent);
            }
        }
        #endregion
        #region public string SendonlyAddress
        /// <summary>
        /// Gets the default send only address for this device type
        /// </summary>
        public string SendonlyAddress
        {
            get
            {
                return DeviceSettings.GetDeviceSendonlyAddress(m_UserAgent);
            }
        }
        #endregion
        #region public string ID
        /// <summary>
        /// Device unique identifier (actually it will be contact sip uri) used as key in dictionary
        /// </summary>
        public string ID
        {
            get { return m_ID; }
            set { m_ID = value; }
        }
        #endregion
        #region public string UserAgent { get; set; }
        /// <summary>
        /// Gets (or sets) the UserAgent
        /// </summary>
        public string UserAgent
        {
            get { return m_UserAgent; }
            set { m_UserAgent = value; }
        }
        #endregion
        #region public bool	AssociationIdIsDynamic
        /// <summary>
        /// Gets (or sets) if Association is Static or Dynamic
        /// </summary>
        public bool AssociationIdIsDynamic
        {
            get
            {
                return m_AssociationIdIsDynamic;
            }
            // Switching to dynamic saves the current ID as the static one, but only on the first
            // transition. Switching back to static restores that saved ID through the logging
            // setter.
            set
            {
                if (value)
                {
                    if (!m_AssociationIdIsDynamic)
                        m_StaticAssociationId = AssociationId;
                }
                else if (m_AssociationIdIsDynamic)
                {
                    // Restoring happens only when the device was dynamic, so a device that was
                    // never dynamic keeps its current ID.
                    AssociationId = m_StaticAssociationId;
                }

                m_AssociationIdIsDynamic = value;
            }
        }
        #endregion
        #region Association ID
        /// <summary>
        /// Gets (or sets) the Association ID where the device belong in
        /// </summary>
        public string AssociationId
        {
            get { return m_AssociationId; }
            set
            {
                // Both null and the empty string are logged as a removal.
                m_AssociationId = value;
                if (string.IsNullOrEmpty(value))
                {
                    UACore.Monitoring.Log(string.Format("Association removed from device {0}, {1}", m_ID, m_RegistrationId), "Devices");
                }
                else
                {
                    UACore.Monitoring.Log(string.Format("Association {0} added to device {1}, {2}", m_AssociationId, m_ID, m_RegistrationId), "Devices");
                }
            }
        }
        #endregion
        #region public string RegistrationId { get; set; }
        /// <summary>
        /// Device registration id, identify the registration. If a registration already exists for another device using the same registration Id, the old registration is removed.
        /// </summary>
        public string RegistrationId
        {
            get { return m_RegistrationId; }
            set { m_RegistrationId = value; }
        }
        #endregion
        #region public string Allow { get; set; }
        /// <summary>
        /// Gets (or sets) the "Allowed" method list
        /// </summary>
        public string Allow
        {
            get { return m_Allow; }
            set { m_Allow = value; }
        }
        #endregion
        #region public string Location { get; set; }
        /// <summary>
        /// Gets (or sets) the last location for this device
        /// </summary>
        public string Location
        {
            get { return m_Location; }
            set { m_Location = value; }
        }
        #endregion
        #region public string ChannelId { get; set; }
        /// <summary>
        /// Gets (or sets) the channel id
        /// </summary>
        /// <remarks>
        /// Used for agents
        /// </remarks>
        public string ChannelId
        {
            get { return m_ChannelId; }
            set { m_ChannelId = value; }
        }
        #endregion
        #region Public	bool Volatile { get; set; }
        /// <summary>
        /// If true, the device (if not blocked) is volatile and will disappear after the channel is closed
        /// </summary>
        /// <remarks>
        /// Used for agents
        /// </remarks>
        public bool Volatile
        {
            get { return m_Volatile; }
            set { m_Volatile = value; }
        }
        #endregion
        #region public DateTime	LastUsage
        /// <summary>
        /// Last device usage from last received/sent packet
        /// </summary>
        public DateTime LastUsage
        {
            get
            {

                return m_LastUsage;

            }
            set { m_LastUsage = value; }
        }
        #endregion
        #region public bool	ExternalLine
        /// <summary>
        /// True if this device is an external line gateway
        /// </summary>
        public bool ExternalLine
        {
            get
            {
                return m_ExternalLine;
            }
            set
            {
                m_ExternalLine = value;
            }
        }
        #endregion
        #region public bool	DialerRequest
        /// <summary>
        /// True if this device is a device dialer requesting an external line
        /// </summary>
        public bool DialerRequest
        {
            get { return m_DialerRequest; }
            set { m_DialerRequest = value; }
        }
        #endregion
        /// <summary>
        /// Temporay flag that signals terminated calls on a dialer request
        /// </summary>
        public bool DialerRequestFlagged
        {
            get { return m_DialerRequestCounted; }
            set { m_DialerRequestCounted = value; }
        }
        #region public bool	AdminExternal
        /// <summary>
        /// Admin-side true if this device is an external line gateway
        /// </summary>
        public bool AdminExternal
        {
            get
            {
                return m_AdminExternal;
            }
            set
            {
                m_AdminExternal = value;
            }
        }
        #endregion
        #region public string RawAutoAnswer
        /// <summary>
        /// Return the auto answer string, without admin configuration options
        /// </summary>
        public string RawAutoAnswer
        {
            get
            {
                if (UserAgent != null)
                    return DeviceSettings.GetDeviceAutoAnswerString(UserAgent);

                return null;
            }
        }
        #endregion
        #region	public string AutoAnswer
        /// <summary>
        /// Return the auto answer string, only if the integrated softphone is disabled and auto answer is enabled
        /// </summary>
        public string AutoAnswer
        {
            get
            {
                // The admin delay is formatted into the per-UserAgent template. Example: a
                // template with {0} and a delay of 5 gives 5 in place of {0}. The template is
                // therefore expected to contain at most placeholder {0}.
                if (!m_AdminIntegratedSoftphone && m_AdminAutoAnswer && UserAgent != null)
                {
                    string aa = DeviceSettings.GetDeviceAutoAnswerString(UserAgent);
                    if (aa == null)
                        return null;
                    return string.Format(aa, AdminAutoAnswerDelay);
                }
                else
                    return null;
            }
        }
        #endregion
        #region	public bool	AdminIntegratedSoftphone
        /// <summary>
        /// Gets or sets active statuso of the integrated phone 
        /// </summary>
        public bool AdminIntegratedSoftphone
        {
            get { return m_AdminIntegratedSoftphone; }
            set { m_AdminIntegratedSoftphone = value; }
        }
        #endregion
        #region	public bool AdminAutoAnswer
        /// <summary>
        /// Gets or sets the auto answer mode end enabled
        /// </summary>
        public bool AdminAutoAnswer
        {
            get { return m_AdminAutoAnswer; }
            set { m_AdminAutoAnswer = value; }
        }
        #endregion
        #region	public int AdminAutoAnswerDelay
        /// <summary>
        /// Gets or sets the auto answer mode if enabled
        /// </summary>
        public int AdminAutoAnswerDelay
        {
            get { return m_AdminAutoAnswerDelay; }
            set { m_AdminAutoAnswerDelay = value; }
        }
        #endregion
        #region public string ResourceId
        public string ResourceId
        {
            get { return m_ResourceId; }
            set { m_ResourceId = value; }
        }
        #endregion
        #region public PopupCapabilities PopupCapabilities
        /// <summary>
        /// Get the device popup capabilties for the current device UserAgent
        /// </summary>
        public PopupCapabilities PopupCapabilities
        {
            get
            {
                return DeviceSettings.GetDevicePopupCapabilities(UserAgent);
            }
        }
        #endregion
        #region IComparable Membri di

        public int CompareTo(object obj)
        {
            Device dev = obj as Device;
            // Non-Device objects, including null, sort before this instance. A null m_ID throws
            // here.
            if (dev == null)
                return -1;

            return this.m_ID.CompareTo(dev.ID);
        }

        #endregion
    }
} /* ZalriRex.SipServer */
