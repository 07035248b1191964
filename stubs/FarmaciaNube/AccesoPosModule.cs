// Stand-in for the maker's acceso-pos service (recovery e-mail, password reset). It sends no e-mail:
// where the real service would, it prints the code and the zenvirel-acceso:// link. What the POS
// checks (account certificates, reset credentials) is signed with this stand-in's own key, whose
// modulus the POS takes from ZENVIREL_ACCESO_LLAVE.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Dalrarel.Access;

namespace FarmaciaNube
{
    public sealed partial class NubeStore
    {
        public sealed class AccessRecord { public string AccountId, Email, Machine, Username; public int UserId; }
        public sealed class AccessPending
        {
            public string Id, Kind, Machine, Username, Email, AccountId, CurrentEmail, ShortCode, LinkCode;
            public int UserId, Attempts;
            public long Expires;
        }

        public readonly Dictionary<string, AccessRecord> AccessAccounts = new Dictionary<string, AccessRecord>();
        public readonly Dictionary<string, AccessPending> AccessRequests = new Dictionary<string, AccessPending>();
        /// <summary>Last e-mail per machine, user and kind, for the retry-after.</summary>
        public readonly Dictionary<string, long> AccessSent = new Dictionary<string, long>();
        /// <summary>What the service would have e-mailed: address and text.</summary>
        public readonly List<Tuple<string, string>> AccessMail = new List<Tuple<string, string>>();
        public RSACryptoServiceProvider AccessKey;
    }

    public sealed class AccesoPosModule : INubeModule
    {
        /// <summary>The id of the key the POS embeds; the stand-in signs under it with its own key.</summary>
        public const string KeyId = "pos-access-20261026";
        public const int RetryAfter = 60, Lifetime = 15 * 60, MaxAttempts = 5;
        const string Root = "acceso-pos/api/v1/";
        NubeServer server;
        NubeStore store;

        public void Register(NubeServer server)
        {
            this.server = server;
            store = server.Store;
            store.AccessKey = LoadKey();
            server.Say("acceso-pos: ZENVIREL_ACCESO_LLAVE=" + Convert.ToBase64String(store.AccessKey.ExportParameters(false).Modulus));
            server.Map("POST", Root + "email/start", r => Reply(EmailStart(Read(r))));
            server.Map("POST", Root + "email/confirm", r => Reply(EmailConfirm(Read(r))));
            server.Map("POST", Root + "reset/start", r => Reply(ResetStart(Read(r))));
            server.Map("POST", Root + "reset/confirm", r => Reply(ResetConfirm(Read(r))));
            server.Map("POST", Root + "reset/receipt", r => Reply(ResetReceipt(Read(r))));
        }

