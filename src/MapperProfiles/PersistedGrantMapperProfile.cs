/*
 * AutoMapper profile copying IdentityServer4 persisted grants to and from the stored grant model
 * by matching member names.
 */
using AutoMapper;
using IdentityServer4.Models;
using Galtelix.Orm.Datastore;
using GaltelixAuthStorageDatastoreModel = Galtelix.Auth.Storage.Datastore.Data.Models;

namespace Galtelix.Auth.Storage.Datastore.MapperProfiles
{
    public class PersistedGrantMapperProfile : Profile
    {
        public PersistedGrantMapperProfile()
        {
            CreateMap<GaltelixAuthStorageDatastoreModel.PersistedGrant, PersistedGrant>();
            
            // ClientId is not copied by name; it is built with StringKey.Get from the grant's
            // client id string and the kind of the stored Client model.
            CreateMap<PersistedGrant, GaltelixAuthStorageDatastoreModel.PersistedGrant>()
                .ForMember (t => t.ClientId, 
                    cfg => cfg.MapFrom (s => StringKey.Get (s.ClientId, DatastoreObjectBuilder.GetKind<GaltelixAuthStorageDatastoreModel.Client>())));      
        }
    }
}
