/*
 * Base for keyed settings entries that are re-read from XML nodes and report additions, changes
 * and removal through delegate fields. Containers call Invalidate on their entries, Load on those
 * still present in the file, and then Unload on entries left invalid, so Valid marks the entries
 * that survived the latest pass.
 */
using System;
using System.Xml;
using System.Threading;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.ApplicationServer.Configuration
{
	public class BaseSettings : MarshalByRefObject, IComparable
	{
		static BaseSettings()
		{
			try
			{
				// The shared logger is read from AppDomain data under "Monitoring"; if that fails,
				// it stays null.
				Monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring;
			}
			catch
			{ }
		}

		public static IMonitoring Monitoring;

		internal static string GetKey(XmlNode xmlNode)
		{
			return ConfigurationHandler.AttributeValue(xmlNode, "key", string.Empty);
		}
		
		string m_Key;
		bool m_Valid;
		int m_Revision;
		public string m_XmlValue;
		object m_State;

		public BaseSettings(string key)
		{
			this.m_Key = key;
		}

		public string Key
		{
			get
			{
				return this.m_Key;
			}
		}

		public bool Valid
		{
			get
			{
				return this.m_Valid;
			}
		}

		public int Revision
		{
			get
			{
				return m_Revision;
			}
		}

		public object State
		{
			get
			{
				return m_State;
			}

			set { m_State = value; }
		}
		
		internal void Invalidate()
		{
			this.m_Valid = false;
		}

		internal void Validate()
		{
			this.m_Valid = true;
		}

		public void Load(XmlNode xmlNode, bool isNew)
		{
			if (xmlNode != null)
			{
				string newXmlValue = xmlNode.OuterXml;
				// Prepare runs only when the node's OuterXml text differs from the last one seen,
				// so an unchanged node is just marked valid. Revision still increments on every
				// call, even with a null node.
				if (this.m_XmlValue != newXmlValue)
				{
					this.m_XmlValue = newXmlValue;
					Prepare(xmlNode);
				}
				this.m_Valid = true;
			}
			Interlocked.Increment(ref m_Revision);
			try
			{
				if (isNew)
				{
					if (SettingsAdded != null)
						this.SettingsAdded(this);
				}
				else
				{
					if (SettingsChanged != null)
						this.SettingsChanged(this);
				}
			}
			catch
			{ }
		}

		internal virtual void Unload()
		{
			m_Valid = false;
			try
			{
				if (SettingsRemoved != null)
					SettingsRemoved(this);
			}
			catch
			{
			}
		}

		internal virtual void Prepare(XmlNode xmlNode)
		{
		}

		public int CompareTo(object obj)
		{
			if (obj is string) return m_Key.CompareTo(obj);
			else return m_Key.CompareTo(((BaseSettings)obj).Key);
		}

		public SettingsChangedDelegate SettingsAdded;
		public SettingsChangedDelegate SettingsChanged;
		public SettingsChangedDelegate SettingsRemoved;
	}
}
