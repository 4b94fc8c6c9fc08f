using System.Collections.Generic;
using System.Linq;
using IdentityServer4.Models;

namespace Galtelix.Auth.Storage.Datastore.Extension
{
    public static class ClientClaimExtensions
    {
        /// <summary>
        /// True with the claim's value when a claim of the given type is there.
        /// </summary>
        public static bool TryGetByType(this ICollection<ClientClaim> claims, string type, out string value)
        {
            var claim = claims?.FirstOrDefault(x => x.Type == type);
            value = claim?.Value;
            return claim != null;
        }
    }
}
