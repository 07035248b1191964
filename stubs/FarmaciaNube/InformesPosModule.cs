// Stand-in for the maker's informes-pos service (e-mail reports). It sends no e-mail: it checks every
// request's signature with the key the POS registered, keeps the reports it accepts and prints their
// subject and recipient; the verification code it would e-mail is printed too.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Dalrarel.Access;
using Dalrarel.Access.Reports;

namespace FarmaciaNube
{
    public sealed partial class NubeStore
    {
        public sealed class ReportSender { public string ClientId, Modulus, Exponent, Machine, Email, Business, Branch, Code; public bool Verified; public int Attempts; }
        public sealed class ReportReceived { public string ClientId, Email; public ReportMessage Message; }

        public readonly Dictionary<string, ReportSender> ReportClients = new Dictionary<string, ReportSender>();
        public readonly List<ReportReceived> Reports = new List<ReportReceived>();
        public readonly HashSet<string> ReportNonces = new HashSet<string>();
    }

    public sealed class InformesPosModule : INubeModule
    {
        const string Root = "informes-pos/api/v1/";
        /// <summary>How far a request's Timestamp may be from the server's clock.</summary>
        const int Skew = 300;
        NubeServer server;
        NubeStore store;

        public void Register(NubeServer server)
        {
            this.server = server;
            store = server.Store;
            foreach (var operation in new[] { "registro", "verificacion", "informes", "baja" })
                server.Map("POST", Root + operation, r => NubeResponse.Json(200, WireJson.Encode(Handle(operation, r))));
        }

        ReportReply Handle(string operation, NubeRequest http)
        {
            SignedRequest request;
            try { request = WireJson.Decode<SignedRequest>(http.Body); }
            catch (InvalidDataException) { throw new NubeException(400, "Solicitud no válida."); }
            if (request.Operation != operation || request.ClientId == null || request.Nonce == null || request.Nonce.Length != 32)
                throw new NubeException(400, "Solicitud no válida.");
            if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - request.Timestamp) > Skew)
                throw new NubeException(401, "La hora de esta computadora no coincide con la del servicio.");
            NubeStore.ReportSender sender;
            if (operation == "registro")
            {
                var registration = Payload<ReportRegistration>(request);
                if (ReportSigning.ClientId(registration.Modulus, registration.Exponent) != request.ClientId)
                    throw new NubeException(401, "La llave no corresponde al emisor.");
                sender = new NubeStore.ReportSender
                {
                    ClientId = request.ClientId, Modulus = registration.Modulus, Exponent = registration.Exponent, Machine = registration.Machine,
                    Email = registration.Email, Business = registration.Business, Branch = registration.Branch
                };
                Check(request, sender);
                var code = new byte[4];
                using (var random = RandomNumberGenerator.Create()) random.GetBytes(code);
                sender.Code = (BitConverter.ToUInt32(code, 0) % 1000000).ToString("000000");
                store.ReportClients[sender.ClientId] = sender;
                server.Say("informes-pos: correo a " + sender.Email + " — Verifica los informes de " + sender.Business + " · " + sender.Branch + " — código " + sender.Code);
                return new ReportReply { Message = "Te enviamos un código a " + sender.Email + ".", RetryAfterSeconds = 60 };
            }
            if (!store.ReportClients.TryGetValue(request.ClientId, out sender)) throw new NubeException(401, "Este equipo no está registrado para enviar informes.");
            Check(request, sender);
            switch (operation)
            {
                case "verificacion":
                    if (Payload<ReportVerification>(request).Code != sender.Code)
                    {
                        if (++sender.Attempts >= 5) store.ReportClients.Remove(sender.ClientId);
                        throw new NubeException(400, "El código no es correcto.");
                    }
                    sender.Verified = true;
                    server.Say("informes-pos: " + sender.Email + " verificado para " + sender.Business + " · " + sender.Branch);
                    return new ReportReply { Message = "Correo verificado." };
                case "informes":
                    if (!sender.Verified) throw new NubeException(403, "Verifica primero el correo de los informes.");
                    var message = Payload<ReportMessage>(request);
                    if (store.Reports.Any(r => r.Message.Id == message.Id)) return new ReportReply { Message = "Informe ya recibido." };
                    store.Reports.Add(new NubeStore.ReportReceived { ClientId = sender.ClientId, Email = sender.Email, Message = message });
                    server.Say("informes-pos: «" + message.Subject + "» para " + sender.Email + " (" + message.Kind + " " + message.Period
                        + ", firmado por " + sender.ClientId.Substring(0, 12) + "…)");
                    return new ReportReply { Message = "Informe recibido." };
                default:
                    store.ReportClients.Remove(sender.ClientId);
                    server.Say("informes-pos: " + sender.Email + " ya no recibe informes de " + sender.Business + " · " + sender.Branch);
                    return new ReportReply { Message = "Informes desactivados." };
            }
        }

        /// <summary>The signature over ReportSigning's canonical text, checked with the sender's key; each nonce once.</summary>
        void Check(SignedRequest request, NubeStore.ReportSender sender)
        {
            string payloadHash;
            using (var sha = SHA256.Create())
                payloadHash = Hex(sha.ComputeHash(Convert.FromBase64String(request.Payload ?? "")));
            var canonical = string.Join("\n", "zenvirel-informes-v1", request.ClientId, request.Operation,
                request.Timestamp.ToString(CultureInfo.InvariantCulture), request.Nonce, payloadHash);
            bool valid;
            using (var key = new RSACryptoServiceProvider())
            {
                key.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(sender.Modulus), Exponent = Convert.FromBase64String(sender.Exponent) });
                try { valid = key.VerifyData(Encoding.UTF8.GetBytes(canonical), Convert.FromBase64String(request.Signature ?? ""), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); }
                catch (FormatException) { valid = false; }
            }
            if (!valid) throw new NubeException(401, "La firma de la solicitud no es válida.");
            if (!store.ReportNonces.Add(request.Nonce)) throw new NubeException(401, "Solicitud repetida.");
        }

        static T Payload<T>(SignedRequest request)
        {
            try { return WireJson.Decode<T>(Convert.FromBase64String(request.Payload ?? "")); }
            catch (Exception ex) when (ex is InvalidDataException || ex is FormatException) { throw new NubeException(400, "Solicitud no válida."); }
        }

        static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2")));
    }
}
