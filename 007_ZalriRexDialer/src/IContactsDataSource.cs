using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Xml;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.Dialer
{
    /// <summary>
    /// One contact list of an activity: hands out contacts to dial and records what became of
    /// them. Later versions (IContactsDataSource2 to 9) add overloads; the dialer uses the
    /// newest one a source implements.
    /// </summary>
    public interface IContactsDataSource : IDisposable, IComparable
    {
        string Id { get; }
        int LastProfit { get; set; }
        int ExpectedProfit { get; }
        int MaxConsecutiveEndDetections { get; set; }
        int MaxRetrievalSkipped { get; set; }
        bool UseConnectionPool { get; set; }
        IMonitoring Monitoring { get; set; }

        void Initialize(string id, string connection, string dataSource, XmlNodeList configuration, NameValueCollection extraData);

        ContactInformation GetContact(string contactId);
        ContactInformation GetContact(string contactId, string customerId);
        ContactInformation[] GetNextContacts(int count, MediaType media, string activity);
        ContactInformation[] GetNextProgressiveContacts(int count, MediaType media, string activity);
        ContactInformation[] GetNonTargetedCallbacks(int count, MediaType media, string activity, bool needDialingModeOverride);
        ContactInformation[] GetTargetedCallbacks(MediaType media, string currentActivity);
        SystemDataInformation GetSystemDataInformation(MediaType media, string activity);

        void SetContactDialingStatus(string internalId, string activity, string contactId, DialDisconnectionReason disconnectReason, string destination);
        void SuggestNextActionIsCallback(string contactId, string agentId, string targetHandler, string targetActivityId, string previousActivity, string targetDestination, DateTime dialStartDate, DateTime dialEndDate, int dialingModeOverride, bool increaseDialed);
        void SuggestNextActionIsRetryAt(string contactId, ContactState state, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed);
        void SuggestNextActionIsRetryNotBefore(string contactId, ContactState state, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed);
        void SuggestNextActionIsDoNotRetry(string contactId, ContactState state, string agentId, bool increaseDialed);
        void SetNewActivity(string contactId, string newActivityId, ContactState state, string handlerActivity, string handler);
        void UnlockContacts(string[] ids);
        void SetQualification(string contactId, string qualificationId);
        IDictionary<string, int> DBAction(string toExecute);

        void VerifyMissedAndRetryNotBefore(int count, int delay, int dialingModeOverride);
        void VerifyMissedAndRetryAt(int count, int delay, int dialingModeOverride);
        void VerifyMissedAndDoNotRetry(int count);
        void VerifyMissedAndCallback(int count, int delay, int dialingModeOverride);
    }

    /// <summary>Adds the qualification's details and the consecutive-miss checks.</summary>
    public interface IContactsDataSource2 : IContactsDataSource
    {
        void SetQualification(string contactId, string qualificationId, bool argued, int positive, bool exportable);
        void VerifyMissedAndRetryNotBefore(int count, int consecutiveness, int delayInMinutes, int dialInProgressive);
        void VerifyMissedAndRetryAt(int count, int consecutiveness, int delayInMinutes, int dialInProgressive);
        void VerifyMissedAndDoNotRetry(int count, int consecutiveness);
        void VerifyMissedAndCallback(int count, int consecutiveness, int delayInMinutes, int validityInMinutes, int dialInProgressive, bool looseTaregtHandler);
    }

    /// <summary>Adds the count of contacts dialable now.</summary>
    public interface IContactsDataSource3 : IContactsDataSource2
    {
        int[] GetDialableNowCount(MediaType media, string currentActivity);
    }

    /// <summary>Adds initialisation from connection properties instead of a connection string.</summary>
    public interface IContactsDataSource4 : IContactsDataSource3
    {
        void Initialize(string id, ZalriRex.Data.DBConnectionProperties connectionProperties, string dataSource, XmlNodeList configuration, NameValueCollection extraData);
    }

    /// <summary>
    /// A source outside the database (such as a CRM): initialised with the admin access and told
    /// when a contact's dial starts and ends.
    /// </summary>
    public interface IContactsDataSource5 : IContactsDataSource
    {
        void Initialize(string id, string connection, string dataSource, XmlNodeList configuration, NameValueCollection extraData, AdminAccess admin);
        void SetDialingStarted(string contactId);
        void SetContactTerminated(string contactId, string agentId);
    }

    /// <summary>Adds the voicemail to record on a callback.</summary>
    public interface IContactsDataSource6 : IContactsDataSource4
    {
        void SuggestNextActionIsCallback(string contactId, string agentId, string targetHandler, string targetActivityId, string previousActivity, string targetDestination, DateTime dialStartDate, DateTime dialEndDate, int dialingModeOverride, bool increaseDialed, string voicemail, string voicemailResource);
    }

    /// <summary>Adds the UUI to route a callback with.</summary>
    public interface IContactsDataSource7 : IContactsDataSource6
    {
        void SuggestNextActionIsCallback(string contactId, string agentId, string targetHandler, string targetActivityId, string previousActivity, string targetDestination, DateTime dialStartDate, DateTime dialEndDate, int dialingModeOverride, bool increaseDialed, string voicemail, string voicemailResource, string uui);
    }

    /// <summary>The consecutive-miss checks also give the handlers whose contacts they moved.</summary>
    public interface IContactsDataSource8 : IContactsDataSource7
    {
        void VerifyMissedAndRetryNotBefore(int count, int consecutiveness, int delayInMinutes, int dialingModeOverride, out IEnumerable<string> targetHandlers);
        void VerifyMissedAndRetryAt(int count, int consecutiveness, int delayInMinutes, int dialingModeOverride, out IEnumerable<string> targetHandlers);
        void VerifyMissedAndDoNotRetry(int count, int consecutiveness, out IEnumerable<string> targetHandlers);
        void VerifyMissedAndCallback(int count, int consecutiveness, int delayInMinutes, int validityInMinutes, int dialingModeOverride, bool looseTaregtHandler, out IEnumerable<string> targetHandlers);
    }

    /// <summary>Adds the originator used for the dial to the dialing status.</summary>
    public interface IContactsDataSource9 : IContactsDataSource8
    {
        void SetContactDialingStatus(string internalId, string activity, string contactId, DialDisconnectionReason disconnectReason, string destination, string originator, int originatorStrategy);
    }
}