        /// <summary>The key stays in a file next to the program, so the POS setting holds across runs.</summary>
        static RSACryptoServiceProvider LoadKey()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "acceso-pos-llave.xml");
            var key = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
            if (File.Exists(path)) key.FromXmlString(File.ReadAllText(path));
            else File.WriteAllText(path, key.ToXmlString(true));
            return key;
        }

        static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        static AccessRequest Read(NubeRequest request)
        {
            try { return WireJson.Decode<AccessRequest>(request.Body); }
            catch (InvalidDataException) { throw new NubeException(400, "Solicitud no válida."); }
        }

        static NubeResponse Reply(AccessResponse response) => NubeResponse.Json(200, WireJson.Encode(response));

        AccessResponse EmailStart(AccessRequest request)
        {
            Require(request.Machine, request.Username, request.Email);
            string current = null;
            if (!string.IsNullOrEmpty(request.AccountId))
            {
                var account = Account(request);
                if (account.Email != request.Email) current = account.Email;
            }
            // Changing an address: the current one confirms first, then the new one.
            return Start(request, "email", current ?? request.Email, current,
                "Te enviamos un código a " + (current ?? request.Email) + ". Escríbelo aquí o abre el enlace del correo.");
        }

        AccessResponse EmailConfirm(AccessRequest request)
        {
            var pending = Take(request, "email");
            if (pending.CurrentEmail != null)
            {
                pending.CurrentEmail = null;
                NewCodes(pending);
                Mail(pending.Email, pending, "Confirma tu correo nuevo");
                return new AccessResponse
                {
                    RequestId = pending.Id, NeedsNewEmailCode = true, Expires = pending.Expires, RetryAfterSeconds = RetryAfter,
                    Message = "Correo actual confirmado. Te enviamos otro código a " + pending.Email + "."
                };
            }
            store.AccessRequests.Remove(pending.Id);
            var accountId = pending.AccountId ?? NubeStore.NewId();
            store.AccessAccounts[accountId] = new NubeStore.AccessRecord
            {
                AccountId = accountId, Email = pending.Email, Machine = pending.Machine, Username = pending.Username, UserId = pending.UserId
            };
            server.Say("acceso-pos: correo verificado " + pending.Email + " (" + pending.Username + ")");
            return new AccessResponse
            {
                AccountId = accountId, Message = "Tu correo quedó verificado.",
                Certificate = Sign(new AccessGrant
                {
                    KeyId = KeyId, Kind = "cuenta", AccountId = accountId, RequestId = pending.Id, Machine = pending.Machine,
                    UserId = pending.UserId, Email = pending.Email, Issued = Now()
                })
            };
        }

        AccessResponse ResetStart(AccessRequest request)
        {
            Require(request.Machine, request.Username, request.Email);
            var account = Account(request);
            request.Email = account.Email;
            request.Username = account.Username;
            return Start(request, "reset", account.Email, null,
                "Te enviamos tu usuario y un código de autorización a " + account.Email + ".");
        }

        AccessResponse ResetConfirm(AccessRequest request)
        {
            var pending = Take(request, "reset");
            store.AccessRequests.Remove(pending.Id);
            return new AccessResponse
            {
                Message = "Código confirmado.",
                Credential = Sign(new AccessGrant
                {
                    KeyId = KeyId, Kind = "restablecer", AccountId = pending.AccountId, RequestId = pending.Id, Machine = pending.Machine,
                    UserId = pending.UserId, Email = pending.Email, Issued = Now(), Expires = Now() + 300
                })
            };
        }

        AccessResponse ResetReceipt(AccessRequest request)
        {
            var account = Account(request);
            store.AccessMail.Add(Tuple.Create(account.Email, "Aviso: contraseña cambiada"));
            server.Say("acceso-pos: aviso a " + account.Email + " — la contraseña de " + account.Username + " se cambió en el equipo " + request.Machine
                + (request.Method == "emergencia" ? " con un código de emergencia" : " con el código del correo") + ".");
            return new AccessResponse { Message = "Aviso enviado." };
        }

        /// <summary>The account a request names, proven by the certificate this service signed for it.</summary>
        NubeStore.AccessRecord Account(AccessRequest request)
        {
            AccessGrant grant = null;
            try { grant = Verify(request.Certificate); } catch (Exception) { }
            NubeStore.AccessRecord account;
            if (grant == null || grant.Kind != "cuenta" || grant.AccountId != request.AccountId || grant.UserId != request.UserId
                || !store.AccessAccounts.TryGetValue(request.AccountId ?? "", out account) || account.UserId != request.UserId)
                throw new NubeException(403, "Este correo ya no está registrado para recuperar el acceso. Regístralo de nuevo.");
            return account;
        }

        AccessResponse Start(AccessRequest request, string kind, string to, string current, string message)
        {
            string slot = request.Machine + "|" + request.UserId + "|" + kind;
            long last;
            if (store.AccessSent.TryGetValue(slot, out last) && Now() - last < RetryAfter)
                throw new NubeException(429, "Espera " + (RetryAfter - (Now() - last)) + " s antes de pedir otro correo.");
            store.AccessSent[slot] = Now();
            foreach (var old in store.AccessRequests.Values.Where(p => p.Machine == request.Machine && p.UserId == request.UserId && p.Kind == kind).ToList())
                store.AccessRequests.Remove(old.Id);
            var pending = new NubeStore.AccessPending
            {
                Id = NubeStore.NewId(), Kind = kind, Machine = request.Machine, Username = request.Username, Email = request.Email,
                AccountId = request.AccountId, CurrentEmail = current, UserId = request.UserId
            };
            NewCodes(pending);
            store.AccessRequests[pending.Id] = pending;
            Mail(to, pending, kind == "reset" ? "Recupera tu acceso — usuario: " + pending.Username : "Verifica tu correo de recuperación");
            return new AccessResponse { RequestId = pending.Id, RetryAfterSeconds = RetryAfter, Expires = pending.Expires, Message = message };
        }

        NubeStore.AccessPending Take(AccessRequest request, string kind)
        {
            NubeStore.AccessPending pending;
            if (!store.AccessRequests.TryGetValue(request.RequestId ?? "", out pending) || pending.Kind != kind || pending.Machine != request.Machine)
                throw new NubeException(404, "La solicitud no existe. Pide un correo nuevo.");
            if (pending.Expires <= Now())
            {
                store.AccessRequests.Remove(pending.Id);
                throw new NubeException(410, "El código venció. Pide un correo nuevo.");
            }
            var code = (request.Code ?? "").Trim();
            if (code != pending.ShortCode && code != pending.LinkCode)
            {
                if (++pending.Attempts >= MaxAttempts) store.AccessRequests.Remove(pending.Id);
                throw new NubeException(400, "El código no es correcto.");
            }
            return pending;
        }

        static void NewCodes(NubeStore.AccessPending pending)
        {
            var bytes = new byte[36];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            pending.ShortCode = (BitConverter.ToUInt32(bytes, 0) % 100000000).ToString("00000000");
            pending.LinkCode = Base64Url(bytes.Skip(4).ToArray());
            pending.Expires = Now() + Lifetime;
            pending.Attempts = 0;
        }

        void Mail(string to, NubeStore.AccessPending pending, string subject)
        {
            store.AccessMail.Add(Tuple.Create(to, pending.ShortCode + " " + pending.LinkCode));
            server.Say("acceso-pos: correo a " + to + " — " + subject + " — código " + pending.ShortCode
                + " — enlace zenvirel-acceso://confirmar?solicitud=" + pending.Id + "&codigo=" + pending.LinkCode);
        }

        static void Require(params string[] values)
        {
            if (values.Any(string.IsNullOrWhiteSpace)) throw new NubeException(400, "Faltan datos en la solicitud.");
        }

        string Sign(AccessGrant grant)
        {
            var payload = WireJson.Encode(grant);
            return Base64Url(payload) + "." + Base64Url(store.AccessKey.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        AccessGrant Verify(string signed)
        {
            var parts = signed.Split('.');
            var payload = FromBase64Url(parts[0]);
            if (parts.Length != 2 || !store.AccessKey.VerifyData(payload, FromBase64Url(parts[1]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new CryptographicException();
            return WireJson.Decode<AccessGrant>(payload);
        }

        static string Base64Url(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        static byte[] FromBase64Url(string text)
        {
            text = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(text + new string('=', (4 - text.Length % 4) % 4));
        }
    }
}
