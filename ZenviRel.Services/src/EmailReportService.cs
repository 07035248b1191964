using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Dalrarel.Access;
using Dalrarel.Access.Reports;
using ZenviRel.Core.Interfaces;
using ZenviRel.Data;
using ZenviRel.Data.Repositories;

namespace ZenviRel.Services
{
    /// <summary>Informes por correo (corte, diario, semanal, alertas) enviados en segundo plano.</summary>
    public sealed class EmailReportService
    {
        private readonly IDbConnectionFactory factory;
        private readonly IReportIdentity identity;
        private readonly EmailReportClient client;
        private readonly AppSession session;
        private readonly string machine;
        private readonly bool dataNotLocal;
        private int ticking;

        public EmailReportService(IDbConnectionFactory factory, IReportIdentity identity, EmailReportClient client, AppSession session,
            string machine, bool dataNotLocal)
        {
            this.factory = factory;
            this.identity = identity;
            this.client = client;
            this.session = session;
            this.machine = machine;
            this.dataNotLocal = dataNotLocal;
        }

        /// <summary>Called before this computer registers as the report sender, and again once the address is verified.</summary>
        public Action EnsureCloudPrimary { get; set; }
        public Action AfterVerified { get; set; }
        /// <summary>Deletes this computer's report key.</summary>
        public Action RetireIdentity { get; set; }

        /// <summary>
        /// Builds the reports that are due from the local data into informes_envios and sends the
        /// pending ones. Only the verified sender with the data on its own disk sends; errors stay
        /// in the rows (retried with backoff), so this never throws.
        /// </summary>
        public void Tick(DateTime now)
        {
            if (dataNotLocal || Interlocked.Exchange(ref ticking, 1) != 0) return;
            try
            {
                var settings = Settings();
                if (!settings.Enabled || string.IsNullOrEmpty(settings.ClientId) || settings.PrimaryMachine != machine
                    || !identity.Exists || identity.ClientId != settings.ClientId) return;
                // With a cloud link, only the branch's primary sends.
                EnsureCloudPrimary?.Invoke();
                Queue(settings, now);
                SendPending(settings.ClientId, now);
            }
            catch (Exception) { }
            finally { Interlocked.Exchange(ref ticking, 0); }
        }

        public EmailReportSettings Settings()
        {
            using (var conn = factory.CreateOpenConnection())
            {
                var json = conn.QueryFirstOrDefault<string>("SELECT json FROM informes_config WHERE id=1");
                return json == null ? new EmailReportSettings() : WireJson.Decode<EmailReportSettings>(Encoding.UTF8.GetBytes(json));
            }
        }

        private void Save(EmailReportSettings settings)
        {
            using (var conn = factory.CreateOpenConnection())
                conn.Execute("INSERT INTO informes_config(id,json) VALUES(1,@json) ON CONFLICT(id) DO UPDATE SET json=excluded.json",
                    new { json = Encoding.UTF8.GetString(WireJson.Encode(settings)) });
        }

        /// <summary>Sent reports and those still pending, newest first.</summary>
        public List<EmailReportHistory> History(int max = 50)
        {
            using (var conn = factory.CreateOpenConnection())
                return conn.Query<EmailReportHistory>(
                    "SELECT id AS Id, tipo AS Kind, periodo AS Period, estado AS State, intentos AS Attempts, error AS LastError " +
                    "FROM informes_envios ORDER BY rowid DESC LIMIT @max", new { max }).AsList();
        }

