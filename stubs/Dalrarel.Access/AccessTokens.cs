// Stands in for the maker's access client library (Dalrarel.Access), which no package serves.
// Written from ZenviRel's callers; only the members they use.
using System.Security.Cryptography;
using System.Text;

namespace Dalrarel.Access
{
    public static class AccessTokens
    {
        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 text: always 64 characters, safe in file and pipe
        /// names, and the same on every run.
        /// </summary>
        public static string Hash(string value)
        {
            using (var sha = SHA256.Create())
                return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? "")));
        }

        internal static string Hex(byte[] bytes)
        {
            var text = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes) text.Append(b.ToString("x2"));
            return text.ToString();
        }
    }
}
