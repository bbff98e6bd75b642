/*
 * Turns an admin phone or resource record into a settings snapshot for the SIP server. Both
 * constructors try to normalize the address into a canonical SIP URI and keep the raw text when
 * parsing fails. Resource records also bring carrier ids, per-direction line limits and role
 * entries; each role entry has its own target URI, a start-anchored regex and a cost. Phones get
 * no carriers and no roles. After construction only UriValue, DynamicCost and the three channel
 * limits can change.
 */
using System;
using System.Configuration.Install;
using System.Web;
using System.Web.Hosting; 
using System.Security.Cryptography;
using System.Collections.Generic;

namespace ZalriRex.SipServer
{
    public class ResourceSettings
    {
        /// <summary>
        /// Filled from the source record's Id by both constructors and never changed afterwards.
        /// </summary>
        private string m_Key = null;
        private string m_Uri;
        /// <summary>
        /// Neither constructor assigns this, so it stays 0 until a caller sets UriValue.
        /// </summary>
        private long m_UriValue = 0;

        private bool m_Register;
        private string m_UserAgent;
        private bool m_KeepConnectionOpened;
        private bool m_AdminExternal = false;
        private bool m_AdminAutoAnswer = false;
        private int m_AdminAutoAnswerDelay = 0;
        private bool m_AdminIntegratedSoftphone = false;
        private string m_AssociationId;
        private string m_Location;
        /// <summary>
        /// Stays empty for phones, so HandlesCarrier returns false for every carrier on a phone.
        /// </summary>
        private List<string> m_Carriers = new List<string>();

        private int m_DynamicCost = 0;
        private bool m_Enabled = true;
        
        private string m_ChannelId = null;

        /// <summary>
        /// Phones keep -1 for all three limits; resources copy MaxLines, MaxOutLines and MaxInLines
        /// as given.
        /// </summary>
        private int m_MaxChannels = -1;
        private int m_MaxOutChannels = -1;
        private int m_MaxInChannels = -1;

        private List<ResourceRoleCfg> m_Roles = new List<ResourceRoleCfg>();
        
        public ResourceSettings(ZalriRex.Admin.Phone phone)
        {
            m_Key = phone.Id;
            ZalriRex.ApplicationServer.SipURI uri = null;
            // The SipURI constructor may throw on malformed input; the exception is swallowed, so
            // a bad address never aborts building the settings.
            try
            {
                uri = new ZalriRex.ApplicationServer.SipURI(phone.Address);
            }
            catch { }
            // A canonical form is used only when parsing succeeded and the URI reports itself
            // valid; otherwise the raw Address text is stored unchanged.
            if (uri != null && uri.IsValid)
                m_Uri = uri.CanonicalForm;
            else
                m_Uri = phone.Address;
            m_KeepConnectionOpened = phone.KeepConnected;
            
            m_AdminExternal = phone.ExternalLine;
            m_AdminAutoAnswer = phone.AutoAnswer;
            m_AdminAutoAnswerDelay = phone.AutoAnswerDelay;
            m_AdminIntegratedSoftphone = phone.IntegratedSoftphone;
            m_Register = phone.Register;
            m_UserAgent = phone.UserAgent;
            m_Location = phone.ComputedLocationId;
            m_MaxChannels = -1;
            m_MaxOutChannels = -1;
            m_MaxInChannels = -1;
            m_AssociationId = phone.AgentAssociation;
            m_Enabled = true;
            // The list is freshly created, so clearing it guarantees a phone carries no roles and
            // GetResourceRole returns null for any role.
            m_Roles.Clear();
        }

