// Stand-in for the maker's farmacia-nube backup service (farmacia-local-respaldos/api/v1/): owner
// accounts and sign-in, businesses and branches, device links (which device is each branch's primary)
// and the backup packages each branch's primary uploads. Not the maker's service; see README.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Dalrarel.Access;
using Dalrarel.Access.Backups;
using Dalrarel.Access.Reports;

namespace FarmaciaNube
{
    public sealed class RespaldosModule : INubeModule
    {
        const string Root = "farmacia-local-respaldos/api/v1/";
        /// <summary>Same cap the POS applies to a package.</summary>
        const long MaxPackage = 512L * 1024 * 1024;

        public sealed class SignIn { public string Email { get; set; } public string Password { get; set; } }
        public sealed class BranchRequest { public string BusinessId { get; set; } public string Business { get; set; } public string Name { get; set; } }
        public sealed class BranchList { public List<CloudBranch> Branches { get; set; } }
        public sealed class DeviceRequest { public string BranchId { get; set; } public string DatabaseId { get; set; } public string Machine { get; set; } public string Version { get; set; } }
        public sealed class DeviceLink { public string DeviceToken { get; set; } public string DeviceId { get; set; } public CloudBranch Branch { get; set; } public bool Replaced { get; set; } }
        public sealed class BackupEntry { public string Id { get; set; } public string BranchId { get; set; } public string CreatedUtc { get; set; } public long Bytes { get; set; } public int Schema { get; set; } }
        public sealed class BackupList { public List<BackupEntry> Backups { get; set; } }

        NubeServer server;
        NubeStore store;

        public void Register(NubeServer server)
        {
            this.server = server;
            store = server.Store;
            server.Map("POST", Root + "cuentas", CreateAccount);
            server.Map("POST", Root + "cuentas/sesion", OpenSession);
            server.Map("GET", Root + "sucursales", ListBranches);
            server.Map("POST", Root + "sucursales", CreateBranch);
            server.Map("POST", Root + "equipos", LinkDevice);
            server.Map("POST", Root + "equipos/informes", ReportSender);
            server.Map("POST", Root + "respaldos", Upload);
            server.Map("GET", Root + "respaldos", ListBackups);
            server.Map("GET", Root + "respaldos/*", Download);
        }

        static T Body<T>(NubeRequest request)
        {
            try { return WireJson.Decode<T>(request.Body); }
            catch (InvalidDataException) { throw new NubeException(400, "La solicitud no tiene un formato válido."); }
        }

        static NubeResponse Ok<T>(T value) => NubeResponse.Json(200, WireJson.Encode(value));

        NubeResponse Verified(NubeStore.Account account)
        {
            var session = store.OpenSession(account);
            return Ok(new CloudReply { AccountId = account.Id, Email = account.Email, Token = session.Token, Expires = session.Expires, State = "verified" });
        }

        NubeResponse CreateAccount(NubeRequest request)
        {
            var body = Body<SignIn>(request);
            var account = store.CreateAccount(body.Email, body.Password);
            server.Say("Respaldos: cuenta creada " + account.Email);
            return Verified(account);
        }

        NubeResponse OpenSession(NubeRequest request)
        {
            var body = Body<SignIn>(request);
            NubeStore.Account account;
            try { account = store.CheckPassword(body.Email, body.Password); }
            catch (NubeException) { server.Say("Respaldos: contraseña rechazada para " + body.Email); throw; }
            server.Say("Respaldos: sesión del dueño " + account.Email);
            return Verified(account);
        }

        CloudBranch Describe(NubeStore.Branch branch) => new CloudBranch
        {
            Id = branch.Id, BusinessId = branch.BusinessId, Business = store.Businesses.First(n => n.Id == branch.BusinessId).Name,
            Name = branch.Name, DatabaseId = branch.DatabaseId, Generation = branch.Generation
        };