        /// <summary>
        /// First step of turning reports on: this computer becomes the sender (its own key, created
        /// here), registers the key with the service and the service e-mails a code to the address.
        /// </summary>
        public async Task<ReportReply> BeginReports(string email, string branch)
        {
            var draft = new EmailReportSetupDraft(email, branch);
            if (dataNotLocal) throw new InvalidOperationException("Configura los informes desde la computadora principal.");
            EnsureCloudPrimary?.Invoke();
            if (!identity.Exists) identity.Create();
            var settings = Settings();
            settings.Email = draft.Email;
            settings.Branch = draft.Branch;
            settings.Business = ConfigValue("negocio.nombre");
            settings.BranchId = ConfigValue("nube.sucursal-id");
            settings.DatabaseId = ConfigValue("nube.base-id");
            var reply = await client.Send(identity.Sign("registro", new ReportRegistration
            {
                Modulus = identity.Modulus, Exponent = identity.Exponent, Machine = machine, Email = settings.Email,
                Business = settings.Business, Branch = settings.Branch, BranchId = settings.BranchId, DatabaseId = settings.DatabaseId
            })).ConfigureAwait(false);
            // A new address is not verified yet: sending stops until ConfirmReports.
            settings.ClientId = null;
            settings.Enabled = false;
            Save(settings);
            return reply;
        }

        /// <summary>Second step: the code from the e-mail. From then on this computer sends the reports chosen.</summary>
        public async Task ConfirmReports(string code)
        {
            if (!identity.Exists) throw new InvalidOperationException("Solicita primero el código de verificación.");
            code = (code ?? "").Trim();
            if (code.Length == 0) throw new ArgumentException("Escribe el código que recibiste por correo.");
            await client.Send(identity.Sign("verificacion", new ReportVerification { Code = code })).ConfigureAwait(false);
            var settings = Settings();
            settings.ClientId = identity.ClientId;
            settings.PrimaryMachine = machine;
            settings.Enabled = true;
            // Cuts made before reports were on are not sent.
            using (var conn = factory.CreateOpenConnection())
                settings.LastCut = conn.ExecuteScalar<int>("SELECT IFNULL(MAX(id),0) FROM cortes_caja");
            Save(settings);
            AfterVerified?.Invoke();
        }

        /// <summary>Which reports go out, and at what hour; enabled false stops sending without forgetting the address.</summary>
        public void SaveSettings(bool enabled, bool cuts, bool daily, bool weekly, bool alerts, int hour)
        {
            if (hour < 0 || hour > 23) throw new ArgumentException("Elige una hora de envío de 0 a 23.");
            var settings = Settings();
            if (enabled && string.IsNullOrEmpty(settings.ClientId))
                throw new InvalidOperationException("Verifica primero el correo de los informes.");
            settings.Enabled = enabled;
            settings.Cuts = cuts;
            settings.Daily = daily;
            settings.Weekly = weekly;
            settings.Alerts = alerts;
            settings.Hour = hour;
            Save(settings);
        }

        /// <summary>Turns reports off: the service forgets this sender, pending reports are cancelled and the key is deleted.</summary>
        public async Task DisableReports()
        {
            var settings = Settings();
            if (identity.Exists && !string.IsNullOrEmpty(settings.ClientId))
                await client.Send(identity.Sign("baja", new ReportRegistration { Machine = machine })).ConfigureAwait(false);
            Retire(settings);
        }

        /// <summary>
        /// Proof for the cloud account that this computer holds the report key (created if
        /// missing): the public key signed with it.
        /// </summary>
        public SignedRequest CloudProof(string operation)
        {
            if (dataNotLocal) throw new InvalidOperationException("Configura los informes desde la computadora principal.");
            if (!identity.Exists) identity.Create();
            return identity.Sign(operation, new ReportRegistration { Modulus = identity.Modulus, Exponent = identity.Exponent, Machine = machine });
        }

        /// <summary>Another computer became the primary: this one stops sending and deletes its key.</summary>
        public void RetireForCloudTransfer()
        {
            Retire(Settings());
        }

        private void Retire(EmailReportSettings settings)
        {
            using (var conn = factory.CreateOpenConnection())
                conn.Execute("UPDATE informes_envios SET estado='cancelado' WHERE estado='pendiente'");
            settings.Enabled = false;
            settings.ClientId = null;
            settings.PrimaryMachine = null;
            Save(settings);
            if (RetireIdentity != null) RetireIdentity(); else identity.Retire();
        }

