using System;
using System.Collections.Generic;

using ZalriRex.ApplicationServer;

namespace ZalriRex.SipServer
{
    /// <summary>
    /// This class contains the list of registration bindings and last active port
    /// for a single user/domain combination for use in the sip registrar.
    /// </summary>
    public class SipRegistration : ICloneable, IRegistration, IEnumerable<string>, System.Collections.IEnumerable {
        /// <summary>
        /// The address of record for this registration. Usually the
        /// user id of the user using this registration.
        /// </summary>
        string m_AddressOfRecord;

        /// <summary>
        /// Gets the address of record for this registration.
        /// </summary>
        public string AddressOfRecord {
            get { return m_AddressOfRecord; }
        }


        /// <summary>
        /// The entire collection of registration bindings for this 
        /// user/domain combination.
        /// </summary>
        private List<SipRegistrationBinding> m_Bindings = new List<SipRegistrationBinding>();

        /// <summary>
        /// The private collection of strings formulating all the bindings for this registration
        /// </summary>
        private List<String> m_strBindings = new List<string>();


        /// <summary>
        /// Gets and indexed string at the specified index.
        /// </summary>
        public string this[ int index ] {
            get {
                // The index follows the order of the binding list, which matches the string list
                // only as long as both lists are kept in step.
                return m_Bindings[ index ].m_Address.ToString();
            }
        }


        /// <summary>
        /// Standard constructor.
        /// </summary>
        public SipRegistration( String key ) {
            m_AddressOfRecord = key;
        }

        /// <summary>
        /// Returns the total number of contact bindings currently registered.
        /// </summary>
        public int Count {
            get { return m_Bindings.Count; }
        }

        /// <summary>
        /// Gets the collection of registration bindings.
        /// </summary>
        internal List<SipRegistrationBinding> Bindings {
            get { return m_Bindings; }
        }

        /// <summary>
        /// Gets the collection of binding strings.
        /// </summary>
        internal List<String> StrBindings {
            get { return m_strBindings; }
        }

        public object Clone()
        {
            // Deep copy.
            SipRegistration copy = new SipRegistration( m_AddressOfRecord );

            // Bindings and binding strings are paired by index, so the string list must hold at
            // least as many items as the binding list or this loop throws.
            for( int i = 0; i < m_Bindings.Count; i++ )
            {
                // Each copied binding points back to the new registration, not the original, so
                // bindings are never shared across registrations.
                copy.m_Bindings.Add( new SipRegistrationBinding( m_Bindings[ i ], copy ) );
                copy.m_strBindings.Add( m_strBindings[ i ] ); // This object has no references, so shallow copy fine.
            }

            return copy;
        }

        #region IEnumerable<string> Members

        /// <summary>
        /// Gets and returns an enumerator for the bindings in this registration
        /// </summary>
        public IEnumerator<string> GetEnumerator()
        {
            // Enumeration runs over the binding strings, not the binding objects, so a string
            // added without a matching binding is still enumerated.
            return m_strBindings.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return m_strBindings.GetEnumerator();
        }

        #endregion
    }


    /// <summary>
    /// A structure representing the relevant information for a particular SIP registration binding.
    /// </summary>
    public class SipRegistrationBinding {
        /// <summary>
        /// The Call-Id of the SIP REGISTER request last
        /// responsible for modifying this registration binding
        /// </summary>
        public string m_LastCallID;
        /// <summary>
        /// The CSeq/method of the SIP REGISTER request last
        /// responsible for modifying this registration binding.
        /// </summary>
        public int m_LastCSeq;
        /// <summary>
        /// Time in seconds until this registration expires.
        /// </summary>
        public int m_Expires;
        /// <summary>
        /// Precisely when this registration will expire.
        /// </summary>
        public DateTime m_ExpiresAt;
        /// <summary>
        /// The registration that this binding belongs to.
        /// </summary>
        public SipRegistration m_Registration;
        /// <summary>
        /// The contact address of this registration bindings
        /// </summary>
        public SipURI m_Address;
        /// <summary>
        /// This is the sip instance id of the user agent.
        /// </summary>
        public string m_InstanceId;

        #region SipRegistrationBinding Members
        /// <summary>
        /// Copy constructor which links this binding to the passed registration object
        /// </summary>
        public SipRegistrationBinding( SipRegistrationBinding copyfrom, SipRegistration registration )
        {
            // The SipURI reference is shared with the source binding rather than copied.
            this.m_Address = copyfrom.m_Address;
            this.m_LastCallID = copyfrom.m_LastCallID;
            this.m_LastCSeq = copyfrom.m_LastCSeq;
            this.m_Expires = copyfrom.m_Expires;
            this.m_ExpiresAt = copyfrom.m_ExpiresAt;
            this.m_InstanceId = copyfrom.m_InstanceId;
            this.m_Registration = registration;
        }

        /// <summary>
        /// Creates a new registration binding.
        /// </summary>
        public SipRegistrationBinding( SipURI address, string callID, int CSeq, int expires, string instanceId, SipRegistration registration )
        {
            this.m_Address = address;
            this.m_LastCallID = callID;
            this.m_LastCSeq = CSeq;
            this.m_Expires = expires;
            // The expiry time uses local time; with expires set to 3600 it is one hour after the
            // moment the binding is created.
            this.m_ExpiresAt = DateTime.Now.AddSeconds( expires );
            this.m_InstanceId = instanceId;
            this.m_Registration = registration;
        }

        public void Update( String callID, int CSeq, int expires )
        {
            this.m_LastCallID = callID;
            this.m_LastCSeq = CSeq;
            this.m_Expires = expires;
            // Refreshing restarts the countdown from now; with expires set to 0 the binding is
            // already due at the moment of the update.
            this.m_ExpiresAt = DateTime.Now.AddSeconds( expires );
        }

        #endregion
    }

    public class SipRegistrationBindingComparer : IComparer<SipRegistrationBinding> {
        #region IComparer<SipRegistrationBinding> Members

        public SipRegistrationBindingComparer() { }

        public int Compare( SipRegistrationBinding x, SipRegistrationBinding y ) {
            // Any null argument returns -1, even when both are null, so this comparer is not
            // symmetric for nulls and a sort that meets them may order them inconsistently.
            if( x == null || y == null )
                return -1;

            // Earlier expiry sorts first.
            return x.m_ExpiresAt.CompareTo( y.m_ExpiresAt );
        }

        #endregion
    }
}
