using AutoMapper;
using IdentityServer4.Models;

using Storage = Galtelix.Auth.Storage.Datastore.Data.Models;

namespace Galtelix.Auth.Storage.Datastore.MapperProfiles
{
    public class ClientClaimMapperProfile : Profile
    {
        public ClientClaimMapperProfile()
        {
            // ReverseMap also maps server claims back to the stored form by the same member names.
            CreateMap<Storage.ClientClaim, ClientClaim>().ReverseMap();
        }
    }
}
