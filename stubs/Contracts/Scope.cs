// Stand-in for the scope contract of Galtelix.Auth.Contracts (not served by any registry), which
// AuthContractScopeExtensions turns into API scopes.
namespace Galtelix.Auth.Contracts
{
    public class Scope
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
    }
}
