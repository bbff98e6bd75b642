/*
 * Reads a domain claim from a principal and joins it with the identity name. The IPrincipal
 * overloads cast to ClaimsPrincipal and delegate to the claims-based versions.
 */
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;

namespace Belnolia.Api
{
    public static class IdentityExtensions
    {
        public static string GetDomain(this IPrincipal identity)
        {
            ClaimsPrincipal cp = identity as ClaimsPrincipal;
            // Principals that are not ClaimsPrincipal yield null instead of failing the cast.
            return cp == null ? null : cp.GetDomain();
        }

        public static string GetDomain(this ClaimsPrincipal identity)
        {
            // Only the first claim of this type is used; a null principal or a missing claim gives
            // null.
            Claim domainClaim = identity == null ? null : identity.Claims.FirstOrDefault(c => c.Type == "http://www.belnolia.net/api/claims/domain");
            return domainClaim == null ? null : domainClaim.Value;
        }

        public static string GetFullName(this IPrincipal identity)
        {
            ClaimsPrincipal cp = identity as ClaimsPrincipal;
            return cp == null ? null : cp.GetFullName();
        }

        public static string GetFullName(this ClaimsPrincipal identity)
        {
            Claim domainClaim = identity == null ? null : identity.Claims.FirstOrDefault(c => c.Type == "http://www.belnolia.net/api/claims/domain");
            // With domain claim "corp" and name "ann" this gives "corp\ann"; without the claim it
            // gives just "ann".
            return (domainClaim == null ? "" : domainClaim.Value + "\\") + identity.Identity.Name;
        }
    }
}
