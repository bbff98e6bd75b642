/*
 * Loads a recording profile and moves its flat transfer settings into server lists. After the base
 * load fills Data, each host in the voice and office IP arrays becomes a TransferProfileData
 * entry. Each entry copies that media's shared credentials and options and is appended to
 * VoiceServerList or OfficeServerList. The IP arrays are then emptied.
 */
using System;

namespace ZalriRex.Recording.Config
{
	public class Profile : ZalriRex.Config.BaseProfile
	{
		/// <summary>
		/// The base class receives the data type, and the constructor starts from a fresh
		/// ProfileData instance.
		/// </summary>
		public Profile() : base(typeof(ProfileData))
		{ 
			m_DataObj = new ProfileData();
		}

		/// <summary>
		/// Data reads and writes the shared m_DataObj field through a cast to ProfileData.
		/// </summary>
		public ProfileData Data {get{return (ProfileData)m_DataObj;} set{ m_DataObj = value; }}


		public override bool Load()
		{ 
			base.Load();

			// Each IP becomes its own Voice entry, and all of them share the same Cc user,
			// password, root, timeout and options.
			if(Data.TransferCcIp.Length > 0)
			{ 
				foreach (string ip in Data.TransferCcIp)
				{
					TransferProfileData ipData = new TransferProfileData(TransferProfileData.Medias.Voice);
					ipData.Host					= ip;
					ipData.Extension			= Data.TransferCcExtension;
					ipData.Password				= Data.TransferCcPass;
					ipData.RequestTimeOut		= Data.TransferCcRequestTimeOut;
					ipData.Root					= Data.TransferCcRoot;
					// Only Http maps to Http; every other TransferCcType value maps to Ftp.
					ipData.Type					= (Data.TransferCcType == ProfileData.TransferTypes.Http? TransferProfileData.Types.Http : TransferProfileData.Types.Ftp);
					ipData.UseActiveFtp			= Data.TransferCcUseActiveFtp;
					ipData.User					= Data.TransferCcUser;
				
					if(Data.VoiceServerList==null) Data.VoiceServerList = new TransferProfileData[0];
					// Appends by copying: a list of 2 servers becomes a new array of 3 with this
					// entry last, and a null list counts as empty.
					TransferProfileData[] grownList = new TransferProfileData[Data.VoiceServerList.Length + 1];
					Array.Copy(Data.VoiceServerList, grownList, Data.VoiceServerList.Length);
					grownList[grownList.Length - 1] = ipData;
					Data.VoiceServerList = grownList;
				}

				// Emptying the array means a later Load on this same data appends nothing again.
				Data.TransferCcIp = new string[0];
			}

			// Office hosts go through the same conversion into OfficeServerList.
			if(Data.TransferOfficeIp.Length > 0)
			{ 
				foreach (string ip in Data.TransferOfficeIp)
				{
					TransferProfileData ipData = new TransferProfileData(TransferProfileData.Medias.Office);
					ipData.Host					= ip;
					ipData.Extension			= Data.TransferOfficeExtension;
					ipData.Password				= Data.TransferOfficePass;
					ipData.RequestTimeOut		= Data.TransferOfficeRequestTimeOut;
					ipData.Root					= Data.TransferOfficeRoot;
					ipData.Type					= (Data.TransferOfficeType == ProfileData.TransferTypes.Http? TransferProfileData.Types.Http : TransferProfileData.Types.Ftp);
					ipData.UseActiveFtp			= Data.TransferOfficeUseActiveFtp;
					ipData.User					= Data.TransferOfficeUser;
				
					if(Data.OfficeServerList==null) Data.OfficeServerList = new TransferProfileData[0];
					TransferProfileData[] grownList = new TransferProfileData[Data.OfficeServerList.Length + 1];
					Array.Copy(Data.OfficeServerList, grownList, Data.OfficeServerList.Length);
					grownList[grownList.Length - 1] = ipData;
					Data.OfficeServerList = grownList;
				}

				Data.TransferOfficeIp = new string[0];				
			}
		
			
			return true;
		}
	}
}
