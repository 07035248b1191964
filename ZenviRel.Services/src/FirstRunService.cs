/*
 * Detects whether the database still has no users and performs first-run setup. Setup creates the
 * first user with a hashed password and PIN, then stores the business data and first-run choices
 * in configuracion, all inside one serializable transaction. Each public Completar overload
 * funnels into CompletarCore and passes either an email-report draft with a cloud flag or a
 * services draft; none of them passes both. The user count is checked again inside the
 * transaction, so a setup that finds existing users throws instead of adding another user.
 * "inicio.completado" is written last, just before the commit.
 */
using System;
using System.Data;
using System.Globalization;
using ZenviRel.Core.Interfaces;
using ZenviRel.Services.Security;

namespace ZenviRel.Services
{
    public sealed class FirstRunService
    {
        private readonly IDbConnectionFactory _factory;

        public FirstRunService(IDbConnectionFactory factory)
        {
            _factory = factory;
        }

        /// <summary>
        /// Each read opens its own connection. It is true only when usuarios has zero rows, for
        /// example in a freshly created database.
        /// </summary>
        public bool Pendiente
        {
            get
            {
                using (IDbConnection c = _factory.CreateOpenConnection())
                using (IDbCommand q = c.CreateCommand())
                {
                    q.CommandText = "SELECT COUNT(*) FROM usuarios";
                    return Convert.ToInt32(q.ExecuteScalar()) == 0;
                }
            }
        }

        /// <summary>
        /// Equivalent to passing no email-report draft, so inicio.informes.eleccion is saved as
        /// "omitido".
        /// </summary>
        public void Completar(string nombre, string usuario, string password,
            string negocio, string direccion, string telefono, string pin)
        {
            Completar(nombre, usuario, password, negocio, direccion, telefono, pin, null);
        }

        /// <summary>
        /// The cloud choice defaults to false, which records inicio.nube.eleccion as "omitido".
        /// </summary>
        public void Completar(string nombre, string usuario, string password,
            string negocio, string direccion, string telefono, string pin,
            EmailReportSetupDraft informes)
        {
            Completar(nombre, usuario, password, negocio, direccion, telefono, pin,
                informes, false);
        }

        public void Completar(string nombre, string usuario, string password,
            string negocio, string direccion, string telefono, string pin,
            EmailReportSetupDraft informes, bool configurarNube)
        {
            CompletarCore(nombre, usuario, password, negocio, direccion, telefono, pin,
                informes, configurarNube, null);
        }

        /// <summary>
        /// This overload takes the services draft before pin. It passes no report draft and no
        /// cloud flag, so the report and cloud choices are saved as "omitido".
        /// </summary>
        public void Completar(string nombre, string usuario, string password,
            string negocio, string direccion, string telefono,
            EmailServicesSetupDraft servicios, string pin)
        {
            CompletarCore(nombre, usuario, password, negocio, direccion, telefono, pin,
                null, false, servicios);
        }

