/*
 * Plain holders for the state of one agenda session. AgendaManagerInfo bundles the user, the
 * system settings and an appointments context and member. User and System start as fresh objects,
 * while the context and member start null.
 */
using System;
using System.Collections.Generic;

using ZalriRex.Admin;
using ZalriRex.Tools;
using ZalriRex.Tools.Diagnostics;

namespace ZalriRex.AgendaServer
{
    public class AgendaManagerInfo
    {
        private AgendaManagerUser _User = new AgendaManagerUser();
        private AgendaManagerSystem _System = new AgendaManagerSystem();

        private AppointmentsContext _context = null;
        private AppointmentsMember _member = null;

        public AgendaManagerUser User
        {
            get { return _User; }
            set { _User = value; }
        }

        public AgendaManagerSystem System
        {
            get { return _System; }
            set { _System = value; }
        }
        public AppointmentsContext Context
        {
            get { return _context; }
            set { _context = value; }
        }
        public AppointmentsMember Member
        {
            get { return _member; }
            set { _member = value; }
        }

    }
    public class AgendaManagerUser
    {
        public string Name = "";
        public bool IsAdmin = false;
    }
    public class AgendaManagerSystem
    {

        public string BaseLocation = A.AL.A(266);
        public string CurrentLocation = "";
        public string Title = A.AL.A(275);

        /// <summary>
        /// Keys are kept sorted with the default string comparer, which is culture-sensitive.
        /// </summary>
        public SortedDictionary<string, string> UrlCommands = new SortedDictionary<string, string>();

        public SelectionType SelectionType = SelectionType.ByMemberContext;
        public string SelectionMember = string.Empty;
        public string SelectionContext = string.Empty;

        /// <summary>
        /// Date filtering is off by default, and both bounds start at the moment the object is
        /// built.
        /// </summary>
        public bool FilterOnDate = false;
        public DateTime SelectionFromDate = DateTime.Now;
        public DateTime SelectionToDate = DateTime.Now;

        /// <summary>
        /// Starts as an empty array rather than null, so callers can iterate it directly.
        /// </summary>
        public string[] AppointmentIds = new string[0];
    }
}
