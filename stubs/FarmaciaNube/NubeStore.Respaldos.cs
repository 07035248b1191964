// Stand-in for the maker's farmacia-nube servers (farmacia-local-respaldos): owner sign-in sessions,
// creating accounts, businesses and branches, linking devices and where backup packages are kept.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace FarmaciaNube
{
    public sealed partial class NubeStore
    {
        public sealed class OwnerSession { public string Token; public string AccountId; public long Expires; }

        /// <summary>How long an owner's sign-in lasts.</summary>
        public static readonly TimeSpan OwnerSessionLength = TimeSpan.FromMinutes(30);

        public readonly List<OwnerSession> OwnerSessions = new List<OwnerSession>();
        /// <summary>Report identity (client id) each branch's primary registered.</summary>
        public readonly Dictionary<string, string> BranchReportSenders = new Dictionary<string, string>();
        /// <summary>Backup packages, one folder per branch id.</summary>
        public string BackupFolder { get; set; } = Path.Combine(Path.GetTempPath(), "farmacia-nube-respaldos-" + NewId().Substring(0, 8));

        public Account CreateAccount(string email, string password)
        {
            email = (email ?? "").Trim().ToLowerInvariant();
            if (email.IndexOf('@') <= 0 || (password ?? "").Length < 8)
                throw new NubeException(400, "Escribe un correo válido y una contraseña de al menos 8 caracteres.");
            if (Accounts.Any(a => a.Email == email)) throw new NubeException(409, "Ya existe una cuenta con ese correo. Inicia sesión.");
            var salt = new byte[16];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(salt);
            var account = new Account { Id = NewId(), Email = email, PasswordSalt = Convert.ToBase64String(salt), PasswordHash = Hash(password, salt) };
            Accounts.Add(account);
            return account;
        }

        public Account CheckPassword(string email, string password)
        {
            email = (email ?? "").Trim().ToLowerInvariant();
            var account = Accounts.FirstOrDefault(a => a.Email == email);
            if (account == null || Hash(password ?? "", Convert.FromBase64String(account.PasswordSalt)) != account.PasswordHash)
                throw new NubeException(401, "El correo o la contraseña de la cuenta no son correctos.");
            return account;
        }

        public OwnerSession OpenSession(Account account)
        {
            var session = new OwnerSession { Token = NewId() + NewId(), AccountId = account.Id, Expires = DateTimeOffset.UtcNow.Add(OwnerSessionLength).ToUnixTimeSeconds() };
            OwnerSessions.Add(session);
            return session;
        }

        /// <summary>The account of an unexpired owner token, or a 401.</summary>
        public Account OwnerFor(string token)
        {
            var session = string.IsNullOrEmpty(token) ? null : OwnerSessions.FirstOrDefault(s => s.Token == token);
            if (session == null || session.Expires <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                throw new NubeException(401, "La sesión de la cuenta venció. Vuelve a iniciar sesión.");
            return Accounts.First(a => a.Id == session.AccountId);
        }

        /// <summary>A branch of one of the account's businesses, or a 404.</summary>
        public Branch BranchOf(Account account, string branchId)
        {
            var branch = Branches.FirstOrDefault(b => b.Id == branchId);
            if (branch == null || !Businesses.Any(n => n.Id == branch.BusinessId && n.AccountId == account.Id))
                throw new NubeException(404, "La sucursal no existe en esta cuenta.");
            return branch;
        }

        public string BranchFolder(string branchId) => Path.Combine(BackupFolder, branchId);

        static string Hash(string password, byte[] salt)
        {
            using (var kdf = new Rfc2898DeriveBytes(password, salt, 10000))
                return Convert.ToBase64String(kdf.GetBytes(32));
        }
    }
}