        NubeResponse ListBranches(NubeRequest request)
        {
            var account = store.OwnerFor(request.BearerToken);
            var businesses = store.Businesses.Where(n => n.AccountId == account.Id).Select(n => n.Id).ToList();
            return Ok(new BranchList { Branches = store.Branches.Where(b => businesses.Contains(b.BusinessId)).Select(Describe).ToList() });
        }

        /// <summary>Without a business id a new business is created with the branch.</summary>
        NubeResponse CreateBranch(NubeRequest request)
        {
            var account = store.OwnerFor(request.BearerToken);
            var body = Body<BranchRequest>(request);
            string name = (body.Name ?? "").Trim();
            if (name.Length == 0 || name.Length > 100) throw new NubeException(400, "Escribe el nombre de la sucursal.");
            NubeStore.Business business;
            if (string.IsNullOrEmpty(body.BusinessId))
            {
                string businessName = (body.Business ?? "").Trim();
                if (businessName.Length == 0 || businessName.Length > 150) throw new NubeException(400, "Escribe el nombre del negocio.");
                business = new NubeStore.Business { Id = NubeStore.NewId(), AccountId = account.Id, Name = businessName };
                store.Businesses.Add(business);
            }
            else
            {
                business = store.Businesses.FirstOrDefault(n => n.Id == body.BusinessId && n.AccountId == account.Id);
                if (business == null) throw new NubeException(404, "El negocio no existe en esta cuenta.");
            }
            if (store.Branches.Any(b => b.BusinessId == business.Id && string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new NubeException(409, "Ese negocio ya tiene una sucursal con ese nombre.");
            var branch = new NubeStore.Branch { Id = NubeStore.NewId(), BusinessId = business.Id, Name = name, DatabaseId = NubeStore.NewId() };
            store.Branches.Add(branch);
            server.Say("Respaldos: sucursal " + business.Name + " / " + name);
            return Ok(Describe(branch));
        }

        /// <summary>
        /// The device becomes the branch's primary under a new generation. A database may take a
        /// branch only if it is that branch's database, or the branch never had one (no device,
        /// no package).
        /// </summary>
        NubeResponse LinkDevice(NubeRequest request)
        {
            var account = store.OwnerFor(request.BearerToken);
            var body = Body<DeviceRequest>(request);
            var branch = store.BranchOf(account, body.BranchId);
            bool unused = branch.PrimaryDeviceId == null && !(Directory.Exists(store.BranchFolder(branch.Id)) && Directory.EnumerateFiles(store.BranchFolder(branch.Id)).Any());
            if (string.IsNullOrEmpty(body.DatabaseId) ? !unused : body.DatabaseId != branch.DatabaseId)
                throw new NubeException(409, "Esa sucursal ya tiene su propia base de datos. Recupérala en una instalación nueva o crea una sucursal nueva.");
            bool replaced = branch.PrimaryDeviceId != null;
            branch.Generation++;
            var device = new NubeStore.Device
            {
                Id = NubeStore.NewId(), Token = NubeStore.NewId() + NubeStore.NewId(), AccountId = account.Id,
                BusinessId = branch.BusinessId, BranchId = branch.Id, Generation = branch.Generation
            };
            store.Devices.Add(device);
            branch.PrimaryDeviceId = device.Id;
            server.Say("Respaldos: equipo " + (body.Machine ?? "?") + " es la principal de " + branch.Name + " (generación " + branch.Generation + (replaced ? ", reemplaza a la anterior" : "") + ")");
            return Ok(new DeviceLink { DeviceToken = device.Token, DeviceId = device.Id, Branch = Describe(branch), Replaced = replaced });
        }

        NubeStore.Device Primary(NubeRequest request)
        {
            var device = store.DeviceFor(request.BearerToken);
            if (!store.IsPrimary(device)) throw new NubeException(409, "Otra computadora es ahora la principal de esta sucursal.");
            return device;
        }

        NubeResponse ReportSender(NubeRequest request)
        {
            var device = Primary(request);
            var proof = Body<SignedRequest>(request);
            if (string.IsNullOrEmpty(proof.ClientId) || string.IsNullOrEmpty(proof.Signature)) throw new NubeException(400, "Falta la firma de la identidad de informes.");
            store.BranchReportSenders[device.BranchId] = proof.ClientId;
            server.Say("Respaldos: la principal de " + store.BranchOf(device).Name + " envía informes como " + proof.ClientId.Substring(0, Math.Min(12, proof.ClientId.Length)));
            return Ok(new CloudReply { State = "ok" });
        }

        /// <summary>Only the branch's current primary uploads, and only a valid package of that branch.</summary>
        NubeResponse Upload(NubeRequest request)
        {
            var device = Primary(request);
            var branch = store.BranchOf(device);
            if (request.Body.Length == 0 || request.Body.Length > MaxPackage) throw new NubeException(400, "El paquete está vacío o excede 512 MB.");
            string folder = store.BranchFolder(branch.Id);
            Directory.CreateDirectory(folder);
            string id = DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + NubeStore.NewId().Substring(0, 6);
            string path = Path.Combine(folder, id + ".zip");
            File.WriteAllBytes(path, request.Body);
            BackupPackageManifest manifest;
            try
            {
                manifest = BackupArchive.Validate(path, null);
                if (manifest.LocalOnly || manifest.AccountId != device.AccountId || manifest.BusinessId != branch.BusinessId
                    || manifest.BranchId != branch.Id || manifest.DatabaseId != branch.DatabaseId)
                    throw new InvalidDataException("El paquete no corresponde a esta sucursal.");
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is IOException)
            {
                File.Delete(path);
                throw new NubeException(400, ex.Message);
            }
            server.Say("Respaldos: paquete recibido de " + branch.Name + " (" + request.Body.Length + " bytes) → " + path);
            return Ok(Entry(path));
        }

        static BackupEntry Entry(string path)
        {
            var entry = new BackupEntry { Id = Path.GetFileNameWithoutExtension(path), BranchId = Path.GetFileName(Path.GetDirectoryName(path)), Bytes = new FileInfo(path).Length };
            try
            {
                using (var zip = ZipFile.OpenRead(path))
                using (var stream = zip.GetEntry("manifest.json").Open())
                using (var buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    var manifest = WireJson.Decode<BackupPackageManifest>(buffer.ToArray());
                    entry.CreatedUtc = manifest.CreatedUtc;
                    entry.Schema = manifest.Schema;
                }
            }
            catch (Exception) { /* listed without its date; restoring it checks it fully */ }
            return entry;
        }

        /// <summary>The packages kept in the branch's folder, newest first.</summary>
        NubeResponse ListBackups(NubeRequest request)
        {
            var account = store.OwnerFor(request.BearerToken);
            string branchId;
            request.Query.TryGetValue("sucursal", out branchId);
            var branch = store.BranchOf(account, branchId);
            string folder = store.BranchFolder(branch.Id);
            var files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.zip").OrderByDescending(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>();
            return Ok(new BackupList { Backups = files.Select(Entry).ToList() });
        }

        NubeResponse Download(NubeRequest request)
        {
            var account = store.OwnerFor(request.BearerToken);
            string id = request.Path.Substring((Root + "respaldos/").Length);
            var businesses = store.Businesses.Where(n => n.AccountId == account.Id).Select(n => n.Id).ToList();
            var path = store.Branches.Where(b => businesses.Contains(b.BusinessId))
                .Select(b => Path.Combine(store.BranchFolder(b.Id), id + ".zip"))
                .FirstOrDefault(p => id.Length > 0 && id.IndexOfAny(new[] { '/', '\\', '.' }) < 0 && File.Exists(p));
            if (path == null) throw new NubeException(404, "El respaldo no existe en esta cuenta.");
            server.Say("Respaldos: descarga " + id);
            return new NubeResponse { Body = File.ReadAllBytes(path), ContentType = "application/zip" };
        }
    }
}
