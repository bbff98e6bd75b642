using System.Web.Http;

namespace Belnolia.Api
{
    /// <summary>
    /// Base of the controllers that use the hosting application directly.
    /// </summary>
    public abstract class BelnoliaApiController : ApiController
    {
        protected ApiApplication BelnoliaApplication
        {
            get { return Configuration.Properties["ApiApplication"] as ApiApplication; }
        }
    }
}
