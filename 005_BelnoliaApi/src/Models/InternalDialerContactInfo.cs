/*
 * Declares passive data contracts with no logic: a dialer contact with its destinations and data
 * fields, agent-side contact details, a qualification outcome with retry and callback settings,
 * contact import options, and an import result. Each DataMember without a Name uses the member's
 * own name on the wire, so renaming a member changes the contract. The alias lines decide which
 * external types ContactState, DialingMode and DialDisconnectionReason refer to. ClassMapping
 * registers every class here except ContactDestination, and it gives DialerContactInfo and
 * AgentContactInfo the same key.
 */
using Belnolia.Api.Admin.Models;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Data;
using ContactState = ZalriRex.ContactState;
using DialingMode = ZalriRex.Admin.DialingMode;
using DialDisconnectionReason = ZalriRex.DialDisconnectionReason;

namespace Belnolia.Api.Models
{
    /// <summary>
    /// This class is not sealed, unlike the contact classes below, and ClassMapping does not list
    /// it; it travels as an element of DialerContactInfo.Destinations.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ContactDestination
    {
        public ContactDestination() { }

        [DataMember]
        public MediaType Media { get; set; }

        [DataMember]
        public ContactAddressType AddressType { get; set; }

        [DataMember]
        public string Address { get; set; }

        /// <summary>
        /// Cost is a field marked DataMember, so it is part of the data contract like the
        /// properties here.
        /// </summary>
        [DataMember]
        public int Cost;
    }

    /// <summary>
    /// Sealed, so no subclass can add members to this contract; ClassMapping lists it under the key
    /// ContactInfo.
    /// </summary>
    [Serializable]
    [DataContract]
    public sealed class DialerContactInfo
    {

        public DialerContactInfo()
        { }
       
        [DataMember]
        public string InternalId { get; set; }

        /// <summary>
        /// Stays null when never set, so callers must check before iterating; the serializer writes
        /// elements in enumeration order.
        /// </summary>
        [DataMember]
        public IList<ContactDestination> Destinations { get; set; }

        /// <summary>
        /// Values are typed object, so any runtime type other than the primitives must be among the
        /// serializer's known types or serialization fails.
        /// </summary>
        [DataMember]
        public System.Collections.Generic.IDictionary<string, object> DataFields { get; set; }

        /// <summary>
        /// Maps a FieldMeaning to a sequence of values, and the same known-type rule applies to
        /// each object element.
        /// </summary>
        [DataMember]
        public System.Collections.Generic.IDictionary<FieldMeaning, System.Collections.Generic.IEnumerable<object>> DataProperties { get; set; }

        [DataMember]
        public string ContactId { get; set; }

        [DataMember]
        public string CustomerId { get; set; }

        [DataMember]
        public string Voicemail { get; set; }

        [DataMember]
        public string VoicemailResource { get; set; }


        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public int ExpectedProfit { get; set; }

        [DataMember]
        public bool IsCallback { get; set; }

        /// <summary>
        /// An unset DateTime holds DateTime.MinValue, and that is the value a receiver gets.
        /// </summary>
        [DataMember]
        public DateTime MaxExecutionTime { get; set; }

        [DataMember]
        public string TargetHandler { get; set; }

        [DataMember]
        public string ContactListId { get; set; }

        [DataMember]
        public int ConsecutiveEndReasonCount { get; set; }

        [DataMember]
        public DialDisconnectionReason LastEndReason { get; set; }

        [DataMember]
        public int TotalDialed { get; set; }

        [DataMember]
        public string ImportTag { get; set; }

        [DataMember]
        public string UUI { get; set; }

        [DataMember]
        public int ImportSequence { get; set; }

        /// <summary>
        /// The alias at the top of the file decides which DialingMode type this is.
        /// </summary>
        [DataMember]
        public DialingMode DialingModeOverride { get; set; }

        [DataMember]
        public string ActivityId { get; set; }

        [DataMember]
        public string CampaignId { get; set; }

        [DataMember]
        public string Originator { get; set; }

        [DataMember]
        public string LastOriginator { get; set; }

        [DataMember]
        public int OriginatorStrategy { get; set; }

        [DataMember]
        public string CarrierId { get; set; }

        [DataMember]
        public string LocationId { get; set; }

    }

    /// <summary>
    /// Shares the ClassMapping key ContactInfo with DialerContactInfo, so that key alone does not
    /// tell the two apart.
    /// </summary>
    [Serializable]
    [DataContract]
    public sealed class AgentContactInfo
    {

