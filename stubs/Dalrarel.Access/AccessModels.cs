// Stands in for the maker's access client library (Dalrarel.Access), which no package serves.
// Written from ZenviRel's callers; only the members they use.
namespace Dalrarel.Access
{
    /// <summary>
    /// Reply of the access-recovery service, success or error. The start calls answer with the
    /// request id and how long to wait before asking again.
    /// </summary>
    public sealed class AccessResponse
    {
        public string Message { get; set; }
        public string RequestId { get; set; }
        public int RetryAfterSeconds { get; set; }
    }

    /// <summary>Context kept as JSON with a local access request.</summary>
    public sealed class AccessContext
    {
    }
}
