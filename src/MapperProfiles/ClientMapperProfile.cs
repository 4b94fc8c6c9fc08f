/*
 * AutoMapper profile mapping the stored client model to and from both CustomClient and
 * IdentityServer4's Client. In the read direction, the collection members (scopes, secrets,
 * redirect URIs, claims, CORS origins and properties) are ignored, so AutoMapper leaves them
 * unset. In the write direction from a Client, storage-only fields such as timestamps, type,
 * tenant and registration-code data are ignored.
 */
using AutoMapper;
using IdentityServer4.Models;
using CustomClient = Galtelix.Auth.Storage.Datastore.Data.IdentityServer4.Models.CustomClient;
using GaltelixAuthStorageDatastoreModel = Galtelix.Auth.Storage.Datastore.Data.Models;

namespace Galtelix.Auth.Storage.Datastore.MapperProfiles
{
    public class ClientMapperProfile : Profile
    {
        public ClientMapperProfile()
        {
            // Collection members are excluded, so a mapped CustomClient carries only scalar
            // settings from storage.
            CreateMap<GaltelixAuthStorageDatastoreModel.Client, CustomClient>()
                .ForMember(x => x.AllowedScopes, opt => opt.Ignore())
                .ForMember(x => x.ClientSecrets, opt => opt.Ignore())
                .ForMember(x => x.RedirectUris, opt => opt.Ignore())
                .ForMember(x => x.PostLogoutRedirectUris, opt => opt.Ignore())
                .ForMember(x => x.Claims, opt => opt.Ignore())
                .ForMember(x => x.AllowedCorsOrigins, opt => opt.Ignore())
                .ForMember(x => x.Properties, opt => opt.Ignore());

            // This reverse map has no ignores, so AutoMapper copies back every same-named member
            // of CustomClient, unlike the read direction.
            CreateMap<CustomClient, GaltelixAuthStorageDatastoreModel.Client>();

            CreateMap<GaltelixAuthStorageDatastoreModel.Client, Client>()
                .ForMember(x => x.AllowedScopes, opt => opt.Ignore())
                .ForMember(x => x.ClientSecrets, opt => opt.Ignore())
                .ForMember(x => x.RedirectUris, opt => opt.Ignore())
                .ForMember(x => x.PostLogoutRedirectUris, opt => opt.Ignore())
                .ForMember(x => x.Claims, opt => opt.Ignore())
                .ForMember(x => x.AllowedCorsOrigins, opt => opt.Ignore())
                .ForMember(x => x.Properties, opt => opt.Ignore());

            // These ignored fields exist only on the stored model, so mapping a Client onto an
            // existing stored instance leaves their stored values untouched.
            CreateMap<Client, GaltelixAuthStorageDatastoreModel.Client>()
                .ForMember(x => x.LastUsedAt, opt => opt.Ignore())
                .ForMember(x => x.MarkedForDeletionAt, opt => opt.Ignore())
                .ForMember(x => x.ExpiresAt, opt => opt.Ignore())
                .ForMember(x => x.CreatedAt, opt => opt.Ignore())
                .ForMember(x => x.Type, opt => opt.Ignore())
                .ForMember(x => x.TenantId, opt => opt.Ignore())
                .ForMember(x => x.RegistrationCode, opt => opt.Ignore())
                .ForMember(x => x.RegistrationCodeIssuedAt, opt => opt.Ignore())
                .ForMember(x => x.RegistrationCodeLifeTime, opt => opt.Ignore());
        }
    }
}
