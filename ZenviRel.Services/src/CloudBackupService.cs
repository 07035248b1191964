using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Dalrarel.Access.Backups;
using Dalrarel.Access.Reports;
using ZenviRel.Core.Interfaces;

namespace ZenviRel.Services
{
    /// <summary>Vínculo de este equipo con la cuenta en la nube y copias automáticas a la nube.</summary>
    public sealed class CloudBackupService
    {
        /// <summary>After a failed upload the next automatic try waits this long.</summary>
        internal static readonly TimeSpan Retry = TimeSpan.FromMinutes(5);

        readonly IDbConnectionFactory factory;
        readonly string dataDirectory;
        readonly string appVersion;
        readonly bool isLocalData;
        readonly CloudBackupClient client;
        volatile string lastError;
        DateTimeOffset? lastFailure;
        int running;

        public CloudBackupService(IDbConnectionFactory factory, string dataDirectory, string appVersion, bool isLocalData, string baseUrl)
        {
            this.factory = factory;
            this.dataDirectory = dataDirectory;
            this.appVersion = appVersion;
            this.isLocalData = isLocalData;
            client = new CloudBackupClient(baseUrl);
        }

        public Func<string, SignedRequest> ReportProof { get; set; }
        public Action AfterPrimaryReplacement { get; set; }

        /// <summary>
        /// This computer holds the data, is linked and is still the branch's primary device. A
        /// register that uses another computer's folder never is.
        /// </summary>
        public bool IsPrimary
        {
            get
            {
                var link = Read();
                return isLocalData && Linked(link) && link.Value("nube.principal") == "1";
            }
        }

        /// <summary>Owner account this database belongs to; it stays after the device link is lost.</summary>
        public string BoundAccount => NullIfEmpty(Read().Value("nube.cuenta-id"));

        /// <summary>Branch this database belongs to, kept like BoundAccount.</summary>
        public string BoundBranch => NullIfEmpty(Read().Value("nube.sucursal-id"));

        public string LastError => lastError;

        public bool AutomaticEnabled => Read().Value("nube.automatico", "1") == "1";

        /// <summary>Minutes between automatic uploads while ZenviRel is open, 15 to 1440 (default 60).</summary>
        public int AutomaticMinutes
        {
            get
            {
                int minutes;
                if (!int.TryParse(Read().Value("nube.minutos"), NumberStyles.Integer, CultureInfo.InvariantCulture, out minutes)) minutes = 60;
                return Math.Max(15, Math.Min(1440, minutes));
            }
        }

        /// <summary>Null Branch while this database is not linked to a branch.</summary>
        public CloudLinkState State()
        {
            var link = Read();
            if (!Linked(link)) return new CloudLinkState { AccountId = NullIfEmpty(link.Value("nube.cuenta-id")) };
            int generation;
            int.TryParse(link.Value("nube.generacion"), NumberStyles.Integer, CultureInfo.InvariantCulture, out generation);
            return new CloudLinkState
            {
                DeviceToken = link.Value("nube.equipo-token"),
                DeviceId = link.Value("nube.equipo-id"),
                AccountId = link.Value("nube.cuenta-id"),
                Email = link.Value("nube.cuenta-correo"),
                Branch = new CloudBranch
                {
                    Id = link.Value("nube.sucursal-id"),
                    BusinessId = link.Value("nube.negocio-id"),
                    Business = link.Value("nube.negocio"),
                    Name = link.Value("nube.sucursal"),
                    DatabaseId = link.Value("nube.base-id"),
                    Generation = generation
                }
            };
        }

        public string Summary()
        {
            if (!isLocalData)
                return "Esta caja usa la base de otra computadora; el respaldo en la nube lo hace la principal.";
            var link = Read();
            if (!Linked(link))
                return "Respaldo en la nube sin configurar. El respaldo local automático sigue activo. El dueño puede activarlo desde Cuenta y nube.";
            string text = link.Value("nube.negocio") + " · Sucursal " + link.Value("nube.sucursal") + " · Cuenta " + link.Value("nube.cuenta-correo");
            if (link.Value("nube.principal") != "1")
                return text + "\nOtra computadora es ahora la principal de esta sucursal; esta ya no sube copias.";
            DateTimeOffset last;
            text += DateTimeOffset.TryParse(link.Value("nube.ultimo"), CultureInfo.InvariantCulture, DateTimeStyles.None, out last)
                ? "\nÚltima copia en la nube: " + last.ToLocalTime().ToString("dd/MM/yyyy HH:mm") + " (" + Size(link.Value("nube.ultimo-bytes")) + ")."
                : "\nTodavía no hay una copia en la nube.";
            if (link.Value("nube.automatico", "1") != "1") text += " Copias automáticas en pausa.";
            if (!string.IsNullOrEmpty(lastError)) text += "\nÚltimo intento sin completar: " + lastError;
            return text;
        }

