using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dalrarel.Access;
using ZenviRel.Core.Interfaces;

namespace ZenviRel.Services
{
    /// <summary>Correo de recuperación, restablecimiento de contraseña y códigos de emergencia.</summary>
    public sealed class EmailAccessService
    {
        public EmailAccessService(IDbConnectionFactory factory, AuthService auth, AppSession session, ConfiguracionService config,
            EmailAccessClient client, string machine, string modulus, string exponent, string keyId)
        {
        }

        public static string NormalizeEmail(string email) { throw new NotImplementedException(); }
        public void FlushNotifications() { throw new NotImplementedException(); }
        public LocalAccessRequest Pending(string requestId) { throw new NotImplementedException(); }
        public AccessAccount Profile(int userId, bool forUpdate) { throw new NotImplementedException(); }
        public List<AccessAccount> Accounts(string email) { throw new NotImplementedException(); }
        public Task<AccessResponse> BeginEmail(string email, string currentPassword) { throw new NotImplementedException(); }
        public Task<AccessSaved> ConfirmEmail(string requestId, string code) { throw new NotImplementedException(); }
        public Task<AccessResponse> BeginReset(string email, int userId) { throw new NotImplementedException(); }
        public Task<AccessSaved> Reset(string requestId, string code, string password, string confirmation) { throw new NotImplementedException(); }
        public AccessSaved ResetOffline(string emergencyCode, string password, string confirmation) { throw new NotImplementedException(); }
        public void Defer(int userId) { throw new NotImplementedException(); }
    }
}