        /// <summary>
        /// Due reports: every cut after LastCut; from the chosen hour on, yesterday's sales (and
        /// the day's alerts, if any) once a day, and last week's sales once a week (weeks start on
        /// Monday).
        /// </summary>
        internal void Queue(EmailReportSettings settings, DateTime now)
        {
            var reports = new EmailReportBuilder(factory, settings);
            var cuts = new CajaRepository(factory).ListarCortes(DateTime.MinValue, DateTime.MaxValue)
                .Where(c => c.Id > settings.LastCut).OrderBy(c => c.Id).ToList();
            foreach (var cut in cuts)
            {
                if (settings.Cuts) Add(settings.ClientId, "corte", cut.Id.ToString(CultureInfo.InvariantCulture), reports.Cut(cut));
                settings.LastCut = cut.Id;
            }
            if (now.Hour >= settings.Hour)
            {
                var yesterday = now.Date.AddDays(-1);
                string day = yesterday.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                if (settings.LastDay != day)
                {
                    if (settings.Daily) Add(settings.ClientId, "diario", day, reports.Daily(yesterday));
                    if (settings.Alerts)
                    {
                        var alerts = reports.Alerts(now);
                        if (alerts != null) Add(settings.ClientId, "alertas", now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), alerts);
                    }
                    settings.LastDay = day;
                }
                var monday = now.Date.AddDays(-(((int)now.DayOfWeek + 6) % 7));
                string week = monday.AddDays(-7).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                if (settings.LastWeek != week)
                {
                    if (settings.Weekly) Add(settings.ClientId, "semanal", week, reports.Weekly(monday.AddDays(-7)));
                    settings.LastWeek = week;
                }
            }
            Save(settings);
        }

        private void Add(string clientId, string kind, string period, ReportMessage message)
        {
            message.Id = Guid.NewGuid().ToString("N");
            message.Kind = kind;
            message.Period = period;
            using (var conn = factory.CreateOpenConnection())
                conn.Execute("INSERT INTO informes_envios(id,cliente,tipo,periodo,contenido) VALUES(@Id,@clientId,@Kind,@Period,@contenido)",
                    new { message.Id, clientId, message.Kind, message.Period, contenido = Encoding.UTF8.GetString(WireJson.Encode(message)) });
        }

        /// <summary>
        /// Sends the pending reports whose time has come, oldest first. A failure waits 1, 2, 4…
        /// minutes (at most 6 hours) before the next try and stops this round.
        /// </summary>
        internal void SendPending(string clientId, DateTime now)
        {
            long at = new DateTimeOffset(now).ToUnixTimeSeconds();
            List<dynamic> due;
            using (var conn = factory.CreateOpenConnection())
                due = conn.Query("SELECT id, contenido, intentos FROM informes_envios WHERE cliente=@clientId AND estado='pendiente' AND proximo<=@at ORDER BY rowid",
                    new { clientId, at }).AsList();
            foreach (var row in due)
            {
                string id = row.id;
                try
                {
                    var message = WireJson.Decode<ReportMessage>(Encoding.UTF8.GetBytes((string)row.contenido));
                    client.Send(identity.Sign("informes", message)).GetAwaiter().GetResult();
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is InvalidDataException)
                {
                    long attempts = row.intentos + 1;
                    long wait = Math.Min(60L << (int)Math.Min(attempts - 1, 20), 6 * 3600);
                    using (var conn = factory.CreateOpenConnection())
                        conn.Execute("UPDATE informes_envios SET intentos=@attempts, proximo=@next, error=@error WHERE id=@id",
                            new { attempts, next = at + wait, error = ex.Message, id });
                    return;
                }
                using (var conn = factory.CreateOpenConnection())
                    conn.Execute("UPDATE informes_envios SET estado='aceptado', intentos=intentos+1, error='' WHERE id=@id", new { id });
            }
        }