        public ResourceSettings(ZalriRex.Admin.Resource resource)
        {
            m_Key = resource.Id;
            ZalriRex.ApplicationServer.SipURI uri = null;
            try
            {
                // A non-empty BaseUri without a scheme gets "sip:" prepended before parsing, e.g.
                // "gw.host" becomes "sip:gw.host"; the scheme check ignores case, so "SIPS:x" is
                // left as is.
                uri = new ZalriRex.ApplicationServer.SipURI(!string.IsNullOrEmpty(resource.BaseUri) && !resource.BaseUri.StartsWith("sip:", StringComparison.InvariantCultureIgnoreCase) && !resource.BaseUri.StartsWith("sips:", StringComparison.InvariantCultureIgnoreCase) ? "sip:" + resource.BaseUri : resource.BaseUri);
            }
            catch { }
            if (uri != null && uri.IsValid)
                m_Uri = uri.CanonicalForm;
            else
                m_Uri = resource.BaseUri;
            // A new list is built rather than appending to the field, so only the resource's
            // current carriers are kept.
            List<string> carriers = new List<string>();
            foreach (ZalriRex.Admin.ResourceCarrier carrier in resource.Carriers)
                carriers.Add(carrier.CarrierId);
            m_Carriers = carriers;
            // Phone-only options are forced to their off values for resources.
            m_KeepConnectionOpened = false;
            m_AdminExternal = false;
            m_AdminAutoAnswer = false;
            m_AdminAutoAnswerDelay = 0;
            m_AdminIntegratedSoftphone = false;
            m_Register = false;
            m_UserAgent = resource.UserAgent;
            m_Location = resource.LocationId;
            m_MaxChannels = resource.MaxLines;
            m_MaxOutChannels = resource.MaxOutLines;
            m_MaxInChannels = resource.MaxInLines;
            // Resources have no agent association, so this is empty rather than null.
            m_AssociationId = string.Empty;
            m_Enabled = resource.Enabled;
            m_Roles.Clear();

            // Each non-empty role string adds one entry in this fixed order, all sharing the
            // resource's Cost cast to int; a resource with only Recording and Ringer set ends up
            // with exactly two roles.
            ResourceRoleCfg role = null;
            if (!string.IsNullOrEmpty(resource.AnsweringMachineDetector))
            {
                role = new ResourceRoleCfg(ApplicationServer.ResourceRole.AnsweringMachineDetector, resource.AnsweringMachineDetector, (int)resource.Cost);
                m_Roles.Add(role);
            }
            if (!string.IsNullOrEmpty(resource.ConferenceBridge))
            {
                role = new ResourceRoleCfg(ApplicationServer.ResourceRole.ConferenceMedia, resource.ConferenceBridge, (int)resource.Cost);
                m_Roles.Add(role);
            }
            if (!string.IsNullOrEmpty(resource.HoldMusicPlayer))
            {
                role = new ResourceRoleCfg(ApplicationServer.ResourceRole.HoldMedia, resource.HoldMusicPlayer, (int)resource.Cost);
                m_Roles.Add(role);
            }
            if (!string.IsNullOrEmpty(resource.IvrPlayer))
            {
                role = new ResourceRoleCfg(ApplicationServer.ResourceRole.IvrMedia, resource.IvrPlayer, (int)resource.Cost);
                m_Roles.Add(role);
            }
            if (!string.IsNullOrEmpty(resource.Monitoring))
            {
                role = new ResourceRoleCfg(ApplicationServer.ResourceRole.Monitoring, resource.Monitoring, (int)resource.Cost);
                m_Roles.Add(role);
            }
            if (!string.IsNullOrEmpty(resource.OutboundGateway))
            {
                role = new ResourceRoleCfg(ApplicationServer.ResourceRole.OutboundGateway, resource.OutboundGateway, (int)resource.Cost);
                m_Roles.Add(role);
            }
            if (!string.IsNullOrEmpty(resource.QueueLoopPlayer))
            {
                role = new ResourceRoleCfg(ApplicationServer.ResourceRole.QueueMedia, resource.QueueLoopPlayer, (int)resource.Cost);
                m_Roles.Add(role);
            }
            if (!string.IsNullOrEmpty(resource.Recording))
            {
                role = new ResourceRoleCfg(ApplicationServer.ResourceRole.Recording, resource.Recording, (int)resource.Cost);
                m_Roles.Add(role);
            }
            if (!string.IsNullOrEmpty(resource.RecordingPlayer))
            {
                role = new ResourceRoleCfg(ApplicationServer.ResourceRole.RecordingMedia, resource.RecordingPlayer, (int)resource.Cost);
                m_Roles.Add(role);
            }
            if (!string.IsNullOrEmpty(resource.Ringer))
            {
                role = new ResourceRoleCfg(ApplicationServer.ResourceRole.RingTone, resource.Ringer, (int)resource.Cost);
                m_Roles.Add(role);
            }
            if (!string.IsNullOrEmpty(resource.Announcer))
            {
                role = new ResourceRoleCfg(ApplicationServer.ResourceRole.Announcer, resource.Announcer, (int)resource.Cost);
                m_Roles.Add(role);
            }
        }
        /// <summary>
        /// Id del dispositivo en el parent SYstem (.Net)
        /// </summary>
        public string Key
        {
            get { return m_Key; }
        }
        /// <summary>
        /// Id o uri de SIP o tel del dipositivo.
        /// </summary>
        public string Uri
        {
            get
            {
                return m_Uri;
            }
        }
        /// <summary>
        /// Mutable slot for a caller-assigned number; the constructors never use it.
        /// </summary>
        public long UriValue
        {
            get { return m_UriValue; }
            set { m_UriValue= value; }
        }
        public bool Register
        {
            get 
            {
                return m_Register; 
            }
        }