        /// <summary>
        /// Uploads a complete package when one is due (or now, with force) and records the outcome
        /// in LastError. Nothing escapes: it runs in background tasks.
        /// </summary>
        public void Tick(bool force)
        {
            if (Interlocked.Exchange(ref running, 1) != 0) return;
            try
            {
                if (!isLocalData) return;
                var link = Read();
                if (!Linked(link) || link.Value("nube.principal") != "1") return;
                var now = DateTimeOffset.UtcNow;
                if (!force && !Due(link, now)) return;
                Upload(link);
                lastError = null;
                lastFailure = null;
            }
            catch (Exception ex) { lastError = ex.Message; lastFailure = DateTimeOffset.UtcNow; }
            finally { Interlocked.Exchange(ref running, 0); }
        }

        /// <summary>
        /// Automatic copies on, the interval passed since the last copy, and no failed try in the
        /// last few minutes.
        /// </summary>
        bool Due(Settings link, DateTimeOffset now)
        {
            if (link.Value("nube.automatico", "1") != "1") return false;
            if (lastFailure.HasValue && now - lastFailure.Value < Retry) return false;
            DateTimeOffset last;
            return !DateTimeOffset.TryParse(link.Value("nube.ultimo"), CultureInfo.InvariantCulture, DateTimeStyles.None, out last)
                || now - last >= TimeSpan.FromMinutes(AutomaticMinutes);
        }

        void Upload(Settings link)
        {
            var manifest = new BackupPackageManifest
            {
                AccountId = link.Value("nube.cuenta-id"),
                BusinessId = link.Value("nube.negocio-id"),
                BranchId = link.Value("nube.sucursal-id"),
                DatabaseId = link.Value("nube.base-id")
            };
            string zip = new BackupPackageService(dataDirectory).Create(Path.Combine(Path.GetTempPath(), "ZenviRel-nube"), manifest);
            try
            {
                var entry = Wait(client.Upload(link.Value("nube.equipo-token"), zip));
                Save(new Dictionary<string, string>
                {
                    { "nube.ultimo", string.IsNullOrEmpty(entry.CreatedUtc) ? DateTimeOffset.UtcNow.ToString("o") : entry.CreatedUtc },
                    { "nube.ultimo-bytes", entry.Bytes.ToString(CultureInfo.InvariantCulture) }
                });
            }
            finally { try { File.Delete(zip); } catch (IOException) { } }
        }

        /// <summary>
        /// Called by the report service before it sends and after its e-mail is verified: only the
        /// branch's primary device sends reports, and the cloud learns which report identity that
        /// is. Without a link there is nothing to check.
        /// </summary>
        public void EnsureReportPrimary()
        {
            var link = Read();
            if (!Linked(link)) return;
            if (!isLocalData || link.Value("nube.principal") != "1")
                throw new InvalidOperationException("Los informes de esta sucursal los envía su computadora principal.");
            var proof = ReportProof?.Invoke("nube-principal");
            if (proof == null || proof.ClientId == link.Value("nube.informes-cliente")) return;
            Wait(client.ReportSender(link.Value("nube.equipo-token"), proof));
            Save(new Dictionary<string, string> { { "nube.informes-cliente", proof.ClientId } });
        }

        /// <summary>Owner sign-in; with create, the account is created first.</summary>
        public Task<CloudReply> SignIn(string email, string password, bool create)
        {
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
                throw new ArgumentException("Escribe el correo y la contraseña de la cuenta del dueño.");
            return client.SignIn(email.Trim(), password, create);
        }

        public Task<List<CloudBranch>> Branches(CloudReply owner) => client.Branches(owner.Token);

        /// <summary>A new branch of the business, or of a new business when businessId is empty.</summary>
        public Task<CloudBranch> CreateBranch(CloudReply owner, string businessId, string business, string name) =>
            client.CreateBranch(owner.Token, new CloudBranchRequest { BusinessId = businessId, Business = business, Name = name });

        public Task<List<CloudBackupEntry>> Backups(CloudReply owner, CloudBranch branch) => client.Backups(owner.Token, branch.Id);

        /// <summary>
        /// Makes this computer the branch's primary device and saves the link. A database already
        /// bound to an account or branch is never moved to another one; the server also refuses a
        /// branch whose database is another one.
        /// </summary>
        public async Task<CloudLinkState> Link(CloudReply owner, CloudBranch branch)
        {
            if (!isLocalData) throw new InvalidOperationException("Vincula la sucursal desde la computadora que guarda la base de datos.");
            var current = Read();
            string account = current.Value("nube.cuenta-id"), bound = current.Value("nube.sucursal-id");
            if (account.Length > 0 && account != owner.AccountId)
                throw new InvalidOperationException("Esta base pertenece a otra cuenta de dueño. No se pueden mezclar negocios.");
            if (bound.Length > 0 && bound != branch.Id)
                throw new InvalidOperationException("Esta base ya pertenece a la sucursal " + current.Value("nube.sucursal") + ". No se puede vincular a otra.");
            var link = await client.Link(owner.Token, new CloudDeviceRequest
            {
                BranchId = branch.Id, DatabaseId = current.Value("nube.base-id"), Machine = Environment.MachineName, Version = appVersion
            }).ConfigureAwait(false);
            Save(new Dictionary<string, string>
            {
                { "nube.cuenta-id", owner.AccountId }, { "nube.cuenta-correo", owner.Email },
                { "nube.negocio-id", link.Branch.BusinessId }, { "nube.negocio", link.Branch.Business },
                { "nube.sucursal-id", link.Branch.Id }, { "nube.sucursal", link.Branch.Name },
                { "nube.base-id", link.Branch.DatabaseId },
                { "nube.generacion", link.Branch.Generation.ToString(CultureInfo.InvariantCulture) },
                { "nube.equipo-id", link.DeviceId }, { "nube.equipo-token", link.DeviceToken },
                { "nube.principal", "1" }, { "nube.informes-cliente", "" }
            });
            lastError = null;
            lastFailure = null;
            return State();
        }

