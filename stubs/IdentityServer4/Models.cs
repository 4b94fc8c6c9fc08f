// Stand-in for the models of IdentityServer4 v4 that the storage library reads and writes (the
// registry serves IdentityServer4 only in 3.0.0, which lacks them): plain data holders.
using System;
using System.Collections.Generic;

namespace IdentityServer4.Models
{
    public class Client
    {
        public string ClientId { get; set; }
        public bool Enabled { get; set; } = true;
        public ICollection<string> AllowedScopes { get; set; } = new HashSet<string>();
        public ICollection<string> AllowedCorsOrigins { get; set; } = new HashSet<string>();
        public ICollection<string> RedirectUris { get; set; } = new HashSet<string>();
        public ICollection<string> PostLogoutRedirectUris { get; set; } = new HashSet<string>();
        public ICollection<ClientClaim> Claims { get; set; } = new HashSet<ClientClaim>();
        public ICollection<Secret> ClientSecrets { get; set; } = new HashSet<Secret>();
        public IDictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// This ClientClaim has no Equals or GetHashCode and its ValueType starts as null.
    /// IdentityServer4 compares claims by type, value and value type and defaults ValueType to the
    /// string claim type.
    /// </summary>
    public class ClientClaim
    {
        public string Type { get; set; }
        public string Value { get; set; }
        public string ValueType { get; set; }
    }

    public class Secret
    {
        public Secret()
        {
        }

        /// <summary>A shared secret with the given value.</summary>
        public Secret(string value)
        {
            Value = value;
            Type = "SharedSecret";
        }

        public string Description { get; set; }
        public string Value { get; set; }
        public DateTime? Expiration { get; set; }
        public string Type { get; set; }
    }

    public abstract class Resource
    {
        public bool Enabled { get; set; } = true;
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public bool ShowInDiscoveryDocument { get; set; } = true;
        public ICollection<string> UserClaims { get; set; } = new HashSet<string>();
        public IDictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
    }

    public class IdentityResource : Resource
    {
        public bool Required { get; set; }
        public bool Emphasize { get; set; }
    }

    public class ApiScope : Resource
    {
        public ApiScope()
        {
        }

        public ApiScope(string name, string displayName)
            : this(name, displayName, null)
        {
        }

        /// <summary>
        /// A null or blank name is accepted here, whereas IdentityServer4 throws
        /// ArgumentNullException for it.
        /// </summary>
        public ApiScope(string name, string displayName, IEnumerable<string> userClaims)
        {
            Name = name;
            DisplayName = displayName;
            if (userClaims != null)
                UserClaims = new HashSet<string>(userClaims);
        }

        public bool Required { get; set; }
        public bool Emphasize { get; set; }
    }

    public class ApiResource : Resource
    {
        public ICollection<string> Scopes { get; set; } = new HashSet<string>();
        public ICollection<Secret> ApiSecrets { get; set; } = new HashSet<Secret>();
    }

    public class Resources
    {
        /// <summary>
        /// A null argument throws here, whereas IdentityServer4 leaves that set empty.
        /// </summary>
        public Resources(IEnumerable<IdentityResource> identityResources, IEnumerable<ApiResource> apiResources,
            IEnumerable<ApiScope> apiScopes)
        {
            IdentityResources = new HashSet<IdentityResource>(identityResources);
            ApiResources = new HashSet<ApiResource>(apiResources);
            ApiScopes = new HashSet<ApiScope>(apiScopes);
        }

        public ICollection<IdentityResource> IdentityResources { get; }
        public ICollection<ApiResource> ApiResources { get; }
        public ICollection<ApiScope> ApiScopes { get; }
    }

    public class PersistedGrant
    {
        public string Key { get; set; }
        public string Type { get; set; }
        public string SubjectId { get; set; }
        public string SessionId { get; set; }
        public string ClientId { get; set; }
        public string Description { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime? Expiration { get; set; }
        public DateTime? ConsumedTime { get; set; }
        public string Data { get; set; }
    }

    public class PersistedGrantFilter
    {
        public string SubjectId { get; set; }
        public string SessionId { get; set; }
        public string ClientId { get; set; }
        public string Type { get; set; }
    }
}
