using System;
using ZalriRex.Data;
using System.Collections.Generic;
using System.Globalization;

namespace ZalriRex.Admin
{
    /// <summary>
    /// An appointments context: the agenda of a group of members (admin table AppointmentsContexts)
    /// </summary>
    [DBSerializable(Description = "An appointments context: the agenda of a group of members", TableName = "AppointmentsContexts")]
    public class AppointmentsContext
    {
        private string m_Id;
        private string m_Description;
        private string m_PlanningId;
        private string m_DatabaseName;
        private string m_StartTime;
        private string m_EndTime;
        private int m_Granularity;
        private int m_DefaultAppointmentDuration;
        private int m_InitialDelay;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public string Id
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

        [DBSerializableField(Length = 50)]
        public string PlanningId
        {
            get { return m_PlanningId; }
            set { m_PlanningId = value; }
        }

        [DBSerializableField(Length = 128)]
        public string DatabaseName
        {
            get { return m_DatabaseName; }
            set { m_DatabaseName = value; }
        }

        [DBSerializableField(Length = 10)]
        public string StartTime
        {
            get { return m_StartTime; }
            set { m_StartTime = value; }
        }

        [DBSerializableField(Length = 10)]
        public string EndTime
        {
            get { return m_EndTime; }
            set { m_EndTime = value; }
        }

        [DBSerializableField()]
        public int Granularity
        {
            get { return m_Granularity; }
            set { m_Granularity = value; }
        }

        [DBSerializableField()]
        public int DefaultAppointmentDuration
        {
            get { return m_DefaultAppointmentDuration; }
            set { m_DefaultAppointmentDuration = value; }
        }

        [DBSerializableField()]
        public int InitialDelay
        {
            get { return m_InitialDelay; }
            set { m_InitialDelay = value; }
        }

        internal AdminAccess m_Admin;

        /// <summary>
        /// The members of the context
        /// </summary>
        public List<AppointmentsMember> Members
        {
            get { return new List<AppointmentsMember>(m_Admin != null ? m_Admin.GetAppointmentsMembersFromContext(m_Id) : new AppointmentsMember[0]); }
        }

        /// <summary>
        /// The areas of the context
        /// </summary>
        public List<AppointmentsArea> Areas
        {
            get { return m_Admin != null ? m_Admin.GetAppointmentsAreas(m_Id) : new List<AppointmentsArea>(); }
        }

        /// <summary>
        /// The first area whose condition (an XPath expression) holds on the contact data, null
        /// when none does
        /// </summary>
        public AppointmentsArea GetMatchingArea(System.Xml.XmlDocument data)
        {
            foreach (AppointmentsArea area in Areas)
            {
                if (area.Matches(data))
                    return area;
            }
            return null;
        }

        /// <summary>
        /// Today at a time of day written HH:mm (or HH:mm:ss)
        /// </summary>
        public static DateTime ConvertToDateTime(string timeOfDay)
        {
            if (string.IsNullOrEmpty(timeOfDay))
                return DateTime.Today;
            return DateTime.Today.Add(TimeSpan.Parse(timeOfDay, CultureInfo.InvariantCulture));
        }
    }
}
