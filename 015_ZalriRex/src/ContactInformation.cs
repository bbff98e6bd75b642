/*
 * Keeps a customer ID together with a list of candidate records and a criteria dictionary, and
 * lets a caller reduce the candidates to one chosen record. SelectOne stores the chosen record's
 * "CustomerId" and leaves Data holding only that ID, while Id returns the same stored value as
 * CustomerId.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using System.Xml.Serialization;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Data;

namespace ZalriRex
{
  public class ContactInformation
    {
      private StringDictionary m_Criterias;
      private List<NameValueCollection> m_Data;           
    
    private string m_CustomerId;     
    
    [ZENDAVO.Serialization.SerializationValue(18, 50)]
    public string CustomerId
      {
        get{ return m_CustomerId;}
        set{ m_CustomerId = value;}
      }

    [ZENDAVO.Serialization.SerializationValue(17, 51)]
    public List<NameValueCollection> Data
      {
         // Data has no setter, so callers fill the list this returns.
         get{return m_Data;}     
      }

    [ZENDAVO.Serialization.SerializationValue(16, 52)]
    public StringDictionary Criterias
      {
        get{ return m_Criterias;}
        set{ m_Criterias = value;}
      }

    [ZENDAVO.Serialization.SerializationValue(15, 53)]
    public string Id
      {
        get {return m_CustomerId;}
      }
      
    // Default constructor
    public ContactInformation()
      {
        m_Criterias = new StringDictionary();
        m_Data = new List<NameValueCollection>();
      }
      

    public void SelectOne(int index)
      {
        // An index at or past Count leaves all state unchanged.
        if(m_Data!=null && m_Data.Count > index)
        {
          if(m_Data[index]["CustomerId"] != null)
             m_CustomerId = m_Data[index]["CustomerId"];
          
            // For example, with three records and index 2, record 2's ID goes into slot 0 and
            // RemoveRange(1, 2) drops the rest, leaving one entry.
            NameValueCollection newData = new NameValueCollection();
            newData.Add("CustomerId",m_Data[index]["CustomerId"]);
            m_Data[0] = newData;
            m_Data.RemoveRange(1,m_Data.Count-1);          
        }
      }
  }
}
