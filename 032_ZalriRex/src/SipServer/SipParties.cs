/*
 * Keeps one SipParty per Device, shared by every SipCall on that device, behind a reader-writer
 * lock taken through UACore helpers. Add creates a party for a device's first call and otherwise
 * adds the call to the existing party. Remove releases the call and drops the party once its count
 * reaches zero. ChangeDevice moves a party to a new device key. The indexer finds a call's party,
 * and SipCallStateChanged and ProcessDtmf use it to pass events on. AppearenceList and ToArray
 * return sorted copies taken under the read lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ZalriRex.ApplicationServer;

namespace ZalriRex.SipServer
{
  //---------------------------------------------------------------
  public class SipParties : IEnumerable<SipParty>
  {
    /// <summary>
    /// Keyed by Device, so calls on the same device share one party; lookups find a call's party
    /// only through the call's current Device.
    /// </summary>
    Dictionary<Device, SipParty> m_CtiParties = new Dictionary<Device, SipParty>();
    /// <summary>
    /// Guards m_CtiParties: lookups take the read lock, while Add, Remove and ChangeDevice take the
    /// write lock.
    /// </summary>
    private ReaderWriterLock m_SyncObject = new ReaderWriterLock();
    //---------------------------------------------------------------
    //---------------------------------------------------------------
    public SipParties()
    {

    }
    //---------------------------------------------------------------
    private class CtiPartyComparer : IComparer<SipParty>
    {
      //---------------------------------------------------------------
      //---------------------------------------------------------------
      public CtiPartyComparer()
      {
      }
      //---------------------------------------------------------------
      public int Compare(SipParty x, SipParty y)
      {
        // Orders parties by ascending SequenceNumber, e.g. 3 before 7, which is the order
        // AppearenceList and ToArray return.
        return x.SequenceNumber.CompareTo(y.SequenceNumber);
      }
    }
    //---------------------------------------------------------------
    IEnumerator<SipParty> IEnumerable<SipParty>.GetEnumerator() { return (IEnumerator<SipParty>)m_CtiParties.Values.GetEnumerator(); }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return (System.Collections.IEnumerator)m_CtiParties.Values.GetEnumerator(); }
    //---------------------------------------------------------------
    public List<SipParty> AppearenceList
    {
      get
      {
        UACore.LockRead(m_SyncObject, "2081E829-408D-46CD-BE9D-D473804A6E2D", "ZalriRex.SipServer.SipParties");
        List<SipParty> ctiList;
        try
        {
          ctiList = new List<SipParty>(m_CtiParties.Values); //Get values shot, otherwise will blow up
        }
        finally
        {
          UACore.UnlockRead(m_SyncObject, "2081E829-408D-46CD-BE9D-D473804A6E2D");
        }
        // Sorting runs after the read lock is released because it touches only the private copy.
        ctiList.Sort(new CtiPartyComparer());
        return ctiList;
      }
    }
    //---------------------------------------------------------------
    public int Count
    {
      get
      {
        return m_CtiParties.Count;
      }
    }
    //---------------------------------------------------------------
    //Returns true if its the first device to add it.
    public bool Add(SipCall sipCall, int sequence)
    {
      UACore.LockWrite(m_SyncObject, "1458AD09-1CAA-4A67-BDC0-327A0208935A", "ZalriRex.SipServer.SipParties");
      try
      {
        if (!m_CtiParties.ContainsKey(sipCall.Device))
        {
          // When the setting is on, a call with no address but with a device takes the device's
          // AssociationId as the party address; every other call uses its own Address.
          if (sipCall.Core.Settings.InboundAffectAssociationId &&  string.IsNullOrEmpty(sipCall.Address) && sipCall.Device != null )
            m_CtiParties.Add(sipCall.Device, new SipParty(sipCall.Device, sipCall, sequence, sipCall.Device.AssociationId, sipCall.Location));
          else
            m_CtiParties.Add(sipCall.Device, new SipParty(sipCall.Device, sipCall, sequence, sipCall.Address, sipCall.Location));
          // Returning inside try still runs finally, so the write lock is released on both paths.
          return true;
        }
        // The device already has a party, so this call joins it; the reference is added while the
        // write lock is held.
        m_CtiParties[sipCall.Device].AddRef(sipCall);
      }
      finally
      {
        UACore.UnlockWrite(m_SyncObject, "1458AD09-1CAA-4A67-BDC0-327A0208935A");
      }
      return false;
    }
    //---------------------------------------------------------------
    public void ChangeDevice(SipCall indexCall, Device device)
    {
      UACore.LockWrite(m_SyncObject, "5DB32F8B-8F5F-4631-A2EB-ZB53E4D9654F", "ZalriRex.SipServer.SipParties");
      try
      {
        // Re-keys only when the call's current device has a party and the target device is either
        // the same key or not yet used, so two parties never share a key; otherwise nothing
        // changes.
        if (indexCall != null && m_CtiParties.ContainsKey(indexCall.Device)
            && (m_CtiParties.Comparer.Equals(indexCall.Device, device) || !m_CtiParties.ContainsKey(device)))
        {
          SipParty mParty = m_CtiParties[indexCall.Device];
          // The entry must be removed before the call changes device, since the old key is read
          // from indexCall.Device; the party is then added back under the call's new device.
          m_CtiParties.Remove(indexCall.Device);
          indexCall.ChangeDevice(device);
          mParty.ChangeDevice(device);
          m_CtiParties.Add(indexCall.Device, mParty);
        }
      }
      finally
      {
        UACore.UnlockWrite(m_SyncObject, "5DB32F8B-8F5F-4631-A2EB-ZB53E4D9654F");
      }
    }
    //---------------------------------------------------------------
    //This returns true if and only if the party is now empty
    public bool Remove(SipCall sipCall)
    {
      UACore.LockWrite(m_SyncObject, "AF95851E-FA90-479C-8E0E-4E733707A86E", "ZalriRex.SipServer.SipParties");
      try
      {
        if (m_CtiParties.ContainsKey(sipCall.Device))
        {
          // Release returns the remaining count, so two calls added on one device need two Removes
          // before this returns true.
          if (m_CtiParties[sipCall.Device].Release(sipCall) == 0)
          {
            m_CtiParties.Remove(sipCall.Device);
            return true;
          }
        }
        else
        {
          // A call whose device has no party throws ArgumentException; the finally block still
          // releases the lock.
          throw new ArgumentException();
        }
      }
      finally
      {
        UACore.UnlockWrite(m_SyncObject, "AF95851E-FA90-479C-8E0E-4E733707A86E");
      }
      return false;
    }
    //---------------------------------------------------------------
    public SipParty this[SipCall indexCall]
    {
      get
      {
        UACore.LockRead(m_SyncObject, "5DB32F8B-8F5F-4631-A2EB-AB53E4D9654F", "ZalriRex.SipServer.SipParties");
        try
        {
          // A null call or a device with no party gives null rather than an exception.
          if (indexCall != null && m_CtiParties.ContainsKey(indexCall.Device))
            return m_CtiParties[indexCall.Device];
          else
            return null;
        }
        finally
        {
          UACore.UnlockRead(m_SyncObject, "5DB32F8B-8F5F-4631-A2EB-AB53E4D9654F");
        }
      }
    }
    //---------------------------------------------------------------
    public SipCall GetCallByPartyAddress(IEnumerable< SipCall> calls, string address)
    {
      UACore.LockRead(m_SyncObject, "E9348550-0E56-4092-B8DA-5918B659F0A5", "ZalriRex.SipServer.SipParties");
      try
      {
        // Returns the first call, in the order given, whose device's party has an Address equal to
        // the given address; null when none match.
        foreach (SipCall call in calls)
        {
          if (call != null && m_CtiParties.ContainsKey(call.Device) && m_CtiParties[call.Device] != null && m_CtiParties[call.Device].Address != null && m_CtiParties[call.Device].Address.Equals(address))
            return call;
        }

      }
      finally
      {
        UACore.UnlockRead(m_SyncObject, "E9348550-0E56-4092-B8DA-5918B659F0A5");
      }
      return null;
    }
    //---------------------------------------------------------------
    public PartyState SipCallStateChanged(SipCall call)
    {
      SipParty party = null;
      // The indexer takes and releases the read lock, so the party handles the change without the
      // collection lock held; a call with no party reports Idle.
      party = this[call];
      if (party != null)
        return party.SipCallStateChanged(call);
      else
        return PartyState.Idle;

    }
    public void ProcessDtmf(SipCall call, byte[] dtmf)
    {
      SipParty party = null;
      // DTMF for a call that has no party is dropped.
      party = this[call];
      if (party != null)
        party.ProcessDtmf(call, dtmf);
    }
    //---------------------------------------------------------------
    public SipParty[] ToArray(bool showHidden)
    {
      try
      {
        // AppearenceList builds a fresh sorted copy, so removing hidden parties here leaves the
        // collection unchanged.
        List<SipParty> ctiPartyList = AppearenceList;
        for (int i = 0; i < ctiPartyList.Count; i++)
        {
          if (ctiPartyList[i].Hidden && !showHidden)
          {
            ctiPartyList.RemoveAt(i);
            // Stepping i back re-checks the element that shifted into slot i, so two adjacent
            // hidden parties are both removed.
            i--;
          }
        }
        SipParty[] partyArray = new SipParty[ctiPartyList.Count];
        ctiPartyList.CopyTo(partyArray);
        return partyArray;
      }
      finally
      {
      }
    }
    //---------------------------------------------------------------
  }
}
//---------------------------------------------------------------
