/*
 * Holds one contact's fields and a list of candidate contacts, each a name-value collection, which
 * callers fill through Data. ListContacts renders that list as an HTML table whose first cell in
 * each row links back with a Selected index. SelectOne then copies the chosen entry's values into
 * the typed properties and shrinks the list to that single entry. Keys beginning with an
 * underscore stay in the data but are left out of the rendered columns.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Web;

namespace ZalriRex
{
    /// <summary>
    /// Summary description for ContactInformation.
    /// </summary>
    public class ContactInformation
    {
        #region Fields
        private string      m_Id;
        private string      m_LastName;
        private string      m_FirstName;
        private string      m_MobilePhone;
        private string      m_HomePhone;
        private string      m_OfficePhone;
        private string      m_Address;
        private string      m_Country;
        private string      m_HomeEmail;
        private string      m_OfficeEmail;
        private string      m_PostCode;
        private string      m_WebSite;
        private string      m_Remarks;
        #endregion
        #region Properties
        public string Id
        {
            get{return m_Id;}
            set {m_Id=value;}
        }

        public string LastName
        {
            get{return m_LastName;}
            set{m_LastName=value;}
        }
        public string FirstName
        {
            get
            {
                // FirstName writes each read and write to the trace output; the other properties
                // are plain field wrappers.
                Trace.WriteLine(string.Format("get firstname {0}",m_FirstName));
                return m_FirstName;
            }
            set
            {
                Trace.WriteLine(string.Format("Set firstname {0}",value));
                m_FirstName=value;
            }
        }
        public string MobilePhone
        {
            get{return m_MobilePhone;}
            set {m_MobilePhone=value;}
        }
        public string HomePhone
        {
            get{return m_HomePhone;}
            set{m_HomePhone=value;}
        }
        public string OfficePhone
        {
            get{return m_OfficePhone;}
            set {m_OfficePhone=value;}
        }
        public string Address
        {
            get {return m_Address;}
            set {m_Address=value;}
        }
        public string Country
        {
            get{return m_Country;}
            set{m_Country=value;}
        }
        public string PostCode
        {
            get    {return m_PostCode;}
            set    {m_PostCode=value;}
        }
        public string HomeEmail
        {
            get{return m_HomeEmail;}
            set{m_HomeEmail=value;}
        }
        public string OfficeEmail
        {
            get{return m_OfficeEmail;}
            set {m_OfficeEmail=value;}
        }
        public string WebSite
        {
            get{return m_WebSite;}
            set {m_WebSite=value;}
        }
        public string Remarks
        {
            get{return m_Remarks;}
            set{m_Remarks=value;}
        }
        /// <summary>
        /// Marked with Value=false because the getter returns markup; each key and value placed in
        /// it is HTML-encoded here.
        /// </summary>
        [NeedHtmlEncode(Value=false)]
        public string ListContacts
        {
            get
            {
                StringBuilder Contacts=new StringBuilder();
                Contacts.AppendFormat("<TABLE class='historyTableLayout' cellpadding='0' cellspacing='0'>\n");
                // Column headers come only from the first entry's keys, so the columns line up
                // only when later entries have the same keys in the same order. A null first entry
                // leaves the table without a header row.
                if(m_Data.Count>0)
                {
                    NameValueCollection cSpecial=m_Data[0];
                    if(cSpecial!=null)
                    {
                        Contacts.AppendFormat("<TR>\n");
                        for(int i=0;i<cSpecial.Count;i++)
                        {
                            string Key=cSpecial.GetKey(i);
                            if(!Key.StartsWith("_"))
                                Contacts.AppendFormat("<TH>{0}</TH>",HttpUtility.HtmlEncode(Key));
                        }
                        Contacts.AppendFormat("</TR>\n");
                    }
                }
                for(int i=0;i<m_Data.Count;i++)
                {
                    NameValueCollection c=m_Data[i];
                    if(c!=null)
                    {
                        Contacts.AppendFormat("<TR>\n");
                        // The first value is always written as a link whose Selected value is the
                        // entry's position in the list, so the third entry links to ?Selected=2.
                        // Its key is not checked for the underscore prefix.
                        if(c.Count>0)
                            Contacts.AppendFormat("<TD><A href=\"?Selected={1}\">{0}</A></TD>",HttpUtility.HtmlEncode(c.Get(0)),i);
                        // The remaining values start at index 1 and are skipped when their key
                        // begins with an underscore, the same filter the header loop uses.
                        for(int j=1;j<c.Count;j++)
                        {
                            string s=c.Get(j); 
                            string Key=c.GetKey(j);
                            if(!Key.StartsWith("_"))
                            {
                                string cs=HttpUtility.HtmlEncode(s); 
                                if(string.IsNullOrEmpty(cs))
                                    Contacts.AppendFormat("<TD>&nbsp;</TD>");
                                else
                                    Contacts.AppendFormat("<TD>{0}</TD>",cs);
                            }
                        }
                        Contacts.AppendFormat("</TR>\n");
                    }
                }
                Contacts.AppendFormat("</TABLE>\n");
                return Contacts.ToString();
            }
        }
        #endregion
        /// <summary>
        /// Candidate contacts in display order. An entry's position is the index that ListContacts
        /// puts into the link and that SelectOne accepts.
        /// </summary>
        private List<NameValueCollection> m_Data=new List<NameValueCollection>();
        /// <summary>
        /// Allows the visitor to select one contact
        /// </summary>
        /// <param name="index">Selected index</param>
        public void SelectOne(int index)
        {
            // An index outside the list leaves both the properties and the list unchanged.
            if(index>=0 && index<m_Data.Count)
            {
                NameValueCollection c=m_Data[index];
                // The NameValueCollection indexer gives null for an absent key, so a missing field
                // clears the matching property.
                Id=c["Id"];
                LastName=c["LastName"];
                FirstName=c["FirstName"];
                MobilePhone=c["MobilePhone"];
                HomePhone=c["HomePhone"];
                OfficePhone=c["OfficePhone"];
                Address=c["Address"];
                PostCode=c["PostCode"];
                HomeEmail=c["HomeEmail"];
                OfficeEmail=c["OfficeEmail"];
                WebSite=c["WebSite"];
                Remarks=c["Remarks"];
                // Drops the entries after the selection, then the ones before it, leaving only the
                // chosen entry at index 0. With five entries and index 2, the first loop removes
                // positions 4 and 3 and the second removes position 0 twice, so the old third
                // entry remains.
                while(m_Data.Count-1>index)
                {
                    m_Data.RemoveAt(m_Data.Count-1);
                }
                while(m_Data.Count>1)
                {
                    m_Data.RemoveAt(0);
                }
            }
        }
        /// <summary>
        /// Returns the live list itself, so callers add entries directly and see the trimming done
        /// by SelectOne.
        /// </summary>
        public List<NameValueCollection> Data
        {
            get{return m_Data;}
        }

    }
}
