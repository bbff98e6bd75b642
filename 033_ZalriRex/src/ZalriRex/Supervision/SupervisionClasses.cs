using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZalriRex.Supervision
{
    /// <summary>
    /// Defines the type of data that is refreshed
    /// </summary>
    [Flags]
    public enum SupervisionRefreshType
    {
        None = 0x00000,
        Parameter = 0x00001,
        Realtime = 0x00002,
        History = 0x00004,
        Production = 0x00008
    };

    /// <summary>
    /// Defines the type of data supported by supervision suites
    /// </summary>
    public enum SupervisionDataClass : int
    {
        /// <summary>
        /// None is -1 so that Agent keeps the value 0; any stored or sent numbers depend on these
        /// explicit values.
        /// </summary>
        None = -1,
        Agent = 0,
        Queue = 1,
        Contact = 2,
        ContactHistory = 3,
        Inbound = 4,
        Outbound = 5,
        Campaign = 6,
        Team = 7
    };

    /// <summary>
    /// Defines the list of productions that are supported in Supervision
    /// </summary>
    public enum SupProduction
    {
        PositiveCount,
        PositiveSum,
        NegativeCount,
        NegativeSum,
        ArguedCount,
        QualifiedCount,
        NotQualifiedCount,
        DialingActionTime,
        DialingActionPosTime,
        DialingActionNegTime,
        DialingActionArgTime,
        OnlineActionTime,
        OnlineActionPosTime,
        OnlineActionNegTime,
        OnlineActionArgTime,
        OnHoldActionTime,
        OnHoldActionPosTime,
        OnHoldActionNegTime,
        OnHoldActionArgTime,
        WrapUpActionTime,
        WrapUpActionPosTime,
        WrapUpActionNegTime,
        WrapUpActionArgTime,
        CompletedContacts,
        CompletedContactsTime,
        cal_CommunicationActionTime,
	    cal_CommunicationActionPosTime,
	    cal_CommunicationActionNegTime,
	    cal_CommunicationActionArgTime,
	    cal_WorkActionTime,
	    cal_WorkActionPosTime,
	    cal_WorkActionNegTime,
	    cal_WorkActionArgTime,
	    cal_AvgArgComTime,
	    cal_AvgArgWorkTime,
	    cal_AvgPosComTime,
	    cal_AvgPosWorkTime,
	    cal_AvgNegComTime,
	    cal_AvgNegWorkTime,
	    cal_RatioTotQual_Tot,
	    cal_RatioArg_Tot,
	    cal_RatioArg_TotQual,
	    cal_RatioPos_Tot,
	    cal_RatioPos_TotQual,
	    cal_RationPos_Arg,
	    cal_RatioNeg_Tot,
	    cal_RatioNeg_TotQual,
	    cal_RationNeg_Arg,
        cal_AvgPosValue,
	    cal_AvgNegValue,
        sys_Reset,
        AgentHandledCount,
        cal_AvgComTime

    };         

    /// <summary>
    /// Defines the functional set of inbound parameters
    /// </summary>
    public enum SupervisionInboundParameter
    {
        Id,
        Description,
        GroupKey,
        CampaignId,
        CampaignName
    };

    /// <summary>
    /// Defines the method that will handle supervision events
    /// </summary>
    public delegate void SupervisionEventHandler(SupervisionEventArgs e);
    /// <summary>
    /// Handler for refresh events that also carry which kind of data changed.
    /// </summary>
    public delegate void SupervisionChangeEventHandler(SupervisionChangeEventArgs e);

    /// <summary>
    /// Return arguments that are used by delegates that handle supervision events
    /// </summary>
    public class SupervisionEventArgs
    {
        SupervisionDataClass dataClass;
        string identifier;

        /// <summary>
        /// Initializes a new instance of the <see cref="SupervisionEventArgs"/> class.
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        /// <param name="dataClass">The data class.</param>
        public SupervisionEventArgs(string identifier, SupervisionDataClass dataClass)
        {
            this.dataClass = dataClass;
            this.identifier = identifier;
        }

        /// <summary>
        /// A unique identifier that can be: an item index, item key or an unique value
        /// </summary>
        public string Identifier
        {
            get { return identifier; }
            // Setters are internal, so only this assembly can change the identifier or data class
            // after the object is built.
            internal set { identifier = value; }
        }

        /// <summary>
        /// Defines the data class sent with the event
        /// </summary>
        public SupervisionDataClass DataClass
        {
            get { return dataClass; }
            internal set { dataClass = value; }
        }
    }

    /// <summary>
    /// Adds the refresh kind to the base arguments; one event may report several kinds combined as
    /// flags.
    /// </summary>
    public class SupervisionChangeEventArgs : SupervisionEventArgs
    {
        SupervisionRefreshType refreshType;

        public SupervisionChangeEventArgs(string identifier, SupervisionDataClass dataClass, SupervisionRefreshType refreshType)
            : base(identifier, dataClass) 
            {
                this.refreshType = refreshType;
            }

        /// <summary>
        /// Defines the type of data that is refreshed
        /// </summary>
        public SupervisionRefreshType RefeshType
        {
            get { return refreshType; }
            internal set { refreshType = value; }
        }
    }
}