        /// <summary>Turns automatic uploads on or off and sets their interval.</summary>
        public void SetAutomatic(bool enabled, int minutes)
        {
            if (minutes < 15 || minutes > 1440) throw new ArgumentException("Elige de 15 a 1440 minutos entre copias.");
            Save(new Dictionary<string, string>
            {
                { "nube.automatico", enabled ? "1" : "0" }, { "nube.minutos", minutes.ToString(CultureInfo.InvariantCulture) }
            });
        }

        /// <summary>
        /// Restores a branch's cloud package into this data folder, which must not have a database
        /// yet, and then links this computer as the branch's primary. The package must belong to
        /// the signed-in owner and the chosen branch. If only the link fails, the data stay restored
        /// and LastError says so.
        /// </summary>
        public async Task<BackupPackageManifest> Restore(CloudReply owner, CloudBranch branch, CloudBackupEntry backup)
        {
            string full = Path.GetFullPath(dataDirectory);
            // Next to the data folder, so the stage moves into place on the same disk.
            string work = Path.Combine(Path.GetDirectoryName(full), ".zenvirel-recuperacion-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            BackupPackageManifest manifest;
            try
            {
                string zip = Path.Combine(work, "paquete.zip"), stage = Path.Combine(work, "datos");
                await client.Download(owner.Token, backup.Id, zip).ConfigureAwait(false);
                manifest = BackupPackageService.PrepareRestore(zip, stage, owner, branch);
                BackupPackageService.InstallRestore(stage, full);
            }
            finally { try { Directory.Delete(work, true); } catch (IOException) { } }
            // The restored settings still name the old computer's device.
            Save(new Dictionary<string, string> { { "nube.equipo-id", "" }, { "nube.equipo-token", "" }, { "nube.principal", "0" } });
            try { await Link(owner, branch).ConfigureAwait(false); }
            catch (Exception ex) { lastError = "La información se recuperó, pero esta computadora no quedó vinculada: " + ex.Message; }
            return manifest;
        }

        /// <summary>Unwraps the task; a 409 means another device became the primary.</summary>
        T Wait<T>(Task<T> task)
        {
            Wait((Task)task);
            return task.Result;
        }

        void Wait(Task task)
        {
            try { task.GetAwaiter().GetResult(); }
            catch (CloudRequestException ex) when (ex.Status == 409)
            {
                Replaced();
                throw;
            }
        }

        void Replaced()
        {
            Save(new Dictionary<string, string> { { "nube.principal", "0" } });
            AfterPrimaryReplacement?.Invoke();
        }

        static bool Linked(Settings link) =>
            !string.IsNullOrEmpty(link.Value("nube.equipo-token")) && !string.IsNullOrEmpty(link.Value("nube.sucursal-id"));

        static string NullIfEmpty(string value) => string.IsNullOrEmpty(value) ? null : value;

        static string Size(string bytes)
        {
            long value;
            long.TryParse(bytes, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
            return value >= 1024 * 1024 ? (value / 1048576.0).ToString("0.0") + " MB" : Math.Max(1, value / 1024) + " KB";
        }

        /// <summary>The nube.* settings, read together.</summary>
        Settings Read()
        {
            using (IDbConnection c = factory.CreateOpenConnection())
                return new Settings(c.Query("SELECT clave, valor FROM configuracion WHERE clave LIKE 'nube.%'")
                    .ToDictionary(r => (string)r.clave, r => (string)r.valor));
        }

        void Save(IDictionary<string, string> values)
        {
            using (IDbConnection c = factory.CreateOpenConnection())
            using (IDbTransaction tx = c.BeginTransaction())
            {
                foreach (var value in values)
                    c.Execute("INSERT OR REPLACE INTO configuracion(clave, valor) VALUES(@k, @v)", new { k = value.Key, v = value.Value }, tx);
                tx.Commit();
            }
        }

        sealed class Settings
        {
            readonly Dictionary<string, string> values;
            public Settings(Dictionary<string, string> values) { this.values = values; }
            public string Value(string key, string fallback = "")
            {
                string value;
                return values.TryGetValue(key, out value) && value != null ? value : fallback;
            }
        }
    }

    /// <summary>Estado del vínculo: token y equipo, cuenta y sucursal.</summary>
    public sealed class CloudLinkState
    {
        public string DeviceToken { get; set; }
        public string DeviceId { get; set; }
        public string AccountId { get; set; }
        public string Email { get; set; }
        public CloudBranch Branch { get; set; }
    }
}
