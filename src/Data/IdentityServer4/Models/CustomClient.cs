/*
 * Extends the IdentityServer4 client model with usage, deletion, expiry and creation timestamps, a
 * tenant identifier, a type string, and a numeric registration code with its issue time and
 * lifetime.
 */
using System;
using IdentityServer4.Models;
using Galtelix.Auth.Storage.Datastore.Data;

namespace Galtelix.Auth.Storage.Datastore.Data.IdentityServer4.Models
{
    // Client
    public class CustomClient : Client
        {
                
            public DateTime? LastUsedAt { get; set; }
            public DateTime? MarkedForDeletionAt { get; set; }
            public DateTime? ExpiresAt { get; set; }
            public DateTime CreatedAt { get; set; }
            public string TenantId { get; set; }       
            public string Type { get; set; }
            /// <summary>
            /// An int, so leading zeros in a registration code are not kept.
            /// </summary>
            public int RegistrationCode { get; set; }

            public DateTime? RegistrationCodeIssuedAt { get; set; }

            public int RegistrationCodeLifeTime { get; set; }
        }


}
