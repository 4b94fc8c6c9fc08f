/*
 * Stores one scope string as a datastore entity; its Id is the SHA-256 of the lowercased scope,
 * optionally under a parent key, and the parent's kind is recorded alongside.
 */
using IdentityModel;
using Galtelix.Orm.Datastore;

namespace Galtelix.Auth.Storage.Datastore.Data.Models {

    // Scopes
    [Kind(nameof(ScopeString))]
    public class ScopeString : IDomainModel {

        [KindKey(true)]
        public StringKey Id { get; set; }
        public string Scope { get; set; }
        /// <summary>
        /// Computed from Scope on every read; the setter ignores assigned values, so this always
        /// follows Scope.
        /// </summary>
        public string ScopeLowercase { get => Scope?.ToLower(); set { } }

        public string ParentKind { get; set; }

        /// <summary>
        /// Throws if Scope is null or empty; scopes that differ only in case get the same Id under
        /// the same parent.
        /// </summary>
        public ScopeString CreateAndSetId<TParentDomainModel>(IKey parentKey = null) where TParentDomainModel : class, IDomainModel {
            Google.Apis.Util.Utilities.ThrowIfNullOrEmpty(Scope, nameof(Scope));

            // Set the parent kind 
            ParentKind = DatastoreObjectBuilder.GetKind<TParentDomainModel>();

            // Generate key
            Id = StringKey.Get((this.ScopeLowercase).ToSha256(), parentKey: parentKey);
            
            return this;
        }
    }

}
