namespace ZalriRex.Recording.Config
{
	/// <summary>
	/// One server that recordings of a medium are transferred to, by FTP or HTTP.
	/// </summary>
	public class TransferProfileData
	{
		public enum Medias
		{
			Voice,
			Office
		}

		public enum Types
		{
			Ftp,
			Http
		}

		public Medias Media;
		public string Host;
		public string Extension;
		public string User;
		public string Password;
		public string Root;
		public Types Type;
		public bool UseActiveFtp;
		public int RequestTimeOut;

		/// <summary>
		/// For the XML serializer.
		/// </summary>
		public TransferProfileData()
		{
		}

		public TransferProfileData(Medias media)
		{
			Media = media;
		}
	}
}
