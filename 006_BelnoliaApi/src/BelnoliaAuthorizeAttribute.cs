using System;
using System.Linq;
using System.Security.Claims;
using System.Web.Http;
using System.Web.Http.Controllers;

namespace Belnolia.Api
{
    /// <summary>
    /// Lets a request in when it carries a bearer token the API application knows: a user's token,
    /// or the key of one of the ApiKeys (comma-separated names of the application's keys). The
    /// request's user is the token's user, or the key's name; anything else gets 401.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
    public class BelnoliaAuthorizeAttribute : AuthorizeAttribute
    {
        public string ApiKeys { get; set; }

        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            var authorization = actionContext.Request.Headers.Authorization;
            if (authorization == null || !"Bearer".Equals(authorization.Scheme, StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(authorization.Parameter))
                return false;
            ApiApplication application = actionContext.ControllerContext.Configuration.Properties["ApiApplication"] as ApiApplication;
            if (application == null)
                return false;

            string userName = application.GetTokenUser(authorization.Parameter);
            if (userName == null && ApiKeys != null)
                userName = ApiKeys.Split(',').Select(k => k.Trim()).FirstOrDefault(k => application.CheckApiKey(k, authorization.Parameter));
            if (userName == null)
                return false;

            ClaimsIdentity identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, userName) }, Constants.DefaultAuthenticationType);
            if (application.Domain != null)
                identity.AddClaim(new Claim("http://www.belnolia.net/api/claims/domain", application.Domain.DomainId ?? ""));
            actionContext.RequestContext.Principal = new ClaimsPrincipal(identity);
            return true;
        }
    }
}
