// Stands in for the admin server's HTTP application (CRAdminServer, outside this tree), which a
// domain may share as Domain["AdminServer"]: the call controller only reads the public path of
// uploaded prompts from it. Nothing here registers one, so that header is left out.
namespace Belnolia.Applications
{
	public class CrAdminHttpApplication
	{
		/// <summary>The public URL path of uploaded files, sent to the IVR as x-cr-upp.</summary>
		public string UploadPublicPath { get; set; }
	}
}
