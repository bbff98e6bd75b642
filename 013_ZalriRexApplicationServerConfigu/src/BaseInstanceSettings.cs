/*
 * Holds a settings entry that lazily creates one object of a configured type, passing the entry's
 * domain and the entry itself to that type's constructor. Each constructor resolves the domain
 * from the key. Setting InstanceType drops the cached object. When AutoLoad is on, setting either
 * InstanceType or AutoLoad creates the object at once and logs an error if creation fails.
 */
using System;
using System.Security.Permissions;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.ApplicationServer.Configuration
{
	public class BaseInstanceSettings : BaseSettings
	{
		Type m_InstanceType;
		object m_Instance;
		bool m_AutoLoad;

        IDomain m_Domain;

		public BaseInstanceSettings(string key, Type domainType)
			: base(key)
		{
            m_Domain = Domains.GetDomain(key, domainType);
        }

		public BaseInstanceSettings(string key)
			: base(key)
		{
            m_Domain = Domains.GetDomain(key, true);
        }

        public BaseInstanceSettings(string key, bool autoLoad, Type domainType)
			: base(key)
		{
            m_Domain = Domains.GetDomain(key, domainType);
            m_AutoLoad = autoLoad;
		}

        public BaseInstanceSettings(string key, bool autoLoad)
			: base(key)
		{
            m_Domain = Domains.GetDomain(key, true);
            m_AutoLoad = autoLoad;
		}
		
		

		public Type InstanceType
		{
			get
			{
				return m_InstanceType;
			}
			set
			{
				// Only a first assignment or a different full type name resets the cache, so
				// assigning the same type again keeps the existing object.
				if (m_InstanceType == null || m_InstanceType.FullName != value.FullName)
				{
					m_InstanceType = value;
					m_Instance = null;
					if (m_AutoLoad)
					{
						// The Instance getter takes this same lock again; Monitor locks are
						// re-entrant on one thread, so the nested lock does not block.
						lock (this)
						{
							if (Instance == null)
							{
								Monitoring.Log(string.Format("Unable to load type {0}", m_InstanceType.FullName), MonitoringLevel.Error);
							}
						}
					}
				}
			}
		}

		public object Instance
		{
			get
			{
				lock (this)
				{
					if (m_Instance == null)
					{
						try
						{
							// The type needs a constructor taking (domain, settings) in that
							// order. Any exception is logged and the getter returns null, so the
							// next read tries to create the object again.
							m_Instance = Activator.CreateInstance(m_InstanceType, m_Domain, this);
						}
						catch (Exception ex)
						{
							Monitoring.Log(ex);
						}
					}
					return m_Instance;
				}
			}
		}

        public IDomain Domain
        {
            get
            {
                return m_Domain;
            }
        }

		public bool AutoLoad
		{
			get
			{
				return m_AutoLoad;
			}

            set
            {
                m_AutoLoad = value;
                if (m_AutoLoad)
                {
                    lock (this)
                    {
                        if (InstanceType != null)
                        {
                            // force
                            if (Instance == null)
                            {
                                Monitoring.Log(string.Format("Unable to load type {0}", m_InstanceType.FullName), MonitoringLevel.Error);
                            }
                        }
                    }
                }
            }
		}
	}
}
