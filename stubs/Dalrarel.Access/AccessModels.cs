// Stands in for the maker's access client library (Dalrarel.Access), which no package serves.
// Written from ZenviRel's callers; only the members they use.
namespace Dalrarel.Access
{
    /// <summary>
    /// Reply of the access-recovery service, success or error. The start calls answer with the
    /// request id, when it expires and how long to wait before asking again; email/confirm answers
    /// with the account and its signed certificate (or asks for the new address's code), and
    /// reset/confirm with a signed credential for the password change.
    /// </summary>
    public sealed class AccessResponse
    {
        public string Message { get; set; }
        public string RequestId { get; set; }
        public int RetryAfterSeconds { get; set; }
        /// <summary>Unix seconds, UTC, after which the request's codes are refused.</summary>
        public long Expires { get; set; }
        public bool NeedsNewEmailCode { get; set; }
        public string AccountId { get; set; }
        public string Certificate { get; set; }
        public string Credential { get; set; }
    }

    /// <summary>Body of every acceso-pos call; each path reads the members it needs.</summary>
    public sealed class AccessRequest
    {
        /// <summary>"email" or "reset".</summary>
        public string Kind { get; set; }
        public string Machine { get; set; }
        public int UserId { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string AccountId { get; set; }
        public string Certificate { get; set; }
        public string RequestId { get; set; }
        public string Code { get; set; }
        /// <summary>reset/receipt: "correo" or "emergencia", and when the password changed (Unix seconds).</summary>
        public string Method { get; set; }
        public long Changed { get; set; }
    }

    /// <summary>
    /// What the service signs in a Certificate (Kind "cuenta": this e-mail is verified for this
    /// user of this machine) or a Credential (Kind "restablecer": the code of this reset request
    /// was confirmed). Sent as "payload.signature", both base64url: the payload is the WireJson
    /// bytes of this object and the signature RSA PKCS#1 v1.5 SHA-256 over those bytes.
    /// </summary>
    public sealed class AccessGrant
    {
        public string KeyId { get; set; }
        public string Kind { get; set; }
        public string AccountId { get; set; }
        public string RequestId { get; set; }
        public string Machine { get; set; }
        public int UserId { get; set; }
        public string Email { get; set; }
        public long Issued { get; set; }
        public long Expires { get; set; }
    }

    /// <summary>Context kept as JSON with a local access request.</summary>
    public sealed class AccessContext
    {
        public string Username { get; set; }
        public string AccountId { get; set; }
        /// <summary>Unix seconds, UTC, before which no new e-mail is asked for this user.</summary>
        public long RetryAt { get; set; }
    }
}