        public string UserAgent
        {
            get
            {
                return m_UserAgent; 
            }
        }

        public bool KeepConnectionOpened
        {
            get 
            {
                return m_KeepConnectionOpened; 
            }
        }
        
        public string Location
        {
            get 
            {
                return m_Location; 
            }
        }

        public bool AdminExternal
        {
            get { return m_AdminExternal; }
        }

        public bool AdminAutoAnswer
        {
            get { return m_AdminAutoAnswer; }
        }

        public int AdminAutoAnswerDelay
        {
            get { return m_AdminAutoAnswerDelay; }
        }

        public bool AdminIntegratedSoftphone
        {
            get { return m_AdminIntegratedSoftphone; }
        }

        public string AssociationId
        {
            get
            {
                return m_AssociationId; 
            }
        }

        public string ChannelId
        {
            get { return m_ChannelId; }
        }

        public bool Enabled
        {
            get { return m_Enabled; }
        }

        /// <summary>
        /// Separate from the per-role Cost; starts at 0 and is changed only through this setter.
        /// </summary>
        public int DynamicCost
        {
            get { return m_DynamicCost; }
            set { m_DynamicCost = value; }
        }

        /// <summary>
        /// The setters let callers override the limits copied at construction.
        /// </summary>
        public int MaxChannels
        {
            get { return m_MaxChannels; }
            set { m_MaxChannels = value; }
        }

        public int MaxOutChannels
        {
            get { return m_MaxOutChannels; }
            set { m_MaxOutChannels = value; }
        }

        public int MaxInChannels
        {
            get { return m_MaxInChannels; }
            set { m_MaxInChannels = value; }
        }

        /// <summary>
        /// A null carrier does not mean "any carrier"; it looks up a fixed marker entry, so it
        /// matches only if that exact string was among the resource's carrier ids.
        /// </summary>
        public bool HandlesCarrier(string carrier)
        {
            if (carrier == null)
                return m_Carriers.Contains("defaultcarrier++++++++++++++++++");
            else
                return m_Carriers.Contains(carrier);
        }

        /// <summary>
        /// Returns a new array on each call, so changing the array does not affect the stored
        /// roles.
        /// </summary>
        public ResourceRoleCfg[] Roles
        {
            get { return m_Roles.ToArray(); }
        }

        /// <summary>
        /// Linear search returning the first entry with the requested role, or null if none exists;
        /// the resource constructor adds each role at most once, so the first match is the only
        /// one.
        /// </summary>
        public ResourceRoleCfg GetResourceRole(ApplicationServer.ResourceRole role)
        {
            for (int i = 0; i < m_Roles.Count; i++)
            {
                if (m_Roles[i].Role == role)
                {
                    return m_Roles[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Immutable role entry apart from UriValue: role, trimmed target URI, cost and a regex
        /// built from the URI.
        /// </summary>
        public class ResourceRoleCfg
        {
            private ZalriRex.ApplicationServer.ResourceRole m_Role;
            private string m_Uri;
            private int m_Cost;

            private System.Text.RegularExpressions.Regex m_UriRegex;
            private long m_UriValue = 0;

            public ResourceRoleCfg(ZalriRex.ApplicationServer.ResourceRole role, string uri, int cost)
            {
                m_Role = role;
                // Trimming keeps stray whitespace in admin data out of both Uri and the regex.
                if (uri != null)
                    m_Uri = uri.Trim();
                else
                    m_Uri = uri;
                m_Cost = cost;
                // Dots are escaped, every "@" is removed and the text is used as a format string
                // in which any "{0}" becomes ".*"; the pattern is anchored only at the start, e.g.
                // "{0}@media.host" gives "^.*media\.host".
                m_UriRegex = new System.Text.RegularExpressions.Regex("^" + string.Format(m_Uri.Replace(".", "\\.").Replace("@", string.Empty), ".*"));
            }

            public System.Text.RegularExpressions.Regex UriRegex
            {
                get { return m_UriRegex; }
            }

            public string Uri
            {
                get { return m_Uri; }
            }

            public int Cost
            {
                get { return m_Cost; }
            }

            public ZalriRex.ApplicationServer.ResourceRole Role
            {
                get { return m_Role; }
            }

            /// <summary>
            /// Not set by the constructor; defaults to 0 until a caller assigns it.
            /// </summary>
            public long UriValue
            {
                get { return m_UriValue; }
                set { m_UriValue = value; }
            }
        }
    }
}
