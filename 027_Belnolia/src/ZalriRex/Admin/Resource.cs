using System;
using ZalriRex.Data;
using System.Collections.Generic;
using System.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A media resource or gateway (admin table Resources)
    /// </summary>
    [DBSerializable(Description = "A media resource or gateway", TableName = "Resources")]
    public class Resource : AdminObject
    {
        private string m_Id;
        private string m_Description;
        private string m_BaseUri;
        private string m_LocationId;
        private string m_UserAgent;
        private double m_Cost;
        private int m_MaxLines;
        private int m_MaxInLines;
        private int m_MaxOutLines;
        private string m_OutboundGateway;
        private string m_Announcer;
        private string m_AnsweringMachineDetector;
        private string m_ConferenceBridge;
        private string m_HoldMusicPlayer;
        private string m_IvrPlayer;
        private string m_QueueLoopPlayer;
        private string m_Monitoring;
        private string m_Recording;
        private string m_RecordingPlayer;
        private string m_Ringer;
        private string m_SSHSettings;
        private string m_GroupKey;
        private int m_State;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public override string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 500)]
        public string Description
        {
            get { return m_Description; }
            set { m_Description = value; }
        }

        [DBSerializableField(Length = 200)]
        public string BaseUri
        {
            get { return m_BaseUri; }
            set { m_BaseUri = value; }
        }

        [DBSerializableField(Length = 50)]
        public string LocationId
        {
            get { return m_LocationId; }
            set { m_LocationId = value; }
        }

        [DBSerializableField(Length = 200)]
        public string UserAgent
        {
            get { return m_UserAgent; }
            set { m_UserAgent = value; }
        }

        [DBSerializableField(FieldType = SqlDbType.Float)]
        public double Cost
        {
            get { return m_Cost; }
            set { m_Cost = value; }
        }

        [DBSerializableField()]
        public int MaxLines
        {
            get { return m_MaxLines; }
            set { m_MaxLines = value; }
        }

        [DBSerializableField()]
        public int MaxInLines
        {
            get { return m_MaxInLines; }
            set { m_MaxInLines = value; }
        }

        [DBSerializableField()]
        public int MaxOutLines
        {
            get { return m_MaxOutLines; }
            set { m_MaxOutLines = value; }
        }

        [DBSerializableField(Length = 200)]
        public string OutboundGateway
        {
            get { return m_OutboundGateway; }
            set { m_OutboundGateway = value; }
        }

        [DBSerializableField(Length = 200)]
        public string Announcer
        {
            get { return m_Announcer; }
            set { m_Announcer = value; }
        }

        [DBSerializableField(Length = 200)]
        public string AnsweringMachineDetector
        {
            get { return m_AnsweringMachineDetector; }
            set { m_AnsweringMachineDetector = value; }
        }

        [DBSerializableField(Length = 200)]
        public string ConferenceBridge
        {
            get { return m_ConferenceBridge; }
            set { m_ConferenceBridge = value; }
        }

        [DBSerializableField(Length = 200)]
        public string HoldMusicPlayer
        {
            get { return m_HoldMusicPlayer; }
            set { m_HoldMusicPlayer = value; }
        }

        [DBSerializableField(Length = 200)]
        public string IvrPlayer
        {
            get { return m_IvrPlayer; }
            set { m_IvrPlayer = value; }
        }

        [DBSerializableField(Length = 200)]
        public string QueueLoopPlayer
        {
            get { return m_QueueLoopPlayer; }
            set { m_QueueLoopPlayer = value; }
        }

        [DBSerializableField(Length = 200)]
        public string Monitoring
        {
            get { return m_Monitoring; }
            set { m_Monitoring = value; }
        }

        [DBSerializableField(Length = 200)]
        public string Recording
        {
            get { return m_Recording; }
            set { m_Recording = value; }
        }

        [DBSerializableField(Length = 200)]
        public string RecordingPlayer
        {
            get { return m_RecordingPlayer; }
            set { m_RecordingPlayer = value; }
        }

        [DBSerializableField(Length = 200)]
        public string Ringer
        {
            get { return m_Ringer; }
            set { m_Ringer = value; }
        }

        [DBSerializableField(Length = 500)]
        public string SSHSettings
        {
            get { return m_SSHSettings; }
            set { m_SSHSettings = value; }
        }

        [DBSerializableField(Length = 50)]
        public override string GroupKey
        {
            get { return m_GroupKey; }
            set { m_GroupKey = value; }
        }

        [DBSerializableField()]
        public int State
        {
            get { return m_State; }
            set { m_State = value; }
        }

        /// <summary>
        /// Active when State is above 0
        /// </summary>
        public bool Active
        {
            get { return m_State > 0; }
        }

        public bool Enabled
        {
            get { return m_State > 0; }
        }

        private List<ResourceCarrier> m_Carriers = new List<ResourceCarrier>();

        /// <summary>
        /// The carriers reached through the resource (admin table ResourceCarriers), set by
        /// AdminAccess
        /// </summary>
        public List<ResourceCarrier> Carriers
        {
            get { return m_Carriers; }
            internal set { m_Carriers = value; }
        }
    }
}
