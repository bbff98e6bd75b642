using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// Answering machine detection settings of outbound activities (admin table AmdSettings)
    /// </summary>
    [DBSerializable(Description = "Answering machine detection settings of outbound activities", TableName = "AmdSettings")]
    public class AmdSettings
    {
        private string m_Id;
        private string m_ServerUrl;
        private int m_InitialSilence;
        private int m_Greeting;
        private int m_AfterGreetingSilence;
        private int m_TotalAnalysisTime;
        private int m_MinimumWordLength;
        private int m_BetweenWordsSilence;
        private int m_MaximumNumberOfWords;
        private int m_SilenceTreshold;
        private int m_RingDuration;
        private bool m_DropMachine;
        private bool m_DropHuman;
        private bool m_DropUnsure;
        private bool m_PromptMachine;
        private bool m_PromptHuman;
        private bool m_PromptUnsure;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 200)]
        public string ServerUrl
        {
            get { return m_ServerUrl; }
            set { m_ServerUrl = value; }
        }

        [DBSerializableField()]
        public int InitialSilence
        {
            get { return m_InitialSilence; }
            set { m_InitialSilence = value; }
        }

        [DBSerializableField()]
        public int Greeting
        {
            get { return m_Greeting; }
            set { m_Greeting = value; }
        }

        [DBSerializableField()]
        public int AfterGreetingSilence
        {
            get { return m_AfterGreetingSilence; }
            set { m_AfterGreetingSilence = value; }
        }

        [DBSerializableField()]
        public int TotalAnalysisTime
        {
            get { return m_TotalAnalysisTime; }
            set { m_TotalAnalysisTime = value; }
        }

        [DBSerializableField()]
        public int MinimumWordLength
        {
            get { return m_MinimumWordLength; }
            set { m_MinimumWordLength = value; }
        }

        [DBSerializableField()]
        public int BetweenWordsSilence
        {
            get { return m_BetweenWordsSilence; }
            set { m_BetweenWordsSilence = value; }
        }

        [DBSerializableField()]
        public int MaximumNumberOfWords
        {
            get { return m_MaximumNumberOfWords; }
            set { m_MaximumNumberOfWords = value; }
        }

        [DBSerializableField()]
        public int SilenceTreshold
        {
            get { return m_SilenceTreshold; }
            set { m_SilenceTreshold = value; }
        }

        [DBSerializableField()]
        public int RingDuration
        {
            get { return m_RingDuration; }
            set { m_RingDuration = value; }
        }

        [DBSerializableField()]
        public bool DropMachine
        {
            get { return m_DropMachine; }
            set { m_DropMachine = value; }
        }

        [DBSerializableField()]
        public bool DropHuman
        {
            get { return m_DropHuman; }
            set { m_DropHuman = value; }
        }

        [DBSerializableField()]
        public bool DropUnsure
        {
            get { return m_DropUnsure; }
            set { m_DropUnsure = value; }
        }

        [DBSerializableField()]
        public bool PromptMachine
        {
            get { return m_PromptMachine; }
            set { m_PromptMachine = value; }
        }

        [DBSerializableField()]
        public bool PromptHuman
        {
            get { return m_PromptHuman; }
            set { m_PromptHuman = value; }
        }

        [DBSerializableField()]
        public bool PromptUnsure
        {
            get { return m_PromptUnsure; }
            set { m_PromptUnsure = value; }
        }
    }
}
