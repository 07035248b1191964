/*
 * Plain data holders for email-based access recovery: a linked account, a locally stored request
 * that keeps its context as JSON text, and the result of saving access details.
 */
using System.Text;
using Dalrarel.Access;

namespace ZenviRel.Services
{
    /// <summary>
    /// ToString returns Username, so bound lists and combo boxes show the user name.
    /// </summary>
    public sealed class AccessAccount { public int UserId { get; set; } public string AccountId { get; set; } public string Certificate { get; set; } public string DeferUntil { get; set; } public string Username { get; set; } public string Email { get; set; } public override string ToString() => Username; }
    public sealed class LocalAccessRequest
    {
        public string Id { get; set; } public int UserId { get; set; } public string Kind { get; set; } public string ContextJson { get; set; }
        public string Email { get; set; } public string Credential { get; set; } public string Certificate { get; set; } public long Expires { get; set; } public string Machine { get; set; }
        /// <summary>
        /// Each read decodes ContextJson again as UTF-8 JSON, and nothing is cached.
        /// </summary>
        public AccessContext Context { get { return WireJson.Decode<AccessContext>(Encoding.UTF8.GetBytes(ContextJson)); } }
    }
    public sealed class AccessSaved { public string Username { get; set; } public string Backup { get; set; } public string[] EmergencyCodes { get; set; } public bool NeedsNewEmailCode { get; set; } }
}
