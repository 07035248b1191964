// Stands in for the maker's access client library (Dalrarel.Access), which no package serves.
// Written from ZenviRel's callers; only the members they use.
namespace Dalrarel.Access.Reports
{
    /// <summary>
    /// Payload of "registro" (and of the proofs given to the cloud account): the sender's public
    /// key, which must hash to the request's ClientId, and where the reports go.
    /// </summary>
    public sealed class ReportRegistration
    {
        public string Modulus { get; set; }
        public string Exponent { get; set; }
        public string Machine { get; set; }
        public string Email { get; set; }
        public string Business { get; set; }
        public string Branch { get; set; }
        public string BranchId { get; set; }
        public string DatabaseId { get; set; }
    }

    /// <summary>Payload of "verificacion": the code e-mailed to the registered address.</summary>
    public sealed class ReportVerification
    {
        public string Code { get; set; }
    }

    /// <summary>Payload of "informes": one report, e-mailed by the service to the registered address.</summary>
    public sealed class ReportMessage
    {
        /// <summary>32 lowercase hex digits; sending the same Id twice delivers it once.</summary>
        public string Id { get; set; }
        /// <summary>"corte", "diario", "semanal" or "alertas".</summary>
        public string Kind { get; set; }
        public string Period { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
    }

    /// <summary>Reply of the report service, success or error.</summary>
    public sealed class ReportReply
    {
        public string Message { get; set; }
        public int RetryAfterSeconds { get; set; }
    }
}