        [DataMember]
        public MediaType Media { get; set; }
         
        [DataMember]
        public string ContactId { get; set; }
        
        [DataMember]
        public ContactState State { get; set; }
        
        [DataMember]
        public string Origin { get; set; }
        
        [DataMember]
        public string Destination { get; set; }
        
        [DataMember]
        public string UUI { get; set; }
        
        [DataMember]
        public string Language { get; set; }
        
        [DataMember]
        public string ActivityId { get; set; }
        
        [DataMember]
        public string QueueId { get; set; }
        
        [DataMember]
        public ContactDirection Direction { get; set; }
        
        [DataMember]
        public string Context { get; set; }
        
        [DataMember]
        public string CustomerId { get; set; }
        
        [DataMember]
        public string CustomerDescription { get; set; }
        
        [DataMember]
        public string InternalId { get; set; }
        
        [DataMember]
        public string Script { get; set; }

        [DataMember]
        public string CampaignId { get; set; }

        [DataMember]
        public string ScriptParams { get; set; }

    }

    /// <summary>
    /// Carries one qualification outcome: the action to take, flags for hangup and dial limits, a
    /// retry delay and a callback window.
    /// </summary>
    [Serializable]
    [DataContract]
    public sealed class AgentQualificationAction
    {

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public bool Argued { get; set; }

        [DataMember]
        public int Positive { get; set; }

        [DataMember]
        public QualificationActionType Action { get; set; }

        [DataMember]
        public string NewActivityId { get; set; }
        
        [DataMember]
        public int SystemMapping { get; set; }

        [DataMember]
        public string ActionParameters { get; set; }

        [DataMember]
        public string CustomValue { get; set; }

        [DataMember]
        public bool Exportable { get; set; }

        [DataMember]
        public bool TriggerHangup { get; set; }

        [DataMember]
        public bool IgnoreMaxDialAttempts { get; set; }

        /// <summary>
        /// An unset TimeSpan is TimeSpan.Zero.
        /// </summary>
        [DataMember]
        public TimeSpan RetryDelay { get; set; }

        [DataMember]
        public string CallbackNumber { get; set; }

        /// <summary>
        /// The callback window is two independent DateTime values, and nothing here enforces that
        /// the start comes before the end.
        /// </summary>
        [DataMember]
        public DateTime CallbackStartTime { get; set; }

        [DataMember]
        public DateTime CallbackEndTime { get; set; }

        [DataMember]
        public string CallbackTargetAgent { get; set; }

        [DataMember]
        public string Memo { get; set; }

    }


    /// <summary>
    /// Uses public fields instead of properties; DataMember on a field works the same way, and the
    /// field name becomes the wire name.
    /// </summary>
    [Serializable]
    [DataContract]
    public sealed class ImportContactsInfo
    {
        [DataMember]
        public string CampaignId;

        [DataMember]
        public string Activityid;

        [DataMember]
        public string SourceFile;

        [DataMember]
        public string DecimalSeparator;

        /// <summary>
        /// The column separator and string delimiter are single chars, while DecimalSeparator is a
        /// string.
        /// </summary>
        [DataMember]
        public char ColumnsSeparator;

        [DataMember]
        public char StringDelimiter;

        [DataMember]
        public bool FirstRowContainsHeader;

        [DataMember]
        public DataTable SourceTableProperties;

        [DataMember]
        public System.Collections.Generic.List<string> TargetFields; 

        /// <summary>
        /// Declared as IEnumerable, so a lazy sequence assigned here is enumerated only when the
        /// object is serialized.
        /// </summary>
        [DataMember]
        public IEnumerable<string> PreferredAgentAndTeamIds;

        [DataMember]
        public string ImportTag;

        /// <summary>
        /// MaxDialAttemps is the wire name exactly as spelled.
        /// </summary>
        [DataMember]
        public int MaxDialAttemps;

        [DataMember]
        public bool RemoveNonNumeric;

        [DataMember]
        public string PrefixToRemove;

        [DataMember]
        public string PrefixToAdd;

        [DataMember]
        public string SourceNumberFormat;

    }

    /// <summary>
    /// Reports one import step: its action type and the counts of added records and added sequence.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ImportContactsAction
    {
        [DataMember]
        public ImportContactsActionType ActionType { get; set; }

        [DataMember]
        public int AddedRecords { get; set; }

        [DataMember]
        public int AddedSequence { get; set; }

    }

}