        private string ConfigValue(string key)
        {
            var value = new ConfiguracionService(new ConfiguracionRepository(factory)).Get(key, "");
            return value.Length == 0 ? null : value;
        }
    }

    /// <summary>Subject and text of each report, from the local data at the time it is queued.</summary>
    internal sealed class EmailReportBuilder
    {
        private static readonly CultureInfo Mx = new CultureInfo("es-MX");
        private readonly IDbConnectionFactory factory;
        private readonly ConfiguracionService config;
        private readonly string place;

        public EmailReportBuilder(IDbConnectionFactory factory, EmailReportSettings settings)
        {
            this.factory = factory;
            config = new ConfiguracionService(new ConfiguracionRepository(factory));
            place = string.IsNullOrEmpty(settings.Branch) ? config.NegocioNombre : config.NegocioNombre + " · " + settings.Branch;
        }

        public ReportMessage Cut(Core.Models.CorteCaja cut)
        {
            var text = new StringBuilder();
            text.AppendLine("Cajero: " + cut.UsuarioNombre + (string.IsNullOrEmpty(cut.Equipo) ? "" : " (" + cut.Equipo + ")"));
            text.AppendLine("Apertura: " + cut.FechaApertura.ToString("g", Mx) + " · Corte: " + cut.Fecha.ToString("g", Mx));
            text.AppendLine("Fondo inicial: " + Money(cut.MontoInicial));
            text.AppendLine("Ventas: " + Money(cut.TotalVentas) + " (efectivo " + Money(cut.TotalEfectivo) + ", tarjeta " + Money(cut.TotalTarjeta)
                + ", transferencia " + Money(cut.TotalTransferencia) + ")");
            text.AppendLine("Efectivo esperado: " + Money(cut.EfectivoEsperado) + " · Contado: " + Money(cut.EfectivoReal) + " · Diferencia: " + Money(cut.Diferencia));
            return new ReportMessage { Subject = "Corte de caja #" + cut.Id + " — " + place, Body = text.ToString() };
        }

        public ReportMessage Daily(DateTime day)
        {
            var sales = new ReporteService(new VentaRepository(factory), config).VentasDelDia(day, 5);
            return new ReportMessage { Subject = "Ventas del " + day.ToString("d 'de' MMMM yyyy", Mx) + " — " + place, Body = Sales(sales) };
        }

        public ReportMessage Weekly(DateTime monday)
        {
            var sales = new ReporteService(new VentaRepository(factory), config).VentasRango(monday, monday.AddDays(6), 10);
            return new ReportMessage
            {
                Subject = "Ventas de la semana del " + monday.ToString("d 'de' MMMM", Mx) + " al " + monday.AddDays(6).ToString("d 'de' MMMM yyyy", Mx) + " — " + place,
                Body = Sales(sales)
            };
        }

        /// <summary>Expired and soon-expiring lots and products at or below their minimum; null when there is nothing to tell.</summary>
        public ReportMessage Alerts(DateTime now)
        {
            var lots = new LoteService(new LoteRepository(factory), config);
            var expired = lots.Caducados();
            var expiring = lots.ProximosACaducar().Where(l => !l.Caducado).ToList();
            var low = new ProductoRepository(factory).ListarBajoStock();
            if (expired.Count == 0 && expiring.Count == 0 && low.Count == 0) return null;
            var text = new StringBuilder();
            if (expired.Count > 0) text.AppendLine(expired.Count + " lote(s) caducados: " + Names(expired.Select(l => l.ProductoNombre + " " + l.CodigoLote)));
            if (expiring.Count > 0) text.AppendLine(expiring.Count + " lote(s) caducan dentro de " + lots.DiasAlerta + " días: " + Names(expiring.Select(l => l.ProductoNombre + " " + l.CodigoLote)));
            if (low.Count > 0) text.AppendLine(low.Count + " producto(s) en o por debajo del mínimo: " + Names(low.Select(p => p.Nombre)));
            return new ReportMessage { Subject = "Alertas del " + now.ToString("d 'de' MMMM yyyy", Mx) + " — " + place, Body = text.ToString() };
        }

        private string Sales(Core.Dtos.ReporteVentas sales)
        {
            var text = new StringBuilder();
            text.AppendLine("Ventas: " + sales.NumeroVentas + " · Total: " + Money(sales.TotalVendido) + " · Descuentos: " + Money(sales.TotalDescuentos));
            text.AppendLine("Efectivo " + Money(sales.TotalEfectivo) + " · Tarjeta " + Money(sales.TotalTarjeta) + " · Transferencia " + Money(sales.TotalTransferencia));
            text.AppendLine("Utilidad estimada: " + Money(sales.UtilidadEstimada));
            foreach (var user in sales.PorUsuario) text.AppendLine("  " + user.UsuarioNombre + ": " + user.NumeroVentas + " venta(s), " + Money(user.Total));
            if (sales.MasVendidos.Count > 0) text.AppendLine("Más vendidos:");
            foreach (var product in sales.MasVendidos) text.AppendLine("  " + product.Nombre + " × " + product.CantidadVendida.ToString("0.###", Mx) + " = " + Money(product.ImporteTotal));
            return text.ToString();
        }

        private string Money(decimal value) => config.MonedaSimbolo + value.ToString("N2", Mx);

        private static string Names(IEnumerable<string> names)
        {
            var list = names.Take(11).ToList();
            return string.Join(", ", list.Take(10)) + (list.Count > 10 ? "…" : "");
        }
    }

    /// <summary>
    /// HTTP client for the report service. Every call is a POST of a request signed with this
    /// computer's report key; disposing it releases the underlying handler.
    /// </summary>
    public sealed class EmailReportClient : IDisposable
    {
        private readonly HttpClient client;

        public EmailReportClient(string baseUrl)
        {
            var uri = new Uri(baseUrl);
            // Plain http only to a loopback address (a local test server); no redirects; replies over
            // 32 KB fail instead of being buffered.
            if (uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback))
                throw new ArgumentException("Los informes por correo requieren una conexión segura.");
            client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            {
                BaseAddress = uri,
                Timeout = TimeSpan.FromSeconds(30),
                MaxResponseContentBufferSize = 32 * 1024
            };
        }

        /// <summary>POST {operation} with the signed request; a refusal or a network failure throws InvalidOperationException with a message for the user.</summary>
        public async Task<ReportReply> Send(SignedRequest request)
        {
            if (request.Operation != "registro" && request.Operation != "verificacion" && request.Operation != "informes" && request.Operation != "baja")
                throw new ArgumentException("Operación de informes no válida.");
            try
            {
                using (var content = new ByteArrayContent(WireJson.Encode(request)))
                {
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    using (var response = await client.PostAsync(request.Operation, content).ConfigureAwait(false))
                    {
                        var body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        ReportReply reply;
                        try { reply = WireJson.Decode<ReportReply>(body); }
                        catch (InvalidDataException) { throw new InvalidOperationException("El servicio de informes no está disponible. Inténtalo más tarde."); }
                        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(reply.Message ?? "El servicio de informes rechazó la solicitud.");
                        return reply;
                    }
                }
            }
            catch (HttpRequestException) { throw new InvalidOperationException("No hay conexión con el servicio de informes."); }
            catch (TaskCanceledException) { throw new InvalidOperationException("El servicio de informes tardó demasiado."); }
        }

        public void Dispose() { client.Dispose(); }
    }

    public static class EmailReportLocation
    {
        /// <summary>
        /// False when the data folder lies on a network path (a register's datos.ruta naming the
        /// shared folder): another computer owns those data, so this one neither backs them up nor
        /// sends their reports. The main register may name its own local folder in datos.ruta, so
        /// the registers share it in rollback-journal mode, and stays the owner.
        /// </summary>
        public static bool IsLocalData(string dataDirectory)
        {
            if (dataDirectory.StartsWith(@"\\", StringComparison.Ordinal) || dataDirectory.StartsWith("//", StringComparison.Ordinal)) return false;
            string full = Path.GetFullPath(dataDirectory);
            try { return new DriveInfo(Path.GetPathRoot(full)).DriveType != DriveType.Network; }
            catch (Exception ex) when (ex is ArgumentException || ex is IOException || ex is UnauthorizedAccessException) { return true; }
        }
    }
}
