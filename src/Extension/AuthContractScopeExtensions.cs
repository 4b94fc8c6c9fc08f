/*
 * Builds IdentityServer4 ApiScope objects from contract Scope values, copying the name and display
 * name.
 */
using System.Collections.Generic;
using IdentityServer4.Models;
using Galtelix.Auth.Contracts;

namespace Galtelix.Auth.Storage.Datastore.Extension
{
    public static class AuthContractScopeExtensions
    {
        public static ApiScope ToApiScope(this Scope scope)
        {
            return new ApiScope (scope.Name, scope.DisplayName);
        }

        /// <summary>
        /// Overload that also attaches the given user claim types.
        /// </summary>
        public static ApiScope ToApiScope(this Scope scope, IEnumerable<string> userClaims)
        {
            return new ApiScope (scope.Name, scope.DisplayName, userClaims);
        }
    }
}
