// Stands in for the maker's access client library (Dalrarel.Access), which no package serves.
// Written from ZenviRel's callers; only the members they use.
using System.Collections.Generic;

namespace Dalrarel.Access.Backups
{
    /// <summary>
    /// Reply of the cloud account service. A verified owner has State "verified", an account id,
    /// e-mail, token and Expires in Unix seconds; an error reply carries Message.
    /// </summary>
    public sealed class CloudReply
    {
        public string AccountId { get; set; }
        public string Email { get; set; }
        public string Token { get; set; }
        public string State { get; set; }
        public string Message { get; set; }
        public long Expires { get; set; }
    }

    public sealed class CloudBranch
    {
        public string Id { get; set; }
        public string BusinessId { get; set; }
        public string Business { get; set; }
        public string Name { get; set; }
        public string DatabaseId { get; set; }
        public int Generation { get; set; }
    }

    /// <summary>The manifest.json of a backup package: owner ids and every file with its size and hash.</summary>
    public sealed class BackupPackageManifest
    {
        public string AccountId { get; set; }
        public string BusinessId { get; set; }
        public string BranchId { get; set; }
        public string DatabaseId { get; set; }
        public string CreatedUtc { get; set; }
        public bool LocalOnly { get; set; }
        public int Schema { get; set; }
        public List<FileItem> Files { get; set; }
        /// <summary>What must be set up again after restoring, for the user to read.</summary>
        public List<string> Reconfigure { get; set; }

        /// <summary>Path is relative with forward slashes; Sha256 is lowercase hex.</summary>
        public sealed class FileItem
        {
            public string Path { get; set; }
            public long Bytes { get; set; }
            public string Sha256 { get; set; }
        }
    }
}
