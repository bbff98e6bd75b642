using System;
using System.IO;
using System.Xml.Serialization;

namespace ZalriRex.Config
{
	/// <summary>
	/// A settings profile stored as XML in FileName: Load reads it into the data object, whose type
	/// the derived profile gives.
	/// </summary>
	public abstract class BaseProfile
	{
		protected object m_DataObj;
		private Type m_DataType;
		private string m_FileName;

		protected BaseProfile(Type dataType)
		{
			m_DataType = dataType;
		}

		public string FileName {get{return m_FileName;} set{ m_FileName = value; }}

		/// <summary>
		/// Replaces the data object with the stored profile; false when there is no stored profile,
		/// the data object is then kept as it is.
		/// </summary>
		public virtual bool Load()
		{
			if(string.IsNullOrEmpty(m_FileName) || !File.Exists(m_FileName))
				return false;

			using(FileStream stream = File.OpenRead(m_FileName))
			{
				m_DataObj = new XmlSerializer(m_DataType).Deserialize(stream);
			}
			return true;
		}
	}
}