        private void CompletarCore(string nombre, string usuario, string password,
            string negocio, string direccion, string telefono, string pin,
            EmailReportSetupDraft informes, bool configurarNube,
            EmailServicesSetupDraft servicios)
        {
            // direccion and telefono are not null-checked here but their Length and Trim are used,
            // so callers must pass non-null strings.
            if (string.IsNullOrWhiteSpace(nombre)
                || string.IsNullOrWhiteSpace(usuario)
                || string.IsNullOrWhiteSpace(negocio))
                throw new ArgumentException("Completa tu nombre, usuario y nombre del negocio.");
            // Lengths are measured before trimming, so leading or trailing spaces count toward
            // each limit.
            if (nombre.Length > 120 || usuario.Length > 80 || negocio.Length > 150
                || direccion.Length > 250 || telefono.Length > 30)
                throw new ArgumentException("Revisa la longitud de los datos capturados.");
            // Password and PIN rules are checked before any database work, so invalid input never
            // opens a transaction.
            AuthService.ValidarPasswordNueva(password);
            AuthService.ValidarPinNuevo(pin, true);
            string hash, salt;
            // The password hash and salt go into separate columns. The PIN uses a self-contained
            // hash stored in the single pin_hash column.
            PasswordHasher.CrearHash(password, out hash, out salt);
            var pinHash = PasswordHasher.CrearHashAutocontenido(pin);

            // Serializable isolation keeps the count and the insert together, so two concurrent
            // setups cannot both see zero users.
            using (IDbConnection c = _factory.CreateOpenConnection())
            using (IDbTransaction tx = c.BeginTransaction(IsolationLevel.Serializable))
            {
                using (IDbCommand q = c.CreateCommand())
                {
                    q.Transaction = tx;
                    q.CommandText = "SELECT COUNT(*) FROM usuarios";
                    // Repeats the Pendiente check inside the transaction, because the state may
                    // have changed since the caller last read it.
                    if (Convert.ToInt32(q.ExecuteScalar()) != 0)
                        throw new InvalidOperationException("Este sistema ya tiene usuarios. Inicia sesión con tu cuenta.");
                    // The first user is inserted with rol_id 1 and marked active.
                    q.CommandText = "INSERT INTO usuarios(nombre,usuario,password_hash,salt,pin_hash,rol_id,activo,fecha_creacion) "
                                  + "VALUES(@nombre,@usuario,@hash,@salt,@pin,1,1,@fecha)";
                    Add(q, "@nombre", nombre.Trim()); Add(q, "@usuario", usuario.Trim());
                    Add(q, "@hash", hash); Add(q, "@salt", salt); Add(q, "@pin", pinHash);
                    // The creation time is local time in the invariant sortable "s" pattern
                    // (yyyy-MM-ddTHH:mm:ss).
                    Add(q, "@fecha", DateTime.Now.ToString("s", CultureInfo.InvariantCulture));
                    q.ExecuteNonQuery();
                }
                Save(c, tx, "negocio.nombre", negocio.Trim());
                Save(c, tx, "negocio.direccion", direccion.Trim());
                Save(c, tx, "negocio.telefono", telefono.Trim());
                Save(c, tx, "inicio.informes.eleccion",
                    informes == null ? "omitido" : "configurar");
                Save(c, tx, "inicio.nube.eleccion",
                    configurarNube ? "configurar" : "omitido");
                Save(c, tx, "respaldo.automatico", "1");
                // The draft's keys are written only when a draft exists; no existing values under
                // those keys are cleared here.
                if (informes != null)
                {
                    Save(c, tx, EmailReportSetupDraft.EmailKey, informes.Email);
                    Save(c, tx, EmailReportSetupDraft.BranchKey, informes.Branch);
                }
                // Runs for every overload. With no services draft it records "omitido", so
                // EmailServicesSetupDraft.Read later returns null.
                SaveServicesDraft(c, tx, servicios);
                // The completion flag is part of the same transaction. If any earlier step throws,
                // the transaction is disposed without Commit and none of these writes are
                // committed.
                Save(c, tx, "inicio.completado", "1");
                tx.Commit();
            }
        }

        /// <summary>
        /// A null draft saves choice and state as "omitido", strings as empty, flags as "0" and
        /// hour as "8". A draft saves state "pendiente" and its own values.
        /// </summary>
        private static void SaveServicesDraft(IDbConnection c, IDbTransaction tx,
            EmailServicesSetupDraft draft)
        {
            Save(c, tx, EmailServicesSetupDraft.ChoiceKey,
                draft == null ? "omitido" : "configurar");
            Save(c, tx, EmailServicesSetupDraft.StateKey,
                draft == null ? "omitido" : "pendiente");
            Save(c, tx, EmailServicesSetupDraft.EmailKey, draft?.Email ?? "");
            Save(c, tx, EmailServicesSetupDraft.BranchKey, draft?.Branch ?? "");
            Save(c, tx, EmailServicesSetupDraft.RecoveryKey,
                draft?.Recovery == true ? "1" : "0");
            Save(c, tx, EmailServicesSetupDraft.TransfersKey,
                draft?.Transfers == true ? "1" : "0");
            Save(c, tx, EmailServicesSetupDraft.BranchPurposeKey, draft?.BranchPurpose ?? "");
            Save(c, tx, EmailServicesSetupDraft.CloudKey,
                draft?.Cloud == true ? "1" : "0");
            Save(c, tx, EmailServicesSetupDraft.CutsKey,
                draft?.Cuts == true ? "1" : "0");
            Save(c, tx, EmailServicesSetupDraft.DailyKey,
                draft?.Daily == true ? "1" : "0");
            Save(c, tx, EmailServicesSetupDraft.WeeklyKey,
                draft?.Weekly == true ? "1" : "0");
            Save(c, tx, EmailServicesSetupDraft.AlertsKey,
                draft?.Alerts == true ? "1" : "0");
            Save(c, tx, EmailServicesSetupDraft.HourKey,
                (draft?.Hour ?? 8).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Every parameter is passed as a string, including the flag and hour values.
        /// </summary>
        private static void Add(IDbCommand q, string name, string value)
        {
            var p = q.CreateParameter(); p.ParameterName = name; p.Value = value; q.Parameters.Add(p);
        }
        /// <summary>
        /// Each configuration write is enlisted in the caller's transaction, so it commits or rolls
        /// back together with the user insert.
        /// </summary>
        private static void Save(IDbConnection c, IDbTransaction tx, string key, string value)
        {
            using (IDbCommand q = c.CreateCommand())
            {
                q.Transaction = tx;
                q.CommandText = "INSERT OR REPLACE INTO configuracion(clave,valor) VALUES(@k,@v)";
                Add(q, "@k", key); Add(q, "@v", value); q.ExecuteNonQuery();
            }
        }
    }
}
