/*
 * Models agenda data: addresses, routes, appointments that write themselves to a SQL Server table,
 * per-user calendars grouped by user name, and a schedule that rates fixed-length time slots by
 * how busy a group is. Each appointment setter clears a stored flag, and Store sets it again only
 * after both of its commands have run, so repeat calls skip unchanged appointments. Configuration
 * keeps process-wide lists of agenda links and geolocalization providers, created by type name
 * from name/value settings. Schedule reads every member's calendar through PersonalCalendar's
 * range indexer, sorts each result by start time, then sweeps the range slot by slot to count
 * overlapping appointments.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Collections.Specialized;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;

namespace Belnolia.Agenda
{
	/// <summary>
	/// Address with coordinates; every string field starts empty, and the four-argument constructor
	/// and every string setter turn null into empty, so the string properties never return null.
	/// </summary>
	[Serializable]
	public class Location
	{
		private double m_Longitude;
		private double m_Latitude;

		private string m_Display = string.Empty;
		private string m_AddressLine = string.Empty;
		private string m_AddressDetails1 = string.Empty;
		private string m_AddressDetails2 = string.Empty;
		private string m_PostalCode = string.Empty;
		private string m_City = string.Empty;
		private string m_Country = string.Empty;
		private string m_Division = string.Empty;

		internal Location() { }

		public Location(string addressLine, string postalCode, string city, string country)
		{
			m_AddressLine = addressLine == null ? string.Empty : addressLine;
			m_PostalCode = postalCode == null ? string.Empty : postalCode;
			m_City = city == null ? string.Empty : city;
			m_Country = country == null ? string.Empty : country;            
			// Display is built once here from address line, postal code and city only, leaving
			// country out; for ("Main 1", "1000", "Town") it is "Main 1, 1000 Town". Later
			// property changes do not rebuild it.
			m_Display = m_AddressLine + ", " + m_PostalCode + " " + m_City;            
		}

		/// <summary>
		/// Passes a null country, which the main constructor stores as an empty string.
		/// </summary>
		public Location(string addressLine, string postalCode, string city) : this(addressLine,postalCode,city,null){}

		/// <summary>
		/// With XmlSerializer, as used by Appointment.Store, Display becomes an attribute of the
		/// Location element, while the other public properties become child elements.
		/// </summary>
		[XmlAttribute]
		public string Display { 
			get { return m_Display; } 
			set { m_Display = value == null ? string.Empty : value; }
		}
		public string AddressLine { 
			get { return m_AddressLine; } 
			set { m_AddressLine = value == null ? string.Empty : value; }
		}
		public string AddressDetails1 { 
			get { return m_AddressDetails1; } 
			set { m_AddressDetails1 = value == null ? string.Empty : value; }
		}
		public string AddressDetails2 { 
			get { return m_AddressDetails2; } 
			set { m_AddressDetails2 = value == null ? string.Empty : value; }
		}
		public string PostalCode { 
			get { return m_PostalCode; } 
			set { m_PostalCode = value == null ? string.Empty : value; }
		}
		public string City { 
			get { return m_City; } 
			set { m_City = value == null ? string.Empty : value; }
		}
		public string Country { 
			get { return m_Country; } 
			set { m_Country = value == null ? string.Empty : value; }
		}
		public string Division { 
			get { return m_Division; } 
			set { m_Division = value == null ? string.Empty : value; }
		}
		/// <summary>
		/// Coordinates are plain doubles with no range check, and they stay 0 until set.
		/// </summary>
		public double Latitude { 
			get { return m_Latitude; } 
			set { m_Latitude = value; }
		}
        public double Longitude
        {
            get
            {
                return m_Longitude;
            }
            set
            {
                m_Longitude = value;
            }
        }	
       	/// <summary>
       	/// Returns the stored Display text, which is not rebuilt from the current address fields.
       	/// </summary>
       	public override string ToString()
		{
			return m_Display;
		}		
	}

    /// <summary>
    /// Holds a computed route with no behaviour of its own. The three-argument constructor leaves
    /// Instructions and RawImage null.
    /// </summary>
    public class Route
    {
        private Location[] m_WayPoints;
        private double m_Distance;
        private TimeSpan m_Time;
        private string[] m_Instructions;
        private byte[] m_RawImage;

        public Route (Location[] wayPoints, double distance, TimeSpan time)
        {
            m_WayPoints = wayPoints;
            m_Distance = distance;
            m_Time = time;
        }

        public Route (Location[] wayPoints, double distance, TimeSpan time, string[] instructions, byte[] imageData)
            : this (wayPoints, distance, time)
        {
            m_Instructions = instructions;
            m_RawImage = imageData;
        }

        /// <summary>
        /// The first waypoint; a null or empty waypoint array makes this throw.
        /// </summary>
        public Location Origin
        {
            get
            {
                return m_WayPoints [0];
            }
        }

        /// <summary>
        /// The last waypoint; with a single waypoint it is the same object as Origin.
        /// </summary>
        public Location Destination
        {
            get
            {
                return m_WayPoints [m_WayPoints.Length - 1];
            }
        }

        public Location this [int index]
        {
            get
            {
                return m_WayPoints [index];
            }
        }

        public double Distance
        {
            get
            {
                return m_Distance;
            }
        }

        public TimeSpan Time
        {
            get
            {
                return m_Time;
            }
        }

        public string[] Instructions
        {
            get
            {
                return m_Instructions;
            }
        }

        /// <summary>
        /// Returns the field's own array, so callers share it with this route.
        /// </summary>
        public byte[] RawImage
        {
            get
            {
                return m_RawImage;
            }
        }
    }

    public class Appointment : IAppointment
    {
        protected string m_Id;
        protected string m_MemberId;
        protected DateTime m_StartTime;
        protected DateTime m_EndTime;
        protected string m_Title;
        protected string m_Description;
        protected Location m_Location;
        /// <summary>
        /// True while the in-memory values match what Store last wrote. Every settable property
        /// clears it, and only a complete Store sets it.
        /// </summary>
        protected bool m_Stored = false;
        /// <summary>
        /// Set only by DummyAppointment. Schedule leaves dummies out of its total appointment count
        /// but still counts them as occupying slots.
        /// </summary>
        protected bool m_Dummy = false;

        public Appointment(string memberId, DateTime startTime, DateTime endTime, string title, string description, Location location)
        {
            m_MemberId = memberId;
            m_StartTime = startTime;
            m_EndTime = endTime;
            m_Title = title;
            m_Description = description;
            m_Location = location;
        }

        /// <summary>
        /// Duration is in minutes; a 09:00 start with duration 90 ends at 10:30.
        /// </summary>
        public Appointment(string memberId, DateTime startTime, int duration, string title, string description, Location location) : 
            this(memberId,startTime,startTime.AddMinutes(duration),title,description,location)
        {}

        /// <summary>
        /// Stays null until the first Store assigns a GUID, and is then reused so later saves
        /// update the same row.
        /// </summary>
        public string Id { get { return m_Id; } }

        public string MemberId 
        { 
            get
            {
                return m_MemberId;
            }
            set
            {
                m_MemberId = value;
                m_Stored = false;
            }
        }

        public DateTime StartTime 
        { 
            get { return m_StartTime; } 
            set { 
                m_StartTime = value; 
                m_Stored = false;
            } 
        }
        public DateTime EndTime
        {
            get { return m_EndTime; }
            set { m_EndTime = value; m_Stored = false; }
        }
        public string Title { 
            get { return m_Title; } 
            set { 
                m_Title = value; 
                m_Stored = false;
            } 
        }
        public string Description 
        {
            get { return m_Description; } 
            set { 
                m_Description = value; 
                m_Stored = false;
            } 
        }
        public Location Location 
        {
            get { return m_Location; }
            set { m_Location = value; m_Stored = false; }
        }

        public bool Stored {        
            get { return m_Stored; }
        }

        public bool Dummy { 
            get { return m_Dummy; }
        }

        /// <summary>
        /// Upserts the appointment into the named table under the given context, then writes its
        /// location in a second command. It returns true at once when nothing changed since the
        /// last save, false for a rejected table name or when the upsert does not affect exactly
        /// one row, and true after both commands ran.
        /// </summary>
        public virtual bool Store(SqlConnection connection, string table, string contextId)
        {
            if(m_Stored)
                return true;

            // The table name is placed directly into the SQL text, so only word characters and
            // dots are accepted, such as "dbo.Appointments"; a null name also fails.
            if(table == null || !System.Text.RegularExpressions.Regex.IsMatch(table, @"^[\w\.]+$"))
                return false;
                        
            // The "N" format gives 32 hex digits with no hyphens.
            if(m_Id == null)
                m_Id = Guid.NewGuid().ToString("N");

            SqlCommand sqlCom = connection.CreateCommand();
            // A single batch updates the row when the id already exists and inserts it otherwise.
            sqlCom.CommandText = string.Format("if exists(select AppointmentId from {0} where AppointmentId=@AppointmentId) \n "+
                                            "begin \n "+
                                            "update {0} set ContextId=@ContextId,MemberId=@MemberId,StartTime=@StartTime,EndTime=@EndTime,Title=@Title,Description=@Description where AppointmentId=@AppointmentId \n "+
                                            "end \n "+
                                            "else \n "+
                                            "begin \n "+
                                            "insert into {0}(AppointmentId,ContextId,MemberId,StartTime,EndTime,Title,Description) values (@AppointmentId,@ContextId,@MemberId,@StartTime,@EndTime,@Title,@Description) \n "+
                                            "end",
                                            table
                                        );
            sqlCom.CommandType = CommandType.Text;
            sqlCom.Parameters.Add(new SqlParameter("@AppointmentId",m_Id));
            sqlCom.Parameters.Add(new SqlParameter("@ContextId",contextId));
            sqlCom.Parameters.Add(new SqlParameter("@MemberId",m_MemberId));
            sqlCom.Parameters.Add(new SqlParameter("@StartTime",m_StartTime));
            sqlCom.Parameters.Add(new SqlParameter("@EndTime",m_EndTime));
            // DBNull.Value is passed for a null title because a SqlParameter whose Value is null
            // is not sent as SQL NULL.
            if(m_Title == null)
                sqlCom.Parameters.Add(new SqlParameter("@Title",DBNull.Value));
            else
                sqlCom.Parameters.Add(new SqlParameter("@Title",m_Title));
            if(m_Description == null)
                sqlCom.Parameters.Add(new SqlParameter("@Description",DBNull.Value));
            else
                sqlCom.Parameters.Add(new SqlParameter("@Description",m_Description));

            // When the upsert did not touch exactly one row, the location step is skipped and the
            // flag stays false.
            if (sqlCom.ExecuteNonQuery() != 1)
                return false;                
                
            sqlCom.Dispose();

            // The second update writes the location and sets InternalId, LinkId, LinkTag and
            // AreaId to NULL on every save.
            sqlCom = connection.CreateCommand();
            sqlCom.CommandText = string.Format("update {0} set Location=@Location,InternalId=@InternalId,LinkId=@LinkId,LinkTag=@LinkTag,AreaId=@AreaId where AppointmentId=@AppointmentId",
													table
												);
            sqlCom.CommandType = CommandType.Text;
            sqlCom.Parameters.Add(new SqlParameter("@AppointmentId",m_Id));
            sqlCom.Parameters.Add(new SqlParameter("@InternalId",DBNull.Value));
            sqlCom.Parameters.Add(new SqlParameter("@LinkId",DBNull.Value));
            sqlCom.Parameters.Add(new SqlParameter("@LinkTag",DBNull.Value));
            sqlCom.Parameters.Add(new SqlParameter("@AreaId",DBNull.Value));
            sqlCom.Parameters.Add(new SqlParameter("@Location",DBNull.Value));
            // The location is stored as XML text; with no location the column is set to NULL.
            if(m_Location != null) {
                XmlSerializer serializer = new XmlSerializer(typeof(Location));
                StringWriter sw = new StringWriter();
                serializer.Serialize(sw,m_Location);
                sqlCom.Parameters["@Location"].Value = sw.ToString();
            }
            // The affected-row count of this update is not checked.
            sqlCom.ExecuteNonQuery();                
            sqlCom.Dispose();

            m_Stored = true;
            return true;
        }
    }
	
    /// <summary>
    /// Placeholder appointment that takes up schedule slots but is not counted toward Schedule's
    /// appointment total and cannot be saved.
    /// </summary>
    public class DummyAppointment : Appointment
    {
        public DummyAppointment(string memberId, DateTime startTime, DateTime endTime, string title, string description, Location location) : 
            base(memberId, startTime, endTime, title, description, location) {
                m_Dummy = true;
            }

        public DummyAppointment(string memberId, DateTime startTime, int duration, string title, string description, Location location) : 
            base(memberId, startTime, duration, title, description, location) {
                m_Dummy = true;
            }

        public override bool Store(SqlConnection connection, string table, string contextId) 
        {
	        throw new Exception("Cannot store a dummy appointment");
        }
    }

	/// <summary>
	/// Per-user list of appointments. Its range indexer is what Schedule reads.
	/// </summary>
	public class PersonalCalendar : List<Appointment>
	{
		public PersonalCalendar()
		{
		}

		/// <summary>
		/// Returns appointments that overlap the half-open range [from, to). With 10:00 to 11:00,
		/// an appointment from 09:00 to 10:00 is left out, while one from 10:59 to 12:00 is
		/// included. The result is a new array in list order.
		/// </summary>
		public Appointment[] this[DateTime from, DateTime to]
		{
			get
			{
				List<Appointment> apps = new List<Appointment>();
				// The lock only excludes other code that locks this same calendar instance; List's
				// own methods take no lock.
				lock(this) {
					for(int i = 0 ; i < this.Count ; i++) {
						Appointment app = this[i];
                        if (app.EndTime > from && app.StartTime < to)
                            apps.Add(app);
					}
				}
				return apps.ToArray();
			}			
		}		
	}

    #region link configuration

    class ConfigurationLink
    {
        private IAgendaLink m_Link;

        public ConfigurationLink(IAgendaLink link)
        {
            m_Link = link;
        }

        public IAgendaLink Link
        {
            get
            {
                return m_Link;
            }
        }
    }

    class ConfigurationGeoLocalization
    {
        private IGeoLocalization m_Link;

        public ConfigurationGeoLocalization(IGeoLocalization link)
        {
            m_Link = link;
        }

        public IGeoLocalization Link
        {
            get
            {
                return m_Link;
            }
        }
    }

    /// <summary>
    /// Process-wide registry. Load calls append, so loading the same settings twice registers each
    /// provider twice.
    /// </summary>
    public static class Configuration
    {
        private static List<ConfigurationLink> m_Links = new List<ConfigurationLink>();
        private static List<ConfigurationGeoLocalization> m_GeoLocalizations = new List<ConfigurationGeoLocalization>();

        /// <summary>
        /// Each key is a type name that Type.GetType resolves, and its value is passed as the only
        /// constructor argument. Types that cannot be found, whose constructor throws, or that do
        /// not implement IAgendaLink are traced and skipped.
        /// </summary>
        public static void LoadLinks(NameValueCollection links)
        {
            for (int i = 0; i < links.Count; i++)
            {
                Type type = Type.GetType(links.Keys[i]);
                if (type == null)
                {
                    System.Diagnostics.Trace.WriteLine("Unable to find link type " + links.Keys[i]);
                    continue;
                }
                IAgendaLink link = null;
                try
                {
                    // A constructor exception is swallowed here and handled as a failed
                    // instantiation below.
                    link = Activator.CreateInstance(type, new object[] { links[links.Keys[i]] }) as IAgendaLink;
                }
                catch {}
                if (link == null)
                {
                    System.Diagnostics.Trace.WriteLine("Unable to instantiate link type " + links.Keys[i]);
                }
                else
                {
                    m_Links.Add(new ConfigurationLink(link));
                }
            }
        }

        /// <summary>
        /// Same loading rules as LoadLinks, for IGeoLocalization types.
        /// </summary>
        public static void LoadGeoLocalizations(NameValueCollection links)
        {
            for (int i = 0; i < links.Count; i++)
            {
                Type type = Type.GetType(links.Keys[i]);
                if (type == null)
                {
                    System.Diagnostics.Trace.WriteLine("Unable to find geolocalization type " + links.Keys[i]);
                    continue;
                }
                IGeoLocalization link = null;
                try
                {
                    link = Activator.CreateInstance(type, new object[] { links[links.Keys[i]] }) as IGeoLocalization;
                }
                catch {}
                if (link == null)
                {
                    System.Diagnostics.Trace.WriteLine("Unable to instantiate geolocalization type " + links.Keys[i]);
                }
                else
                {
                    m_GeoLocalizations.Add(new ConfigurationGeoLocalization(link));

                    Location[] locs = link.FindLocation("Exemple 12, 1000 Villexemple");
                    Location loc = new Location("Rue Exemple 12","1000","Villexemple","Belgique");
                    link.GeoCodeLocation(loc);
                }
            }
        }

        /// <summary>
        /// Asks each link in load order and returns the first non-null connection. A link that
        /// throws is skipped, and null is returned when no link gives a connection.
        /// </summary>
        public static IAgendaConnection OpenConnection(string context, string element)
        {
            foreach (ConfigurationLink link in m_Links)
            {
                try
                {
                    IAgendaConnection ac = link.Link.OpenConnection(context, element);
                    if (ac != null)
                    {
                        return ac;
                    }
                }
                catch {}
            }
            return null;
        }

        /// <summary>
        /// Forwards to every link and ignores exceptions, so one failing link does not stop the
        /// others.
        /// </summary>
        public static void KeepAlive()
        {
            foreach (ConfigurationLink link in m_Links)
            {
                try
                {
                    link.Link.KeepAlive();
                }
                catch { }
            }
        }

        
    }
    #endregion

    #region schedule

    /// <summary>
    /// One time slot of a computed schedule. It can only be built inside this assembly, and its
    /// values are read-only.
    /// </summary>
    public class ScheduleItem
    {
        DateTime m_From;
        DateTime m_To;
        double m_OccupationRate;
        ScheduleOccupationLevel m_OccupationLevel;
        string m_Label;

        private ScheduleItem(){}

        internal ScheduleItem(DateTime from, DateTime to, double occupationRate, ScheduleOccupationLevel occupationLevel, string label)
        {
            m_From = from;
            m_To = to;
            m_OccupationRate = occupationRate;
            m_OccupationLevel = occupationLevel;
            m_Label = label;
        }

        public DateTime From { get { return m_From; } }
        public DateTime To { get { return m_To; } }
        public double OccupationRate { get { return m_OccupationRate; } }
        public ScheduleOccupationLevel OccupationLevel { get { return m_OccupationLevel; } }
        public string Label { get { return m_Label; } }
        /// <summary>
        /// DayName gives day-month such as "05-03"; TimeName gives the 24-hour start time such as
        /// "14:30".
        /// </summary>
        public string DayName { get { return m_From.ToString("dd-MM"); } }
        public string TimeName { get { return m_From.ToString("HH:mm"); } }
    }

    public class Schedule
    {
        /// <summary>
        /// Slot length in minutes; both public constructors reject values below 1.
        /// </summary>
        protected int m_Granularity;
        protected Group m_Group;
        /// <summary>
        /// When true, every overlapping appointment counts on its own and the limits are taken as
        /// absolute numbers instead of being relative to the group size.
        /// </summary>
        protected bool m_NoMembers;

        /**
         * MaxItems is the maximum number of items in a time slot 
         * > 0 is the exact number
         * = 0 is unlimitted
         * < 0 is a number relative to the number of users (for insance -1 for X users means X-1 items max)
         */
        protected int m_MaxItems = -1;

        /**
         * MaxConcurrentItems is the maximum number of concurrent items in a time slot
         * > 0 is the exact number
         * <= 0 is a number relative to the number of users (for instance -1 for X users means X-1 concurrent items max)
         */
        protected int m_MaxConcurrentItems = -1;

        /// <summary>
        /// When set, the indexer writes its steps to Trace under the "Agenda trace" category.
        /// </summary>
        public bool Debug { get; set; }

        protected Schedule()
        {}

        /// <summary>
        /// Passing 0 for both limits means no total-appointment cap and a concurrency capacity
        /// equal to the group size.
        /// </summary>
        public Schedule(int granularity, User user) : this(granularity,user,0,0,false){}
        
        public Schedule(int granularity, User user, int maxItems, int maxConcurrentItems, bool noMembers)
        {
            if(granularity <= 0)
                throw new ArgumentException("Granularity must be at least 1");

            m_Granularity = granularity;
            // A one-user schedule wraps the user in a new group with a generated name.
            m_Group = new Group(Guid.NewGuid().ToString("N"));
            m_Group.Add(user);
            m_MaxItems = maxItems;
            m_MaxConcurrentItems = maxConcurrentItems;
            m_NoMembers = noMembers;
        }

        public Schedule(int granularity, Group group) : this(granularity,group,0,0,false){}
        
        public Schedule(int granularity, Group group, int maxItems, int maxConcurrentItems, bool noMembers)
        {
            if(granularity <= 0)
                throw new ArgumentException("Granularity must be at least 1");

            if(group == null)
                throw new ArgumentNullException("group");

            m_Granularity = granularity;
            m_Group = group;
            m_MaxItems = maxItems;
            m_MaxConcurrentItems = maxConcurrentItems;
            m_NoMembers = noMembers;
        }

        /// <summary>
        /// Splits [from, to) into slots of m_Granularity minutes and rates each slot. A trailing
        /// partial slot is dropped: 09:00 to 10:10 with 30 minutes gives only 09:00–09:30 and
        /// 09:30–10:00.
        /// </summary>
        public ScheduleItem[] this[DateTime from, DateTime to]
        {
            get
            {
                // Non-dummy appointments overlapping the whole range across all members; reaching
                // the item limit marks every slot Busy.
                int totalAppointments = 0;

                List<ScheduleItem> listItems = new List<ScheduleItem>();

                IAppointment[][] agendas = null;
                AppComparer ac = new AppComparer();

                if(Debug)
                    Trace.WriteLine(string.Format("Computing schedule from {0} to {1} ",from,to),"Agenda trace");
                // The group is locked only while the calendars are read. Each read returns a new
                // array, so sorting and the sweep below do not touch the calendars.
                lock (m_Group)
                {
                    agendas = new IAppointment[m_Group.Count][];
                    for (int i = 0; i < m_Group.Count; ++i)
                    {
                        agendas[i] = m_Group[i].Calendar[from, to];
                        // Sorting by start lets the inner scan stop at the first appointment that
                        // starts at or after the slot's end.
                        Array.Sort(agendas[i], ac);

                        foreach (IAppointment app in agendas[i])
                        {
                            if(!app.Dummy)
                                ++totalAppointments;
                        }
                    }
                    if(Debug)
                        Trace.WriteLine(string.Format("Schedule found {0} appointments from {1} users",totalAppointments,m_Group.Count),"Agenda trace");
                }

                DateTime appTimeCurrent = from;
                int[] usrCurrentApps = new int[m_Group.Count];
                for (int i = 0; i < agendas.Length; ++i)
                    usrCurrentApps[i] = 0;

                // By default the concurrency capacity is one per member.
                double maxConcurrentApps = agendas.Length;
               
                int maxItems = m_MaxItems;

                // Without members: a positive concurrency limit is used as is, otherwise
                // m_MaxItems becomes the capacity. An item limit of 0 means unlimited, and a
                // negative one turns off the total cap, because the test below needs maxItems >=
                // 0.
                if(m_NoMembers) {
                    if(m_MaxConcurrentItems > 0)
                        maxConcurrentApps = m_MaxConcurrentItems;
                    else
                        maxConcurrentApps = m_MaxItems;
                    maxItems = m_MaxItems == 0 ? int.MaxValue : m_MaxItems;
                    if(Debug)
                        Trace.WriteLine(string.Format("Schedule without members, MCI={0}, MI={1}, RMI={2}, TC={3}",m_MaxConcurrentItems,m_MaxItems,maxItems, maxConcurrentApps),"Agenda trace");
                } else {
                    // With members, a limit of zero or less is an offset from the group size, so 4
                    // members with -1 give a capacity of 3; a positive limit is absolute.
                    if(m_MaxConcurrentItems <= 0)
                        maxConcurrentApps += m_MaxConcurrentItems;
                    else
                        maxConcurrentApps = m_MaxConcurrentItems;
                    // A negative item limit is relative as well: 4 members with -1 allow 3. It is
                    // clamped at 0, and with 0 every slot is Busy because the total is always at
                    // least 0.
                    if(maxItems == 0) {
                        maxItems = int.MaxValue;
                    } else if(maxItems < 0) {
                        maxItems = agendas.Length + m_MaxItems;
                        if(maxItems < 0)
                            maxItems = 0;
                    }
                    if(Debug)
                        Trace.WriteLine(string.Format("Schedule using identified members, MCI={0}, MI={1}, RMI={2}, TC={3}",m_MaxConcurrentItems,m_MaxItems,maxItems, maxConcurrentApps),"Agenda trace");
                }

                DateTime appTimeNext;
                // A slot is produced only when its end is at or before the range end.
                while ((appTimeNext = appTimeCurrent.AddMinutes(m_Granularity)) <= to)
                {
                    double count = 0.0f;
                    string label="";

                    for (int i = 0; i < agendas.Length; ++i)
                    {
                        bool has = false;
                        // The scan starts at the index stored in usrCurrentApps, and that array is
                        // never written after being set to 0.
                        int usrAppIdx = usrCurrentApps[i];
                        for ( ; usrAppIdx < agendas[i].Length && agendas [i][usrAppIdx].StartTime < appTimeNext;)
                        {
                            
                            // Appointments that ended at or before the slot start do not overlap
                            // it and are passed over.
                            if (agendas[i][usrAppIdx].EndTime <= appTimeCurrent)
                            {
                                ++usrAppIdx;
                            }
                            else
                            {
                                // With members, a person counts at most once per slot however many
                                // of their appointments overlap; with m_NoMembers each overlapping
                                // appointment adds one. Dummy appointments count here too.
                                if (!has || m_NoMembers)
                                {
                                    has = true;
                                    ++count;
                                }
                                // The label is the first non-empty title met in member order and
                                // stays empty when the slot has none.
                                if(string.IsNullOrEmpty(label)) {
                                    label = agendas[i][usrAppIdx].Title;
                                }

                                if(Debug)
                                    Trace.WriteLine(string.Format("Appointment from {0} to {1}, {2} {3}",agendas[i][usrAppIdx].StartTime,agendas [i][usrAppIdx].EndTime,agendas[i][usrAppIdx].Title,agendas[i][usrAppIdx].Description),"Agenda trace");

                                ++usrAppIdx;
                            }
                        }
                    }
                    if(Debug)
                        Trace.WriteLine(string.Format("Schedule from {0} to {1}, BC={2}",appTimeCurrent,appTimeNext,count),"Agenda trace");

                    double occ;
                    ScheduleOccupationLevel occl;
                    if(maxItems >= 0 && totalAppointments >= maxItems) {
                        occ = 100;
                        occl = ScheduleOccupationLevel.Busy;
                    } else {
                        // Occupancy is a percentage of capacity, so 2 busy against a capacity of 4
                        // gives 50, which is Medium. A negative capacity gives 0, and a zero
                        // capacity gives 100. The count can exceed the capacity, giving more than
                        // 100, which is rated Busy.
                        occ = maxConcurrentApps < 0 ? 0.0f : maxConcurrentApps == 0 ? 100.0f : count / maxConcurrentApps * 100.0f;
                        if(occ == 0) occl = ScheduleOccupationLevel.Free;
                        else if(occ < 35) occl = ScheduleOccupationLevel.Light;
                        else if(occ < 70) occl = ScheduleOccupationLevel.Medium;
                        else if(occ < 100) occl = ScheduleOccupationLevel.Heavy;
                        else occl = ScheduleOccupationLevel.Busy;
                    }

                    listItems.Add(new ScheduleItem(appTimeCurrent,appTimeNext,occ,occl,label));
                    appTimeCurrent = appTimeNext;
                }

                return listItems.ToArray();
            }
        }

        /// <summary>
        /// Orders by start time only; Array.Sort is not stable, so appointments with equal starts
        /// keep no guaranteed order.
        /// </summary>
        class AppComparer : IComparer<IAppointment>
        {
            public int Compare(IAppointment x, IAppointment y)
            {
                return DateTime.Compare(x.StartTime,y.StartTime);
            }
        }
    }

    #endregion

    #region group

    /// <summary>
    /// A user name together with the user's own calendar, which starts empty.
    /// </summary>
    public class User
    {
        private string m_UserName;
        private PersonalCalendar m_Calendar;

        public User(string name)
        {
            m_UserName = name;
            m_Calendar = new PersonalCalendar();
        }

        public string UserName
        {
            get
            {
                return m_UserName;
            }
        }
		
        public PersonalCalendar Calendar
        {
            get
            {
                return m_Calendar;
            }
        }
    }

    /// <summary>
    /// Users keyed by UserName; as with any KeyedCollection, adding a second user with the same
    /// name throws ArgumentException.
    /// </summary>
    public class Group : System.Collections.ObjectModel.KeyedCollection<string, User>
    {
        public Group(string name)
        {
        }

        protected override string GetKeyForItem(User item)
        {
            return item.UserName;
        }
    }
    
    #endregion
}
