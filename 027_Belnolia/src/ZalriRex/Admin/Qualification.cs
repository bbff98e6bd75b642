using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A qualification of contacts (admin table Qualifications)
    /// </summary>
    [DBSerializable(Description = "A qualification of contacts", TableName = "Qualifications")]
    public class Qualification : AdminObject
    {
        private string m_Id;
        private string m_ParentId;
        private string m_ShortCode;
        private string m_Description;
        private int m_Positive;
        private bool m_PositiveUpdatable;
        private bool m_Argued;
        private bool m_Exportable;
        private string m_GroupKey;
        private bool m_Active;
        private int m_DisplayOrder;
        private int m_Action;
        private string m_ActionParameters;
        private int m_Delay;
        private string m_NewActivity;
        private int m_SystemMapping;
        private string m_CustomValue;
        private bool m_TriggerHangup;
        private bool? m_KeepRecording;
        private bool m_IgnoreMaxDialAttempts;
        private string m_WorkflowId;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public override string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 50)]
        public string ParentId
        {
            get { return m_ParentId; }
            set { m_ParentId = value; }
        }

        [DBSerializableField(Length = 50)]
        public string ShortCode
        {
            get { return m_ShortCode; }
            set { m_ShortCode = value; }
        }

        [DBSerializableField(Length = 500)]
        public string Description
        {
            get { return m_Description; }
            set { m_Description = value; }
        }

        [DBSerializableField()]
        public int Positive
        {
            get { return m_Positive; }
            set { m_Positive = value; }
        }

        [DBSerializableField()]
        public bool PositiveUpdatable
        {
            get { return m_PositiveUpdatable; }
            set { m_PositiveUpdatable = value; }
        }

        [DBSerializableField()]
        public bool Argued
        {
            get { return m_Argued; }
            set { m_Argued = value; }
        }

        [DBSerializableField()]
        public bool Exportable
        {
            get { return m_Exportable; }
            set { m_Exportable = value; }
        }

        [DBSerializableField(Length = 50)]
        public override string GroupKey
        {
            get { return m_GroupKey; }
            set { m_GroupKey = value; }
        }

        [DBSerializableField()]
        public bool Active
        {
            get { return m_Active; }
            set { m_Active = value; }
        }

        [DBSerializableField()]
        public int DisplayOrder
        {
            get { return m_DisplayOrder; }
            set { m_DisplayOrder = value; }
        }

        [DBSerializableField()]
        public int Action
        {
            get { return m_Action; }
            set { m_Action = value; }
        }

        [DBSerializableField(Length = 500)]
        public string ActionParameters
        {
            get { return m_ActionParameters; }
            set { m_ActionParameters = value; }
        }

        [DBSerializableField()]
        public int Delay
        {
            get { return m_Delay; }
            set { m_Delay = value; }
        }

        [DBSerializableField(Length = 50)]
        public string NewActivity
        {
            get { return m_NewActivity; }
            set { m_NewActivity = value; }
        }

        [DBSerializableField()]
        public int SystemMapping
        {
            get { return m_SystemMapping; }
            set { m_SystemMapping = value; }
        }

        [DBSerializableField(Length = 500)]
        public string CustomValue
        {
            get { return m_CustomValue; }
            set { m_CustomValue = value; }
        }

        [DBSerializableField()]
        public bool TriggerHangup
        {
            get { return m_TriggerHangup; }
            set { m_TriggerHangup = value; }
        }

        [DBSerializableField()]
        public bool? KeepRecording
        {
            get { return m_KeepRecording; }
            set { m_KeepRecording = value; }
        }

        [DBSerializableField()]
        public bool IgnoreMaxDialAttempts
        {
            get { return m_IgnoreMaxDialAttempts; }
            set { m_IgnoreMaxDialAttempts = value; }
        }

        [DBSerializableField(Length = 50)]
        public string WorkflowId
        {
            get { return m_WorkflowId; }
            set { m_WorkflowId = value; }
        }

        private int m_AllowedPostWrapup;
        private int m_DeniedPostWrapup;
        private int m_WrapupTime;
        private bool? m_WrapupExtendable;
        private int m_AutoReadyDelay;

        [DBSerializableField()]
        public int AllowedPostWrapup
        {
            get { return m_AllowedPostWrapup; }
            set { m_AllowedPostWrapup = value; }
        }

        [DBSerializableField()]
        public int DeniedPostWrapup
        {
            get { return m_DeniedPostWrapup; }
            set { m_DeniedPostWrapup = value; }
        }

        /// <summary>
        /// Wrap-up time, in seconds, added, taken off or set as AllowedPostWrapupOptions tell
        /// </summary>
        [DBSerializableField()]
        public int WrapupTime
        {
            get { return m_WrapupTime; }
            set { m_WrapupTime = value; }
        }

        [DBSerializableField()]
        public bool? WrapupExtendable
        {
            get { return m_WrapupExtendable; }
            set { m_WrapupExtendable = value; }
        }

        [DBSerializableField()]
        public int AutoReadyDelay
        {
            get { return m_AutoReadyDelay; }
            set { m_AutoReadyDelay = value; }
        }

        public PostWrapupOption AllowedPostWrapupOptions
        {
            get { return (PostWrapupOption)m_AllowedPostWrapup; }
        }

        public PostWrapupOption DeniedPostWrapupOptions
        {
            get { return (PostWrapupOption)m_DeniedPostWrapup; }
        }
        internal AdminAccess m_Admin;

        public QualificationAction ActionValue
        {
            get { return (QualificationAction)m_Action; }
        }

        /// <summary>
        /// The id of the parent qualification
        /// </summary>
        public string Parent
        {
            get { return m_ParentId; }
        }

        /// <summary>
        /// The qualifications under this one, in display order
        /// </summary>
        public Qualification[] Children
        {
            get { return m_Admin != null ? m_Admin.GetChildQualifications(m_Id) : new Qualification[0]; }
        }
    }
}
