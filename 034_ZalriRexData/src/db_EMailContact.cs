/*
 * Holds an e-mail contact record on top of db_Contact, adding Cc, Subject and HoldTime fields.
 * Each setter writes both its own field and the inherited m_Values slot for its ContactFields
 * entry.
 */
using System;
using Lansavik.ZalriRex.Data;
using NCS.Server.DB;
using NCS.Server.Util;

namespace ZalriRex.Data {

  // the data object
  [Serializable]
  [DBSerializable(Version = "1", ClusteredPrimaryKey = false)]
  public class db_EMailContact : db_Contact {
    static db_EMailContact() {
      // The static constructor runs once for the type, before its first use, so GetFields is
      // called for this type exactly once.
      BaseDatabaseTable.GetFields(typeof(db_EMailContact));
    }
    
    public db_EMailContact() {}
    
    string m_Cc;
    [
    DBSerializableField(DoNotShrink=true),
    DbFieldInfo(FieldType=ContactFields.Cc)]
    public string Cc {
      get { return m_Cc; }
      // The truncated value, not the raw input, goes into both m_Cc and m_Values.
      set { m_Cc = Helpers.TruncateString(value, 250); m_Values[(int)ContactFields.Cc] = m_Cc; }
    }
    string m_Subject;
    [
    DBSerializableField(DoNotShrink=true),
    DbFieldInfo(FieldType=ContactFields.Subject)]
    public string Subject {
      get { return m_Subject; }
      set { m_Subject = Helpers.TruncateString(value, 250); m_Values[(int)ContactFields.Subject] = m_Subject;}
    }
    int m_HoldTime;
    [
    DBSerializableField,
    DbFieldInfo(FieldType=ContactFields.HoldTime)]
    public int HoldTime {
      get { return m_HoldTime; }
      // Integers need no truncation, so both the field and m_Values receive value as given.
      set { m_HoldTime = value; m_Values[(int) ContactFields.HoldTime] = value; }
    }

  }
}
