// Stands in for the maker's access client library (Dalrarel.Access), which no package serves.
// Written from ZenviRel's callers; only the members they use.
namespace Dalrarel.Access.SharedServices
{
    public sealed class ServicesPlan
    {
        public string Email { get; set; }
        public string SetupId { get; set; }
        /// <summary>Bit mask of the services chosen.</summary>
        public int Services { get; set; }
    }
}
