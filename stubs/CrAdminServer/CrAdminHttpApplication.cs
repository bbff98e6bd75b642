// Stands in for the admin server's HTTP application (CRAdminServer, outside this tree). Preloaded in
// a domain, it shares there what the other applications read from that server: the admin objects
// as Domain["AdminAccess"] (loaded from its "adminConnection" setting) and itself as
// Domain["AdminServer"], whose public path of uploaded prompts the call controller sends to the
// IVR as x-cr-upp. As the domain's plugin handler ("admin") it is handed the application server.
// It serves no pages.
using ZalriRex.Admin;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.Data;
using NCS.Configuration;

namespace Belnolia.Applications
{
	public class CrAdminHttpApplication : BaseApplication, IPluginHandler
	{
		private HttpDomainSettings m_DomainSettings;

		public CrAdminHttpApplication(IDomain domain, HttpDomainSettings domainSettings)
		{
			m_DomainSettings = domainSettings;
		}

		/// <summary>The application server, handed to the domain's plugin handler once loaded.</summary>
		public IApplicationServer CrAppServer { get; set; }

		/// <summary>The public URL path of uploaded files, sent to the IVR as x-cr-upp.</summary>
		public string UploadPublicPath { get; set; }

		public override bool Load(string appID, IApplicationDefinition appDefinition)
		{
			if (!base.Load(appID, appDefinition))
				return false;
			UploadPublicPath = m_Settings["uploadPublicPath"];
			AdminAccess admin = new AdminAccess(DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, appDefinition, "adminConnection"));
			admin.Start(true);
			Domain.Add("AdminAccess", admin);
			Domain.Add("AdminServer", this);
			return true;
		}
	}
}
