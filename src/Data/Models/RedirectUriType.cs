/*
 * Separates sign-in redirect URIs from post-logout redirect URIs by integer value.
 */
namespace Galtelix.Auth.Storage.Datastore.Data.Models {
    public enum RedirectUriType : int {
        RedirectUri = 0,
        PostLogoutRedirectUri = 1
    }
}
