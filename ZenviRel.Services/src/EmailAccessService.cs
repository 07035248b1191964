using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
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
        private const string Unchanged = "La respuesta del servicio de correo no es válida. Tus accesos siguen sin cambios.";
        private const string Expired = "La solicitud venció o se pidió en otra computadora. Pide un correo nuevo.";
        private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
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
            // Local state of the service: verified accounts (one per user, or only the reminder
            // date), pending requests, hashes of the emergency codes and the receipts still to be
            // sent.
            using (var conn = factory.CreateOpenConnection())
                conn.Execute(@"CREATE TABLE IF NOT EXISTS acceso_cuentas (usuario_id INTEGER PRIMARY KEY REFERENCES usuarios(id), cuenta_id TEXT,
 certificado TEXT, correo TEXT, aplazar_hasta TEXT);
CREATE TABLE IF NOT EXISTS acceso_solicitudes (id TEXT PRIMARY KEY, usuario_id INTEGER NOT NULL, tipo TEXT NOT NULL, contexto TEXT NOT NULL,
 correo TEXT NOT NULL, credencial TEXT, certificado TEXT, expira INTEGER NOT NULL, equipo TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS acceso_codigos (huella TEXT PRIMARY KEY, usuario_id INTEGER NOT NULL, usado TEXT);
CREATE TABLE IF NOT EXISTS acceso_avisos (id TEXT PRIMARY KEY, contenido TEXT NOT NULL, intentos INTEGER NOT NULL DEFAULT 0);");
        }

        /// <summary>
        /// Trimmed, lower-case address; anything that is not one plain address throws
        /// ArgumentException with a message for the user.
        /// </summary>
        public static string NormalizeEmail(string email)
        {
            var normalized = (email ?? "").Trim().ToLowerInvariant();
            try
            {
                var mail = new System.Net.Mail.MailAddress(normalized);
                if (mail.Address != normalized || normalized.Length > 254 || normalized.IndexOf('@') <= 0
                    || normalized.Any(char.IsControl) || normalized.IndexOfAny(new[] { ' ', '\t', '\r', '\n' }) >= 0)
                    throw new FormatException();
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException)
            {
                throw new ArgumentException("Escribe un correo válido al que tengas acceso.");
            }
            return normalized;
        }

        /// <summary>
        /// Sends the queued receipts (password changes the service tells the owner about by
        /// e-mail) in the background. Nothing queued sends nothing; a receipt that fails stays
        /// queued for the next heartbeat, so this never throws, online or not.
        /// </summary>
        public void FlushNotifications()
        {
            List<string> queued;
            try
            {
                using (var conn = factory.CreateOpenConnection())
                    queued = conn.Query<string>("SELECT id FROM acceso_avisos ORDER BY rowid").AsList();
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

        /// <summary>The request this computer asked for under that id, or null if unknown or expired.</summary>
        public LocalAccessRequest Pending(string requestId)
        {
            using (var conn = factory.CreateOpenConnection())
                return conn.QueryFirstOrDefault<LocalAccessRequest>(
                    "SELECT id AS Id, usuario_id AS UserId, tipo AS Kind, contexto AS ContextJson, correo AS Email, credencial AS Credential, " +
                    "certificado AS Certificate, expira AS Expires, equipo AS Machine FROM acceso_solicitudes WHERE id=@requestId AND equipo=@machine AND expira>@now",
                    new { requestId, machine, now = Now() });
        }

        /// <summary>
        /// The user's recovery account (or only the reminder date set by Defer), null if none.
        /// verified: only an account whose certificate checks with the service's key.
        /// </summary>
        public AccessAccount Profile(int userId, bool verified)
        {
            AccessAccount account;
            using (var conn = factory.CreateOpenConnection())
                account = conn.QueryFirstOrDefault<AccessAccount>(AccountSql + " WHERE c.usuario_id=@userId", new { userId });
            return verified && !Valid(account) ? null : account;
        }

        /// <summary>Active users whose verified recovery address is this one.</summary>
        public List<AccessAccount> Accounts(string email)
        {
            email = NormalizeEmail(email);
            using (var conn = factory.CreateOpenConnection())
                return conn.Query<AccessAccount>(AccountSql + " WHERE c.correo=@email AND u.activo=1 ORDER BY u.usuario", new { email })
                    .Where(Valid).ToList();
        }

        private AccessAccount Active(int userId)
        {
            using (var conn = factory.CreateOpenConnection())
                return conn.Query<AccessAccount>(AccountSql + " WHERE c.usuario_id=@userId AND u.activo=1", new { userId }).Where(Valid).FirstOrDefault();
        }

        /// <summary>
        /// Asks the service to e-mail a code (and link) to the address the signed-in user wants
        /// to register; an address already registered first gets a code of its own.
        /// </summary>
        public async Task<AccessResponse> BeginEmail(string email, string currentPassword)
        {
            var user = session.UsuarioActual;
            if (user == null) throw new InvalidOperationException("Inicia sesión para registrar tu correo.");
            email = NormalizeEmail(email);
            if (auth.Login(user.NombreUsuario, currentPassword) == null) throw new ArgumentException("La contraseña actual no es correcta.");
            WaitRetry(user.Id, "email");
            var current = Profile(user.Id, true);
            var request = new AccessRequest
            {
                Kind = "email", Machine = machine, UserId = user.Id, Username = user.NombreUsuario, Email = email,
                AccountId = current?.AccountId, Certificate = current?.Certificate
            };
            var result = await client.Send("email/start", request).ConfigureAwait(false);
            Remember(result, request);
            return result;
        }

        /// <summary>
        /// The code (or link) of the registration e-mail. Once the service confirms it, the
        /// account is kept and new emergency codes replace the old ones; they are returned once.
        /// </summary>
        public async Task<AccessSaved> ConfirmEmail(string requestId, string code)
        {
            var pending = Pending(requestId);
            if (pending == null || pending.Kind != "email") throw new InvalidOperationException(Expired);
            if (session.UsuarioActual == null || session.UsuarioActual.Id != pending.UserId)
                throw new InvalidOperationException("Inicia sesión con el usuario que pidió el correo.");
            var result = await client.Send("email/confirm", new AccessRequest { RequestId = requestId, Code = Code(code), Machine = machine }).ConfigureAwait(false);
            var username = pending.Context.Username;
            if (result.NeedsNewEmailCode) return new AccessSaved { Username = username, NeedsNewEmailCode = true };
            var grant = Verify(result.Certificate, "cuenta");
            if (grant.AccountId != result.AccountId || grant.RequestId != requestId || grant.Machine != machine
                || grant.UserId != pending.UserId || grant.Email != pending.Email)
                throw new InvalidOperationException(Unchanged);
            var codes = new string[10];
            using (var random = RandomNumberGenerator.Create())
                for (int i = 0; i < codes.Length; i++) codes[i] = NewCode(random);
            using (var conn = factory.CreateOpenConnection())
            using (var tx = conn.BeginTransaction())
            {
                conn.Execute("INSERT INTO acceso_cuentas(usuario_id,cuenta_id,certificado,correo) VALUES(@UserId,@AccountId,@certificate,@Email) " +
                    "ON CONFLICT(usuario_id) DO UPDATE SET cuenta_id=excluded.cuenta_id, certificado=excluded.certificado, correo=excluded.correo, aplazar_hasta=NULL",
                    new { grant.UserId, grant.AccountId, certificate = result.Certificate, grant.Email }, tx);
                conn.Execute("DELETE FROM acceso_codigos WHERE usuario_id=@UserId", new { grant.UserId }, tx);
                foreach (var emergency in codes)
                    conn.Execute("INSERT INTO acceso_codigos(huella,usuario_id) VALUES(@hash,@UserId)", new { hash = CodeHash(emergency), grant.UserId }, tx);
                conn.Execute("DELETE FROM acceso_solicitudes WHERE id=@requestId", new { requestId }, tx);
                tx.Commit();
            }
            return new AccessSaved { Username = username, EmergencyCodes = codes };
        }

        /// <summary>
        /// Asks the service to e-mail the username and a reset code (and link) to a registered
        /// address. userId chooses among several users sharing the address (0: the only one).
        /// </summary>
        public async Task<AccessResponse> BeginReset(string email, int userId)
        {
            var accounts = Accounts(email);
            if (accounts.Count == 0) throw new InvalidOperationException("Ese correo no está registrado para recuperar accesos en esta computadora.");
            var account = userId != 0 ? accounts.FirstOrDefault(a => a.UserId == userId) : accounts.Count == 1 ? accounts[0] : null;
            if (account == null) throw new InvalidOperationException("Elige el usuario que quieres recuperar.");
            WaitRetry(account.UserId, "reset");
            var request = new AccessRequest
            {
                Kind = "reset", Machine = machine, UserId = account.UserId, Username = account.Username, Email = account.Email,
                AccountId = account.AccountId, Certificate = account.Certificate
            };
            var result = await client.Send("reset/start", request).ConfigureAwait(false);
            Remember(result, request);
            return result;
        }

        /// <summary>
        /// The code (or link) of the reset e-mail and the new password. The password changes only
        /// once the service's signed credential for this request checks with its key.
        /// </summary>
        public async Task<AccessSaved> Reset(string requestId, string code, string password, string confirmation)
        {
            var pending = Pending(requestId);
            if (pending == null || pending.Kind != "reset") throw new InvalidOperationException(Expired);
            CheckPassword(password, confirmation);
            var account = Active(pending.UserId);
            if (account == null || account.AccountId != pending.Context.AccountId) throw new InvalidOperationException("El usuario ya no existe o está desactivado.");
            var result = await client.Send("reset/confirm", new AccessRequest { RequestId = requestId, Code = Code(code), Machine = machine }).ConfigureAwait(false);
            var grant = Verify(result.Credential, "restablecer");
            if (grant.RequestId != requestId || grant.Machine != machine || grant.UserId != account.UserId
                || grant.AccountId != account.AccountId || grant.Expires <= Now())
                throw new InvalidOperationException(Unchanged);
            auth.CambiarPassword(pending.UserId, password);
            using (var conn = factory.CreateOpenConnection())
                conn.Execute("DELETE FROM acceso_solicitudes WHERE id=@requestId", new { requestId });
            Receipt(account, "correo", requestId);
            return new AccessSaved { Username = account.Username };
        }

        /// <summary>
        /// Without internet: one of the emergency codes shown when the e-mail was verified. Each
        /// code works once; the owner is told by e-mail when the computer is next online.
        /// </summary>
        public AccessSaved ResetOffline(string emergencyCode, string password, string confirmation)
        {
            var hash = CodeHash(emergencyCode);
            int? userId;
            using (var conn = factory.CreateOpenConnection())
                userId = conn.QueryFirstOrDefault<int?>("SELECT usuario_id FROM acceso_codigos WHERE huella=@hash AND usado IS NULL", new { hash });
            var account = userId == null ? null : Active(userId.Value);
            if (account == null) throw new InvalidOperationException("El código de emergencia no es válido o ya se usó.");
            CheckPassword(password, confirmation);
            using (var conn = factory.CreateOpenConnection())
                if (conn.Execute("UPDATE acceso_codigos SET usado=@used WHERE huella=@hash AND usado IS NULL",
                        new { used = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), hash }) != 1)
                    throw new InvalidOperationException("El código de emergencia no es válido o ya se usó.");
            auth.CambiarPassword(account.UserId, password);
            Receipt(account, "emergencia", null);
            return new AccessSaved { Username = account.Username };
        }

        /// <summary>The user closed the registration without verifying: not asked again for a week.</summary>
        public void Defer(int userId)
        {
            using (var conn = factory.CreateOpenConnection())
                conn.Execute("INSERT INTO acceso_cuentas(usuario_id,aplazar_hasta) VALUES(@userId,@until) ON CONFLICT(usuario_id) DO UPDATE SET aplazar_hasta=excluded.aplazar_hasta",
                    new { userId, until = DateTime.Now.AddDays(7).ToString("yyyy-MM-dd HH:mm:ss") });
        }

        /// <summary>Turns the user's recovery e-mail off: the account and its emergency codes are forgotten.</summary>
        public void RemoveEmail(int userId)
        {
            using (var conn = factory.CreateOpenConnection())
            using (var tx = conn.BeginTransaction())
            {
                conn.Execute("DELETE FROM acceso_codigos WHERE usuario_id=@userId", new { userId }, tx);
                conn.Execute("DELETE FROM acceso_solicitudes WHERE usuario_id=@userId", new { userId }, tx);
                conn.Execute("DELETE FROM acceso_cuentas WHERE usuario_id=@userId", new { userId }, tx);
                tx.Commit();
            }
        }

        private const string AccountSql = "SELECT c.usuario_id AS UserId, c.cuenta_id AS AccountId, c.certificado AS Certificate, c.aplazar_hasta AS DeferUntil, " +
            "u.usuario AS Username, c.correo AS Email FROM acceso_cuentas c JOIN usuarios u ON u.id=c.usuario_id";

        private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>A certificate of this key for this user, address and account.</summary>
        private bool Valid(AccessAccount account)
        {
            if (account == null || string.IsNullOrEmpty(account.Certificate)) return false;
            try
            {
                var grant = Verify(account.Certificate, "cuenta");
                return grant.UserId == account.UserId && grant.Email == account.Email && grant.AccountId == account.AccountId;
            }
            catch (InvalidOperationException) { return false; }
        }

        /// <summary>
        /// "payload.signature" (base64url) signed by the service with the key passed in
        /// (RSA PKCS#1 v1.5, SHA-256 over the payload bytes); the payload names the key and the kind.
        /// </summary>
        private AccessGrant Verify(string signed, string kind)
        {
            var parts = (signed ?? "").Split('.');
            try
            {
                if (parts.Length != 2) throw new FormatException();
                var payload = Base64Url(parts[0]);
                using (var key = new RSACryptoServiceProvider())
                {
                    key.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(modulus), Exponent = Convert.FromBase64String(exponent) });
                    if (!key.VerifyData(payload, Base64Url(parts[1]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new FormatException();
                }
                var grant = WireJson.Decode<AccessGrant>(payload);
                if (grant.KeyId != keyId || grant.Kind != kind) throw new FormatException();
                return grant;
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is System.IO.InvalidDataException)
            {
                throw new InvalidOperationException(Unchanged);
            }
        }

        private static byte[] Base64Url(string text)
        {
            text = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(text + new string('=', (4 - text.Length % 4) % 4));
        }

        /// <summary>The service's retry-after is kept with the request: no new e-mail for that user and kind before it.</summary>
        private void WaitRetry(int userId, string kind)
        {
            List<string> contexts;
            using (var conn = factory.CreateOpenConnection())
                contexts = conn.Query<string>("SELECT contexto FROM acceso_solicitudes WHERE usuario_id=@userId AND tipo=@kind AND equipo=@machine AND expira>@now",
                    new { userId, kind, machine, now = Now() }).AsList();
            var wait = contexts.Select(c => WireJson.Decode<AccessContext>(Encoding.UTF8.GetBytes(c)).RetryAt - Now()).DefaultIfEmpty(0).Max();
            if (wait > 0) throw new InvalidOperationException("Espera " + wait + " s antes de pedir otro correo.");
        }

        /// <summary>Keeps the request the service answered for, replacing older ones of the same user and kind.</summary>
        private void Remember(AccessResponse result, AccessRequest request)
        {
            if (!Guid.TryParseExact(result.RequestId ?? "", "N", out _) || result.RequestId != result.RequestId.ToLowerInvariant() || result.Expires <= Now())
                throw new InvalidOperationException(Unchanged);
            var context = new AccessContext { Username = request.Username, AccountId = request.AccountId, RetryAt = Now() + Math.Max(0, result.RetryAfterSeconds) };
            using (var conn = factory.CreateOpenConnection())
            using (var tx = conn.BeginTransaction())
            {
                conn.Execute("DELETE FROM acceso_solicitudes WHERE (usuario_id=@UserId AND tipo=@Kind) OR expira<=@now", new { request.UserId, request.Kind, now = Now() }, tx);
                conn.Execute("INSERT INTO acceso_solicitudes(id,usuario_id,tipo,contexto,correo,certificado,expira,equipo) VALUES(@RequestId,@UserId,@Kind,@context,@Email,@Certificate,@Expires,@machine)",
                    new { result.RequestId, request.UserId, request.Kind, context = Encoding.UTF8.GetString(WireJson.Encode(context)), request.Email, request.Certificate, result.Expires, machine }, tx);
                tx.Commit();
            }
        }

        private static void CheckPassword(string password, string confirmation)
        {
            AuthService.ValidarPasswordNueva(password);
            if (password != confirmation) throw new ArgumentException("Las contraseñas no coinciden.");
        }

        private static string Code(string code)
        {
            code = (code ?? "").Trim();
            if (code.Length == 0 || code.Length > 128) throw new ArgumentException("Escribe el código que recibiste por correo.");
            return code;
        }

        /// <summary>Twelve characters without look-alikes, in groups of four: ABCD-EFGH-JKLM.</summary>
        private static string NewCode(RandomNumberGenerator random)
        {
            var bytes = new byte[12];
            random.GetBytes(bytes);
            var code = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                if (i > 0 && i % 4 == 0) code.Append('-');
                code.Append(CodeAlphabet[bytes[i] % CodeAlphabet.Length]);
            }
            return code.ToString();
        }

        /// <summary>Spaces, dashes and case do not matter when a code is typed back.</summary>
        private static string CodeHash(string code)
        {
            var clean = new string((code ?? "").Where(c => c != '-' && !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
            return AccessTokens.Hash("zenvirel-emergencia\n" + clean);
        }

        /// <summary>Queues the notice that the password changed; FlushNotifications sends it.</summary>
        private void Receipt(AccessAccount account, string method, string requestId)
        {
            var receipt = new AccessRequest
            {
                Kind = "reset", Method = method, Machine = machine, UserId = account.UserId, Username = account.Username, Email = account.Email,
                AccountId = account.AccountId, Certificate = account.Certificate, RequestId = requestId, Changed = Now()
            };
            using (var conn = factory.CreateOpenConnection())
                conn.Execute("INSERT INTO acceso_avisos(id,contenido) VALUES(@id,@body)",
                    new { id = Guid.NewGuid().ToString("N"), body = Encoding.UTF8.GetString(WireJson.Encode(receipt)) });
            FlushNotifications();
        }
    }
}
