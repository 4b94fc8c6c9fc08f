using AutoMapper;
using IdentityServer4.Models;
using GaltelixAuthStorageDatastoreModel = Galtelix.Auth.Storage.Datastore.Data.Models;

namespace Galtelix.Auth.Storage.Datastore.MapperProfiles
{
    public class ResourceMapperProfile : Profile
    {
        public ResourceMapperProfile()
        {
            // Properties, scopes and secrets are stored as child entities, so the stores fill them
            // and these maps leave them out both ways.
            CreateMap<GaltelixAuthStorageDatastoreModel.IdentityResource, IdentityResource>()
                .ForMember(x => x.Properties, opt => opt.Ignore())
                .ReverseMap();
            CreateMap<GaltelixAuthStorageDatastoreModel.ApiScope, ApiScope>()
                .ForMember(x => x.Properties, opt => opt.Ignore())
                .ReverseMap();
            CreateMap<GaltelixAuthStorageDatastoreModel.ApiResource, ApiResource>()
                .ForMember(x => x.Properties, opt => opt.Ignore())
                .ForMember(x => x.Scopes, opt => opt.Ignore())
                .ForMember(x => x.ApiSecrets, opt => opt.Ignore())
                .ReverseMap();
        }
    }
}
