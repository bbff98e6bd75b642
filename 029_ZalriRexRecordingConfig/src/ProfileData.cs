namespace ZalriRex.Recording.Config
{
	/// <summary>
	/// The recording profile: the server lists where recordings are transferred, and the old single
	/// transfer settings per medium (hosts and their common account), which Profile.Load moves into
	/// those lists.
	/// </summary>
	public class ProfileData
	{
		public enum TransferTypes
		{
			Ftp,
			Http
		}

		public TransferProfileData[] VoiceServerList;
		public TransferProfileData[] OfficeServerList;

		public string[] TransferCcIp = new string[0];
		public string TransferCcExtension;
		public string TransferCcPass;
		public int TransferCcRequestTimeOut;
		public string TransferCcRoot;
		public TransferTypes TransferCcType;
		public bool TransferCcUseActiveFtp;
		public string TransferCcUser;

		public string[] TransferOfficeIp = new string[0];
		public string TransferOfficeExtension;
		public string TransferOfficePass;
		public int TransferOfficeRequestTimeOut;
		public string TransferOfficeRoot;
		public TransferTypes TransferOfficeType;
		public bool TransferOfficeUseActiveFtp;
		public string TransferOfficeUser;
	}
}
