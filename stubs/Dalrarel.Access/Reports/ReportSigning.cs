// Stands in for the maker's access client library (Dalrarel.Access), which no package serves.
// Written from ZenviRel's callers; only the members they use.
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Dalrarel.Access.Reports
{
    /// <summary>The report sender's own key pair, registered with the report service by its public half.</summary>
    public interface IReportIdentity
    {
        bool Exists { get; }
        void Create();
        void Retire();
        string Modulus { get; }
        string Exponent { get; }
        string ClientId { get; }
        string InstallationId { get; }
        SignedRequest Sign<T>(string operation, T payload);
    }

    /// <summary>
    /// A request to the report service, signed by the client. The server checks Signature with
    /// the public key registered for ClientId (RSA PKCS#1 v1.5, SHA-256) over the UTF-8 bytes of
    /// ReportSigning.Canonical, and refuses a stale Timestamp or a Nonce it has already seen.
    /// </summary>
    public sealed class SignedRequest
    {
        public string ClientId { get; set; }
        public string Operation { get; set; }
        /// <summary>Base64 of the WireJson bytes of the payload.</summary>
        public string Payload { get; set; }
        /// <summary>Unix seconds, UTC.</summary>
        public long Timestamp { get; set; }
        /// <summary>32 random lowercase hex digits.</summary>
        public string Nonce { get; set; }
        /// <summary>Base64 RSA signature of the canonical text.</summary>
        public string Signature { get; set; }
    }

    public static class ReportSigning
    {
        /// <summary>Lowercase hex SHA-256 of the modulus bytes followed by the exponent bytes.</summary>
        public static string ClientId(string modulus, string exponent)
        {
            var m = Convert.FromBase64String(modulus);
            var e = Convert.FromBase64String(exponent);
            var key = new byte[m.Length + e.Length];
            Buffer.BlockCopy(m, 0, key, 0, m.Length);
            Buffer.BlockCopy(e, 0, key, m.Length, e.Length);
            using (var sha = SHA256.Create())
                return AccessTokens.Hex(sha.ComputeHash(key));
        }

        public static SignedRequest Sign<T>(string clientId, string operation, T payload, RSACryptoServiceProvider key)
        {
            if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(operation) || key == null) throw new ArgumentException("Faltan datos para firmar la solicitud de informes.");
            var nonce = new byte[16];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(nonce);
            var request = new SignedRequest
            {
                ClientId = clientId,
                Operation = operation,
                Payload = Convert.ToBase64String(WireJson.Encode(payload)),
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Nonce = AccessTokens.Hex(nonce)
            };
            request.Signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(Canonical(request)), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            return request;
        }

        /// <summary>
        /// The signed text: "zenvirel-informes-v1", ClientId, Operation, Timestamp, Nonce and the
        /// lowercase hex SHA-256 of the payload bytes, one per line, joined with "\n".
        /// </summary>
        static string Canonical(SignedRequest request)
        {
            string payloadHash;
            using (var sha = SHA256.Create())
                payloadHash = AccessTokens.Hex(sha.ComputeHash(Convert.FromBase64String(request.Payload)));
            return string.Join("\n", "zenvirel-informes-v1", request.ClientId, request.Operation,
                request.Timestamp.ToString(CultureInfo.InvariantCulture), request.Nonce, payloadHash);
        }
    }
}
