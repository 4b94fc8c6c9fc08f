/*
 * Describes a persisted grant as a datastore entity of kind PersistedGrant, keyed by a StringKey,
 * with subject, session, client, description, creation, expiry, consumption and a Data string.
 */
using System;
using Galtelix.Orm.Datastore;

namespace Galtelix.Auth.Storage.Datastore.Data.Models {
    // Persistent Grants

    [Kind(nameof(PersistedGrant))]
    public class PersistedGrant : IDomainModel {

        [KindKey(false)]
        public StringKey Key { get; set; }
        public string Type { get; set; }
        public string SubjectId { get; set; }
        public string SessionId { get; set; }
        /// <summary>
        /// Typed as a StringKey, unlike SubjectId and SessionId, which are plain strings.
        /// </summary>
        public StringKey ClientId { get; set; }
        public string Description { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime? Expiration { get; set; }
        public DateTime? ConsumedTime { get; set; }
        public string Data { get; set; }

    }

}
