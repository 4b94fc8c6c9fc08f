/*
 * Maps IdentityServer4 secrets to and from the stored secret model by member name.
 */
using AutoMapper;
using IdentityServer4.Models;
using GaltelixAuthStorageDatastoreModel = Galtelix.Auth.Storage.Datastore.Data.Models;

namespace Galtelix.Auth.Storage.Datastore.MapperProfiles
{
    public class SecretMapperProfile : Profile
    {
        public SecretMapperProfile()
        {
            // Id is ignored when writing, so the stored identifier is never taken from the
            // IdentityServer4 side.
            CreateMap<Secret, GaltelixAuthStorageDatastoreModel.Secret>()
                .ForMember(secret => secret.Id, opt => opt.Ignore());
            CreateMap<GaltelixAuthStorageDatastoreModel.Secret, Secret>();
        }
    }
}
