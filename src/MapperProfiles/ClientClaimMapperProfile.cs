using AutoMapper;
using IdentityServer4.Models;

namespace Galtelix.Auth.Storage.Datastore.MapperProfiles
{
    // Inside the namespace, so that Storage is not taken for the namespace Galtelix.Auth.Storage.
    using Storage = Galtelix.Auth.Storage.Datastore.Data.Models;

    public class ClientClaimMapperProfile : Profile
    {
        public ClientClaimMapperProfile()
        {
            // ReverseMap also maps server claims back to the stored form by the same member names.
            CreateMap<Storage.ClientClaim, ClientClaim>().ReverseMap();
        }
    }
}
