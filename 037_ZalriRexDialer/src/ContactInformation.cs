using ZalriRex.Admin;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalriRex.Dialer {
    #region ContactInformation class

    /// <summary>
    /// Used for handling the informations about a contact
    /// </summary>
    [Serializable]
    public class ContactInformation
    {
        private string m_ContactId = null;                                              // The CALLID of the contact
        private string m_CustomerId = null;                                             // The customer id of the contact
        /// <summary>
        /// This destination is held apart from m_Destinations. DestinationsCount, GetDestination
        /// and ValidDestinationsCount never see it. ToApiModel emits it ahead of the others.
        /// </summary>
        private ContactDestination m_TargetDestination = null;                          // A destination that will be dialed first
        /// <summary>
        /// This starts as an empty array rather than null, so DestinationsCount is 0 for a new
        /// contact and loops over it need no null check.
        /// </summary>
        private ContactDestination[] m_Destinations = new ContactDestination[0];        // The destinations of the contact
        private string m_Voicemail = null;                                              // The voicemail to record the call
        private string m_VoicemailResource = null;                                      // The voicemail resource where to save the voicemail
        private string m_LastOriginator = null;                                         // The last originator used to do the call
        private int m_OriginatorStrategy = 0;                                           // The scenario to use to retry using an other originator
        private string m_Description = null;                                            // The description of the contact
        private int m_ExpectedProfit = 0;                                               // The expected profit if the call is a succesful one (CallResult)
        /// <summary>
        /// Until something is assigned, this holds the zero value of DialDisconnectionReason.
        /// </summary>
        private DialDisconnectionReason m_LastEndReason = default(DialDisconnectionReason);    // The last not undefined end reason for the dialler of the contact
        private int m_ConsecutiveEndReasonCount = 0;                                    // Number of times the last end reason happened consecutively
        private bool m_IsCallback = false;                                              // True if the call was done during a callback
        /// <summary>
        /// This is never initialised here, so it is DateTime.MinValue until a caller sets it.
        /// </summary>
        private DateTime m_MaxExecutionTime;                                            // Max execution time of the call
        private string m_TargetHandler = null;                                          // The handler that needs to be targeted
        private string m_ContactListId = null;                                          // The id of the contact list where the contact comes from
        private int m_TotalDialed = 0;                                                  // How many time the contact has been dialed
        private string m_ImportTag = null;                                              // The contact import id
        private string m_UUI = null;                                                    // The UUI to route the contact
        private string m_Originator = null;                                             // The default originator for this contact
        private string m_CarrierId = null;                                              // The carrier id for the contact (0 = use time based)
        private string m_LocationId = null;                                             // The location id to use for reaching the destination
        private int m_ImportSequence = 0;                                               // The contact import sequence
        private int m_DialingModeOverride = 0;                                          // Override of the dialing mode for this contact
        /// <summary>
        /// ToApiModel uses this id to look up the activity and, through it, the campaign.
        /// </summary>
        private string m_ActivityId = null;
        /// <summary>
        /// Entries keep their insertion order, and several entries may share the same meaning.
        /// </summary>
        private List<Tuple<FieldMeanings, object>> m_MeaningfulFields = new List<Tuple<FieldMeanings, object>>();

        /// <summary>
        /// This swaps in a new empty array instead of clearing the old one. Any caller still
        /// holding the previous array keeps its contents, and TargetDestination is not affected.
        /// </summary>
        public void ClearDestinations() {
            m_Destinations = new ContactDestination[0];
        }

        /// <summary>
        /// Id of the activity in, this contact has to be dialed
        /// </summary>
        public string ActivityId {
            get { return m_ActivityId; }
            set { m_ActivityId = value; }     
        }

        /// <summary>
        /// The CALLID of the contact
        /// </summary>
        public string ContactId {
            get {
                return m_ContactId;
            }
            set {
                m_ContactId = value;
            }
        }

        /// <summary>
        /// The customer id of the contact
        /// </summary>
        public string CustomerId {
            get {
                return m_CustomerId;
            }
            set {
                m_CustomerId = value;
            }
        }

        /// <summary>
        /// The description of the contact
        /// </summary>
        public string Description {
            get {
                return m_Description;
            }
            set {
                m_Description = value;
            }
        }

        /// <summary>
        /// The expected profit of the contact (if the call succeeds)
        /// </summary>
        public int ExpectedProfit {
            get {
                return m_ExpectedProfit;
            }
            set {
                m_ExpectedProfit = value;
            }
        }

        /// <summary>
        /// The number of destinations assigned to this contact
        /// </summary>
        public int DestinationsCount {
            get {
                // This counts only m_Destinations, so it stays 0 for a contact whose only number
                // is TargetDestination.
                return m_Destinations.Length;
            }
        }

        /// <summary>
        /// True if the call is a callback call
        /// </summary>
        public bool IsCallback {
            get {
                return m_IsCallback;
            }
            set {
                m_IsCallback = value;
            }
        }

        /// <summary>
        /// The max time of execution for the call (to not dial after the scheaduled time)
        /// </summary>
        public DateTime MaxExecutionTime {
            get {
                return m_MaxExecutionTime;
            }
            set {
                m_MaxExecutionTime = value;
            }
        }

        /// <summary>
        /// The targeted handler for the call (or an empty string if no handler has been targeted)
        /// </summary>
        public string TargetHandler {
            get {
                return m_TargetHandler;
            }
            set {
                m_TargetHandler = value;
            }
        }

        /// <summary>
        /// The id of the contact list that has provided the contact
        /// </summary>
        public string ContactListId {
            get {
                return m_ContactListId;
            }
            set {
                m_ContactListId = value;
            }
        }

        /// <summary>
        /// The destination of the contact to be called ONLY at the first go
        /// </summary>
        public ContactDestination TargetDestination {
            get {
                return m_TargetDestination;
            }
            set {
                m_TargetDestination = value;
            }
        }

        /// <summary>
        /// The number of times the end reason has been returned
        /// </summary>
        public int ConsecutiveEndReasonCount {
            get {
                return m_ConsecutiveEndReasonCount;
            }
            set {
                m_ConsecutiveEndReasonCount = value;
            }
        }

        /// <summary>
        /// The last end reason of the contact
        /// </summary>
        public DialDisconnectionReason LastEndReason {
            get {
                return m_LastEndReason;
            }
            set {
                m_LastEndReason = value;
            }
        }

        /// <summary>
        /// The number of time that the contact has been dialed
        /// </summary>
        public int TotalDialed {
            get {
                return m_TotalDialed;
            }
            set {
                m_TotalDialed = value;
            }
        }

        /// <summary>
        /// The id of the import row in the contact list
        /// </summary>
        public string ImportTag {
            get {
                return m_ImportTag;
            }
            set {
                m_ImportTag = value;
            }
        }

        /// <summary>
        /// The UUI of the contact
        /// </summary>
        public string UUI {
            get {
                return m_UUI;
            }
            set {
                m_UUI = value;
            }
        }

        /// <summary>
        /// The originator to be used for this contact
        /// </summary>
        public string Originator {
            get {
                return m_Originator;
            }
            set {
                m_Originator = value;
            }
        }

        /// <summary>
        /// The carrier to be used for this contact
        /// </summary>
        public string CarrierId {
            get {
                return m_CarrierId;
            }
            set {
                m_CarrierId = value;
            }
        }

        /// <summary>
        /// The location of destination to be used for this contact
        /// </summary>
        public string LocationId {
            get {
                return m_LocationId;
            }
            set {
                m_LocationId = value;
            }
        }

        /// <summary>
        /// The sequence number in the import file
        /// </summary>
        public int ImportSequence {
            get {
                return m_ImportSequence;
            }
            set {
                m_ImportSequence = value;
            }
        }

        /// <summary>
        /// The dialing mode that is asked for this contact.
        /// </summary>
        public int DialingModeOverride {
            get {
                return m_DialingModeOverride;
            }
            set {
                m_DialingModeOverride = value;
            }
        }

        /// <summary>
        /// The record configuration for the setting to record the call
        /// </summary>
        public string Voicemail {
            get {
                return m_Voicemail;
            }
            set {
                m_Voicemail = value;
            }
        }

        /// <summary>
        /// The resource that specifies where to store the recording for this contact
        /// </summary>
        public string VoicemailResource {
            get { return m_VoicemailResource; }
            set { m_VoicemailResource = value; }
        }

        /// <summary>
        /// The last originator that was used for dialing
        /// </summary>
        public string LastOriginator {
            get { return m_LastOriginator; }
            set { m_LastOriginator = value; }
        }

        /// <summary>
        /// The scenario to use to find a new originator
        /// </summary>
        public int OriginatorStrategy {
            get { return m_OriginatorStrategy; }
            set { m_OriginatorStrategy = value; }
        }

        /// <summary>
        /// Returns a destination for this contact
        /// </summary>
        /// <param name="index">The index of the destination (0-DestinationsCount-1)</param>
        /// <returns>The Destination</returns>
        public ContactDestination GetDestination(int index) {
            // An index outside 0..DestinationsCount-1 throws IndexOutOfRangeException.
            return m_Destinations[index];
        }

        /// <summary>
        /// Saves a destination into the contact information at the given index.
        /// It may trow an error if the index is not acceptable
        /// </summary>
        /// <param name="index">The index of the destination to save</param>
        /// <param name="destination">The destination to save</param>
        public void SetDestination(int index, ContactDestination destination) {
            // This can only replace an existing slot, because the array never grows here. New
            // destinations must go through AddDestination.
            m_Destinations[index] = destination;
        }

        /// <summary>
        /// Adds a new destination to the contact information
        /// </summary>
        /// <param name="destination">The destination to add</param>
        public void AddDestination(ContactDestination destination) {
            // Let's transfer my temporary enumeration structure into an array to be able to
            // append new destination into my contact tab
            List<ContactDestination> destinations = new List<ContactDestination>(m_Destinations);

            // Let's add the destination into this list
            destinations.Add(destination);

            // Let's trasfer this list into the tab
            m_Destinations = destinations.ToArray();
        }
        
        /// <summary>
        /// The number of destination for this contact and the provide media
        /// </summary>
        /// <param name="media">The media that hould be used for the destination</param>
        /// <returns>The number of valid destinations one can use to reach the contact on this media</returns>
        public int ValidDestinationsCount(MediaType media) {
            // Only destinations with the requested media and a non-empty number are counted. For
            // example, with a phone entry "5000", a phone entry "" and a fax entry "123", asking
            // for phone gives 1.
            int i = 0;

            // Let's count first
            for (int d = 0; d < m_Destinations.Length; d++) {
                // Let's verify that we do have the correct destination type and that the
                // number is filled into it.
                if (m_Destinations[d].Media == media && !string.IsNullOrEmpty(m_Destinations[d].Destination))
                    i++;
            }

            return i;
        }

        /// <summary>
        /// The integer is cast to FieldMeanings without validation. Adding the same meaning twice
        /// keeps both entries.
        /// </summary>
        public void AddOtherSetting(int meaning, object value) {
            m_MeaningfulFields.Add(new Tuple<FieldMeanings, object>((FieldMeanings)meaning, value));
        }
        
        /// <summary>
        /// This returns the internal list itself, so anything added or removed through it changes
        /// this contact.
        /// </summary>
        public IList<Tuple<FieldMeanings, object>> MeaningfulFields {
            get {
                return m_MeaningfulFields;
            }
        }
        #endregion
    }
}
