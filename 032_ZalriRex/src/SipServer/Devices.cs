/*
 * Keeps an in-memory registry of SIP devices and links each device to configured resource
 * settings, which supply location, connection and answer flags. Devices sit in one list plus three
 * dictionaries keyed by device id, association id and registration id, all guarded by one
 * reader-writer lock. Devices are found or created from SIP requests, from resource data or from
 * registrations, and resource change events re-link them. The class also picks a resource for a
 * call by cost: location, configured and dynamic cost in the upper 32 bits, and load or address
 * distance in the lower bits, using per-resource line counters. Failures raise a resource's
 * dynamic cost, and periodic calls reset those costs and purge idle volatile devices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalriRex.ApplicationServer;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer.Diagnostics;
using System.Net;
using System.Threading;
using System.Collections.Concurrent;
namespace ZalriRex.SipServer
{
    /// <summary>
    /// Every public lookup takes the read lock for its dictionary read, while writers either take
    /// the write lock or upgrade from a held read lock through UACore. The phone association list
    /// has its own lock, taken on the list object.
    /// </summary>
    public class Devices
    {
        /// <summary>
        /// Resolved once in the constructor from the domain settings; it supplies location costs to
        /// GetCost and phone lookups to GetPhone.
        /// </summary>
        AdminAccess m_AdminAccess;

        /// <summary>
        /// One lock covers m_Devices and all three index dictionaries, so a device can never be
        /// seen in one index while it is being changed in another by a locked writer.
        /// </summary>
        readonly ReaderWriterLock m_DevicesSyncObject = new ReaderWriterLock();

        /// <summary>
        /// Holds every registered device in insertion order; TraceInfo and MakeClean iterate it by
        /// index under the lock.
        /// </summary>
        readonly List<Device> m_Devices = new List<Device>();
        /// <summary>
        /// Device id to device; AddDevice overwrites on a duplicate id, so the most recently added
        /// device owns the key.
        /// </summary>
        readonly Dictionary<string, Device> m_DeviceIDs = new Dictionary<string, Device>();
        /// <summary>
        /// Association id to device; written by AddDevice and UpdateAssociationIdIndex, cleared by
        /// both CleanAssociation overloads and by RemoveDevice when the entry still points at the
        /// removed device.
        /// </summary>
        readonly Dictionary<string, Device> m_DeviceAssociationIDs = new Dictionary<string, Device>();
        /// <summary>
        /// Registration id to device; UpdateRegistrationId keeps it one-to-one by clearing the
        /// RegistrationId of any device that previously held the key.
        /// </summary>
        readonly Dictionary<string, Device> m_DeviceRegistrationIDs = new Dictionary<string, Device>();

        /// <summary>
        /// Outbound lines in use per resource key, covering both private and dialer calls; a
        /// missing key reads as zero through GetOutboundChannels.
        /// </summary>
        ConcurrentDictionary<string, int> m_OutboundLinesCounter = new ConcurrentDictionary<string, int>();
        /// <summary>
        /// Private (non-dialer) share of the outbound lines per resource key, summed by location in
        /// GetOutboundPrivateLines and GetPrivateLines.
        /// </summary>
        ConcurrentDictionary<string, int> m_OutboundPrivateLinesCounter = new ConcurrentDictionary<string, int>();
        /// <summary>
        /// Dialer share of the outbound lines per resource key, shown in parentheses by
        /// LinesUsageTraceInfo.
        /// </summary>
        ConcurrentDictionary<string, int> m_OutboundDialerLinesCounter = new ConcurrentDictionary<string, int>();
        /// <summary>
        /// Inbound lines in use per resource key, added to outbound counts when checking
        /// MaxChannels and when load balancing includes inbound.
        /// </summary>
        ConcurrentDictionary<string, int> m_InboundLinesCounter = new ConcurrentDictionary<string, int>();

        /// <summary>
        /// Source of all resource settings; its ResourceModified event drives ResourceChanged.
        /// </summary>
        ResourceSettingsContainer m_Resources;

        UACore m_Core;

        /// <summary>
        /// Time of the last purge, used by MakeClean to run at most once per cleanupDelay seconds.
        /// </summary>
        DateTime m_LastCleanUp = DateTime.Now;
        /// <summary>
        /// Time of the last dynamic cost reset, used by ResetDynamicCosts for the same throttling.
        /// </summary>
        DateTime m_LastDynamicCostReset = DateTime.Now;

        /// <summary>
        /// Pending phone-to-association pairs waiting for a device whose registration id matches
        /// the phone address; GetOrCreate(string, ...) consumes an entry when it creates such a
        /// device.
        /// </summary>
        readonly List<PhoneAssociation> m_PhoneAssociations = new List<PhoneAssociation>();
        /// <summary>
        /// Plain pair of a phone and the association id to give a device that registers from that
        /// phone's address.
        /// </summary>
        public class PhoneAssociation
        {
            public string AssociationId;
            public Phone Phone;

            public PhoneAssociation(Phone phone, string associationId)
            {
                Phone = phone;
                AssociationId = associationId;
            }
        }

        /// <summary>
        /// The resource container is created here and ResourceChanged is hooked to it, so any later
        /// resource modification re-links devices to their resource settings.
        /// </summary>
        public Devices(UACore core)
        {
            m_Core = core;
            // set admin access before registering on resource updates
            m_AdminAccess = (((m_Core.Settings as ZalriRex.ApplicationServer.Configuration.BaseInstanceSettings).Domain["AdminAccess"]) as AdminAccess);
            if (m_Resources == null)
            {
                m_Resources = new ResourceSettingsContainer();
                m_Resources.ResourceModified += new ResourceModifiedDelegate(ResourceChanged);
            }
        }

        /// <summary>
        /// Callers must already hold the write lock. The device is appended to the list, and each
        /// non-empty key replaces any existing entry, so a device sharing a key with an older one
        /// takes the key over.
        /// </summary>
        private void AddDevice(Device dev)
        {
            m_Devices.Add(dev);
            if (!string.IsNullOrEmpty(dev.ID))
            {
                if (m_DeviceIDs.ContainsKey(dev.ID)) m_DeviceIDs[dev.ID] = dev; else m_DeviceIDs.Add(dev.ID, dev);
            }
            if (!string.IsNullOrEmpty(dev.AssociationId))
            {
                if (m_DeviceAssociationIDs.ContainsKey(dev.AssociationId)) m_DeviceAssociationIDs[dev.AssociationId] = dev; else m_DeviceAssociationIDs.Add(dev.AssociationId, dev);
            }
            if (!string.IsNullOrEmpty(dev.RegistrationId))
            {
                if (m_DeviceRegistrationIDs.ContainsKey(dev.RegistrationId)) m_DeviceRegistrationIDs[dev.RegistrationId] = dev; else m_DeviceRegistrationIDs.Add(dev.RegistrationId, dev);
            }
        }

        /// <summary>
        /// Callers must hold the write lock. The id entry is removed outright, while the
        /// association and registration entries are removed only if they still map to this device,
        /// so a device that has since taken over one of those keys keeps its entry.
        /// </summary>
        private void RemoveDevice(Device dev)
        {
            m_Devices.Remove(dev);
            if (!string.IsNullOrEmpty(dev.ID))
            {
                m_DeviceIDs.Remove(dev.ID);
            }
            if (!string.IsNullOrEmpty(dev.AssociationId) && m_DeviceAssociationIDs.TryGetValue(dev.AssociationId, out Device assoDev) && assoDev == dev)
            {
                m_DeviceAssociationIDs.Remove(dev.AssociationId);
            }
            if (!string.IsNullOrEmpty(dev.RegistrationId) && m_DeviceRegistrationIDs.TryGetValue(dev.RegistrationId, out Device regDev) && regDev == dev)
            {
                m_DeviceRegistrationIDs.Remove(dev.RegistrationId);
            }
        }

        /// <summary>
        /// Goes through RemoveDevice so the three indexes are cleaned together with the list;
        /// MakeClean relies on this while scanning by index.
        /// </summary>
        private void RemoveDeviceAt(int index)
        {
            RemoveDevice(m_Devices[index]);
        }

        //sipserver11
        public void UpdateDeviceId(string oldId, string newId, SipParty party)
        {
            // Moves a party's current call from the device known as oldId to a copy of that device
            // indexed under newId. The old device stays registered under oldId without the call,
            // and the copy is added to the registry. The conversation and the call are rebound to
            // the copy after the write lock is released.
            bool existingDevice = false;
            UACore.Monitoring.Log(string.Format("Updating device identifier {0} -> {1} for party {2}", oldId, newId, party.DeviceDescription), nameof(Devices));

            try
            {
                // Without a last active call or its conversation nothing is changed and the device
                // counters stay untouched.
                var call = party.LastActive;
                if (call == null)
                {
                    UACore.Monitoring.Log("Cannot update device id due to null sip call", nameof(Devices));
                    return;
                }
                var conversation = call.Conversation;
                if (conversation == null)
                {
                    UACore.Monitoring.Log("Cannot update device id due to null sip conversation", nameof(Devices));
                    return;
                }
                Device newDevice = null;
                UACore.LockWrite(m_DevicesSyncObject, "1F801090-E586-4F3E-A31Z-EABCEF6D4316", "ZalriRex.SipServer.Devices.m_Devices");
                try
                {
                    /* The new line alone will be created. If no at least a new call arrives to clean the ex line, it could be remain forever.
                     * in that case, if we go to dump the devices ids we'll see this device created with the ex line and the new line too.
                     * It's not a problem for the core of the call nor a leak memory as we can clean it if all their identifier are free for new generations.
                     */
                    if (m_DeviceIDs.TryGetValue(oldId, out Device dev))
                    {
                        // The call is detached from the old device before the copy is built, and
                        // the old device keeps its oldId index entry.
                        dev.RemoveCall(call);
                        newDevice = new Device(dev);
                        // The id must be set before AddDevice because AddDevice indexes by the
                        // current ID; any association or registration id the copy holds is
                        // re-pointed to the copy as well.
                        newDevice.ID = newId;
                        AddDevice(newDevice);
                    }
                }
                catch (Exception exc)
                {
                    UACore.Monitoring.Log(exc.ToString(), nameof(Devices));
                }
                finally
                {
                    UACore.UnlockWrite(m_DevicesSyncObject, "1F801090-E586-4F3E-A31Z-EABCEF6D4316");
                }
                /* The premise here is that we can add may calls to a conversation.
                 * Regarding to the response provided to the micro sip client (3rd reinvite flow,fork 181 and both answers),
                 * we're adding the second call while the device is yet off.
                 * We must treat and make a copy of the transactions related to the call and destroy them.
                 * That will be needed to transfer the request that we can receive but may not be able to manage because the call is shutting down.
                 */
                conversation.ChangeDevice(call, newDevice);
                // When oldId was not indexed, newDevice is still null here and the resulting
                // exception lands in the outer catch, so existingDevice stays false.
                newDevice.AddToCall(call, call.ID);
                existingDevice = true;
            }
            catch (Exception exc)
            {
                UACore.Monitoring.Log(exc.ToString(), nameof(Devices));
            }
            // The counters grow only when the whole move completed, matching the one extra Device
            // instance now in the registry.
            if (existingDevice)
            {
                SipServer.DevicesCounter.Increment();
                m_Core.DevicesCounter.Increment();
            }
        }

        /// <summary>
        /// Handles a resource modification. A non-registering resource gets its device, keyed by
        /// the resource Uri, fetched or created. For a registering resource the association id is
        /// moved to the device registered with the resource Uri, unless that device holds a dynamic
        /// association. The matched device then takes the resource's location, connection and admin
        /// answer settings.
        /// </summary>
        private void ResourceChanged(ResourceSettings res)
        {
            Device dev = null;
            if (res != null)
            {
                // Any modification of a resource clears the penalty built up by
                // CurrentResourceFailed.
                res.DynamicCost = 0;
                if (!(res.Register))
                {
                    if (res.Uri != null)
                    {
                        // A null registration id leaves the registration index untouched;
                        // GetOrCreate(string, ...) also runs its own resource matching on the
                        // device.
                        dev = GetOrCreate(res.Uri, null, res.UserAgent, res.ChannelId);
                        dev.Location = res.Location;
                    }
                }
                else
                {
                    dev = GetDeviceFromAssociationId(res.AssociationId);
                    // Example: resource has association "A" and Uri R, while device D holds "A"
                    // statically but is registered as another id. D loses "A" (set to empty), and
                    // the device registered as R, if any, receives "A" and is re-indexed.
                    if (!string.IsNullOrEmpty(res.AssociationId) && dev != null && !(dev.AssociationIdIsDynamic))
                    {
                        if (dev.RegistrationId == null || !(dev.RegistrationId.Equals(res.Uri)))
                        {
                            CleanAssociation(dev);
                            dev = GetDeviceFromRegistrationId(res.Uri);
                            if (dev != null)
                            {
                                dev.AssociationId = res.AssociationId;
                                UpdateAssociationIdIndex(dev);
                            }
                        }
                    }
                    else
                    {
                        // Reached when the association id is empty, when no device holds it, or
                        // when its holder has a dynamic association; the device registered as the
                        // resource Uri takes the id unless its own association is dynamic.
                        dev = GetDeviceFromRegistrationId(res.Uri);
                        if (dev != null && !(dev.AssociationIdIsDynamic))
                        {
                            dev.AssociationId = res.AssociationId;
                            UpdateAssociationIdIndex(dev);
                        }
                    }
                }
                // When no device matched, only the dynamic cost reset above has taken effect.
                if (dev != null)
                {
                    dev.Location = res.Location;
                    dev.KeepConnectionOpened = res.KeepConnectionOpened;
                    dev.AdminAutoAnswer = res.AdminAutoAnswer;
                    dev.AdminAutoAnswerDelay = res.AdminAutoAnswerDelay;
                    dev.AdminIntegratedSoftphone = res.AdminIntegratedSoftphone;
                    dev.AdminExternal = res.AdminExternal;
                }
            }
        }

        /// <summary>
        /// Finds or creates the device for a SIP request. A received request is keyed by its first
        /// Contact URI, and a sent one by its To URI. New devices are volatile and get a location
        /// from the resource patterns, falling back to the From URI for received requests. After
        /// the lock is released, the resource id, user agent and admin flags are filled from
        /// resource settings found by the same key.
        /// </summary>
        public Device GetOrCreate(SipRequest request)
        {
            string deviceIdentifier;
            string resourceIdentifier = null;
            string userAgent = string.Empty;
            string rawFrom = null;
            bool tryGuessLocation = false;
            Device device = null;
            // The user-agent header is optional; when it is absent userAgent stays empty and an
            // existing device's value is kept.
            IHttpHeader hdr = request.SipHeaders.Others["user-agent"];
            if (hdr != null) userAgent = hdr.Value;

            if (request.IsReceived)
            {
                // A received request must carry at least one Contact header, and only the first is
                // used as the device key; From is kept for location fallback.
                deviceIdentifier = request.SipHeaders.Contact[0].Uri.CanonicalForm;
                rawFrom = request.SipHeaders.From.Uri.CanonicalForm;
            }
            else
            {
                deviceIdentifier = request.SipHeaders.To.Uri.CanonicalForm;
                // The To user part is used below as a device id lookup to borrow settings from a
                // configured device.
                resourceIdentifier = request.SipHeaders.To.Uri.User;
            }

            bool deviceJustCreated = false;
            UACore.LockRead(m_DevicesSyncObject, "1F801090-E586-4F3E-A313-EABCEF6D4316", "ZalriRex.SipServer.Devices.m_Devices");
            try
            {
                m_DeviceIDs.TryGetValue(deviceIdentifier, out Device dev);
                device = dev;
                if (device == null)
                {
                    // Volatile marks a device created from traffic alone; MakeClean only ever
                    // purges volatile devices.
                    device = new Device(deviceIdentifier, userAgent, this);
                    device.Volatile = true;
                    device.Location = m_Resources.GetMatchingLocation(deviceIdentifier);
                    if (device.Location == null && request.IsReceived)
                    {
                        device.Location = m_Resources.GetMatchingLocation(rawFrom);
                        UACore.Monitoring.Log(string.Format("Location guessing: falback using from header ({0}) resulted in {1}", rawFrom, device.Location), nameof(Devices));
                        // When the From URI gave a location, the resource lookups after the lock
                        // also key by From instead of by the Contact URI.
                        if (!string.IsNullOrEmpty(device.Location)) tryGuessLocation = true;
                    }
                    // The device is added while the read lock is held by upgrading through UACore;
                    // the matching UnlockUpgradedWrite ends the upgrade before finally releases
                    // the read lock.
                    UACore.LockUpgradeToWrite(m_DevicesSyncObject, "14D200CD-9CA0-4560-816B-684347A27E37", "ZalriRex.SipServer.Devices.m_Devices");
                    AddDevice(device);
                    deviceJustCreated = true;
                    UACore.UnlockUpgradedWrite("14D200CD-9CA0-4560-816B-684347A27E37");
                }
                else
                {
                    // An existing device's user agent is only filled in when missing and is never
                    // overwritten from the request.
                    if (string.IsNullOrEmpty(device.UserAgent) && !string.IsNullOrEmpty(userAgent)) device.UserAgent = userAgent;
                    // if user-agent is not provided by the device when registering and by the existing resource it will never get the user agent send by register
                    if (string.IsNullOrEmpty(device.UserAgent)) device.UserAgent = "Belnolia";
                }

                // Example: a sent request to user "1234" creates volatile device for the To URI;
                // if a non-volatile device with id "1234" exists, its KeepConnectionOpened and,
                // when missing, its user agent are copied.
                if (!string.IsNullOrEmpty(resourceIdentifier) && device != null && device.Volatile)
                {
                    Device dev2;
                    m_DeviceIDs.TryGetValue(resourceIdentifier, out dev2);
                    if (dev2 != null)
                    {
                        if (!dev2.Volatile)
                        {
                            device.KeepConnectionOpened = dev2.KeepConnectionOpened;
                            if (string.IsNullOrEmpty(device.UserAgent)) device.UserAgent = dev2.UserAgent;
                        }
                    }
                }
                // Refreshing LastUsage on each lookup keeps MakeClean from purging a device that
                // is still receiving traffic.
                if (device != null) device.LastUsage = DateTime.Now;
            }
            finally
            {
                UACore.UnlockRead(m_DevicesSyncObject, "1F801090-E586-4F3E-A313-EABCEF6D4316");
            }

            // Counters are incremented outside the lock and only for a device created in this
            // call.
            if (deviceJustCreated)
            {
                SipServer.DevicesCounter.Increment();
                m_Core.DevicesCounter.Increment();
            }
            // The first lookup (false) sets ResourceId and may fill the user agent; the second
            // (true) picks the key for the admin flags, falling back to ResourceId. Each property
            // read sits in its own try, so a missing settings entry leaves that flag unchanged.
            if (tryGuessLocation)
            {
                string key = m_Resources.GetResourceSettingsByDeviceId(rawFrom, false);

                if (!string.IsNullOrEmpty(key))
                {
                    device.ResourceId = key;
                    if (string.IsNullOrEmpty(device.UserAgent))
                    {
                        try { device.UserAgent = m_Resources.GetResourceSettingsByKey(key).UserAgent; } catch { }
                    }
                }
                key = m_Resources.GetResourceSettingsByDeviceId(rawFrom, true);
                if (string.IsNullOrEmpty(key)) key = device.ResourceId;
                if (!string.IsNullOrEmpty(key))
                {
                    try { device.AdminExternal = m_Resources.GetResourceSettingsByKey(key).AdminExternal; } catch { }
                    try { device.AdminAutoAnswer = m_Resources.GetResourceSettingsByKey(key).AdminAutoAnswer; } catch { }
                    try { device.AdminAutoAnswerDelay = m_Resources.GetResourceSettingsByKey(key).AdminAutoAnswerDelay; } catch { }
                    try { device.AdminIntegratedSoftphone = m_Resources.GetResourceSettingsByKey(key).AdminIntegratedSoftphone; } catch { }
                }
            }
            else
            {
                // Same two-step lookup as the From branch, keyed by the device identifier instead.
                string key = m_Resources.GetResourceSettingsByDeviceId(deviceIdentifier, false);

                if (!string.IsNullOrEmpty(key))
                {
                    device.ResourceId = key;
                    if (string.IsNullOrEmpty(device.UserAgent))
                    {
                        try { device.UserAgent = m_Resources.GetResourceSettingsByKey(key).UserAgent; } catch { }
                    }
                }
                key = m_Resources.GetResourceSettingsByDeviceId(deviceIdentifier, true);
                if (string.IsNullOrEmpty(key)) key = device.ResourceId;
                if (!string.IsNullOrEmpty(key))
                {
                    try { device.AdminExternal = m_Resources.GetResourceSettingsByKey(key).AdminExternal; } catch { }
                    try { device.AdminAutoAnswer = m_Resources.GetResourceSettingsByKey(key).AdminAutoAnswer; } catch { }
                    try { device.AdminAutoAnswerDelay = m_Resources.GetResourceSettingsByKey(key).AdminAutoAnswerDelay; } catch { }
                    try { device.AdminIntegratedSoftphone = m_Resources.GetResourceSettingsByKey(key).AdminIntegratedSoftphone; } catch { }
                }
            }
            return device;
        }

        /// <summary>
        /// Finds or creates a non-volatile device for a configured or registering endpoint,
        /// returning null for a null id. After indexing the registration id, the first matching
        /// resource gives the device its association, location, resource id and admin flags.
        /// Registering resources match on registration id and others on device id. A newly created
        /// device may then take a pending phone association whose phone address matches its
        /// registration id.
        /// </summary>
        public Device GetOrCreate(string deviceId, string registrationId, string userAgent, string channelId)
        {
            if (deviceId == null) return null;

            bool deviceJustCreated = false;
            Device device = null;
            // Set together with deviceJustCreated; it drives the device counters after the lock is
            // released.
            bool justCreatedRealDevice = false;
            UACore.LockRead(m_DevicesSyncObject, "68C427D4-E498-4B2E-81CC-D075A3EAB72E", "ZalriRex.SipServer.Devices.m_Devices");
            try
            {
                m_DeviceIDs.TryGetValue(deviceId, out Device dev);
                device = dev;
                if (device == null)
                {
                    device = new Device(deviceId, userAgent, this);
                    device.Volatile = false;
                    device.ChannelId = channelId;
                    UACore.LockUpgradeToWrite(m_DevicesSyncObject, "3EC63985-E13E-4D0E-91DC-9C6FDA9B2A75", "ZalriRex.SipServer.Devices.m_Devices");
                    AddDevice(device);
                    deviceJustCreated = true;
                    justCreatedRealDevice = true;
                    UACore.UnlockUpgradedWrite("3EC63985-E13E-4D0E-91DC-9C6FDA9B2A75");
                }
                else
                {
                    device.ChannelId = channelId;
                    // Unlike the request-based overload, a non-empty user agent here replaces a
                    // different existing value.
                    if (!string.IsNullOrEmpty(userAgent) && !userAgent.Equals(device.UserAgent)) device.UserAgent = userAgent;
                }
                if (device != null) device.LastUsage = DateTime.Now;
            }
            finally
            {
                UACore.UnlockRead(m_DevicesSyncObject, "68C427D4-E498-4B2E-81CC-D075A3EAB72E");
            }

            if (justCreatedRealDevice)
            {
                SipServer.DevicesCounter.Increment();
                m_Core.DevicesCounter.Increment();
            }

            if (device != null)
            {
                // The registration id must be indexed first because registering resources are
                // matched against device.RegistrationId; an empty registrationId keeps the
                // previous one.
                UpdateRegistrationId(device, registrationId);
                ResourceSettings[] resources = m_Resources.GetResourcesSettings();
                for (int i = 0; i < resources.Length; i++)
                {
                    if (resources[i].Register)
                    {
                        // Example: a resource Uri of "sip:alice@host" also matches a
                        // RegistrationId of "sip:alice@host:5060", the same URI with the default
                        // port appended.
                        if (resources[i].Uri.Equals(device.RegistrationId) || (resources[i].Uri.StartsWith("sip:") && (resources[i].Uri + ":5060").Equals(device.RegistrationId)))
                        {
                            if (!device.AssociationIdIsDynamic)
                            {
                                // The association id is first stripped from whichever device holds
                                // it, so after this step only this device maps to it.
                                CleanAssociation(resources[i].AssociationId);
                                device.AssociationId = resources[i].AssociationId;
                                UpdateAssociationIdIndex(device);
                            }
                            device.KeepConnectionOpened = resources[i].KeepConnectionOpened;
                            device.Location = resources[i].Location;
                            device.ResourceId = resources[i].Key;
                            device.AdminExternal = resources[i].AdminExternal;
                            device.AdminAutoAnswer = resources[i].AdminAutoAnswer;
                            device.AdminAutoAnswerDelay = resources[i].AdminAutoAnswerDelay;
                            device.AdminIntegratedSoftphone = resources[i].AdminIntegratedSoftphone;
                            // The first matching resource in GetResourcesSettings order wins;
                            // later matches are not considered.
                            break;
                        }
                    }
                    else
                    {
                        if (resources[i].Uri != null && resources[i].Uri.Equals(device.ID))
                        {
                            if (!device.AssociationIdIsDynamic)
                            {
                                CleanAssociation(resources[i].AssociationId);
                                device.AssociationId = resources[i].AssociationId;
                                UpdateAssociationIdIndex(device);
                            }
                            device.KeepConnectionOpened = resources[i].KeepConnectionOpened;
                            device.Location = resources[i].Location;
                            device.ResourceId = resources[i].Key;
                            device.AdminExternal = resources[i].AdminExternal;
                            device.AdminAutoAnswer = resources[i].AdminAutoAnswer;
                            device.AdminAutoAnswerDelay = resources[i].AdminAutoAnswerDelay;
                            device.AdminIntegratedSoftphone = resources[i].AdminIntegratedSoftphone;
                            break;
                        }
                    }
                }
                // Location fallbacks run in order: the matched resource, then the resource
                // location patterns, then GuessLocation by nearest URI value.
                if (string.IsNullOrEmpty(device.Location))
                {
                    device.Location = m_Resources.GetMatchingLocation(deviceId);
                    if (string.IsNullOrEmpty(device.Location))
                    {
                        device.Location = GuessLocation(deviceId);
                    }
                }
            }

            //voir avec les SIP Phones
            if ((device != null) && deviceJustCreated)
            {
                // Pending phone associations are only consulted for a device created in this call.
                UACore.Lock(m_PhoneAssociations, "9E923EF3-6369-4C9E-B98D-DAC36A8C767D", "ZalriRex.SipServer.Devices.m_PhoneAssociations");
                try
                {
                    for (int i = 0; i < m_PhoneAssociations.Count; i++)
                    {
                        PhoneAssociation phone = m_PhoneAssociations[i];
                        if (phone != null)
                        {
                            // A phone matches when it registers and its address equals the device
                            // registration id, either as stored or after canonicalizing both.
                            if (phone.Phone.Register && phone.Phone.Address != null && (phone.Phone.Address.Equals(device.RegistrationId) || UACore.InternalGetCanonicalSipUri(phone.Phone.Address).Equals(UACore.InternalGetCanonicalSipUri(device.RegistrationId))))
                            {
                                // The dynamic flag makes resource matching leave this association
                                // alone later, as checked in this method and in ResourceChanged.
                                device.AssociationIdIsDynamic = true;
                                device.AssociationId = phone.AssociationId;
                                UpdateAssociationIdIndex(device);
                                device.Location = phone.Phone.ComputedLocationId;
                                device.KeepConnectionOpened = phone.Phone.KeepConnected;
                                if (!phone.Phone.Register && !string.IsNullOrEmpty(phone.Phone.UserAgent) && string.IsNullOrEmpty(device.UserAgent)) device.UserAgent = phone.Phone.UserAgent;
                                // The entry is consumed, so each pending association is applied to
                                // one device only, and the scan stops.
                                m_PhoneAssociations.RemoveAt(i);
                                break;
                            }
                        }
                    }
                }
                finally
                {
                    UACore.Unlock(m_PhoneAssociations, "9E923EF3-6369-4C9E-B98D-DAC36A8C767D");
                }
            }
            return device;
        }

        /// <summary>
        /// Returns null for a null id or an unknown association id.
        /// </summary>
        public Device GetDeviceFromAssociationId(string associationId)
        {
            if (associationId == null) return null;
            UACore.LockRead(m_DevicesSyncObject, "EC8045C9-4C21-479C-92AD-8CAD29E9D21D", "ZalriRex.SipServer.Devices.m_Devices");
            try
            {
                Device result;
                m_DeviceAssociationIDs.TryGetValue(associationId, out result);
                return result;
            }
            finally
            {
                UACore.UnlockRead(m_DevicesSyncObject, "EC8045C9-4C21-479C-92AD-8CAD29E9D21D");
            }
        }

        /// <summary>
        /// Returns null for a null id or an unknown registration id.
        /// </summary>
        public Device GetDeviceFromRegistrationId(string registrationId)
        {
            if (registrationId == null) return null;
            UACore.LockRead(m_DevicesSyncObject, "96609692-4ADF-4062-90AD-5DA301B36552", "ZalriRex.SipServer.Devices.m_Devices");
            try
            {
                Device result;
                m_DeviceRegistrationIDs.TryGetValue(registrationId, out result);
                return result;
            }
            finally
            {
                UACore.UnlockRead(m_DevicesSyncObject, "96609692-4ADF-4062-90AD-5DA301B36552");
            }
        }

        /// <summary>
        /// Finds the device registered as registrationId, refreshes its user agent, and re-indexes
        /// it under deviceId when its id changed. An unknown registration id changes nothing.
        /// </summary>
        public void UpdateDeviceFromRegistration(string registrationId, string deviceId, string userAgent)
        {
            if (registrationId == null) return;
            UACore.LockRead(m_DevicesSyncObject, "7D779FF0-89F6-41AD-9BA5-8BE53E78F96E", "ZalriRex.SipServer.Devices.m_Devices");
            try
            {
                Device dev;
                m_DeviceRegistrationIDs.TryGetValue(registrationId, out dev);
                if (dev != null)
                {
                    UACore.LockUpgradeToWrite(m_DevicesSyncObject, "35EFD44F-A667-43A0-91E8-E8BE387D4201", "ZalriRex.SipServer.Devices.m_Devices");
                    if (!string.IsNullOrEmpty(userAgent) && !userAgent.Equals(dev.UserAgent)) dev.UserAgent = userAgent;
                    // When the id already matches, no re-indexing is needed.
                    if (dev.ID.Equals(deviceId)) return;
                    // Removal must precede the id change so the old id's index entry is dropped;
                    // AddDevice then indexes the device under the new id.
                    RemoveDevice(dev);
                    dev.ID = deviceId;
                    AddDevice(dev);
                    UACore.UnlockUpgradedWrite("35EFD44F-A667-43A0-91E8-E8BE387D4201");
                }
            }
            finally
            {
                UACore.UnlockRead(m_DevicesSyncObject, "7D779FF0-89F6-41AD-9BA5-8BE53E78F96E");
            }
        }

        /// <summary>
        /// Returns null for a null id or an unknown device id.
        /// </summary>
        public Device GetDeviceById(string id)
        {
            if (id == null) return null;
            UACore.LockRead(m_DevicesSyncObject, "D4905B05-5B4C-40E4-BC8F-C5F1E4311ADB", "ZalriRex.SipServer.Devices.m_Devices");
            try
            {
                Device result;
                m_DeviceIDs.TryGetValue(id, out result);
                return result;
            }
            finally
            {
                UACore.UnlockRead(m_DevicesSyncObject, "D4905B05-5B4C-40E4-BC8F-C5F1E4311ADB");
            }
        }

        /// <summary>
        /// Detaches an association id from whichever device currently holds it, setting that
        /// device's AssociationId to null; an empty id does nothing.
        /// </summary>
        private void CleanAssociation(string associationId)
        {
            if (String.IsNullOrEmpty(associationId)) return;
            UACore.LockRead(m_DevicesSyncObject, "28527095-9549-4368-9B5F-05E0C9E36F8F", "ZalriRex.SipServer.Devices.m_Devices");
            try
            {
                Device result;
                m_DeviceAssociationIDs.TryGetValue(associationId, out result);
                if (result != null)
                {
                    UACore.LockUpgradeToWrite(m_DevicesSyncObject, "3EF725C2-BBFC-47AC-A53B-4AB3EF984477", "ZalriRex.SipServer.Devices.m_Devices");
                    m_DeviceAssociationIDs.Remove(associationId);
                    result.AssociationId = null;
                    UACore.UnlockUpgradedWrite("3EF725C2-BBFC-47AC-A53B-4AB3EF984477");
                }
            }
            finally
            {
                UACore.UnlockRead(m_DevicesSyncObject, "28527095-9549-4368-9B5F-05E0C9E36F8F");
            }
        }

        /// <summary>
        /// Detaches a registration id from its device: the index entry is removed under the
        /// upgraded lock, then the device's RegistrationId is cleared while the read lock is still
        /// held.
        /// </summary>
        private void CleanRegistrationId(string registrationId)
        {
            if (String.IsNullOrEmpty(registrationId)) return;
            UACore.LockRead(m_DevicesSyncObject, "FB9B3EF4-5200-4016-96E7-373449A13E8E", "ZalriRex.SipServer.Devices.m_Devices");
            try
            {
                Device result;
                m_DeviceRegistrationIDs.TryGetValue(registrationId, out result);
                if (result != null)
                {
                    UACore.LockUpgradeToWrite(m_DevicesSyncObject, "498DA4F2-4F2F-4155-B096-B10E4E860475", "ZalriRex.SipServer.Devices.m_Devices");
                    m_DeviceRegistrationIDs.Remove(registrationId);
                    UACore.UnlockUpgradedWrite("498DA4F2-4F2F-4155-B096-B10E4E860475");
                    result.RegistrationId = null;
                }
            }
            finally
            {
                UACore.UnlockRead(m_DevicesSyncObject, "FB9B3EF4-5200-4016-96E7-373449A13E8E");
            }
        }

        /// <summary>
        /// Keeps the registration index one-to-one. The device's own old entry is dropped if it
        /// still owns it, and any other device holding the new id loses its RegistrationId.
        /// Example: D1 holds R and D2 is updated to R, so D1.RegistrationId becomes null and R maps
        /// to D2.
        /// </summary>
        private void UpdateRegistrationId(Device dev, string newRegistrationId)
        {
            if (string.IsNullOrEmpty(newRegistrationId)) return;
            UACore.LockWrite(m_DevicesSyncObject, "A6493A79-FFCC-4EF6-B3FC-03C116DBBBDB", "ZalriRex.SipServer.Devices.m_Devices");
            try
            {
                Device result;
                if (!string.IsNullOrEmpty(dev.RegistrationId) && m_DeviceRegistrationIDs.TryGetValue(dev.RegistrationId, out Device previous) && previous == dev) m_DeviceRegistrationIDs.Remove(dev.RegistrationId);
                m_DeviceRegistrationIDs.TryGetValue(newRegistrationId, out result);
                if (result != null)
                {
                    m_DeviceRegistrationIDs.Remove(newRegistrationId);
                    result.RegistrationId = null;
                }
                // Add cannot hit a duplicate key here, because any existing entry for the new id
                // was removed just above.
                m_DeviceRegistrationIDs.Add(newRegistrationId, dev);
                dev.RegistrationId = newRegistrationId;
            }
            finally
            {
                UACore.UnlockWrite(m_DevicesSyncObject, "A6493A79-FFCC-4EF6-B3FC-03C116DBBBDB");
            }
        }

        /// <summary>
        /// Points the association index at dev, replacing any earlier holder's entry; the earlier
        /// device's own AssociationId field is not cleared.
        /// </summary>
        public void UpdateAssociationIdIndex(Device dev)
        {
            if (string.IsNullOrEmpty(dev.AssociationId)) return;
            UACore.LockWrite(m_DevicesSyncObject, "33C0E962-1D64-4617-A7BA-141327760F5A", "ZalriRex.SipServer.Devices.m_Devices");
            try
            {
                if (m_DeviceAssociationIDs.ContainsKey(dev.AssociationId)) m_DeviceAssociationIDs[dev.AssociationId] = dev; else m_DeviceAssociationIDs.Add(dev.AssociationId, dev);
            }
            finally
            {
                UACore.UnlockWrite(m_DevicesSyncObject, "33C0E962-1D64-4617-A7BA-141327760F5A");
            }
        }

        /// <summary>
        /// Removes the index entry for dev's association id whichever device it maps to, and sets
        /// dev's id to an empty string rather than null.
        /// </summary>
        public void CleanAssociation(Device dev)
        {
            if (string.IsNullOrEmpty(dev.AssociationId)) return;
            UACore.LockWrite(m_DevicesSyncObject, "33C0E962-1D64-4617-A7BA-141327760F5A", "ZalriRex.SipServer.Devices.m_Devices");
            try
            {
                m_DeviceAssociationIDs.Remove(dev.AssociationId);
                dev.AssociationId = string.Empty;
            }
            finally
            {
                UACore.UnlockWrite(m_DevicesSyncObject, "33C0E962-1D64-4617-A7BA-141327760F5A");
            }
        }

        /// <summary>
        /// host is expected as "host:port". A role URI without a port gets 5061 when secure and
        /// 5060 otherwise, so a role URI with a secure scheme and no port matches only host
        /// ":5061".
        /// </summary>
        public bool IsResource(string host)
        {
            ResourceSettings[] res = m_Resources.GetResourcesSettings();
            for (int i = 0; i < res.Length; i++)
            {
                for (int j = 0; j < res[i].Roles.Length; j++)
                {
                    SipURI uri = new SipURI(res[i].Roles[j].Uri);
                    string hostport = string.Format("{0}:{1}", uri.Host, uri.Port > 0 ? uri.Port : uri.Secure ? 5061 : 5060);
                    if (hostport.Equals(host)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gateway choice with no destination, so only location cost, configured cost, dynamic cost
        /// and load or capacity decide.
        /// </summary>
        public string GetOutboundGatewayUri(string location, string carrier, out string resourceId)
        {
            return GetOutboundGatewayUri(location, (SipURI)null, carrier, out resourceId);
        }

        /// <summary>
        /// Picks the enabled outbound gateway handling the carrier with the lowest cost. The upper
        /// 32 bits hold the truncated sum of location cost, role cost and dynamic cost, and the
        /// lower bits hold a load score or a distance to the destination. A negative location cost
        /// excludes the resource. Any exception is logged and the best result found so far is
        /// returned.
        /// </summary>
        private string GetOutboundGatewayUri(string location, SipURI destination, string carrier, out string resourceId)
        {
            ulong min = ulong.MaxValue;
            ulong cost;
            string result = null;
            bool resultIsInSameLocation = false;
            float locationCost = 0;
            resourceId = null;

            try
            {
                ResourceSettings[] res = m_Resources.GetResourcesSettings();

                for (int i = 0; i < res.Length; i++)
                {
                    bool notMaxChannels = false;
                    ResourceSettings p = res[i];

                    if (p.Enabled && p.HandlesCarrier(carrier))
                    {
                        ResourceSettings.ResourceRoleCfg r = p.GetResourceRole(ResourceRole.OutboundGateway);
                        if (r != null)
                        {
                            // A zero UriValue means not yet computed; the parsed value is cached
                            // on the role settings for later calls.
                            if (r.UriValue == 0)
                            {
                                SipURI sipUri = new SipURI(r.Uri);
                                r.UriValue = sipUri.Value;
                            }
                            locationCost = GetCost(location, p.Location);
                            if (locationCost >= 0)
                            {
                                cost = 0;
                                // Example: location cost 1.5, role cost 2 and dynamic cost 3 sum
                                // to 6.5, truncate to 6, and shift to 6 << 32 = 25769803776, so
                                // any static cost difference outweighs the lower-bit terms.
                                cost = (ulong)(locationCost + r.Cost + p.DynamicCost);
                                cost <<= 32;

                                // Load score is current lines × 100000 / maximum, integer
                                // division; 100000 means full. Example: 30 lines against
                                // MaxOutChannels 60 adds 50000. Without any configured maximum the
                                // divisor 9999 is used.
                                if (m_Core.Settings.ResourcesLoadBalanced)
                                {
                                    //calcul du score d'occupation par poids (+ de 100000 = occuppé, en cours/max)
                                    int ChannelNbr = GetOutboundChannels(p.Key); //sortant
                                    int InChannelNbr = GetInChannels(p.Key);    //entrant pour gérer lignes communes
                                    int CurrChannelNbr = m_Core.Settings.ResourcesLoadBalancingIncludeInbound ? InChannelNbr + ChannelNbr : ChannelNbr;

                                    if (p.MaxChannels > 0)
                                    {
                                        // Select the gateway on a ressource occupied on a weighting between entering and exiting lines
                                        if (p.MaxOutChannels > 0) cost += (ulong)((CurrChannelNbr * 100000) / p.MaxOutChannels);
                                        else cost += (ulong)((CurrChannelNbr * 100000) / p.MaxChannels);
                                    }
                                    else
                                    {
                                        // Select the gateway on a ressource occupied on unknown number of lines
                                        if (p.MaxOutChannels > 0) cost += (ulong)((CurrChannelNbr * 100000) / p.MaxOutChannels);
                                        else cost += (ulong)((CurrChannelNbr * 100000) / 9999);
                                    }

                                    // A negative maximum means unlimited. Otherwise the gateway
                                    // counts as full once outbound lines reach MaxOutChannels or
                                    // the counted lines reach MaxChannels.
                                    if ((ChannelNbr >= p.MaxOutChannels && p.MaxOutChannels >= 0) ||                        //gateways
                                        (CurrChannelNbr >= p.MaxChannels && p.MaxChannels >= 0)) //controle les lignes commune entre les lignes entrantes et sortantes
                                        notMaxChannels = true;
                                }
                                else
                                {
                                    // Without load balancing the lower bits hold the distance
                                    // between destination and role URI values, and capacity is
                                    // checked against both maxima.
                                    if (destination != null)
                                    {
                                        cost += (ulong)(Math.Abs(destination.Value - r.UriValue));

                                        // The -1 sentinel lets the MaxChannels check reuse the
                                        // outbound count read for MaxOutChannels instead of
                                        // reading it twice.
                                        int current = -1;
                                        if (p.MaxOutChannels >= 0)
                                        {
                                            current = GetOutboundChannels(p.Key);
                                            if (current >= p.MaxOutChannels)
                                                notMaxChannels = true;
                                        }

                                        if (p.MaxChannels >= 0)
                                        {
                                            if (current == -1) current = GetOutboundChannels(p.Key);
                                            int incomingLines = GetInChannels(p.Key);
                                            if (current + incomingLines >= p.MaxChannels)
                                                notMaxChannels = true;
                                        }
                                    }
                                    else
                                    {
                                        int current = -1;
                                        if (p.MaxOutChannels >= 0)
                                        {
                                            current = GetOutboundChannels(p.Key);
                                            if (current >= p.MaxOutChannels)
                                                notMaxChannels = true;
                                        }

                                        if (p.MaxChannels >= 0)
                                        {
                                            if (current == -1) current = GetOutboundChannels(p.Key);
                                            int incomingLines = GetInChannels(p.Key);
                                            if (current + incomingLines >= p.MaxChannels)
                                                notMaxChannels = true;
                                        }
                                    }
                                }

                                // A strictly lower cost wins. On a tie, a resource in the caller's
                                // location replaces one elsewhere, but never another same-location
                                // result. Full resources are skipped unless DoNotCheckMaxChannels
                                // is set.
                                if ((cost < min || (cost == min && location == p.Location && !resultIsInSameLocation)) && (m_Core.Settings.DoNotCheckMaxChannels || !notMaxChannels))
                                {
                                    result = r.Uri;
                                    resourceId = p.Key;
                                    min = cost;
                                    resultIsInSameLocation = (location == p.Location);
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception exc)
            {
                UACore.Monitoring.Log(exc.ToString());
            }

            return result;
        }

        private string GetOutboundGatewayUri(string location, IPEndPoint destination, string carrier, out string resourceId)
        {
            ulong min = ulong.MaxValue;
            ulong cost;
            string result = null;
            bool resultIsInSameLocation = false;
            float locationCost;

            resourceId = null;

            long ipValue = 0;
            if (destination != null)
            {
                IPAddress address = destination.Address;
                // An unset or None address leaves ipValue at zero, which disables the distance
                // term below.
                if (address != null && address != IPAddress.None)
                {
                    byte[] bytes = address.GetAddressBytes();
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        ipValue <<= 8;
                        ipValue += bytes[i];
                    }
                }
            }
            ResourceSettings[] resources = m_Resources.GetResourcesSettings();
            for (int i = 0; i < resources.Length; i++)
            {
                bool notMaxChannels = false;
                ResourceSettings p = resources[i];

                if (p.Enabled && p.HandlesCarrier(carrier))
                {

                    ResourceSettings.ResourceRoleCfg r = p.GetResourceRole(ResourceRole.OutboundGateway);
                    if (r != null)
                    {
                        if (p.UriValue == 0)
                        {
                            SipURI sipUri = new SipURI(p.Uri);
                            p.UriValue = sipUri.Value;
                        }
                        locationCost = GetCost(location, p.Location);
                        if (locationCost >= 0)
                        {
                            cost = 0;

                            if (!m_Core.Settings.StickyResources)
                            {
                                cost = (ulong)(locationCost + r.Cost + p.DynamicCost);
                                cost <<= 32;
                            }


                            if (m_Core.Settings.ResourcesLoadBalanced && !m_Core.Settings.StickyResources)
                            {
                                //calcul du score d'occupation par poids (+ de 100000 = occuppé, en cours/max)
                                int ChannelNbr = GetOutboundChannels(p.Key); //sortant
                                int InChannelNbr = GetInChannels(p.Key);    //entrant pour gérer lignes communes
                                int CurrChannelNbr = m_Core.Settings.ResourcesLoadBalancingIncludeInbound ? InChannelNbr + ChannelNbr : ChannelNbr;

                                if (p.MaxChannels > 0)
                                {
                                    // Select the gateway on a ressource occupied on a weighting between entering and exiting lines 
                                    if (p.MaxOutChannels > 0) cost += (ulong)((CurrChannelNbr * 100000) / p.MaxOutChannels);
                                    else cost += (ulong)((CurrChannelNbr * 100000) / p.MaxChannels);
                                }
                                else
                                {
                                    // Select the gateway on a ressource occupied on unknown number of lines
                                    if (p.MaxOutChannels > 0) cost += (ulong)((CurrChannelNbr * 100000) / p.MaxOutChannels);
                                    else cost += (ulong)((CurrChannelNbr * 100000) / 9999);
                                }

                                if ((ChannelNbr >= p.MaxOutChannels && p.MaxOutChannels >= 0) ||                        //gateways
                                       (CurrChannelNbr >= p.MaxChannels && p.MaxChannels >= 0)) //controle les lignes commune entre les lignes entrantes et sortantes
                                    notMaxChannels = true;
                            }
                            else
                            {
                                if (ipValue != 0)
                                {
                                    cost += (ulong)(Math.Abs(ipValue - p.UriValue));
                                }

                                int current = -1;
                                if (p.MaxOutChannels >= 0)
                                {
                                    current = GetOutboundChannels(p.Key);
                                    if (current >= p.MaxOutChannels)
                                        notMaxChannels = true;
                                }

                                if (p.MaxChannels >= 0)
                                {
                                    if (current == -1) current = GetOutboundChannels(p.Key);
                                    int incomingLines = GetInChannels(p.Key);
                                    if (current + incomingLines >= p.MaxChannels)
                                        notMaxChannels = true;
                                }
                            }


                            if ((cost < min || (cost == min && location == p.Location && !resultIsInSameLocation)) && (m_Core.Settings.DoNotCheckMaxChannels || !notMaxChannels))
                            {
                                result = r.Uri;
                                resourceId = p.Key;
                                min = cost;
                                resultIsInSameLocation = (location == p.Location);
                            }
                        }
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Uses the first party's SIP call. The remote endpoint of its last INVITE and its device
        /// location drive the choice. Any missing piece or exception falls back to selection with
        /// an empty location and no destination.
        /// </summary>
        public string GetOutboundGatewayUri(ICtiConversation conversation, string carrier, out string resourceId)
        {
            try
            {
                SipConversation sipconv = conversation as SipConversation;
                if (sipconv != null)
                {
                    if (sipconv.Parties.Length > 0)
                    {
                        SipParty party = sipconv.Parties[0] as SipParty;
                        if (party != null)
                        {
                            SipCall call = sipconv.GetSipCall(party);
                            if (call != null)
                            {
                                IPEndPoint remote = call.LastInvite.ClientChannel.ClientEndPoint as IPEndPoint;
                                if (remote != null)
                                    return GetOutboundGatewayUri(call.Device.Location, remote, carrier, out resourceId);
                            }
                        }
                    }
                }
            }
            catch (System.Exception exc)
            {
                UACore.Monitoring.Log(exc.ToString(), "GetResourceUri");
            }
            return GetOutboundGatewayUri(String.Empty, carrier, out resourceId);
        }

        /// <summary>
        /// Role-based choice with no destination.
        /// </summary>
        public string GetResourceUri(ResourceRole role, string location)
        {
            return GetResourceUri(role, location, (SipURI)null);
        }

        /// <summary>
        /// Picks the enabled resource with the given role at the lowest cost. The Recorder role and
        /// StickyResources skip the static cost part, so only destination distance orders
        /// candidates. No capacity check applies in this selection, and ties prefer the caller's
        /// location as in gateway selection.
        /// </summary>
        private string GetResourceUri(ResourceRole role, string location, SipURI destination)
        {
            ulong min = ulong.MaxValue;
            ulong cost;
            string result = null;
            bool resultIsInSameLocation = false;
            float locationCost = 0;
            try
            {
                ResourceSettings[] res = m_Resources.GetResourcesSettings();

                for (int i = 0; i < res.Length; i++)
                {
                    bool notMaxChannels = false;
                    ResourceSettings p = res[i];

                    if (p.Enabled)
                    {
                        ResourceSettings.ResourceRoleCfg r = p.GetResourceRole(role);
                        if (r != null)
                        {
                            if (r.UriValue == 0)
                            {
                                SipURI sipUri = new SipURI(r.Uri);
                                r.UriValue = sipUri.Value;
                            }

                            locationCost = GetCost(location, p.Location);
                            if (locationCost >= 0)
                            {
                                cost = 0;

                                if (role != ResourceRole.Recorder && !m_Core.Settings.StickyResources)
                                {
                                    cost = (ulong)(locationCost + r.Cost + p.DynamicCost);
                                    cost <<= 32;
                                }

                                if (destination != null)
                                {
                                    cost += (ulong)(Math.Abs(destination.Value - r.UriValue));
                                }

                                if ((cost < min || (cost == min && location == p.Location && !resultIsInSameLocation))
                                     && (m_Core.Settings.DoNotCheckMaxChannels || !notMaxChannels))
                                {
                                    result = r.Uri;
                                    min = cost;
                                    resultIsInSameLocation = (location == p.Location);
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception exc)
            {
                UACore.Monitoring.Log(exc.ToString());
            }

            return result;
        }

        /// <summary>
        /// Endpoint-based role choice: the destination IP packed into a long is compared with the
        /// resource-level UriValue, with the same static cost and location tie rules as the URI
        /// variant.
        /// </summary>
        private string GetResourceUri(ResourceRole role, string location, IPEndPoint destination)
        {
            ulong min = ulong.MaxValue;
            ulong cost;
            string result = null;
            bool resultIsInSameLocation = false;
            float locationCost;

            long ipValue = 0;
            if (destination != null)
            {
                IPAddress address = destination.Address;
                if (address != null && address != IPAddress.None)
                {
                    byte[] bytes = address.GetAddressBytes();
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        ipValue <<= 8;
                        ipValue += bytes[i];
                    }
                }
            }
            ResourceSettings[] resources = m_Resources.GetResourcesSettings();
            for (int i = 0; i < resources.Length; i++)
            {
                bool notMaxChannels = false;
                ResourceSettings p = resources[i];

                if (p.Enabled)
                {
                    ResourceSettings.ResourceRoleCfg r = p.GetResourceRole(role);
                    if (r != null)
                    {
                        if (p.UriValue == 0)
                        {
                            SipURI sipUri = new SipURI(p.Uri);
                            p.UriValue = sipUri.Value;
                        }
                        locationCost = GetCost(location, p.Location);
                        if (locationCost >= 0)
                        {
                            cost = 0;
                            if (role != ResourceRole.Recorder && !m_Core.Settings.StickyResources)
                            {
                                cost = (ulong)(locationCost + r.Cost + p.DynamicCost);
                                cost <<= 32;
                            }

                            if (ipValue != 0)
                            {
                                cost += (ulong)(Math.Abs(ipValue - p.UriValue));
                            }

                            if ((cost < min || (cost == min && location == p.Location && !resultIsInSameLocation))
                                && (m_Core.Settings.DoNotCheckMaxChannels || !notMaxChannels))
                            {
                                result = r.Uri;
                                resultIsInSameLocation = (location == p.Location);
                                min = cost;
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Address-only role choice with no location term. Cost is the distance between the packed
        /// destination IP and the resource UriValue. For the OutboundGateway role, full resources
        /// are skipped unless DoNotCheckMaxChannels is set, and equal costs keep the first resource
        /// found.
        /// </summary>
        private string GetResourceUri(ResourceRole role, IPAddress destination)
        {
            ulong min = ulong.MaxValue;
            ulong cost;
            string result = null;

            long ipValue = 0;
            if (destination != null)
            {
                IPAddress address = destination;
                if (address != null || address != IPAddress.None)
                {
                    byte[] bytes = address.GetAddressBytes();
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        ipValue <<= 8;
                        ipValue += bytes[i];
                    }
                }
            }
            ResourceSettings[] resources = m_Resources.GetResourcesSettings();
            for (int i = 0; i < resources.Length; i++)
            {
                bool notMaxChannels = false;
                ResourceSettings p = resources[i];

                if (p.Enabled)
                {
                    ResourceSettings.ResourceRoleCfg r = p.GetResourceRole(role);

                    if (r != null)
                    {
                        if (p.UriValue == 0)
                        {
                            SipURI sipUri = new SipURI(p.Uri);
                            p.UriValue = sipUri.Value;
                        }

                        cost = 0;
                        if (ipValue != 0)
                        {
                            cost += (ulong)(Math.Abs(ipValue - p.UriValue));
                        }
                        if (role == ResourceRole.OutboundGateway && ((p.MaxOutChannels >= 0 && p.MaxOutChannels <= this.GetOutboundChannels(p.Key)) || (p.MaxChannels >= 0 && p.MaxChannels <= this.GetInChannels(p.Key) + this.GetOutboundChannels(p.Key))))
                            notMaxChannels = true;

                        if (cost < min && (m_Core.Settings.DoNotCheckMaxChannels || !notMaxChannels))
                        {
                            result = r.Uri;
                            min = cost;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Resolves the conversation's first party call and its last INVITE remote endpoint.
        /// Failures and missing pieces fall back to an empty location with no destination.
        /// </summary>
        public string GetResourceUri(ResourceRole role, ICtiConversation conversation)
        {
            try
            {
                SipConversation sipconv = conversation as SipConversation;
                if (sipconv != null)
                {
                    if (sipconv.Parties.Length > 0)
                    {
                        SipParty party = null;
                        try
                        {
                            party = sipconv.Parties[0] as SipParty;
                        }
                        catch
                        {
                        }
                        if (party != null)
                        {
                            SipCall call = sipconv.GetSipCall(party);
                            if (call != null)
                            {
                                IPEndPoint remote = call.LastInvite.ClientChannel.ClientEndPoint as IPEndPoint;
                                if (remote != null)
                                    return GetResourceUri(role, call.Device.Location, remote);
                            }
                        }
                    }
                }
            }
            catch (System.Exception exc)
            {
                UACore.Monitoring.Log(exc.ToString(), "GetResourceUri");
            }
            return GetResourceUri(role, string.Empty);
        }

        /// <summary>
        /// Resolves the party's call and uses the remote address of its last INVITE. When the
        /// endpoint is not an IPEndPoint, it tries the request-line host parsed as an IP address.
        /// Each log call is wrapped so a logging failure does not change the outcome, and every
        /// unresolved path falls back to the empty-location choice.
        /// </summary>
        public string GetResourceUri(ResourceRole role, ICtiParty ctiParty)
        {
            try
            {
                SipParty party = ctiParty as SipParty;
                if (party != null)
                {
                    SipCall call = (party.Conversation as SipConversation).GetSipCall(party);
                    if (call != null)
                    {
                        IPEndPoint remote = call.LastInvite.ClientChannel.ClientEndPoint as IPEndPoint;
                        if (remote != null)
                        {
                            try
                            {
                                UACore.Monitoring.Log(string.Format("Getting resource with role {0} based on IP {1}", role, remote.Address), "GetResourceUri");
                            }
                            catch
                            {
                            }
                            return GetResourceUri(role, remote.Address);
                        }
                        else
                        {
                            try
                            {
                                UACore.Monitoring.Log(string.Format("Cannot get resource with role {0} because IP endpoint is null", role), "GetResourceUri");
                            }
                            catch
                            {
                            }
                            try
                            {
                                IPAddress dest = IPAddress.Parse(call.LastInvite.RequestLine.URI.Host);
                                return GetResourceUri(role, dest);
                            }
                            catch
                            {
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            UACore.Monitoring.Log(string.Format("Cannot get resource with role {0} because provided call is null", role), "GetResourceUri");
                        }
                        catch
                        {
                        }
                    }
                }
                else
                {
                    try
                    {
                        UACore.Monitoring.Log(string.Format("Cannot get resource with role {0} because provided party is null", role), "GetResourceUri");
                    }
                    catch
                    {
                    }
                }
            }
            catch (System.Exception exc)
            {
                UACore.Monitoring.Log(exc.ToString(), "GetResourceUri");
            }
            return GetResourceUri(role, string.Empty);
        }

        /// <summary>
        /// Returns null when the resource id is unknown or the resource has no RecordingServer
        /// role.
        /// </summary>
        public string GetRecordingUri(string resourceId)
        {
            ResourceSettings res = m_Resources.GetResourceSettingsByKey(resourceId);
            if (res != null)
            {
                return res.GetResourceRole(ResourceRole.RecordingServer)?.Uri;
            }
            return null;
        }

        /// <summary>
        /// Unknown resources and negative maxima impose no limit. Comparisons use &lt;=, so counts
        /// equal to the maximum still pass. Example: MaxChannels 10 with 4 outbound and 6 inbound
        /// gives 10 &lt;= 10, so the call is allowed.
        /// </summary>
        public bool IsInboundAllowed(string resourceId)
        {
            ResourceSettings res = m_Resources.GetResourceSettingsByKey(resourceId);
            if (res != null)
            {
                int active = 0;
                int incomingLines = 0;
                if (res.MaxInChannels >= 0)
                {
                    if (res.MaxChannels >= 0)
                    {
                        active = GetOutboundChannels(resourceId);
                        incomingLines = GetInChannels(resourceId);
                        return (active + incomingLines <= res.MaxChannels && incomingLines <= res.MaxInChannels);
                    }
                    else
                    {
                        incomingLines = GetInChannels(resourceId);
                        return (incomingLines <= res.MaxInChannels);
                    }
                }
                else
                {
                    if (res.MaxChannels >= 0)
                    {
                        active = GetOutboundChannels(resourceId);
                        incomingLines = GetInChannels(resourceId);
                        return (active + incomingLines <= res.MaxChannels);
                    }
                    else
                    {
                        return true;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// TryGetValue leaves zero for a resource with no counter yet.
        /// </summary>
        private int GetOutboundChannels(string resourceId)
        {
            int nbr;
            m_OutboundLinesCounter.TryGetValue(resourceId, out nbr);
            return nbr;
        }

        private int GetOutboundPrivateChannels(string resourceId)
        {
            int nbr = 0;
            m_OutboundPrivateLinesCounter.TryGetValue(resourceId, out nbr);
            return nbr;
        }

        private int GetDialerOutboundChannels(string resourceId)
        {
            int nbr = 0;
            m_OutboundDialerLinesCounter.TryGetValue(resourceId, out nbr);
            return nbr;
        }

        public int GetInChannels(string resourceId)
        {
            int nbr = 0;
            m_InboundLinesCounter.TryGetValue(resourceId, out nbr);
            return nbr;
        }

        /// <summary>
        /// Failure penalty selection without a destination.
        /// </summary>
        public int CurrentResourceFailed(ResourceRole role, string location)
        {
            return CurrentResourceFailed(role, location, (SipURI)null);
        }

        public int CurrentResourceFailed(ResourceRole role, string location, string deviceId)
        {
            ulong min = ulong.MaxValue;
            ulong cost;
            ResourceSettings result = null;
            float locationCost = 0;

            ResourceSettings[] resources = m_Resources.GetResourcesSettings();
            for (int i = 0; i < resources.Length; i++)
            {
                ResourceSettings p = resources[i];

                if (p.Enabled)
                {
                    ResourceSettings.ResourceRoleCfg r = p.GetResourceRole(role);
                    if (r != null)
                    {
                        string[] spl = r.Uri.Split(new char[] { '@' });
                        // deviceId must be non-null; values without an '@' never match.
                        string[] spl2 = deviceId.Split(new char[] { '@' });

                        if (spl.Length >= 2 && spl2.Length >= 2 && spl2[1].Equals(spl[1]))
                        {
                            if (r.UriValue == 0)
                            {
                                SipURI sipUri = new SipURI(r.Uri);
                                r.UriValue = sipUri.Value;
                            }
                            locationCost = GetCost(location, p.Location);
                            if (locationCost >= 0)
                            {
                                cost = (ulong)(locationCost + r.Cost + p.DynamicCost);
                                cost <<= 32;

                                if (cost < min)
                                {
                                    result = p;
                                    min = cost;
                                }
                            }
                        }
                    }
                }
            }
            // The bound keeps DynamicCost from reaching int.MaxValue, and the post-increment
            // returns the old value to the caller.
            if (result != null && result.DynamicCost < int.MaxValue - 1 && m_Core.Settings.AllowDynamicCost)
            {
                UACore.Monitoring.Log(string.Format("Increasing dynamic cost of {0}({1})", result.Uri, result.DynamicCost), nameof(Devices));
                return result.DynamicCost++;
            }
            return -1;
        }

        /// <summary>
        /// Resolves the first party call's endpoint and location as the selectors do; any failure
        /// falls back to the empty-location, no-destination penalty.
        /// </summary>
        public int CurrentResourceFailed(ResourceRole role, ICtiConversation conversation)
        {
            try
            {
                SipConversation sipconv = conversation as SipConversation;
                if (sipconv != null)
                {
                    if (sipconv.Parties.Length > 0)
                    {
                        SipParty party = sipconv.Parties[0] as SipParty;
                        if (party != null)
                        {
                            SipCall call = sipconv.GetSipCall(party);
                            if (call != null)
                            {
                                IPEndPoint remote = call.LastInvite.ClientChannel.ClientEndPoint as IPEndPoint;
                                if (remote != null)
                                    return CurrentResourceFailed(role, call.Device.Location, remote);
                            }
                        }
                    }
                }
            }
            catch (System.Exception exc)
            {
                UACore.Monitoring.Log(exc.ToString(), "CurrentResourceFailed");
            }
            return CurrentResourceFailed(role, string.Empty);
        }

        /// <summary>
        /// Penalizes the resource the URI-based selector would rank first by static cost and
        /// destination distance, ignoring capacity and sticky settings.
        /// </summary>
        private int CurrentResourceFailed(ResourceRole role, string location, SipURI destination)
        {
            ulong min = ulong.MaxValue;
            ulong cost;
            ResourceSettings result = null;
            float locationCost = 0;

            ResourceSettings[] resources = m_Resources.GetResourcesSettings();
            for (int i = 0; i < resources.Length; i++)
            {
                ResourceSettings p = resources[i];
                if (p.Enabled)
                {
                    ResourceSettings.ResourceRoleCfg r = p.GetResourceRole(role);
                    if (r != null)
                    {
                        if (r.UriValue == 0)
                        {
                            SipURI sipUri = new SipURI(r.Uri);
                            r.UriValue = sipUri.Value;
                        }
                        locationCost = GetCost(location, p.Location);
                        if (locationCost >= 0)
                        {
                            cost = (ulong)(locationCost + r.Cost + p.DynamicCost);
                            cost <<= 32;

                            if (destination != null)
                            {
                                cost += (ulong)(Math.Abs(destination.Value - r.UriValue));
                            }

                            if (cost < min)
                            {
                                result = p;
                                min = cost;
                            }
                        }
                    }
                }
            }
            if (result != null && result.DynamicCost < int.MaxValue - 1 && m_Core.Settings.AllowDynamicCost)
            {
                UACore.Monitoring.Log(string.Format("Increasing dynamic cost of {0}({1})", result.Uri, result.DynamicCost), nameof(Devices));
                return result.DynamicCost++;
            }
            return -1;
        }

        /// <summary>
        /// Endpoint-based penalty: the packed destination IP is compared with the resource-level
        /// UriValue to rank candidates.
        /// </summary>
        private int CurrentResourceFailed(ResourceRole role, string location, IPEndPoint destination)
        {
            ulong min = ulong.MaxValue;
            ulong cost;
            ResourceSettings result = null;

            float locationCost;

            long ipValue = 0;
            if (destination != null)
            {
                IPAddress address = destination.Address;
                if (address != null || address != IPAddress.None)
                {
                    byte[] bytes = address.GetAddressBytes();
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        ipValue <<= 8;
                        ipValue += bytes[i];
                    }
                }
            }
            ResourceSettings[] resources = m_Resources.GetResourcesSettings();
            for (int i = 0; i < resources.Length; i++)
            {
                ResourceSettings p = resources[i];
                if (p.Enabled)
                {
                    ResourceSettings.ResourceRoleCfg r = p.GetResourceRole(role);
                    if (r != null)
                    {
                        if (p.UriValue == 0)
                        {
                            SipURI sipUri = new SipURI(p.Uri);
                            p.UriValue = sipUri.Value;
                        }
                        locationCost = GetCost(location, p.Location);
                        if (locationCost >= 0)
                        {
                            cost = (ulong)(locationCost + r.Cost + p.DynamicCost);
                            cost <<= 32;

                            if (ipValue != 0)
                            {
                                cost += (ulong)(Math.Abs(ipValue - p.UriValue));
                            }
                            if (cost < min)
                            {
                                result = p;
                                min = cost;
                            }
                        }
                    }
                }
            }
            if (result != null && result.DynamicCost < int.MaxValue - 1 && m_Core.Settings.AllowDynamicCost)
            {
                UACore.Monitoring.Log(string.Format("Increasing dynamic cost of {0}({1})", result.Uri, result.DynamicCost), nameof(Devices));
                return result.DynamicCost++;
            }
            return -1;
        }

        /// <summary>
        /// Returns the location of the resource whose URI value is numerically nearest the
        /// device's. Example: device value 100, resources at 90 in A and 120 in B gives A. Ties
        /// keep the first, and null is returned when no resource has a location.
        /// </summary>
        private string GuessLocation(string deviceuri)
        {
            SipURI deviceSIPURI = new SipURI(deviceuri);

            string closest = null;
            long closestvalue = long.MaxValue;
            long absdelta;

            ResourceSettings[] resources = m_Resources.GetResourcesSettings();
            for (int i = 0; i < resources.Length; i++)
            {
                ResourceSettings p = resources[i];
                if (!string.IsNullOrEmpty(p.Location))
                {
                    SipURI rsrcUri = new SipURI(p.Uri);

                    absdelta = Math.Abs(rsrcUri.Value - deviceSIPURI.Value);
                    if (absdelta < closestvalue)
                    {
                        closestvalue = absdelta;
                        closest = p.Location;
                    }
                }
            }
            return closest;
        }

        /// <summary>
        /// Looks the phone up through AdminAccess by its short code.
        /// </summary>
        public Phone GetPhone(string stationShortCode)
        {
            return m_AdminAccess.GetPhoneByCode(stationShortCode);
        }

        /// <summary>
        /// A failing lookup is logged and treated as cost 0, so the resource stays eligible; only a
        /// negative cost excludes a resource in the selectors.
        /// </summary>
        private float GetCost(string from, string to)
        {
            try
            {
                return m_AdminAccess.GetLocationCost(from, to);
            }
            catch (System.Exception exc)
            {
                UACore.Monitoring.Log(exc.ToString(), nameof(Devices));
            }
            return 0;
        }

        /// <summary>
        /// Builds an HTML table of all devices under the read lock, with text values HTML-encoded.
        /// Format indices are reordered so the Association column shows AssociationId ({5}) before
        /// Registration ({3}).
        /// </summary>
        public string TraceInfo
        {
            get
            {
                System.Text.StringBuilder result = new System.Text.StringBuilder();
                result.Append("<TABLE><TR><TH>Id</TH><TH>Keep connection</TH><TH>Location</TH><TH>Association</TH><TH>Registration</TH><TH>User agent</TH><TH>Calls</TH><TH>AdminExternal</TH><TH>External</TH><TH>AutoAnswer</TH><TH>ResourceId</TH></TR>");
                UACore.LockRead(m_DevicesSyncObject, "66A9C44D-B95E-473F-A8CB-1F7DFA18A515", "ZalriRex.SipServer.Devices.m_Devices");
                try
                {
                    int count = m_Devices.Count;
                    for (int i = 0; i < count; i++)
                    {
                        Device dev = m_Devices[i];
                        result.AppendFormat("<TR><TD>{0}</TD><TD>{1}</TD><TD>{2}</TD><TD>{5}</TD><TD>{3}</TD><TD>{4}</TD><TD>{6}</TD><TD>{7}</TD><TD>{8}</TD><TD>{9}</TD><TD>{10}</TD></TR>",
                            WebUtility.HtmlEncode(m_Devices[i].ID), dev.KeepConnectionOpened, WebUtility.HtmlEncode(dev.Location), WebUtility.HtmlEncode(dev.RegistrationId), WebUtility.HtmlEncode(dev.UserAgent), WebUtility.HtmlEncode(dev.AssociationId), dev.Calls.Length, dev.AdminExternal, dev.ExternalLine, dev.AutoAnswer, WebUtility.HtmlEncode(dev.ResourceId));
                    }
                }
                finally
                {
                    UACore.UnlockRead(m_DevicesSyncObject, "66A9C44D-B95E-473F-A8CB-1F7DFA18A515");
                }
                result.Append("</TABLE>");
                return result.ToString();
            }
        }

        /// <summary>
        /// Lists enabled resources that have roles, sorted by key. Outbound shows the dialer share
        /// in parentheses, and the total is inbound plus outbound.
        /// </summary>
        public string LinesUsageTraceInfo
        {
            get
            {
                System.Text.StringBuilder result = new System.Text.StringBuilder();
                result.Append(@"<TABLE>
                    <TR><TH rowspan=""2"">Id</TH><TH rowspan=""2"">Uri</TH><TH rowspan=""2"">Location</TH><TH colspan=""3"">Current lines usage</TH><TH colspan=""3"">Configured maximums</TH></TR>
                    <TR><TH>Inbound</TH><TH>Out(dialer)</TH><TH>Total</TH><TH>Inbound</TH><TH>Outbound</TH><TH>Total</TH></TR>");
                ResourceSettings[] res = m_Resources.GetResourcesSettings().OrderBy(r => r.Key).ToArray();
                for (int i = 0; i < res.Length; i++)
                {
                    ResourceSettings r = res[i];
                    if (r.Enabled && r.Roles != null && r.Roles.Length > 0)
                    {
                        int inLines = GetInChannels(r.Key);
                        int outLines = GetOutboundChannels(r.Key);
                        int dialerLines = GetDialerOutboundChannels(r.Key);
                        result.AppendFormat("<TR><TD>{0}</TD><TD>{1}</TD><TD>{2}</TD><TD>{3}</TD><TD>{4}({5})</TD><TD>{6}</TD><TD>{7}</TD><TD>{8}</TD><TD>{9}</TD></TR>",
                            WebUtility.HtmlEncode(r.Key), WebUtility.HtmlEncode(r.Uri), WebUtility.HtmlEncode(r.Location), inLines, outLines, dialerLines, inLines + outLines, r.MaxInChannels, r.MaxOutChannels, r.MaxChannels);
                    }
                }
                result.Append("</TABLE>");
                return result.ToString();
            }
        }

        /// <summary>
        /// Sums private outbound lines of enabled outbound gateway resources whose location equals
        /// the given one exactly.
        /// </summary>
        public int GetOutboundPrivateLines(string location)
        {
            int nbr = 0;
            ResourceSettings[] res = m_Resources.GetResourcesSettings();
            for (int i = 0; i < res.Length; i++)
            {
                ResourceSettings r = res[i];
                if (r.Enabled && r.Location == location)
                {
                    ResourceSettings.ResourceRoleCfg gw = r.GetResourceRole(ResourceRole.OutboundGateway);
                    if (gw != null)
                    {
                        nbr += GetOutboundPrivateChannels(r.Key);
                    }
                }
            }
            return nbr;
        }

        /// <summary>
        /// Like GetOutboundPrivateLines but also adds inbound lines of every enabled resource in
        /// the location, gateway or not.
        /// </summary>
        public int GetPrivateLines(string location)
        {
            int nbr = 0;
            ResourceSettings[] res = m_Resources.GetResourcesSettings();

            for (int i = 0; i < res.Length; i++)
            {
                ResourceSettings r = res[i];
                if (r.Enabled && r.Location == location)
                {
                    ResourceSettings.ResourceRoleCfg gw = r.GetResourceRole(ResourceRole.OutboundGateway);
                    if (gw != null)
                    {
                        nbr += GetOutboundPrivateChannels(r.Key);
                    }
                    nbr += GetInChannels(r.Key);
                }
            }
            return nbr;
        }

        /// <summary>
        /// Runs at most once per cleanupDelay seconds. Under the write lock it removes volatile
        /// devices idle longer than unusedDeviceTime seconds with no calls; configured,
        /// non-volatile devices are kept. The device counters are decremented after the lock is
        /// released, once per removed device.
        /// </summary>
        public void MakeClean(int cleanupDelay, int unusedDeviceTime)
        {
            DateTime now = DateTime.Now;
            if (now.Subtract(m_LastCleanUp).TotalSeconds > cleanupDelay)
            {
                m_LastCleanUp = now;
                int removed = 0;
                UACore.LockWrite(m_DevicesSyncObject, "37046D34-59E4-40A8-A488-10E150BA121D", "ZalriRex.SipServer.Devices.m_Devices");
                try
                {
                    for (int i = 0; i < m_Devices.Count; i++)
                    {
                        if (m_Devices[i].Volatile && now.Subtract(m_Devices[i].LastUsage).TotalSeconds > unusedDeviceTime && m_Devices[i].Calls.Length == 0)
                        {
                            RemoveDeviceAt(i);
                            // Stepping back re-examines the element that shifted into the removed
                            // slot.
                            i--;
                            removed++;
                        }
                    }
                }
                finally
                {
                    UACore.UnlockWrite(m_DevicesSyncObject, "37046D34-59E4-40A8-A488-10E150BA121D");
                }
                for (int i = 0; i < removed; i++)
                {
                    SipServer.DevicesCounter.Decrement();
                    m_Core.DevicesCounter.Decrement();
                }
            }
        }

        /// <summary>
        /// Runs at most once per dynamicCostResetInterval seconds and sets every resource's
        /// DynamicCost back to zero; any exception is swallowed.
        /// </summary>
        public void ResetDynamicCosts(int dynamicCostResetInterval)
        {
            try
            {
                DateTime now = DateTime.Now;
                if (now.Subtract(m_LastDynamicCostReset).TotalSeconds > dynamicCostResetInterval)
                {
                    m_LastDynamicCostReset = now;
                    UACore.Monitoring.Log("Resetting resources dynamic costs", nameof(Devices), MonitoringLevel.Information);
                    ResourceSettings[] res = m_Resources.GetResourcesSettings();
                    for (int i = 0; i < res.Length; i++)
                    {
                        res[i].DynamicCost = 0;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Upserts a pending association, with the first entry found in list order winning. An
        /// entry with the same association id gets the new phone, and an entry for the same phone
        /// id gets the new association id. Otherwise a new pair is appended. phone must be
        /// non-null.
        /// </summary>
        public void AddPhoneAssociationId(Phone phone, string associationId)
        {
            UACore.Lock(m_PhoneAssociations, "FA95512B-FFBA-4FD7-83C7-B0850CBF3756", "ZalriRex.SipServer.Devices.m_PhoneAssociations");
            try
            {
                for (int i = 0; i < m_PhoneAssociations.Count; i++)
                {
                    PhoneAssociation phoneAsso = m_PhoneAssociations[i];
                    if (phoneAsso != null)
                    {
                        if (phoneAsso.AssociationId != null && phoneAsso.AssociationId.Equals(associationId))
                        {
                            phoneAsso.Phone = phone;
                            return;
                        }
                        if (phoneAsso.Phone != null && phoneAsso.Phone.Id.Equals(phone.Id))
                        {
                            phoneAsso.AssociationId = associationId;
                            return;
                        }
                    }
                }
                m_PhoneAssociations.Add(new PhoneAssociation(phone, associationId));
            }
            finally
            {
                UACore.Unlock(m_PhoneAssociations, "FA95512B-FFBA-4FD7-83C7-B0850CBF3756");
            }
        }

        /// <summary>
        /// Removes every pending entry with the given association id.
        /// </summary>
        public void RemovePhoneAssociationId(string associationId)
        {
            UACore.Lock(m_PhoneAssociations, "CFEF7CEF-A0E9-4188-BFD6-A373BCE4136D", "ZalriRex.SipServer.Devices.m_PhoneAssociations");
            try
            {
                for (int i = 0; i < m_PhoneAssociations.Count; i++)
                {
                    PhoneAssociation phoneAsso = m_PhoneAssociations[i];
                    if (phoneAsso != null)
                    {
                        if (phoneAsso.AssociationId != null && phoneAsso.AssociationId.Equals(associationId))
                        {
                            m_PhoneAssociations.RemoveAt(i);
                            i--;
                        }
                    }
                }
            }
            finally
            {
                UACore.Unlock(m_PhoneAssociations, "CFEF7CEF-A0E9-4188-BFD6-A373BCE4136D");
            }
        }

        /// <summary>
        /// True when any enabled outbound gateway role's URI pattern matches the address.
        /// </summary>
        public bool IsGatewayRelated(string address)
        {
            ResourceSettings[] res = m_Resources.GetResourcesSettings();
            for (int i = 0; i < res.Length; i++)
            {
                ResourceSettings p = res[i];
                if (p.Enabled)
                {
                    ResourceSettings.ResourceRoleCfg r = p.GetResourceRole(ResourceRole.OutboundGateway);
                    if (r != null)
                    {
                        if (r.UriRegex.IsMatch(address)) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Phone and resource changes are forwarded to the resource container; any ResourceModified
        /// event it raises reaches ResourceChanged.
        /// </summary>
        public void PhoneAdded(Phone phone)
        {
            m_Resources.PhoneAdded(phone);
        }

        public void PhoneUpdated(Phone phone)
        {
            m_Resources.PhoneChanged(phone);
        }

        public void PhoneDeleted(Phone phone)
        {
            m_Resources.PhoneDeleted(phone);
        }

        public void ResourceAdded(Resource res)
        {
            m_Resources.ResourceAdded(res);
        }

        public void ResourceUpdated(Resource res)
        {
            m_Resources.ResourceChanged(res);
        }

        public void ResourceDeleted(Resource res)
        {
            m_Resources.ResourceDeleted(res);
        }

        /// <summary>
        /// Devices without a ResourceId are ignored. External lines change the outbound counter
        /// plus either the dialer or the private counter by toAdd, and other devices change the
        /// inbound counter by toAddIn. A new key starts at the delta, so adding 1 then -1 returns
        /// it to 0.
        /// </summary>
        public void ModifyOutboundChannelCounter(Device dev, int toAdd, int toAddIn)
        {
            if (dev.ResourceId != null)
            {
                if (dev.ExternalLine)
                {
                    int newVal;
                    // For a flagged dialer request an increment is skipped, while a decrement is
                    // still applied.
                    if (dev.DialerRequest)
                    {
                        // flagged dialer call concerns a leg that is not applicable to count in resource's channel usage
                        if (!dev.DialerRequestFlagged || toAdd < 0)
                        {
                            newVal = m_OutboundLinesCounter.AddOrUpdate(dev.ResourceId, toAdd, (str, oldValue) => toAdd + oldValue);
                            m_OutboundDialerLinesCounter.AddOrUpdate(dev.ResourceId, toAdd, (str, oldValue) => toAdd + oldValue);
                            UACore.Monitoring.Log(string.Format("{0} -> {1}", dev.ResourceId, newVal), "LinesCounter");
                        }
                    }
                    else
                    {
                        newVal = m_OutboundLinesCounter.AddOrUpdate(dev.ResourceId, toAdd, (str, oldValue) => toAdd + oldValue);
                        m_OutboundPrivateLinesCounter.AddOrUpdate(dev.ResourceId, toAdd, (str, oldValue) => toAdd + oldValue);
                        UACore.Monitoring.Log(string.Format("{0} -> {1}", dev.ResourceId, newVal), "LinesCounter");
                    }
                }
                else
                {
                    m_InboundLinesCounter.AddOrUpdate(dev.ResourceId, toAddIn, (str, oldValue) => toAddIn + oldValue);
                }
            }
        }

        //sipclient
        public int ModifyOutboundChannelCounter(string resourceId, int toAdd, int toAddIn)
        {
            // Counts the change as dialer outbound lines and ignores toAddIn; returns the new
            // outbound total, or -1 when resourceId is null.
            int newVal = -1;
            if (resourceId != null)
            {
                newVal = m_OutboundLinesCounter.AddOrUpdate(resourceId, toAdd, (str, oldValue) => toAdd + oldValue);
                m_OutboundDialerLinesCounter.AddOrUpdate(resourceId, toAdd, (str, oldValue) => toAdd + oldValue);
                UACore.Monitoring.Log(string.Format("{0} -> {1}", resourceId, newVal), "LinesCounter");
            }
            return newVal;
        }
    }
}
