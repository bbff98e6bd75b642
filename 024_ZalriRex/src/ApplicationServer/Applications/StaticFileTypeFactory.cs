/*
 * Builds StaticFile instances: it reports StaticFile as its type and ignores any activation data.
 */
using System;

using ZalriRex.ApplicationServer.Configuration;

namespace ZalriRex.ApplicationServer.Applications
{
	public class StaticFileTypeFactory : IApplicationServerTypeFactory
	{
		#region IApplicationServerTypeFactory Members

		public StaticFileTypeFactory()
		{
		}

		public Type GetRealType()
		{
			return typeof(StaticFile);
		}

		public object CreateInstance(object[] activationData)
		{
			return new StaticFile();
		}

		#endregion
	}
}
