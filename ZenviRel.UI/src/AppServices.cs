/*
 * Builds the application's object graph once in Crear and then runs its background work. Crear
 * opens the SQLite factory, creates the schema, builds the repositories and services, and links
 * services that depend on each other through delegates. It then starts the 30-second UI-thread
 * heartbeat, the transfer ticks, and a daily local backup. Branch stock lookups go one of two
 * ways: a primary machine linked to a cloud branch searches directly, and a multi-till secondary
 * writes a request into the shared red_consultas_stock table. The primary's ResponderCajas loop
 * claims that request and writes back a response or an error, which the secondary polls for until
 * a 22-second deadline.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using ZenviRel.Core.Interfaces;
using ZenviRel.Data;
using ZenviRel.Data.Database;
using ZenviRel.Data.Repositories;
using ZenviRel.Printing;
using ZenviRel.Services;

namespace ZenviRel.UI
{
    /// <summary>
    /// Composición de la aplicación: crea la base de datos, los repositorios y los
    /// servicios una sola vez y los expone como propiedades para las vistas.
    /// Así la la interfaz no depende de SQLite ni de cómo se impriman los tickets.
    /// </summary>
    public class AppServices
    {
        /// <summary>
        /// Created in IniciarStockSucursales and disposed in CerrarStockSucursales.
        /// </summary>
        ZenviRel.Services.BranchStockClient stockClient;
        ZenviRel.Services.BranchStockService stock;
        /// <summary>
        /// Non-null once the stock agent has started, which blocks a second start; its token stops
        /// both the agent loop and ResponderCajas.
        /// </summary>
        CancellationTokenSource stockAgent;
        /// <summary>
        /// A WinForms timer, so its Tick handlers run on the UI thread; IniciarTraspasos attaches a
        /// second handler to it.
        /// </summary>
        System.Windows.Forms.Timer _latido;
        /// <summary>
        /// Flag that is 0 or 1, swapped with Interlocked and shared by the sync and async backup
        /// methods, so that only one local backup runs at a time.
        /// </summary>
        int _respaldoLocalEnCurso;

        /// <summary>
        /// Returns null unless this machine is primary and the cloud state has a branch. It is
        /// passed to BranchStockService as a delegate, and it also serves as the "linked" test in
        /// the search and responder paths.
        /// </summary>
        ZenviRel.Services.BranchStockConnection ConexionStock()
        {
            if (!Nube.IsPrimary)
                return null;

            var estado = Nube.State();
            if (estado?.Branch == null)
                return null;

            return new ZenviRel.Services.BranchStockConnection
            {
                DeviceToken = estado.DeviceToken,
                DeviceId = estado.DeviceId,
                BranchId = estado.Branch.Id,
                BusinessId = estado.Branch.BusinessId,
                Generation = estado.Branch.Generation
            };
        }

        /// <summary>
        /// Does nothing on a secondary machine or when already started; otherwise it starts two
        /// fire-and-forget loops that share one cancellation token.
        /// </summary>
        internal void IniciarStockSucursales()
        {
            if (!Nube.IsPrimary || stockAgent != null)
                return;

            string stockBaseUrl = NubeUrl("farmacia-local-respaldos/api/v1/inventario-sucursales/");
            stockClient = new ZenviRel.Services.BranchStockClient(stockBaseUrl);
            stock = new ZenviRel.Services.BranchStockService(
                Factory,
                stockClient,
                ConexionStock);
            stockAgent = new CancellationTokenSource();
            var token = stockAgent.Token;
            Task.Run(() => stock.RunAgent(token));
            Task.Run(() => ResponderCajas(token));
        }

        /// <summary>
        /// Cancels both loops first and then disposes the token source and the HTTP client.
        /// </summary>
        internal void CerrarStockSucursales()
        {
            stockAgent?.Cancel();
            stockAgent?.Dispose();
            stockClient?.Dispose();
        }

        /// <summary>
        /// Captures the user id (0 when nobody is logged in) and the session revision before any
        /// await, so the result can be checked against the same session afterwards.
        /// </summary>
        internal async Task<Dalrarel.Access.BranchStock.StockSearchReply> BuscarStockSucursales(
            Dalrarel.Access.BranchStock.StockQuery query,
            CancellationToken cancellation)
        {
            int user = Session.UsuarioActual?.Id ?? 0;
            var revision = Session.Revision;
            ExigirPermisoStock(user);

            // The search text is trimmed and must have 1 to 100 characters; for example, "
            // ibuprofeno " becomes "ibuprofeno", and "   " is rejected.
            string text = query?.Text?.Trim();
            if (string.IsNullOrEmpty(text) || text.Length > 100)
                throw new ArgumentException("Escribe el nombre, el código de barras o el SKU.");

            // Builds a new query from the trimmed text, so the caller's object is not modified and
            // only Text and ExactCode are passed on.
            query = new Dalrarel.Access.BranchStock.StockQuery
            {
                Text = text,
                ExactCode = query.ExactCode
            };
            Dalrarel.Access.BranchStock.StockSearchReply reply;
            // A linked primary searches directly; a multi-till secondary relays through the
            // database, with Task.Run moving its synchronous inserts off the caller's thread; any
            // other setup fails.
            if (stock != null && ConexionStock() != null)
                reply = await stock.Search(query, cancellation).ConfigureAwait(false);
            else if (AppPaths.EsMulticaja)
                reply = await Task.Run(
                    () => ConsultarDesdeCaja(user, query, cancellation),
                    cancellation).ConfigureAwait(false);
            else
                throw new InvalidOperationException(
                    "Vincula esta sucursal desde Cuenta y servicios.");

            // If another user logged in or the session changed while the search was awaited, the
            // reply is discarded; the permission is then checked again, because it may have been
            // revoked during the wait.
            if (Session.Revision != revision)
                throw new InvalidOperationException(
                    "La sesión cambió. Vuelve a consultar con tu usuario.");
            ExigirPermisoStock(user);
            return reply;
        }

        /// <summary>
        /// Fails when the user is missing or inactive (a null user counts as inactive), or when the
        /// user lacks the "sucursales.stock.ver" permission.
        /// </summary>
        void ExigirPermisoStock(int usuario)
        {
            var actual = Usuarios.ObtenerPorId(usuario);
            if (actual?.Activo != true ||
                !Auth.ObtenerPermisos(usuario).Contains("sucursales.stock.ver"))
                throw new InvalidOperationException(
                    "Tu usuario no tiene permiso para consultar existencias de otras sucursales.");
        }

        /// <summary>
        /// The relay from a secondary till: insert a request row, poll it every 400 ms until the
        /// primary answers or the deadline passes, and delete the row on every exit path.
        /// </summary>
        async Task<Dalrarel.Access.BranchStock.StockSearchReply> ConsultarDesdeCaja(
            int usuario,
            Dalrarel.Access.BranchStock.StockQuery query,
            CancellationToken cancel)
        {
            // The "N" format gives 32 hex digits with no hyphens; this id and the user id together
            // identify the row in every later query.
            var id = Guid.NewGuid().ToString("N");
            // An absolute Unix time 22 seconds ahead; it serves as both the row's expiry and the
            // poll deadline.
            long vence = DateTimeOffset.UtcNow.AddSeconds(22).ToUnixTimeSeconds();
            using (var cn = Factory.CreateOpenConnection())
            using (var tx = cn.BeginTransaction())
            {
                long ahora = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Expired rows are purged before counting, so that stale requests do not count
                // toward the limit.
                cn.Execute("DELETE FROM red_consultas_stock WHERE vence<@ahora",
                    new { ahora }, tx);
                int abiertas = cn.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM red_consultas_stock", transaction: tx);
                // The cap of 20 counts open requests from every till and user, not just this one.
                if (abiertas >= 20)
                    throw new InvalidOperationException(
                        "Ya hay varias consultas en curso. Intenta en unos segundos.");
                cn.Execute(@"INSERT INTO red_consultas_stock(id,usuario_id,termino,exacto,vence)
                    VALUES (@id,@usuario,@Text,@ExactCode,@vence)",
                    new { id, usuario, query.Text, query.ExactCode, vence }, tx);
                // The commit must happen before polling starts, so that the primary can see the
                // row.
                tx.Commit();
            }
            try
            {
                // The comparison uses whole seconds, so the actual wait is between about 21 and 22
                // seconds.
                while (DateTimeOffset.UtcNow.ToUnixTimeSeconds() < vence)
                {
                    cancel.ThrowIfCancellationRequested();
                    Consulta resultado;
                    using (var cn = Factory.CreateOpenConnection())
                    {
                        resultado = cn.QueryFirstOrDefault<Consulta>(@"SELECT estado,respuesta FROM red_consultas_stock
                            WHERE id=@id AND usuario_id=@usuario",
                            new { id, usuario });
                    }
                    // The primary stores the reply as a UTF-8 JSON string, so it is turned back
                    // into bytes for WireJson.Decode.
                    if (resultado?.Estado == "respuesta")
                        return Dalrarel.Access.WireJson.Decode<Dalrarel.Access.BranchStock.StockSearchReply>(
                            System.Text.Encoding.UTF8.GetBytes(resultado.Respuesta));
                    // The primary has already chosen which message is safe to show, so it is
                    // passed through unchanged.
                    if (resultado?.Estado == "error")
                        throw new InvalidOperationException(resultado.Respuesta);
                    await Task.Delay(400, cancel).ConfigureAwait(false);
                }
                throw new InvalidOperationException(
                    "La computadora principal no respondió. Revisa que esté abierta y vinculada a la sucursal.");
            }
            finally
            {
                // Runs after a reply, an error, a timeout or a cancellation; a failed delete is
                // ignored, because the next request's purge removes the row once it expires.
                try
                {
                    using (var cn = Factory.CreateOpenConnection())
                        cn.Execute("DELETE FROM red_consultas_stock WHERE id=@id AND usuario_id=@usuario",
                            new { id, usuario });
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// The primary's responder loop. After handling a request it loops at once with no delay,
        /// so a backlog drains quickly; when idle or unlinked it waits 800 ms. Errors other than
        /// cancellation are swallowed, so the loop keeps running.
        /// </summary>
        async Task ResponderCajas(CancellationToken cancel)
        {
            while (!cancel.IsCancellationRequested)
            {
                try
                {
                    if (ConexionStock() != null)
                    {
                        var consulta = TomarConsulta();
                        if (consulta != null)
                        {
                            await Responder(consulta, cancel).ConfigureAwait(false);
                            continue;
                        }
                    }
                }
                catch (OperationCanceledException) when (cancel.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception) { }
                try
                {
                    await Task.Delay(800, cancel).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (cancel.IsCancellationRequested)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Dapper maps a row of red_consultas_stock into this class; TomarConsulta aliases
        /// usuario_id to UsuarioId, and the polling query reads only estado and respuesta.
        /// </summary>
        sealed class Consulta
        {
            public string Id { get; set; }
            public int UsuarioId { get; set; }
            public string Termino { get; set; }
            public bool Exacto { get; set; }
            public string Estado { get; set; }
            public string Respuesta { get; set; }
        }

        /// <summary>
        /// Picks the unexpired 'nueva' request that expires soonest, with id breaking ties. It
        /// claims the request with an UPDATE that only succeeds while the state is still 'nueva';
        /// if another responder claimed it first, 0 rows change and the method returns null.
        /// </summary>
        Consulta TomarConsulta()
        {
            long ahora = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            using (var cn = Factory.CreateOpenConnection())
            {
                var consulta = cn.QueryFirstOrDefault<Consulta>(@"SELECT id,usuario_id as UsuarioId,termino,exacto
                    FROM red_consultas_stock WHERE estado='nueva' AND vence>@ahora ORDER BY vence,id LIMIT 1",
                    new { ahora });
                if (consulta == null)
                    return null;
                int cambiada = cn.Execute(@"UPDATE red_consultas_stock SET estado='leyendo'
                    WHERE id=@Id AND estado='nueva'", consulta);
                return cambiada == 1 ? consulta : null;
            }
        }

        /// <summary>
        /// Runs the search for the requesting till's user, checking that user's permission in this
        /// database both before and after the search, and stores the encoded reply or an error
        /// message.
        /// </summary>
        async Task Responder(Consulta consulta, CancellationToken cancel)
        {
            string estado;
            string respuesta;
            try
            {
                ExigirPermisoStock(consulta.UsuarioId);
                var busqueda = await stock.Search(new Dalrarel.Access.BranchStock.StockQuery
                {
                    Text = consulta.Termino,
                    ExactCode = consulta.Exacto
                }, cancel).ConfigureAwait(false);
                ExigirPermisoStock(consulta.UsuarioId);
                respuesta = System.Text.Encoding.UTF8.GetString(
                    Dalrarel.Access.WireJson.Encode(busqueda));
                estado = "respuesta";
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception exception)
            {
                // Messages from InvalidOperationException and ArgumentException are meant for the
                // user and are passed through; any other exception gets a generic message.
                respuesta = exception is InvalidOperationException ||
                    exception is ArgumentException
                    ? exception.Message
                    : "No se pudo consultar el inventario de las otras sucursales.";
                estado = "error";
            }
            using (var cn = Factory.CreateOpenConnection())
            {
                // The update only applies while the row is still 'leyendo'; if the requester has
                // already deleted the row, nothing is written.
                cn.Execute(@"UPDATE red_consultas_stock SET estado=@estado,respuesta=@respuesta
                    WHERE id=@Id AND estado='leyendo'", new { estado, respuesta, consulta.Id });
            }
        }

        /// <summary>
        /// One factory, built with the multi-till flag, is shared by every repository and by the
        /// stock and backup code.
        /// </summary>
        public IDbConnectionFactory Factory { get; private set; }
        internal RecepcionCompartidaService Recepciones { get; private set; }
        public AuthService Auth { get; private set; }
        public PasswordRecoveryService Recuperacion { get; private set; }
        public EmailAccessService CorreoAcceso { get; private set; }
        public EmailReportService Informes { get; private set; }
        public UsuarioService Usuarios { get; private set; }
        public ProductoService Productos { get; private set; }
        public CatalogoServiciosService CatalogoServicios { get; private set; }
        public CajaService Caja { get; private set; }
        public VentaService Ventas { get; private set; }
        public ConfiguracionService Config { get; private set; }
        public ReporteService Reportes { get; private set; }
        public ProveedorService Proveedores { get; private set; }
        public CompraService Compras { get; private set; }
        public PendienteService Pendientes { get; private set; }
        public ClienteService Clientes { get; private set; }
        public CreditoService Credito { get; private set; }
        public PuntosService Puntos { get; private set; }
        public PromocionService Promociones { get; private set; }
        public LoteService Lotes { get; private set; }
        public RecetaService Recetas { get; private set; }
        public NotificacionService Notificaciones { get; private set; }
        public ControladosService Controlados { get; private set; }
        public MermaService Mermas { get; private set; }
        public CfdiService Cfdi { get; private set; }
        public TimbradoService Timbrado { get; private set; }
        public TerminalService Terminal { get; private set; }
        public BackupService Backup { get; private set; }
        public CloudBackupService Nube { get; private set; }
        public AccountServicesService CuentaCompartida { get; private set; }
        public OwnerAccountSession CuentaNube { get; private set; }
        public MantenimientoService Mantenimiento { get; private set; }
        public AuditoriaService Auditoria { get; private set; }
        public ITicketPrinter Printer { get; private set; }
        public AppSession Session { get; private set; }

        /// <summary>
        /// The construction order matters: the data location must be writable, the schema must
        /// exist before any repository is used, and each service is built after the services it
        /// takes. The optional arguments replace the access client, the machine code and the key
        /// parts; when they are null, the defaults below are used.
        /// </summary>
        public static AppServices Crear(
            EmailAccessClient accessClient = null,
            string accessMachine = null,
            string accessModulus = null,
            string accessExponent = null)
        {
            var s = new AppServices();
            AppPaths.AsegurarUbicacionEscribible();
            s.Factory = new SqliteConnectionFactory(AppPaths.DatabasePath, AppPaths.EsMulticaja);
            DbInitializer.Inicializar(s.Factory);

            var usuarios = new UsuarioRepository(s.Factory);
            var categorias = new CategoriaRepository(s.Factory);
            var productos = new ProductoRepository(s.Factory);
            var inventario = new InventarioRepository(s.Factory);
            var cajas = new CajaRepository(s.Factory);
            var ventas = new VentaRepository(s.Factory);
            var config = new ConfiguracionRepository(s.Factory);
            var auditoria = new AuditoriaRepository(s.Factory);
            var proveedores = new ProveedorRepository(s.Factory);
            var compras = new CompraRepository(s.Factory);
            var pendientes = new PendienteRepository(s.Factory);
            var clientes = new ClienteRepository(s.Factory);
            var promos = new PromocionRepository(s.Factory);
            var mantenimiento = new MantenimientoRepository(s.Factory);
            var lotes = new LoteRepository(s.Factory);
            var recetas = new RecetaRepository(s.Factory);
            var creditos = new CreditoRepository(s.Factory);
            var puntos = new PuntosRepository(s.Factory);
            var controlados = new ControladosRepository(s.Factory);
            var mermas = new MermaRepository(s.Factory);
            var cfdis = new CfdiRepository(s.Factory);
            var terminals = new TerminalRepository(s.Factory);

            s.Printer = new ThermalTicketPrinter();
            s.Config = new ConfiguracionService(config);
            s.Auth = new AuthService(usuarios);
            s.Recuperacion = new PasswordRecoveryService(usuarios, s.Auth, s.Config);
            s.Usuarios = new UsuarioService(usuarios);
            s.Productos = new ProductoService(productos, categorias, inventario, s.Config);
            s.Caja = new CajaService(cajas);
            s.Credito = new CreditoService(creditos, clientes);
            s.Puntos = new PuntosService(puntos, s.Config);
            s.Ventas = new VentaService(ventas, productos, s.Config, s.Printer, lotes, s.Credito, s.Puntos, promos);
            s.Reportes = new ReporteService(ventas, s.Config);
            s.Proveedores = new ProveedorService(proveedores);
            s.Compras = new CompraService(compras, lotes);
            s.Pendientes = new PendienteService(pendientes);
            s.Clientes = new ClienteService(clientes);
            s.Promociones = new PromocionService(promos);
            s.Lotes = new LoteService(lotes, s.Config);
            s.Recetas = new RecetaService(recetas);
            s.Backup = new BackupService(AppPaths.DatabasePath);
            s.Notificaciones = new NotificacionService(s.Productos, s.Lotes, s.Credito, s.Caja, s.Backup, s.Config);
            s.Controlados = new ControladosService(controlados);
            s.Mermas = new MermaService(mermas, lotes, inventario);
            s.Cfdi = new CfdiService(cfdis, s.Config);
            s.Timbrado = new TimbradoService(s.Ventas, s.Productos, s.Clientes, s.Cfdi, s.Config);
            s.Terminal = new TerminalService(terminals);
            s.Mantenimiento = new MantenimientoService(mantenimiento);
            s.Auditoria = new AuditoriaService(auditoria);
            s.Session = new AppSession();
            s.CatalogoServicios = new CatalogoServiciosService(
                new Data.Repositories.ServicioCatalogoRepository(s.Factory),
                s.Session,
                s.Auditoria);
            // With the farmacia-nube stand-in, its own access key checks its answers.
            accessModulus = accessModulus ?? LlaveAccesoNube();
            // The modulus comes from the argument first, then from the environment pair read by
            // LlaveAccesoNube, and only then from the built-in value.
            s.CorreoAcceso = new EmailAccessService(
                s.Factory,
                s.Auth,
                s.Session,
                s.Config,
                accessClient ?? new EmailAccessClient(NubeUrl("acceso-pos/api/v1/")),
                accessMachine ?? Licensing.MachineFingerprint.ObtenerCodigo(),
                accessModulus ?? "z0Urdwz+U21Aq5d/kJeKrOJMcr8Idf+23vGQoMoAZ5MMNZAtrN+M7FautZwzwr6hjPGwQMWfCYk33O1Ser+HIMcKd4YGbb9DJbm0N1EWac9LrgLEitVNPhuCLFQ/RZhNItHIqBEh7y5eUSl2RvBEGrxzXasLSINHmx1MOikAVIoLrlXg5LOs0IcCrIb19zejTgxS37JfaAE+Ud6K5lE3tHl7yg5lZKrkjmLz61kg9ChxJsbUGxF5EyKwyEUOt40FsYTk7aIBMDBsc4TG9QyTYpVHR6Y6Iaz2rKUcxhI2cTyZcW4PUEZAAeGrfxFXpc9PQ7NgUl1ti9Bnj+Lg1LwRcsj8iFASkrEPHdIbNddatLsQryOhlP0eEHpItYMZRDlwHeAaZKZuBjjScIknNzRNwHkWlk64V/ALiVApJqyxus7guV2qSPwqoZR+SqW7CENuOONCsD9IwX6w3oIzlXk2rwH6EBfjRFVUpSj4u6ZxsLMb26jKl3vr5fHQysRKSBy9",
                accessExponent ?? "AQAB",
                "pos-access-20261026");
            // Sends pending access notifications once at startup; the heartbeat repeats this every
            // 30 seconds.
            s.CorreoAcceso.FlushNotifications();

            var reportIdentity = new ReportIdentity(AppPaths.DatabasePath);
            // The last argument is the negation of the local-data test that CloudBackupService
            // receives.
            s.Informes = new EmailReportService(
                s.Factory,
                reportIdentity,
                new EmailReportClient(NubeUrl("informes-pos/api/v1/")),
                s.Session,
                accessMachine ?? Licensing.MachineFingerprint.ObtenerCodigo(),
                !EmailReportLocation.IsLocalData(AppPaths.DataDirectory));
            s.Nube = new CloudBackupService(
                s.Factory,
                AppPaths.DataDirectory,
                s.VersionApp,
                EmailReportLocation.IsLocalData(AppPaths.DataDirectory),
                NubeUrl("farmacia-local-respaldos/api/v1/"));
            // The lambda reads BoundAccount each time it is called, so later changes to the bound
            // account are seen.
            s.CuentaNube = new OwnerAccountSession(
                s.Session,
                () => s.Nube.BoundAccount,
                null);
            // The report service and the cloud backup service each call into the other, so these
            // links are set only after both objects exist.
            s.Informes.EnsureCloudPrimary = s.Nube.EnsureReportPrimary;
            s.Informes.RetireIdentity = reportIdentity.Retire;
            s.Nube.ReportProof = s.Informes.CloudProof;

            s.Nube.AfterPrimaryReplacement = s.Informes.RetireForCloudTransfer;
            s.Informes.AfterVerified = s.Nube.EnsureReportPrimary;

            s.CuentaCompartida = new AccountServicesService(
                s.Factory,
                s.Session,
                s.Auth,
                s.Config,
                s.CorreoAcceso,
                s.Informes,
                s.Nube,
                null,
                (user, detail) => s.Auditoria.Registrar(
                    user, "autorizacion", null, null, detail));
            // After an account is verified, the owner and the mask are remembered in the owner
            // session.
            s.CuentaCompartida.AccountVerified = (owner, mask) =>
            {
                s.CuentaNube.Remember(owner, mask);
            };
            // Reports a pending cloud state for as long as the cloud backup's LastError is
            // non-empty.
            s.Notificaciones.NubePendiente = () => !String.IsNullOrEmpty(s.Nube.LastError);

            // The first report tick and cloud tick run in the background, so Crear does not wait
            // for them.
            Task.Run(() => s.Informes.Tick(DateTime.Now));
            Task.Run(() => s.Nube.Tick(false));

            // IniciarLatido must come first, because IniciarTraspasos adds a handler to the timer
            // that IniciarLatido creates.
            s.IniciarLatido();
            s.IniciarTraspasos();

            s.Recepciones = new RecepcionCompartidaService(
                s.Factory, s.Session, s.Auth, s.Usuarios, s.Productos);

            // The startup backup runs synchronously, so Crear returns only after the backup
            // finishes or is skipped.
            s.EjecutarRespaldoAutomatico();
            return s;
        }

        /// <summary>
        /// Address of a farmacia-nube service. ZENVIREL_NUBE_URL (e.g. a local stand-in,
        /// "http://127.0.0.1:8765/") replaces the production host; unset, nothing changes.
        /// </summary>
        internal static string NubeUrl(string ruta)
        {
            string host = Environment.GetEnvironmentVariable("ZENVIREL_NUBE_URL");
            // All trailing slashes on the host are removed and exactly one is added back, so a
            // value ending in "//" still joins cleanly with ruta.
            return (string.IsNullOrWhiteSpace(host) ? "https://farmacia-nube.example/" : host.TrimEnd('/') + "/") + ruta;
        }

        /// <summary>
        /// Modulus of the key the stand-in signs access answers with (ZENVIREL_ACCESO_LLAVE, printed
        /// when it starts); read only together with ZENVIREL_NUBE_URL, otherwise null.
        /// </summary>
        internal static string LlaveAccesoNube()
        {
            string llave = Environment.GetEnvironmentVariable("ZENVIREL_ACCESO_LLAVE");
            return string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ZENVIREL_NUBE_URL")) || string.IsNullOrWhiteSpace(llave) ? null : llave.Trim();
        }

        /// <summary>Versión del ensamblado (AssemblyVersion).</summary>
        public string VersionApp
        {
            get
            {
                var version = typeof(AppServices).Assembly.GetName().Version;
                return version != null ? version.ToString(3) : "0.1.0";
            }
        }

        /// <summary>
        /// Sends one heartbeat right away with an empty user name, then repeats every 30 s with the
        /// current user's name. The report and cloud ticks are fire-and-forget, and the backup is
        /// awaited so that its compression does not block the UI thread.
        /// </summary>
        void IniciarLatido()
        {
            // Latido periódico, arrancado aquí.
            Terminal.Latido(VersionApp, "");
            _latido = new System.Windows.Forms.Timer { Interval = 30000 };
            _latido.Tick += async (_, __) =>
            {
                string usuario = Session != null && Session.UsuarioActual != null
                    ? Session.UsuarioActual.Nombre : "";
                Terminal.Latido(VersionApp, usuario);
                CorreoAcceso.FlushNotifications();
                _ = System.Threading.Tasks.Task.Run(() => Informes.Tick(System.DateTime.Now));
                _ = System.Threading.Tasks.Task.Run(() => Nube.Tick(false));
                await EjecutarRespaldoAutomaticoAsync();
            };
            _latido.Start();
        }

        public void EjecutarRespaldoAutomatico()
        {
            // Exchange returns the previous value, so a 1 means another backup is running and this
            // call returns without doing anything.
            if (Interlocked.Exchange(ref _respaldoLocalEnCurso, 1) != 0)
                return;
            try
            {
                var plan = PrepararRespaldoLocal();
                if (plan == null)
                    return;
                // The date is saved only after the backup succeeds; any exception is swallowed, so
                // a failed backup is tried again on a later heartbeat.
                Backup.CrearRespaldoYPodar(plan.Item1, plan.Item2);
                Config.Guardar("respaldo.ultimo", DateTime.Now.ToString("yyyy-MM-dd"));
            }
            catch { }
            finally { Interlocked.Exchange(ref _respaldoLocalEnCurso, 0); }
        }

        /// <summary>
        /// Returns null when the data is not local, when the first-run setup is still pending, when
        /// automatic backups are off (they are on by default), or when DebeRespaldarHoy says no.
        /// Otherwise it returns the folder (the configured one or the default) and the number of
        /// backups to keep, which defaults to 14.
        /// </summary>
        Tuple<string, int> PrepararRespaldoLocal()
        {
            if (!EmailReportLocation.IsLocalData(AppPaths.DataDirectory) ||
                new FirstRunService(Factory).Pendiente)
                return null;
            if (!Config.GetBool("respaldo.automatico", true) ||
                !Backup.DebeRespaldarHoy(Config.Get("respaldo.ultimo", "")))
                return null;
            string carpeta = Config.RespaldoCarpeta;
            if (string.IsNullOrWhiteSpace(carpeta))
                carpeta = AppPaths.DefaultBackupsDirectory;
            return Tuple.Create(
                carpeta,
                Config.GetInt("respaldo.conservar", 14));
        }

        /// <summary>
        /// Igual que EjecutarRespaldoAutomatico, pero comprime en un hilo de fondo
        /// para no congelar el formulario principal mientras dura.
        /// </summary>
        public async Task EjecutarRespaldoAutomaticoAsync()
        {
            // Shares the same flag as the synchronous version, so a heartbeat backup and a startup
            // or manual backup never overlap.
            if (Interlocked.Exchange(ref _respaldoLocalEnCurso, 1) != 0)
                return;
            Tuple<string, int> plan;
            try
            {
                plan = PrepararRespaldoLocal();
                if (plan == null)
                    return;
                await Task.Run(() => Backup.CrearRespaldoYPodar(plan.Item1, plan.Item2));
                Config.Guardar("respaldo.ultimo", DateTime.Now.ToString("yyyy-MM-dd"));
            }
            catch { }
            finally { Interlocked.Exchange(ref _respaldoLocalEnCurso, 0); }
        }

        public TransferService Traspasos { get; private set; }

        /// <summary>
        /// The connection delegate builds a TransferConnection from the current cloud state each
        /// time it is called and returns null while there is no branch. Nube.IsPrimary, however, is
        /// passed as a value that is read once, here.
        /// </summary>
        void IniciarTraspasos()
        {
            var baseUrl = NubeUrl("farmacia-local-traspasos/api/v1/");
            Traspasos = new TransferService(
                Factory,
                new TransferClient(null, baseUrl),
                () =>
                {
                    var estado = Nube.State();
                    if (estado?.Branch == null)
                        return null;
                    return new TransferConnection
                    {
                        DeviceToken = estado.DeviceToken,
                        Context = new Dalrarel.Access.Transfers.TransferContext
                        {
                            AccountId = estado.AccountId,
                            BusinessId = estado.Branch.BusinessId,
                            BusinessName = estado.Branch.Business,
                            BranchId = estado.Branch.Id,
                            BranchName = estado.Branch.Name,
                            DatabaseId = estado.Branch.DatabaseId,
                            DeviceId = estado.DeviceId,
                            Generation = estado.Branch.Generation
                        }
                    };
                },
                Nube.IsPrimary,
                Session);
            // Lets the account services enable transfers for an owner through this
            // TransferService.
            CuentaCompartida.ConfigureTransfers(
                (owner, authority) => Traspasos.HabilitarDesdeCuentaAsync(
                    owner,
                    authority));
            // Adds a transfer tick to every heartbeat, run off the UI thread, and runs one tick
            // right away.
            _latido.Tick += (_, __) => { Task.Run(() => Traspasos.TickAsync()); };
            Task.Run(() => Traspasos.TickAsync());
        }
    }
}
