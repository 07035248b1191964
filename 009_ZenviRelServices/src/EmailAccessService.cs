using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Dalrarel.Access;
using ZenviRel.Core.Interfaces;

namespace ZenviRel.Services
{
    /// <summary>Correo de recuperación, restablecimiento de contraseña y códigos de emergencia.</summary>
    public sealed class EmailAccessService
    {
        private readonly IDbConnectionFactory factory;
        private readonly AuthService auth;
        private readonly AppSession session;
        private readonly ConfiguracionService config;
        private readonly EmailAccessClient client;
        private readonly string machine, modulus, exponent, keyId;
        private int flushing;

        public EmailAccessService(IDbConnectionFactory factory, AuthService auth, AppSession session, ConfiguracionService config,
            EmailAccessClient client, string machine, string modulus, string exponent, string keyId)
        {
            this.factory = factory;
            this.auth = auth;
            this.session = session;
            this.config = config;
            this.client = client;
            this.machine = machine;
            this.modulus = modulus;
            this.exponent = exponent;
            this.keyId = keyId;
            // Local state of the service: verified accounts (one per user), pending requests,
            // hashes of the emergency codes and the receipts still to be sent.
            using (var conn = factory.CreateOpenConnection())
                conn.Execute(@"CREATE TABLE IF NOT EXISTS acceso_cuentas (usuario_id INTEGER PRIMARY KEY REFERENCES usuarios(id), cuenta_id TEXT NOT NULL,
 certificado TEXT NOT NULL, correo TEXT NOT NULL, aplazar_hasta TEXT);
CREATE TABLE IF NOT EXISTS acceso_solicitudes (id TEXT PRIMARY KEY, usuario_id INTEGER NOT NULL, tipo TEXT NOT NULL, contexto TEXT NOT NULL,
 correo TEXT NOT NULL, credencial TEXT, certificado TEXT, expira INTEGER NOT NULL, equipo TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS acceso_codigos (huella TEXT PRIMARY KEY, usuario_id INTEGER NOT NULL, usado TEXT);
CREATE TABLE IF NOT EXISTS acceso_avisos (id TEXT PRIMARY KEY, contenido TEXT NOT NULL, intentos INTEGER NOT NULL DEFAULT 0);");
        }

        public static string NormalizeEmail(string email) { throw new NotImplementedException(); }

        /// <summary>
        /// Sends the queued receipts (password changes the service should tell the owner about) in
        /// the background. Nothing queued sends nothing; a receipt that fails stays queued for the
        /// next heartbeat, so this never throws, online or not.
        /// </summary>
        public void FlushNotifications()
        {
            List<string> queued;
            try
            {
                using (var conn = factory.CreateOpenConnection())
                    queued = conn.Query<string>("SELECT id FROM acceso_avisos ORDER BY rowid").ToList();
            }
            catch (Exception) { return; }
            if (queued.Count == 0 || Interlocked.Exchange(ref flushing, 1) != 0) return;
            Task.Run(async () =>
            {
                try
                {
                    foreach (var id in queued)
                    {
                        string body;
                        using (var conn = factory.CreateOpenConnection())
                            body = conn.QueryFirstOrDefault<string>("SELECT contenido FROM acceso_avisos WHERE id=@id", new { id });
                        if (body == null) continue;
                        try { await client.Send("reset/receipt", WireJson.Decode<AccessRequest>(Encoding.UTF8.GetBytes(body))).ConfigureAwait(false); }
                        catch (InvalidOperationException)
                        {
                            // Offline or refused: kept for the next heartbeat.
                            using (var conn = factory.CreateOpenConnection())
                                conn.Execute("UPDATE acceso_avisos SET intentos=intentos+1 WHERE id=@id", new { id });
                            return;
                        }
                        using (var conn = factory.CreateOpenConnection())
                            conn.Execute("DELETE FROM acceso_avisos WHERE id=@id", new { id });
                    }
                }
                catch (Exception) { }
                finally { Interlocked.Exchange(ref flushing, 0); }
            });
        }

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
