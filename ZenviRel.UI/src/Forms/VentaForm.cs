/*
 * Runs the point-of-sale counter screen: a WinForms form that keeps several open tickets in
 * memory, shows the active one in a grid and charges it. Product input flows from the scanner box
 * through ProcesarBusqueda and AgregarProducto into the active ticket's line list, and changes to
 * lines then go through Refrescar. Refrescar recalculates discounts, promotions and totals and
 * rebuilds the grid, the photo panel and the status bar. _tickets and _activo are the shared
 * state, and TicketActivo and Carrito read through them, so _activo must index an existing ticket.
 * Cobrar checks the cash box and prescriptions, collects payments, registers the sale and clears
 * the charged ticket before printing, while timers poll for ready updates and pending email links
 * and a sidebar opens other screens, many behind permission checks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Dalrarel.Access;
using Dalrarel.Access.BranchStock;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Models;
using ZenviRel.Services;
using ZenviRel.Updates;
using ZenviRel.UI.Controls;
using ZenviRel.UI.Transfers;

namespace ZenviRel.UI.Forms
    {
    /// <summary>
    /// The constructor sets KeyPreview, and ProcessCmdKey routes unmodified function keys and
    /// Escape, so the shortcuts work whichever child control has focus.
    /// </summary>
    public class VentaForm : Form
        {
        // ========== Estado: varios tickets a la vez ==========
        private readonly List<TicketEnVenta> _tickets = new List<TicketEnVenta>();
        /// <summary>
        /// Kept within 0..Count-1 by NuevoTicket, CambiarTicket, CerrarTicket and
        /// RecuperarPendiente, each of which sets it before the next refresh.
        /// </summary>
        private int _activo;     // índice del ticket en pantalla
        /// <summary>
        /// Only ever incremented, so numbers are not reused: if tickets #1 to #3 exist and #2 is
        /// closed, the next new ticket is still #4.
        /// </summary>
        private int _contador;   // consecutivo vigente de tickets

        /// <summary>
        /// Indexes the list directly, so it throws if _activo is out of range; every path that
        /// changes _tickets adjusts _activo before this is read again.
        /// </summary>
        private TicketEnVenta TicketActivo => _tickets[_activo];
        /// <summary>
        /// The active ticket's own list, not a copy, so adding to it or clearing it edits that
        /// ticket directly, and it points at another ticket as soon as _activo changes.
        /// </summary>
        private List<VentaLinea> Carrito => TicketActivo.Lineas;

        /// <summary>
        /// Set only by CerrarSesion just before Close, which lets the owner tell a logout apart
        /// from any other way the form closed.
        /// </summary>
        public bool CerrarSesionSolicitado { get; private set; }
        /// <summary>
        /// True when any ticket holds lines, not only the active one; the periodic update offer
        /// waits while this is true.
        /// </summary>
        public bool TieneTicketsSinCobrar => _tickets.Exists(t => t.Lineas.Count > 0);

        /// <summary>
        /// Shared services container; configuration, session, stores, printer and audit are all
        /// reached through it.
        /// </summary>
        private readonly AppServices _s;

        private Panel _sidebar;
        private FlowLayoutPanel _navFlow;
        /// <summary>
        /// True while the sidebar shows icons only; ToggleSidebar and the update notice both read
        /// it when they set button text.
        /// </summary>
        private bool _colapsado;
        private TextBox _txtBusqueda;
        private DataGridView _grid;
        private Button _notaUltima;
        /// <summary>
        /// Stays 0 until a sale is registered; the letter-size note button checks it before opening
        /// anything.
        /// </summary>
        private int _ultimaVentaId;
        private Label _lblUsuario;
        private Label _lblTotal;
        private Label _lblFotoNombre;
        private Label _lblSinFoto;
        private Label _lblNotif;
        private FlowLayoutPanel _panelTabs;
        private PictureBox _foto;
        private Label _lblStatusIzq;
        private Label _lblReloj;
        private Timer _reloj;
        /// <summary>
        /// Version last offered by the periodic notice, so the same ready version is offered at
        /// most once while this form lives.
        /// </summary>
        private string _updateOfferedVersion;

        public VentaForm(AppServices s)
            {
            _s = s;
            // The first ticket must exist before ConstruirUi runs, because ConstruirUi ends with
            // Refrescar, which reads TicketActivo.
            _tickets.Add(new TicketEnVenta { Numero = ++_contador });
            ConstruirUi();
            // Lets the form see key presses before the focused child control does.
            KeyPreview = true;
            }

        /// <summary>
        /// Each sidebar button with its icon and full label, so ToggleSidebar can restore the text
        /// and the update notice can find the download entry by its icon.
        /// </summary>
        private readonly List<NavItem> _navItems = new List<NavItem>();
        /// <summary>
        /// Category headers, hidden when the sidebar collapses.
        /// </summary>
        private readonly List<Label> _navCategories = new List<Label>();
        /// <summary>
        /// One tooltip shared by the sidebar and the action bar; the FormClosed handler disposes
        /// it.
        /// </summary>
        private readonly ToolTip _navHints = new ToolTip { InitialDelay = 350, ReshowDelay = 100, AutoPopDelay = 7000 };

        /// <summary>
        /// Builds the whole layout, starts the clock and background timers, and draws the initial
        /// ticket; it runs once, from the constructor.
        /// </summary>
        private void ConstruirUi()
            {
            Text = "ZenviRel - Punto de Venta";
            Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(1180, 720);
            BackColor = UiTheme.Fondo;
            Font = UiTheme.FuenteBase;

            // Docked controls are laid out from the last added to the first, so the Fill center is
            // added first and only gets the space the header, bottom bar, sidebar and right panel
            // leave.
            Controls.Add(ConstruirCentro());          // Fill
            Controls.Add(ConstruirPanelDerecho());    // Right
            Controls.Add(ConstruirSidebar());         // Left
            Controls.Add(ConstruirBarraInferior());   // Bottom
            Controls.Add(ConstruirHeader());          // Top (se monta último para quedar arriba)

            _reloj = new Timer { Interval = 1000 };
            // Refreshes the bottom-bar clock once per second in the same long day-and-time format
            // the label starts with.
            _reloj.Tick += (a, b) => { if (_lblReloj != null) _lblReloj.Text = DateTime.Now.ToString("dddd, dd MMM yyyy  HH:mm:ss"); };
            _reloj.Start();
            // Timers and the tooltip are disposed on close so their ticks stop firing against a
            // closed form.
            FormClosed += (a, b) => { if (_reloj != null) _reloj.Dispose(); _navHints.Dispose(); };

            // Comprobación de actualizaciones en segundo plano cada 6 horas.
            var updateTimer = new Timer { Interval = 6 * 60 * 60 * 1000 };
            // Each tick awaits the background check; this timer is only started from Shown, not
            // here.
            updateTimer.Tick += async (a, b) => await UpdateCoordinator.BackgroundCheck();
            FormClosed += (a, b) => updateTimer.Dispose();

            // Every 15 seconds, checks whether an update has finished preparing.
            var updateNoticeTimer = new Timer { Interval = 15000 };
            updateNoticeTimer.Tick += (a, b) =>
            {
                var ready = UpdateCoordinator.Client.Ready;
                if (ready == null) return;
                // Relabels the entry with the download icon; when collapsed the button text stays
                // empty to keep the icon-only layout, while Texto keeps the new label for when the
                // bar expands.
                var item = _navItems.Find(n => n.Icono == IconHelper.Descargar);
                if (item != null) { item.Texto = "Actualización lista"; item.Boton.Text = _colapsado ? "" : "   " + item.Texto; }
                // Offers the dialog only when every condition holds: the version was not offered
                // yet, this form has focus, no dialog it owns is open, no ticket has lines,
                // AppPaths.EsPortable and AppPaths.EsMulticaja are both false, and the user may
                // edit configuration. Otherwise the next tick tries again.
                if (ready.Version == _updateOfferedVersion || !ContainsFocus || OwnedForms.Length > 0 || TieneTicketsSinCobrar
                    || ZenviRel.Data.AppPaths.EsPortable || ZenviRel.Data.AppPaths.EsMulticaja
                    || !_s.Session.TienePermiso("configuracion.editar")) return;
                // Recorded before Show, so ticks that arrive while the dialog is open do not offer
                // the same version again.
                _updateOfferedVersion = ready.Version;
                UpdateCoordinator.Show(this, _s);
            };
            updateNoticeTimer.Start();
            FormClosed += (a, b) => updateNoticeTimer.Dispose();

            // Si hay un enlace de registro de correo pendiente para el usuario actual,
            // se abre su pantalla cuando la venta está visible y sin ventanas encima.
            var accessTimer = new Timer { Interval = 400 };
            accessTimer.Tick += (a, b) =>
            {
                // Waits while the form is hidden or disabled, owns an open dialog, or nobody is
                // signed in, so the registration screen does not open over another dialog of this
                // form.
                if (!Visible || !Enabled || OwnedForms.Length > 0 || !_s.Session.Autenticado) return;
                var link = AccessLinkChannel.Peek;
                var request = link == null ? null : _s.CorreoAcceso.Pending(link.RequestId);
                // Opens only for a request that is still pending, is of kind email and belongs to
                // the signed-in user; a link for anyone else is ignored here.
                if (request == null || request.Kind != "email" || request.UserId != _s.Session.UsuarioActual!.Id) return;
                // The dialog is owned by this form, so while it is open OwnedForms is not empty
                // and later ticks return early.
                using (var form = new EmailRegistrationForm(_s)) form.ShowDialog(this);
            };
            accessTimer.Start();
            FormClosed += (a, b) => accessTimer.Dispose();

            // Al mostrarse la primera vez, llevar el foco al escáner.
            Shown += async (a, b) => { _txtBusqueda.Focus(); updateTimer.Start(); await UpdateCoordinator.BackgroundCheck(); };
            // Draws the single starting tab and the empty grid; both need every panel built above
            // to exist.
            RefrescarTabs();
            Refrescar();
            }

        // ============================================================
        // ENCABEZADO
        // ============================================================
        private Control ConstruirHeader()
            {
            var panel = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Color.White };
            var lblNegocio = new Label
                {
                Text = "  " + _s.Config.NegocioNombre,
                ForeColor = ZenviRel.UI.Controls.AccessStyle.Ink,
                Font = new Font("Segoe UI", 15F, FontStyle.Bold),
                Dock = DockStyle.Left,
                Width = 460,
                TextAlign = ContentAlignment.MiddleLeft,
                };
            // The logo fills the middle; it is added first so the name on the left and the logout
            // button on the right take their fixed widths before it.
            var logo = ZenviRel.UI.Controls.IntegratedLogo.Create(210, 54);
            logo.Dock = DockStyle.Fill;
            var btnSalir = new Button { Text = "Cerrar sesión", Dock = DockStyle.Right, Width = 160, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = UiTheme.PrimarioOscuro, Cursor = Cursors.Hand };
            btnSalir.FlatAppearance.BorderSize = 0;
            // Logout goes through CerrarSesion, which asks before leaving unsold tickets behind.
            btnSalir.Click += (a, b) => CerrarSesion();
            panel.Controls.Add(logo);
            panel.Controls.Add(btnSalir);
            panel.Controls.Add(lblNegocio);
            return panel;
            }

        // ============================================================
        // BARRA INFERIOR (siempre visible). El botón de cobrar vive aquí.
        // ============================================================
        private Control ConstruirBarraInferior()
            {
            var panel = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.FromArgb(27, 31, 36) };

            // Fixed 340 px on the right; its click and F12 both call Cobrar.
            var btnCobrar = new Button
                {
                Text = "FINALIZAR VENTA  (F12)",
                Dock = DockStyle.Right,
                Width = 340,
                Font = new Font("Segoe UI", 15F, FontStyle.Bold),
                };
            UiTheme.EstiloBoton(btnCobrar, UiTheme.Exito);
            btnCobrar.Click += (a, b) => Cobrar();

            var center = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(27, 31, 36) };
            // Left part of the status bar, rewritten by ActualizarStatus with ticket number,
            // quantity, cash box state and savings.
            _lblStatusIzq = new Label
                {
                Dock = DockStyle.Left,
                Width = 520,
                ForeColor = UiTheme.SidebarTexto,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(16, 0, 0, 0),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                };
            _lblReloj = new Label
                {
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(150, 200, 250),
                TextAlign = ContentAlignment.MiddleRight,
                Padding = new Padding(0, 0, 16, 0),
                Text = DateTime.Now.ToString("dddd, dd MMM yyyy  HH:mm:ss"),
                };
            // The clock is added before the status label so the left-docked label is laid out
            // first and the clock fills what remains.
            center.Controls.Add(_lblReloj);
            center.Controls.Add(_lblStatusIzq);
            panel.Controls.Add(center);
            panel.Controls.Add(btnCobrar);
            return panel;
            }

        // ============================================================
        // SIDEBAR IZQUIERDO: navegación organizada por categorías, con
        // botón de colapsar. Cada destino conserva su permiso (Gated /
        // PermisoHelper.Asegurar).
        // ============================================================
        private Control ConstruirSidebar()
            {
            // 210 px wide while expanded; ToggleSidebar narrows it to 64 px.
            _sidebar = new Panel { Dock = DockStyle.Left, Width = 210, BackColor = UiTheme.Sidebar };

            var btnCollapse = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = UiTheme.Sidebar };
            var btn = new Button { Text = "☰", Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, Font = new Font("Segoe UI", 13F, FontStyle.Bold), Cursor = Cursors.Hand };
            btn.FlatAppearance.BorderSize = 0;
            btn.Click += (a, b) => ToggleSidebar();
            btnCollapse.Controls.Add(btn);

            // A top-down, non-wrapping flow, so headers and buttons stack in one scrolling column
            // in the order they are added below.
            _navFlow = new FlowLayoutPanel
                {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = UiTheme.Sidebar,
                };

            // Entries appear in the order added, each group after its CategoriaMenu header.
            // Entries that go through Gated check a permission first; AbrirOverlay entries open
            // directly.
            CategoriaMenu("venta", "VENTA EN MOSTRADOR");
            Nav(IconHelper.Verificador, "Verificador", () => AbrirOverlay(new ZenviRel.UI.Forms.VerificadorPreciosForm(_s)));
            Nav(IconHelper.Agregar, "Nuevo ticket", NuevoTicket);
            Nav(IconHelper.Reloj, "Pendientes", AbrirPendientes);
            Nav(IconHelper.Documento, "Servicios (F8)", AgregarServicio);
            Nav(IconHelper.Etiqueta, "Prod. común", ProductoComun);
            Nav(IconHelper.Celular, "Recargas", AgregarRecarga);
            Nav(IconHelper.Pagina, "Consultar", () => AbrirOverlay(new ConsultarTicketForm(_s)));
            Nav(IconHelper.Regresar, "Devoluciones", () => AbrirOverlay(new DevolucionesForm(_s)));

            CategoriaMenu("caja", "CAJA Y TURNOS");
            Nav(IconHelper.Banco, "Caja", AbrirCaja);
            Nav(IconHelper.Reporte, "Corte de caja", AbrirCorte);
            Nav(IconHelper.Reloj, "Turnos", () => Gated("reportes.ver", "Turnos", () => new TurnosForm(_s)));

            CategoriaMenu("inventario", "INVENTARIO Y COMPRAS");
            Nav(IconHelper.Carpeta, "Productos", () => AbrirOverlay(new ProductosForm(_s)));
            Nav(IconHelper.Regresar, "Traspasos", AbrirTraspasos);
            // Passes a callback that opens the cloud account form owned by whichever window asks
            // for it, plus two flags whose meaning belongs to MisSucursalesForm.
            Nav(IconHelper.Regresar, "Mis sucursales", () => Gated("traspasos.ver", "Mis sucursales", () => new MisSucursalesForm(new TransferWorkspaceAdapter(_s), owner =>
                { using (var f = new AccountCloudForm(_s, null, null)) f.ShowDialog(owner); }, false, true)));
            Nav(IconHelper.Cronometro, "Caducidades", () => AbrirOverlay(new CaducidadesForm(_s)));
            Nav(IconHelper.Carrito, "Compras", () => Gated("compras.administrar", "Compras", () => new ComprasForm(_s)));
            // Only the branch stock search delegate is passed, not the whole services container.
            Nav(IconHelper.Carpeta, "Existencias en sucursales", () => Gated("sucursales.stock.ver", "Consultar existencias",
                () => new StockSucursalesForm(_s.BuscarStockSucursales)));
            Nav(IconHelper.Bolsa, "Proveedores", () => Gated("proveedores.administrar", "Proveedores", () => new ProveedoresForm(_s)));

            CategoriaMenu("farmacia", "CONTROL FARMACÉUTICO");
            Nav(IconHelper.Documento, "Recetas", () => Gated("reportes.ver", "Recetas", () => new RecetasForm(_s)));
            Nav(IconHelper.Escudo, "Controlados", () => Gated("reportes.ver", "Controlados", () => new ControladosForm(_s)));

            CategoriaMenu("administracion", "ADMINISTRACIÓN");
            Nav(IconHelper.Personas, "Clientes", () => AbrirOverlay(new ClientesForm(_s)));
            Nav(IconHelper.Grafica, "Reportes", () => Gated("reportes.ver", "Reportes", () => new ReporteVentasForm(_s)));
            Nav(IconHelper.Documento, "Facturas (CFDI)", () => Gated("reportes.ver", "Ver facturas (CFDI)", () => new CfdiListForm(_s)));
            Nav(IconHelper.Persona, "Usuarios", () => Gated("usuarios.administrar", "Usuarios", () => new UsuariosForm(_s)));
            Nav(IconHelper.Bitacora, "Bitácora", () => Gated("reportes.ver", "Bitácora", () => new BitacoraForm(_s)));

            CategoriaMenu("sistema", "SISTEMA Y RESPALDOS");
            Nav(IconHelper.Engrane, "Configuración", () => Gated("configuracion.editar", "Configuración", () => new ConfiguracionForm(_s)));
            Nav(IconHelper.Guardar, "Respaldos y nube", () => Gated("respaldo.administrar", "Respaldos y nube", () => new RespaldoForm(_s)));
            // This entry opens updates without a permission check, unlike the periodic offer,
            // which requires configuracion.editar.
            Nav(IconHelper.Descargar, "Actualizaciones", () => UpdateCoordinator.Show(this, _s));
            Nav(IconHelper.Candado, "Licencia", () => AbrirOverlay(new ActivacionForm(new LicenseService())));
            CategoriaMenu("ayuda", "AYUDA");
            Nav(IconHelper.Personas, "Centro de soporte", () => AbrirOverlay(new CentroSoporteForm(_s)));
            Nav(IconHelper.Bitacora, "Novedades", () => { using (var f = new WhatsNewForm()) f.ShowDialog(this); });

            _sidebar.Controls.Add(_navFlow);
            _sidebar.Controls.Add(btnCollapse);
            return _sidebar;
            }

        /// <summary>
        /// Adds a non-clickable section header; its Name comes from the id, so 'venta' gives
        /// 'CategoriaMenu_venta' whatever the visible title says.
        /// </summary>
        private void CategoriaMenu(string id, string title)
            {
            var label = new Label
                {
                Name = "CategoriaMenu_" + id,
                Text = title,
                AccessibleName = title,
                Width = 186,
                Height = 34,
                Padding = new Padding(12, 12, 0, 0),
                Margin = new Padding(0, 6, 0, 0),
                ForeColor = Color.FromArgb(154, 174, 169),
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                };
            _navCategories.Add(label);
            _navFlow.Controls.Add(label);
            }

        /// <summary>
        /// Name is the label with spaces removed, so 'Nuevo ticket' becomes 'Menu_Nuevoticket'; the
        /// three leading spaces in Text keep the label clear of the icon.
        /// </summary>
        private void Nav(int icono, string texto, Action accion)
            {
            var btn = new Button
                {
                Name = "Menu_" + texto.Replace(" ", ""),
                AccessibleName = texto,
                Width = 186,
                Text = "   " + texto,
                };
            UiTheme.EstiloBotonSidebar(btn);
            // The icon is drawn white at 18 px from the icon code passed in.
            btn.Image = IconHelper.Mdl2(icono, Color.White, 18);
            btn.ImageAlign = ContentAlignment.MiddleLeft;
            btn.TextAlign = ContentAlignment.MiddleLeft;
            btn.TextImageRelation = TextImageRelation.ImageBeforeText;
            btn.Padding = new Padding(8, 0, 0, 0);
            // The action runs on every click; any permission check lives inside the action itself.
            btn.Click += (a, e) => accion();

            // Con la barra angosta el rótulo se oculta: el cursor revela la etiqueta completa.
            _navHints.SetToolTip(btn, texto);
            _navFlow.Controls.Add(btn);
            // Registered so ToggleSidebar can restyle it later and the update notice can find it
            // by icon.
            _navItems.Add(new NavItem { Boton = btn, Icono = icono, Texto = texto });
            }
        /// <summary>
        /// Holds what a sidebar button needs to be redrawn: the button, its icon code used for
        /// lookup, and the full label, which the button's Text loses while collapsed.
        /// </summary>
        private class NavItem
            {
            public Button Boton;
            public int Icono;
            public string Texto;
            }

        /// <summary>
        /// Switches between 210 px with labels and 64 px icon-only, with buttons narrowed to 56 px
        /// to fit. Expanding rebuilds the text from Texto, so a label changed by the update notice
        /// survives the round trip.
        /// </summary>
        private void ToggleSidebar()
            {
            _colapsado = !_colapsado;
            _sidebar.Width = _colapsado ? 64 : 210;
            foreach (var cat in _navCategories)
                {
                cat.Visible = !_colapsado;
                }
            foreach (var item in _navItems)
                {
                item.Boton.Width = _colapsado ? 56 : 186;
                if (_colapsado)
                    {
                    item.Boton.Text = "";
                    item.Boton.ImageAlign = ContentAlignment.MiddleCenter;
                    item.Boton.Padding = new Padding(0);
                    }
                else
                    {
                    item.Boton.Text = "   " + item.Texto;
                    item.Boton.ImageAlign = ContentAlignment.MiddleLeft;
                    item.Boton.TextAlign = ContentAlignment.MiddleLeft;
                    item.Boton.Padding = new Padding(8, 0, 0, 0);
                    // Expanding also sets the font to 10 pt Segoe UI explicitly.
                    item.Boton.Font = new Font("Segoe UI", 10F);
                    }
                }
            }

        // ============================================================
        // PANEL DERECHO: usuario y avisos, producto actual, tabs de
        // tickets, nuevo ticket y total.
        // ============================================================
        private Control ConstruirPanelDerecho()
            {
            var der = new Panel { Dock = DockStyle.Right, Width = 300, BackColor = UiTheme.Panel, Padding = new Padding(10) };

            var panelInfo = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Color.FromArgb(244, 247, 250) };
            // Reads the current user's name once, while building, so UsuarioActual must be set
            // before this form is created.
            _lblUsuario = new Label { Dock = DockStyle.Fill, Text = "  " + _s.Session.UsuarioActual.Nombre, Font = new Font("Segoe UI", 10F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) };
            // Starts at 'Avisos 0'; ActualizarNotificaciones rewrites the count and colour on each
            // refresh, and a click opens the list.
            _lblNotif = new Label { Dock = DockStyle.Right, Width = 90, Text = "Avisos 0", Font = new Font("Segoe UI", 11F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, ForeColor = UiTheme.Peligro, Cursor = Cursors.Hand };
            _lblNotif.Click += (a, b) => MostrarNotificaciones();
            panelInfo.Controls.Add(_lblUsuario);
            panelInfo.Controls.Add(_lblNotif);

            // FOTO GRANDE
            var panelFoto = new Panel { Dock = DockStyle.Top, Height = 170, BackColor = Color.FromArgb(248, 250, 252), Padding = new Padding(4) };
            _foto = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
            _lblSinFoto = new Label { Dock = DockStyle.Fill, Text = "Sin imagen", ForeColor = UiTheme.TextoSuave, Font = new Font("Segoe UI", 11F), TextAlign = ContentAlignment.MiddleCenter };
            // The picture and the 'Sin imagen' label share the same space; MostrarFoto shows the
            // label only when no image loaded.
            panelFoto.Controls.Add(_foto);
            panelFoto.Controls.Add(_lblSinFoto);

            _lblFotoNombre = new Label { Dock = DockStyle.Top, Height = 30, Font = new Font("Segoe UI", 10F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, ForeColor = UiTheme.Texto };

            // TABS DE TICKETS
            var lblTabs = new Label { Dock = DockStyle.Top, Height = 22, Text = "Tickets en venta", Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = UiTheme.TextoSuave, Padding = new Padding(4, 2, 0, 0) };
            // Fixed height with scrolling, since RefrescarTabs adds two buttons per ticket and
            // many tickets overflow it.
            _panelTabs = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 80, AutoScroll = true, BackColor = UiTheme.Panel };

            // TOTAL grande
            var panelTot = new Panel { Dock = DockStyle.Bottom, Height = 110, BackColor = Color.FromArgb(238, 248, 241) };
            var lblTotalT = new Label { Dock = DockStyle.Top, Height = 26, Text = "TOTAL", Font = new Font("Segoe UI", 11F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, ForeColor = UiTheme.ExitoOscuro };
            _lblTotal = new Label { Dock = DockStyle.Fill, Text = "$0.00", Font = UiTheme.FuenteTotal, TextAlign = ContentAlignment.MiddleCenter, ForeColor = UiTheme.ExitoOscuro };
            panelTot.Controls.Add(_lblTotal);
            panelTot.Controls.Add(lblTotalT);

            // Nuevo ticket: vive junto a los tabs de tickets en el panel derecho.
            var btnNuevo = new Button
                {
                Dock = DockStyle.Bottom,
                Height = 40,
                Text = "➕ Nuevo ticket",
                };
            UiTheme.EstiloBoton(btnNuevo, UiTheme.Primario);
            btnNuevo.Click += (a, b) => NuevoTicket();

            // Top-docked parts are added from the lowest to the highest on screen, because
            // later-added controls are laid out first; panelTot goes after btnNuevo so the total
            // sits at the very bottom with the button above it.
            der.Controls.Add(_panelTabs);
            der.Controls.Add(lblTabs);
            der.Controls.Add(_lblFotoNombre);
            der.Controls.Add(panelFoto);
            der.Controls.Add(panelInfo);
            der.Controls.Add(btnNuevo);
            der.Controls.Add(panelTot);
            der.AutoScroll = true;
            // Minimum scroll height is the sum of all fixed heights plus padding: 40 + 170 + 30 +
            // 22 + 80 + 40 + 110 + 20 = 512 px.
            der.AutoScrollMinSize = new Size(0, panelInfo.Height + panelFoto.Height + _lblFotoNombre.Height + lblTabs.Height + _panelTabs.Height + btnNuevo.Height + panelTot.Height + der.Padding.Vertical);

            // Scrollbars are turned on only while the client area is shorter than that minimum, so
            // a tall window shows none.
            der.SizeChanged += (s, e) => der.AutoScroll = der.ClientSize.Height < der.AutoScrollMinSize.Height;
            return der;
            }

        // ============================================================
        // CENTRO: búsqueda + acciones + tabla
        // ============================================================
        private Control ConstruirCentro()
            {
            var center = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fondo, Padding = new Padding(10) };

            var panelBusq = new Panel { Dock = DockStyle.Top, Height = 88, BackColor = UiTheme.Panel, Padding = new Padding(12, 8, 12, 8) };
            var lblB = new Label { Text = "Producto / Código  (escanea o teclea y Enter):", Dock = DockStyle.Top, Height = 22, ForeColor = UiTheme.TextoSuave };
            _txtBusqueda = new TextBox { Dock = DockStyle.Top, Font = new Font("Segoe UI", 17F), Height = 42 };
            // Enter runs the search; suppressing the key press keeps Enter from reaching the text
            // box itself.
            _txtBusqueda.KeyDown += (a, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; ProcesarBusqueda(); } };
            panelBusq.Controls.Add(_txtBusqueda);
            panelBusq.Controls.Add(lblB);

            // BARRA DE ACCIONES (6 por fila, grandes)
            var barAcciones = new TableLayoutPanel
                {
                Dock = DockStyle.Top,
                Height = 52,
                BackColor = UiTheme.Fondo,
                ColumnCount = 6,
                RowCount = 1,
                Padding = new Padding(0, 6, 0, 6),
                };
            // Six equal percentage columns, one per action button, each about a sixth of the bar's
            // width.
            for (int i = 0; i < 6; i++) barAcciones.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.666666F));

            // The labels name the same keys VentaForm_KeyDown maps, so a click and a key press run
            // the same method; Cancelar corresponds to Escape.
            barAcciones.Controls.Add(Accion("Restar F6", UiTheme.Advertencia, RestarCantidad), 0, 0);
            barAcciones.Controls.Add(Accion("Sumar F7", UiTheme.Exito, SumarCantidad), 1, 0);
            barAcciones.Controls.Add(Accion("Cant. F3", UiTheme.Primario, CambiarCantidad), 2, 0);
            barAcciones.Controls.Add(Accion("Desc. F5", UiTheme.Acento, AplicarDescuento), 3, 0);
            barAcciones.Controls.Add(Accion("Quitar F4", UiTheme.Peligro, QuitarLinea), 4, 0);
            barAcciones.Controls.Add(Accion("Cancelar", Color.FromArgb(108, 117, 125), CancelarTicket), 5, 0);


            // Acciones opcionales sobre la línea seleccionada y la última venta;
            // se muestran según la configuración.
            var optionalActions = new FlowLayoutPanel
                {
                Dock = DockStyle.Top,
                Height = 43,
                Name = "AccionesMayoreoOpcionales"
                };
            var btnElegirLotes = new Button { Text = "Elegir lotes de la línea", Name = "CambiarLotesVenta", Width = 220, Height = 34 };
            UiTheme.EstiloBoton(btnElegirLotes, UiTheme.Primario);
            btnElegirLotes.Click += (a, b) =>
                {
                var line = LineaSeleccionada();
                // Only product-backed lines (ProductoId above 0) can take lots, and manual lines
                // use ProductoId 0. The quantity comes back from the dialog, and Refrescar(-1)
                // rebuilds without reselecting.
                if (line != null && line.ProductoId > 0 && ElegirLotes(line, line.Cantidad)) Refrescar(-1);
                };
            optionalActions.Controls.Add(btnElegirLotes);

            // Nota tipo carta de la última venta (Nota Carta / PDF).
            _notaUltima = new Button { Text = "Nota Carta / PDF · última venta", Name = "NotaUltimaVenta", Width = 270, Height = 34, Enabled = false };
            UiTheme.EstiloBoton(_notaUltima, UiTheme.Acento);
            // Does nothing until a sale has been charged: the button starts disabled and
            // _ultimaVentaId is 0 until Cobrar sets both.
            _notaUltima.Click += (a, b) => { if (_ultimaVentaId > 0) NotaVentaForm.Abrir(_s, _ultimaVentaId, this); };
            optionalActions.Controls.Add(_notaUltima);

            // The whole row hides when both options are off; each button follows its own setting.
            optionalActions.Visible = _s.Config.VentaElegirLotes || _s.Config.VentaNotaCarta;
            btnElegirLotes.Visible = _s.Config.VentaElegirLotes;
            _notaUltima.Visible = _s.Config.VentaNotaCarta;
            // Read again on every activation, so settings changed in another screen apply on
            // return without reopening this form.
            Activated += (a, b) =>
            {
                optionalActions.Visible = _s.Config.VentaElegirLotes || _s.Config.VentaNotaCarta;
                btnElegirLotes.Visible = _s.Config.VentaElegirLotes;
                _notaUltima.Visible = _s.Config.VentaNotaCarta;
            };

            // GRID
            _grid = new DataGridView
                {
                Dock = DockStyle.Fill,
                BackColor = UiTheme.Panel,
                };
            UiTheme.EstiloGrid(_grid);
            // Grid-level editing stays on, but every text column is created read-only, leaving the
            // Mayoreo checkbox as the only editable cell.
            _grid.ReadOnly = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            // Column order must match the value order in Refrescar's Rows.Add: code, product,
            // quantity, price, amount, Mayoreo, discount.
            _grid.Columns.Add(Col("Codigo", "Código", 90, false, true));
            _grid.Columns.Add(Col("Producto", "Producto", 300, true, true));
            _grid.Columns["Producto"].MinimumWidth = 160;
            // The last argument right-aligns the numeric columns.
            _grid.Columns.Add(Col("Cantidad", "Cant.", 70, false, true, true));
            _grid.Columns.Add(Col("Precio", "Precio", 100, false, true, true));
            _grid.Columns.Add(Col("Importe", "Importe", 110, false, true, true));

            var chk = new DataGridViewCheckBoxColumn
                {
                Name = "Mayoreo",
                HeaderText = "Mayoreo",
                Width = 90,
                ReadOnly = false,
                };
            chk.ToolTipText = "Clic en el título 'Mayoreo' para aplicar/quitar el precio de mayoreo a TODA la venta.";
            // The checkbox column sits between amount and discount, matching the sixth value
            // Refrescar passes per row.
            _grid.Columns.Add(chk);

            // Clicar el título de la columna Mayoreo cambia en bloque todos los
            // productos del ticket que tienen precio de mayoreo. El check sigue
            // disponible por línea.
            _grid.ColumnHeaderMouseClick += (a, e) =>
                {
                // Any header click reaches this handler; only the Mayoreo header acts.
                if (_grid.Columns[e.ColumnIndex].Name == "Mayoreo") MayoreoTodaLaVenta();
                };

            _grid.Columns.Add(Col("Descuento", "Desc.", 90, false, true, true));

            // Keeps the photo panel in step with the current row.
            _grid.SelectionChanged += (a, b) => ActualizarPanelProducto();
            _grid.CurrentCellDirtyStateChanged += (a, b) =>
                {
                // A checkbox edit would otherwise commit only when the cell loses focus;
                // committing on the dirty event makes CellValueChanged fire right on the click.
                if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell)
                    _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                };

            // Refrescar detaches this handler while it rebuilds the rows and attaches it again
            // afterwards.
            _grid.CellValueChanged += Grid_CellValueChanged;

            // The grid is added first so it fills what the top rows leave; the top rows go in from
            // the lowest to the highest on screen.
            center.Controls.Add(_grid);
            center.Controls.Add(optionalActions);
            center.Controls.Add(barAcciones);
            center.Controls.Add(panelBusq);
            return center;
            }

        /// <summary>
        /// Builds one action-bar button that fills its table cell; the tooltip repeats the label.
        /// </summary>
        private Button Accion(string texto, Color color, Action accion)
            {
            var b = new Button { Text = texto, Dock = DockStyle.Fill, Margin = new Padding(4, 0, 4, 0) };
            UiTheme.EstiloBoton(b, color);
            b.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            b.Click += (a, e) => accion();
            _navHints.SetToolTip(b, texto);
            return b;
            }

        /// <summary>
        /// fill makes the column take the leftover width (used for Producto, with a 160 px floor);
        /// right aligns numbers to the right.
        /// </summary>
        private DataGridViewTextBoxColumn Col(string name, string header, int width, bool fill, bool readOnly, bool right = false)
            {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width, ReadOnly = readOnly };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
            }

        // Abre una pantalla encima de la venta y al cerrarla devuelve el foco al escáner.
        private void AbrirOverlay(Form f)
            { using (f) { UiTheme.AjustarAlMonitor(f); f.ShowDialog(this); } PostOverlay(); }

        /// <summary>
        /// Checks the permission directly on the session and only shows a notice, unlike Gated,
        /// which goes through PermisoHelper.Asegurar.
        /// </summary>
        private void AbrirTraspasos()
            {
            // Requiere permiso para consultar traspasos entre sucursales.
            if (!_s.Session.TienePermiso("traspasos.ver"))
                {
                System.Windows.Forms.MessageBox.Show(this, "Inicia sesión con un usuario autorizado para consultar traspasos entre sucursales.",
                    "Traspasos", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
                }

            // The callback lets the transfers screen ask for a verified cloud account: it opens
            // the backup form owned by the requesting window and returns VerifiedAccount on OK, or
            // null when cancelled.
            using (var f = new TraspasosForm(
                new TransferWorkspaceAdapter(_s),
                owner =>
                    {
                    using (var backup = new CloudBackupForm(_s, null, null, true, true, null))
                        return backup.ShowDialog(owner) == DialogResult.OK
                            ? backup.VerifiedAccount
                            : null;
                    },
                true))
                f.ShowDialog(this);
            PostOverlay();
            }

        /// <summary>
        /// crear runs only after PermisoHelper.Asegurar returns true, so a denied user never gets
        /// the form built; it is fitted to the monitor, shown modally and disposed when it closes.
        /// </summary>
        private void Gated(string permiso, string accion, Func<Form> crear)
            {
            if (!PermisoHelper.Asegurar(_s, this, permiso, accion)) return;
            using (var f = crear()) { UiTheme.AjustarAlMonitor(f); f.ShowDialog(this); }
            PostOverlay();
            }

        /// <summary>
        /// After any screen opened over the sale closes, the badge and status line are rebuilt and
        /// focus returns to the scanner box.
        /// </summary>
        private void PostOverlay()
            {
            ActualizarNotificaciones();
            ActualizarStatus();
            _txtBusqueda.Focus();
            }

        /// <summary>
        /// With no open cash box this entry opens the box-opening dialog instead of cash movements.
        /// </summary>
        private void AbrirCaja()
            {
            if (_s.Session.CajaActual == null) { AbrirAperturaCaja(); return; }
            AbrirOverlay(new MovimientoCajaForm(_s));
            }

        /// <summary>
        /// On OK the session's box is reloaded from storage for the current user rather than taken
        /// from the dialog, and true lets Cobrar continue; cancelling leaves the session unchanged
        /// and returns false.
        /// </summary>
        private bool AbrirAperturaCaja()
            {
            using (var f = new AperturaCajaForm(_s))
                if (f.ShowDialog(this) == DialogResult.OK)
                    { _s.Session.CajaActual = _s.Caja.ObtenerAbiertaDeUsuario(_s.Session.UsuarioActual.Id); ActualizarStatus(); return true; }
            return false;
            }

        /// <summary>
        /// Needs an open box first and then the caja.corte permission; the first check only shows a
        /// message.
        /// </summary>
        private void AbrirCorte()
            {
            if (_s.Session.CajaActual == null) { MessageBox.Show("No hay caja abierta.", "ZenviRel"); return; }
            if (!PermisoHelper.Asegurar(_s, this, "caja.corte", "Corte de caja")) return;

            using (var f = new CorteCajaForm(_s))
                f.ShowDialog(this);

            // Reloaded whatever the dialog result, so the status line shows whichever box, if any,
            // is still open for the user after the cut.
            _s.Session.CajaActual = _s.Caja.ObtenerAbiertaDeUsuario(_s.Session.UsuarioActual.Id);
            ActualizarStatus();
            }

        // ============================================================
        // MULTI TICKET
        // ============================================================
        private void NuevoTicket()
            {
            _tickets.Add(new TicketEnVenta { Numero = ++_contador });
            _activo = _tickets.Count - 1;
            RefrescarTabs();
            Refrescar();
            _txtBusqueda.Focus();
            }

        private void CambiarTicket(int index)
            {
            // Out-of-range positions are ignored.
            if (index < 0 || index >= _tickets.Count) return;
            _activo = index;
            RefrescarTabs();
            Refrescar();
            _txtBusqueda.Focus();
            }

        /// <summary>
        /// Asks for confirmation only when the ticket has lines. The last remaining ticket is reset
        /// in place (lines, discounts and pending link) so one ticket always exists; otherwise it
        /// is removed and _activo is shifted.
        /// </summary>
        private void CerrarTicket(int index)
            {
            if (index < 0 || index >= _tickets.Count) return;
            if (_tickets[index].Lineas.Count > 0)
                {
                if (MessageBox.Show($"¿Cerrar el ticket #{_tickets[index].Numero} y descartar sus productos?", "ZenviRel",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                }
            if (_tickets.Count == 1)
                {
                _tickets[index].Lineas.Clear();
                _tickets[index].LimpiarDescuentos();
                _tickets[index].PendienteId = null;
                }
            else
                {
                _tickets.RemoveAt(index);
                // With three tickets: active 2 and closing 0 gives active 1, since everything
                // after shifts down; active 2 and closing 2 leaves two tickets, so active falls
                // back to 1.
                if (_activo > index) _activo--;
                else if (_activo >= _tickets.Count) _activo = _tickets.Count - 1;
                }
            RefrescarTabs();
            Refrescar();
            }

        /// <summary>
        /// Rebuilds every tab from scratch, the active one in green, each followed by its own close
        /// button.
        /// </summary>
        private void RefrescarTabs()
            {
            _panelTabs.Controls.Clear();
            for (int i = 0; i < _tickets.Count; i++)
                {
                // Copies the loop index so each click handler keeps its own ticket position
                // instead of the loop's final value.
                int idx = i;
                bool activo = i == _activo;
                var tab = new Button
                    {
                    Text = "#" + _tickets[i].Numero,
                    Width = 70,
                    Height = 34,
                    Margin = new Padding(3),
                    FlatStyle = FlatStyle.Flat,
                    Cursor = Cursors.Hand,
                    BackColor = activo ? UiTheme.Exito : Color.FromArgb(230, 233, 237),
                    ForeColor = activo ? Color.White : UiTheme.Texto,
                    Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                    };
                tab.FlatAppearance.BorderSize = 0;
                tab.Click += (a, e) => CambiarTicket(idx);

                var x = new Button
                    {
                    Text = "✕",
                    Width = 26,
                    Height = 34,
                    Margin = new Padding(0, 3, 3, 3),
                    FlatStyle = FlatStyle.Flat,
                    Cursor = Cursors.Hand,
                    BackColor = Color.FromArgb(230, 233, 237),
                    ForeColor = UiTheme.Peligro,
                    };
                x.FlatAppearance.BorderSize = 0;
                x.Click += (a, e) => CerrarTicket(idx);

                _panelTabs.Controls.Add(tab);
                _panelTabs.Controls.Add(x);
                }
            }

        // ============================================================
        // STATUS
        // ============================================================
        private void ActualizarNotificaciones()
            {
            try
                {
                var lista = _s.Notificaciones.Generar();
                int n = lista.Count;
                _lblNotif.Text = "Avisos " + n;
                if (n == 0) { _lblNotif.ForeColor = UiTheme.TextoSuave; return; }
                // The colour follows only the first notification's severity: Danger uses Peligro,
                // Warning uses Advertencia, anything else uses Primario.
                var sev = lista[0].Severidad;
                _lblNotif.ForeColor = sev == SeveridadNotif.Danger ? UiTheme.Peligro
                    : sev == SeveridadNotif.Warning ? UiTheme.Advertencia : UiTheme.Primario;
                }
            catch { /* el aviso no debe tumbar la venta; se reintenta en el siguiente refresco */ }
            }

        // El modal solo entrega la elección; la acción se abre desde este formulario.
        private void MostrarNotificaciones()
            {
            var items = _s.Notificaciones.Generar();
            string? action = null;
            using (var f = new NotificacionesForm(items))
                if (f.ShowDialog(this) == DialogResult.OK) action = f.AccionSeleccionada;
            if (action != null) EjecutarAccionNotif(action);
            // Regenerated after the chosen action so the badge reflects what the action changed.
            ActualizarNotificaciones();
            }

        /// <summary>
        /// Unknown action names fall through and do nothing; 'respaldo' and 'nube' open the same
        /// backup screen but check different permissions.
        /// </summary>
        private void EjecutarAccionNotif(string accion)
            {
            switch (accion)
                {
                case "productos": AbrirOverlay(new ProductosForm(_s)); break;
                case "caducidades": AbrirOverlay(new CaducidadesForm(_s)); break;
                case "cartera": AbrirOverlay(new CarteraForm(_s)); break;
                case "corte": AbrirCorte(); break;
                case "respaldo": Gated("respaldo.administrar", "Respaldo", () => new RespaldoForm(_s)); break;
                case "nube": Gated("configuracion.editar", "Respaldos locales y nube", () => new RespaldoForm(_s)); break;
                }
            }

        // ============================================================
        // ATAJOS
        // ============================================================
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
            {
            // Keys with no Ctrl, Alt or Shift go to the shortcut switch before any child control
            // sees them, so the shortcuts work while the scanner box or grid has focus. Keys left
            // unhandled, such as F9 to F11 or letters, continue through normal processing.
            if ((keyData & Keys.Modifiers) == 0)
                {
                var e = new KeyEventArgs(keyData);
                VentaForm_KeyDown(this, e);
                if (e.Handled) return true;
                }
            return base.ProcessCmdKey(ref msg, keyData);
            }

        private void VentaForm_KeyDown(object sender, KeyEventArgs e)
            {
            switch (e.KeyCode)
                {
                // Each mapped key is marked handled so ProcessCmdKey returns true and the key goes
                // no further.
                case Keys.F12: Cobrar(); e.Handled = true; e.SuppressKeyPress = true; break;
                case Keys.F3: CambiarCantidad(); e.Handled = true; e.SuppressKeyPress = true; break;
                case Keys.F4: QuitarLinea(); e.Handled = true; e.SuppressKeyPress = true; break;
                case Keys.F5: AplicarDescuento(); e.Handled = true; e.SuppressKeyPress = true; break;
                case Keys.F6: RestarCantidad(); e.Handled = true; e.SuppressKeyPress = true; break;
                case Keys.F7: SumarCantidad(); e.Handled = true; e.SuppressKeyPress = true; break;
                case Keys.F8: AgregarServicio(); e.Handled = true; e.SuppressKeyPress = true; break;
                // Escape empties the active ticket after confirmation; it does not close the form.
                case Keys.Escape: CancelarTicket(); e.Handled = true; e.SuppressKeyPress = true; break;
                // F9/F10/F11 se mantienen libres intencionalmente
                case Keys.F9:
                case Keys.F10:
                case Keys.F11:
                    break;
                }
            }

        // Entrada de teclado/báscula: una etiqueta de báscula trae su propia cantidad;
        // si no hay coincidencia se abre la búsqueda normal.
        private void ProcesarBusqueda()
            {
            string texto = _txtBusqueda.Text.Trim();
            // Blank input does nothing.
            if (texto.Length == 0) return;
            // Cleared before any dialog, so the next scan starts on an empty box even if the
            // search is cancelled.
            _txtBusqueda.Clear();
            var read = _s.Productos.InterpretarEscaneo(texto);
            var p = read.Producto;

            if (p == null)
                {
                using (var dlg = new BuscarProductoForm(_s, texto))
                    if (dlg.ShowDialog(this) == DialogResult.OK && dlg.Seleccionado != null) p = dlg.Seleccionado;
                }
            // The scale quantity is used only when the scan itself matched a product and was a
            // scale label; a product picked in the search dialog gets the default of one unit.
            if (p != null) AgregarProducto(p, read.Producto != null && read.EsBalanza ? read.Cantidad : (decimal?)null);
            _txtBusqueda.Focus();
            }

        /// <summary>
        /// Adds one scanned unit or a fixed scale quantity. Repeated plain scans merge into the
        /// product's lot-free line; with lot choice enabled and lots on record, each scan becomes
        /// its own line instead.
        /// </summary>
        private void AgregarProducto(Producto p, decimal? cantidadFija = null)
            {
            decimal cantidadAplicar = 1m;
            if (cantidadFija.HasValue)
                {
                // Una cantidad fija no positiva no añade línea.
                if (cantidadFija.Value <= 0) return;
                cantidadAplicar = cantidadFija.Value;
                }
            // Marks scale input, which decides how much a merge adds.
            bool exacta = cantidadFija.HasValue;

            // Con lotes activados y lotes registrados, cada escaneo abre la selección
            // de lotes en una línea propia.
            if (_s.Config.VentaElegirLotes && _s.Lotes.ListarPorProducto(p.Id, false).Count > 0)
                {
                var lineaLote = new VentaLinea
                    {
                    ProductoId = p.Id,
                    CodigoBarras = p.CodigoBarras,
                    Nombre = p.Nombre,
                    Unidad = p.Unidad,
                    PrecioNormal = p.PrecioVenta,
                    PrecioUnitario = p.PrecioVenta,
                    PrecioMayoreo = p.PrecioMayoreo,
                    ImagenPath = p.ImagenPath,
                    Cantidad = cantidadAplicar,
                    ExistenciaDisponible = p.Existencia,
                    IvaTasa = p.IvaTasa,
                    RequiereReceta = p.RequiereReceta,
                    };
                // If the lot dialog is cancelled the new line is discarded and the ticket is
                // unchanged.
                if (ElegirLotes(lineaLote, cantidadAplicar)) { Carrito.Add(lineaLote); Refrescar(Carrito.Count - 1); }
                return;
                }

            // Buscar línea existente del mismo producto (sin lotes elegidos)
            var existe = Carrito.Find(x => x.ProductoId == p.Id && x.LotesSeleccionados == null);
            if (existe != null)
                {
                // Two plain scans of the same item give 2; a 0.750 scale label on a 1.2 line gives
                // 1.95.
                existe.Cantidad += exacta ? cantidadAplicar : 1m;
                }
            else
                {
                Carrito.Add(new VentaLinea
                    {
                    ProductoId = p.Id,
                    CodigoBarras = p.CodigoBarras,
                    Nombre = p.Nombre,
                    Unidad = p.Unidad,
                    PrecioNormal = p.PrecioVenta,
                    PrecioUnitario = p.PrecioVenta,
                    PrecioMayoreo = p.PrecioMayoreo,
                    ImagenPath = p.ImagenPath,
                    Cantidad = cantidadAplicar,
                    Descuento = 0m,
                    ExistenciaDisponible = p.Existencia,
                    IvaTasa = p.IvaTasa,
                    RequiereReceta = p.RequiereReceta,
                    });
                }
            // Selects the last row after redrawing.
            Refrescar(Carrito.Count - 1);
            }

        /// <summary>
        /// Free-form line with ProductoId 0, used for services, common products and top-ups; the
        /// lot button ignores such lines.
        /// </summary>
        public void AgregarLineaManual(string descripcion, decimal precio, decimal cantidad)
            {
            Carrito.Add(new VentaLinea
                {
                ProductoId = 0,
                Nombre = descripcion,
                Unidad = "pieza",
                PrecioNormal = precio,
                PrecioUnitario = precio,
                Cantidad = cantidad,
                ExistenciaDisponible = 999999,
                });
            Refrescar(Carrito.Count - 1);
            }

        private void AgregarServicio()
            {
            // Catálogo rápido → línea manual sin producto; no toca existencias.
            try
                {
                using (var dlg = new CatalogoServiciosForm(_s.CatalogoServicios, false))
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                        AgregarLineaManual(dlg.Seleccionado!.Nombre, dlg.Seleccionado.Precio, 1m);
                }
            catch (Exception ex)
                {
                // Any failure while listing or choosing a service is shown as a warning, and the
                // ticket stays as it was.
                MessageBox.Show(this, ex.Message, "Servicios", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            _txtBusqueda.Focus();
            }

        private void ProductoComun()
            {
            using (var f = new ProductoComunForm())
                if (f.ShowDialog(this) == DialogResult.OK)
                    AgregarLineaManual(f.Descripcion, f.Precio, f.Cantidad);
            _txtBusqueda.Focus();
            }

        private void AgregarRecarga()
            {
            using (var f = new RecargaForm())
                if (f.ShowDialog(this) == DialogResult.OK)
                    AgregarLineaManual(f.Descripcion, f.Monto, 1m);
            _txtBusqueda.Focus();
            }

        private VentaLinea? LineaSeleccionada()
            {
            if (_grid.CurrentRow == null) return null;
            // Each grid row keeps its cart line in Tag, so sorting the grid keeps the match.
            return _grid.CurrentRow.Tag as VentaLinea;
            }

        // Reparte la línea entre lotes: los apartados por los DEMÁS renglones del
        // ticket se restan antes de ofrecer. Devuelve false si el cajero cancela,
        // así que quien llama deja intacta la línea o la descarta.
        private bool ElegirLotes(VentaLinea line, decimal cantidad)
            {
            var producto = _s.Productos.ObtenerPorId(line.ProductoId);
            if (producto == null) return false;
            var lotesDelProducto = _s.Lotes.ListarPorProducto(producto.Id, false);
            // Stock not assigned to any lot: total stock minus positive lot quantities, floored at
            // zero. For example, 50 in stock with lots of 20 and 15 leaves 15 lot-free.
            decimal disponible = Math.Max(0m, producto.Existencia - lotesDelProducto.Where(l => l.Cantidad > 0).Sum(l => l.Cantidad));
            foreach (var otra in Carrito.Where(x => !ReferenceEquals(x, line) && x.ProductoId == producto.Id && x.LotesSeleccionados != null))
                foreach (var elegido in otra.LotesSeleccionados!)
                    {
                    // Picks with LoteId 0 draw from that lot-free amount; other picks shrink the
                    // matching lot in the fetched list, floored at zero. Another line holding 5
                    // from the 20 lot leaves 15 offered there.
                    if (elegido.LoteId == 0) disponible = Math.Max(0m, disponible - elegido.Cantidad);
                    else
                        {
                        var lote = lotesDelProducto.FirstOrDefault(l => l.Id == elegido.LoteId);
                        if (lote != null) lote.Cantidad = Math.Max(0m, lote.Cantidad - elegido.Cantidad);
                        }
                    }

            // The dialog starts from the line's current picks. On OK both the picks and the
            // quantity are taken from it, so the final amount can differ from the one requested.
            using (var dlg = new SeleccionLotesVentaForm(producto, lotesDelProducto, disponible, cantidad, line.LotesSeleccionados))
                {
                if (dlg.ShowDialog(this) != DialogResult.OK) return false;
                line.LotesSeleccionados = dlg.Seleccion;
                line.Cantidad = dlg.Cantidad;
                return true;
                }
            }

        private void SumarCantidad()
            {
            var l = LineaSeleccionada(); if (l == null) return;
            // A lot line reopens the lot dialog for one more unit; if that is cancelled the line
            // keeps its old quantity and picks.
            if (l.LotesSeleccionados != null) { if (!ElegirLotes(l, l.Cantidad + 1)) return; }
            else l.Cantidad += 1;
            Refrescar(Carrito.IndexOf(l));
            }

        private void RestarCantidad()
            {
            var l = LineaSeleccionada(); if (l == null) return;
            // At one unit or less (0.5 kg, for example) decreasing removes the line instead of
            // reaching zero or below.
            if (l.Cantidad <= 1) { QuitarLinea(); return; }
            if (l.LotesSeleccionados != null) { if (!ElegirLotes(l, l.Cantidad - 1)) return; }
            else l.Cantidad -= 1;
            Refrescar(Carrito.IndexOf(l));
            }

        private void CambiarCantidad()
            {
            var l = LineaSeleccionada(); if (l == null) return;
            var cant = PromptForm.Numero(this, "Cambiar cantidad", "Nueva cantidad para " + l.Nombre + ":", l.Cantidad);
            // Null means the prompt was cancelled; zero or a negative value removes the line.
            if (cant == null) return;
            if (cant.Value <= 0) { QuitarLinea(); return; }
            if (l.LotesSeleccionados != null) { if (!ElegirLotes(l, cant.Value)) return; }
            else l.Cantidad = cant.Value;
            Refrescar(Carrito.IndexOf(l));
            }

        private void QuitarLinea()
            {
            var l = LineaSeleccionada(); if (l == null) return;
            Carrito.Remove(l);
            Refrescar();
            }

        private void AplicarDescuento()
            {
            // Checks for an empty ticket first and only then for the discount permission.
            if (Carrito.Count == 0) return;
            if (!PermisoHelper.Asegurar(_s, this, "venta.descuento", "Aplicar descuento")) return;
            var l = LineaSeleccionada();
            // The dialog is told whether a line is selected, and its name, so it can offer a
            // per-line discount.
            using (var dlg = new DescuentoForm(l != null, l != null ? l.Nombre : null))
                {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                if (dlg.AToda)
                    {
                    TicketActivo.DescuentoGeneralPorcentaje = dlg.EsPorcentaje ? dlg.Valor : (decimal?)null;
                    // A percentage clears the fixed amount; a fixed amount is rounded to cents and
                    // clears the percentage, so 12.345 is stored as 12.34.
                    TicketActivo.DescuentoGeneral = dlg.EsPorcentaje ? 0m : Math.Round(dlg.Valor, 2);
                    }
                else if (l != null)
                    {
                    l.DescuentoPorcentaje = dlg.EsPorcentaje ? dlg.Valor : (decimal?)null;
                    l.Descuento = dlg.EsPorcentaje ? 0m : Math.Round(dlg.Valor, 2);
                    }
                }
            // No line is selected after a whole-ticket discount on an empty selection, so -1
            // skips reselecting.
            Refrescar(l != null ? Carrito.IndexOf(l) : -1);
            }

        private void CancelarTicket()
            {
            // An empty ticket is left alone without asking.
            if (Carrito.Count == 0) return;
            if (MessageBox.Show("¿Vaciar el ticket actual?", "ZenviRel", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                Carrito.Clear();
                TicketActivo.LimpiarDescuentos();
                Refrescar();
                _txtBusqueda.Focus();
                }
            }

        private void MayoreoTodaLaVenta()
            {
            int conMayoreo = 0, conPrecioMayoreo = 0;
            foreach (var li in Carrito)
                if (li.TieneMayoreo) { conPrecioMayoreo++; if (li.Mayoreo) conMayoreo++; }

            if (conPrecioMayoreo == 0)
                {
                MessageBox.Show("Ningún producto del ticket tiene precio de mayoreo.", "ZenviRel",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
                }

            // Si no todos están en mayoreo, aplicar a todos; si ya lo estaban todos,
            // regresar a menudeo. Los que no tienen precio de mayoreo se omiten.
            bool activar = conMayoreo < conPrecioMayoreo;
            foreach (var li in Carrito)
                if (li.TieneMayoreo) li.AplicarMayoreo(activar);
            Refrescar();
            }

        private void Grid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
            {
            // Ignores header events and rows without a cart line.
            if (e.RowIndex < 0 || e.RowIndex >= Carrito.Count) return;
            string col = _grid.Columns[e.ColumnIndex].Name;
            if (col != "Mayoreo") return;

            // A null cell counts as unchecked.
            bool v = Convert.ToBoolean(_grid.Rows[e.RowIndex].Cells["Mayoreo"].Value ?? false);
            var line = (VentaLinea)_grid.Rows[e.RowIndex].Tag;
            // Checking a line with no wholesale price only warns; the refresh redraws the row from
            // the line, so the checkbox shows the line's own Mayoreo value again.
            if (v && !line.TieneMayoreo)
                {
                MessageBox.Show("Este producto no tiene precio de mayoreo.", "ZenviRel");
                Refrescar(Carrito.IndexOf(line));
                return;
                }

            line.AplicarMayoreo(v);
            Refrescar(Carrito.IndexOf(line));
            }

        // ============================================================
        // RENDER
        // ============================================================
        private TotalesVenta CalcularTicketActual()
            {
            // Recalcular descuentos, actualizar promociones y volver a recalcular
            // los descuentos antes de obtener los totales.
            TicketActivo.RecalcularDescuentos();
            _s.Ventas.ActualizarPromociones(Carrito);
            TicketActivo.RecalcularDescuentos();
            // Called on every refresh and again right before charging and suspending, so
            // promotions are current whenever money is involved.
            return _s.Ventas.CalcularTotales(Carrito, TicketActivo.DescuentoGeneral);
            }

        private void Refrescar(int seleccion = -1)
            {
            var t = CalcularTicketActual();

            // Detached so rebuilding the rows cannot re-enter Grid_CellValueChanged, which itself
            // calls Refrescar.
            _grid.CellValueChanged -= Grid_CellValueChanged;
            _grid.Rows.Clear();
            foreach (var li in Carrito)
                {
                // A line with two promotion pairs shows as 'Name  ·  2x1 aplicado (2)'.
                string nombre = li.ParesPromocion > 0
                    ? li.Nombre + "  ·  2x1 aplicado (" + li.ParesPromocion + ")"
                    : li.Nombre;
                int i = _grid.Rows.Add(
                    li.CodigoBarras,
                    nombre,
                    FormatCant(li.Cantidad),
                    UiTheme.Money(li.PrecioUnitario),
                    UiTheme.Money(li.Importe),
                    li.Mayoreo,
                    (li.Descuento + li.DescuentoPromocion) > 0 ? UiTheme.Money(li.Descuento + li.DescuentoPromocion) : ""
                    );
                // Wholesale price shows green and takes precedence over promotion amber.
                if (li.Mayoreo) _grid.Rows[i].Cells["Precio"].Style.ForeColor = UiTheme.Exito;
                else if (li.EsPromocion) _grid.Rows[i].Cells["Precio"].Style.ForeColor = UiTheme.Advertencia;
                // The Tag links the row back to its cart line for LineaSeleccionada and the
                // checkbox handler.
                _grid.Rows[i].Tag = li;
                }
            _grid.CellValueChanged += Grid_CellValueChanged;

            _lblTotal.Text = UiTheme.Money(t.Total);
            // -1 or any index past the rows skips selection.
            if (seleccion >= 0 && seleccion < _grid.Rows.Count)
                {
                _grid.ClearSelection();
                _grid.Rows[seleccion].Selected = true;
                _grid.CurrentCell = _grid.Rows[seleccion].Cells["Producto"];
                }

            ActualizarPanelProducto();
            ActualizarStatus();
            ActualizarNotificaciones();
            }

        private void ActualizarStatus()
            {
            decimal cantidadProductos = 0m;
            // Sums raw quantities across units, so 2 pieces and 0.5 kg show as 2.5.
            foreach (var li in Carrito) cantidadProductos += li.Cantidad;

            string caja = _s.Session.CajaActual != null ? "Caja ABIERTA" : "Caja CERRADA";
            string desc = TicketActivo.DescuentoGeneral > 0
                ? $"   ·   Desc. venta: {UiTheme.Money(TicketActivo.DescuentoGeneral)}"
                : "";

            // Ahorro por promociones: en precio especial cuenta la diferencia contra
            // el precio normal; en las demás, el descuento de la promoción.
            decimal ahorroPromo = 0m;
            // A special price of 25 against a normal 30 on 2 units adds 10 to the savings; other
            // promotion types add their DescuentoPromocion.
            foreach (var li in Carrito)
                ahorroPromo += li.PromocionTipo == "precio_especial"
                    ? Math.Max(0m, (li.PrecioNormal - li.PrecioUnitario) * li.Cantidad)
                    : li.DescuentoPromocion;
            string ahorro = ahorroPromo > 0
                ? $"   ·   Usted ahorró: {UiTheme.Money(ahorroPromo)}"
                : "";

            _lblStatusIzq.Text = $"Ticket #{TicketActivo.Numero}   ·   Cant. Productos: {FormatCant(cantidadProductos)}   ·   {caja}{desc}{ahorro}";
            }

        private void ActualizarPanelProducto()
            {
            var l = LineaSeleccionada();
            if (l == null) { _lblFotoNombre.Text = ""; MostrarFoto(null); return; }
            _lblFotoNombre.Text = $"{l.Nombre}   {UiTheme.Money(l.PrecioUnitario)}";
            MostrarFoto(l.ImagenPath);
            }

        // La imagen se copia a memoria para no bloquear el archivo, y la anterior se libera.
        private void MostrarFoto(string? path)
            {
            // The new image is set before the old one is disposed, so the box never holds a
            // disposed image.
            var anterior = _foto.Image;
            _foto.Image = CargarImagenSegura(path);
            _lblSinFoto.Visible = _foto.Image == null;
            anterior?.Dispose();
            }

        private static Image? CargarImagenSegura(string? path)
            {
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return null;
            try
                {
                // The file is read into memory and the result is copied into a new Bitmap, so
                // neither the file nor the stream has to stay open after this returns.
                using (var ms = new System.IO.MemoryStream(System.IO.File.ReadAllBytes(path)))
                using (var img = Image.FromStream(ms))
                    return new Bitmap(img);
                }
            catch { return null; }
            }

        private static string FormatCant(decimal c)
            {
            // Whole numbers show without decimals and others with up to three: 3.000 gives '3',
            // 1.25 gives '1.25', 0.3333 gives '0.333'.
            return c == Math.Truncate(c) ? ((long)c).ToString() : c.ToString("0.###");
            }

        // ============================================================
        // COBRO (usa el ticket activo)
        // ============================================================
        private void Cobrar()
            {
            if (Carrito.Count == 0)
                {
                MessageBox.Show("El ticket está vacío.", "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
                }
            // Without an open box the sale cannot go on; the cashier may open one here, and
            // declining or cancelling stops the charge.
            if (_s.Session.CajaActual == null)
                {
                if (MessageBox.Show("No hay caja abierta. ¿Abrir caja ahora?", "ZenviRel", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                if (!AbrirAperturaCaja()) return;
                }

            // Si el ticket lleva productos que requieren receta, se captura antes de cobrar.
            Receta? receta = null;
            bool requiereReceta;
            try
                {
                // A failure while checking for prescription products stops the charge with a
                // warning.
                requiereReceta = _s.Ventas.RequiereReceta(Carrito);
                }
            catch (Exception ex)
                {
                MessageBox.Show(this, ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
                }
            if (requiereReceta)
                {
                using (var rf = new RecetaForm())
                    {
                    // Cancelling the prescription dialog stops the charge.
                    if (rf.ShowDialog(this) != DialogResult.OK) return;
                    receta = rf.Receta;
                    }
                }

            // Recomputed right before payment so the dialog charges the current total with fresh
            // promotions.
            var totales = CalcularTicketActual();
            int clienteElegido = 0;
            decimal puntosAplicados = 0m;
            // _s.Puntos may be null; programaPuntos guards each use of it below.
            bool programaPuntos = _s.Puntos != null && _s.Puntos.Activo;
            List<PagoInput> pagos;
            decimal efectivoRecibidoFinal;
            // The points callbacks are passed only when the program is active. calcularTotalConPuntos
            // treats the points' value as an extra general discount. maxValorPuntos is the subtotal
            // minus the discount, floored at zero.
            using (var dlg = new CobroForm(totales.Total, _s.Clientes.Listar(true),
                puntosActivos: programaPuntos,
                consultarSaldoPuntos: programaPuntos ? new Func<int, decimal>(_s.Puntos!.Saldo) : null,
                calcularValorPuntos: programaPuntos ? new Func<decimal, decimal>(_s.Puntos!.ValorEnPesos) : null,
                calcularTotalConPuntos: programaPuntos
                    ? new Func<decimal, decimal>(p => _s.Ventas.CalcularTotales(Carrito, TicketActivo.DescuentoGeneral + p).Total)
                    : null,
                maxValorPuntos: Math.Max(0m, totales.Subtotal - totales.Descuento)))
                {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                pagos = dlg.Pagos;
                efectivoRecibidoFinal = dlg.EfectivoRecibido;
                clienteElegido = dlg.ClienteId;
                puntosAplicados = dlg.PuntosACanjear;
                }

            try
                {
                decimal cambio;
                // Registration gets the same lines, payments and general discount the dialog was
                // based on; the out parameter returns the change.
                var venta = _s.Ventas.RegistrarVenta(Carrito, pagos, TicketActivo.DescuentoGeneral,
                    _s.Session.UsuarioActual.Id, _s.Session.CajaActual.Id, out cambio,
                    clienteId: clienteElegido > 0 ? clienteElegido : (int?)null,
                    puntosACanjear: puntosAplicados,
                    receta: receta);
                // Limpia el ticket que acaba de cobrarse; los demás tickets
                // quedan intactos.
                CerrarTicketSilencioso(_activo);

                // If RegistrarVenta throws, the ticket has not been cleared and can be charged
                // again; a failure in the steps after it is shown the same way, but the sale is
                // already recorded.
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "venta", "ventas", venta.Id.ToString(),
                    $"Folio {venta.Folio} total {UiTheme.Money(venta.Total)}");

                _ultimaVentaId = venta.Id;
                _notaUltima.Enabled = true;

                // The printable ticket carries the cash received and the change computed at
                // registration.
                var ticket = _s.Ventas.ConstruirTicket(venta, _s.Session.UsuarioActual.Nombre, efectivoRecibidoFinal, cambio);
                ImprimirOPrevia(ticket, cambio);
                _txtBusqueda.Focus();
                }
            catch (Exception ex)
                {
                MessageBox.Show(ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

        /// <summary>
        /// Clears without confirmation and keeps the tab in place, ready for the next sale.
        /// </summary>
        private void CerrarTicketSilencioso(int index)
            {
            _tickets[index].Lineas.Clear();
            _tickets[index].LimpiarDescuentos();
            RefrescarTabs();
            Refrescar();
            }

        private void ImprimirOPrevia(TicketData ticket, decimal cambio)
            {
            string resumen = "Venta registrada. Cambio: " + UiTheme.Money(cambio);
            string impresora = _s.Config.TicketImpresora;

            // When configured to ask, declining skips printing and preview entirely.
            if (_s.Config.TicketPreguntarImpresion)
                {
                if (MessageBox.Show(this, resumen + "\n\n¿Imprimir el ticket?", "ZenviRel",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    {
                    // Sin ticket impreso, el cajón se abre igual si hubo pago en efectivo.
                    // Un fallo al abrirlo solo se avisa; la venta ya quedó guardada.
                    if (ticket.AbrirCajon && ticket.Pagos.Exists(p => p.Metodo == "efectivo") && !string.IsNullOrWhiteSpace(impresora))
                        {
                        try { _s.Printer.AbrirCajon(impresora); }
                        catch (Exception ex) { MessageBox.Show(this, resumen + "\n\nNo se pudo abrir el cajón: " + ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                        }
                    return;
                    }
                }

            bool impreso = false;
            // With no printer configured, the sale goes straight to the on-screen preview.
            if (!string.IsNullOrWhiteSpace(impresora))
                {
                try { _s.Ventas.ImprimirTicket(ticket); impreso = true; }
                catch (Exception ex) { resumen = resumen + "\n\nNo se pudo imprimir: " + ex.Message; }
                }

            // The preview also appears when printing failed, showing the error in the summary.
            if (!impreso)
                {
                using (var prev = new TicketPreviewForm(_s, ticket, resumen))
                    prev.ShowDialog(this);
                }
            else
                {
                MessageBox.Show(this, resumen, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }

        // ============================================================
        // PENDIENTES
        // ============================================================
        private void AbrirPendientes()
            {
            // The dialog gets the active ticket's line count; on OK it either asks to suspend the
            // current ticket or returns a saved ticket to recover.
            using (var f = new TicketsPendientesForm(_s, Carrito.Count))
                {
                if (f.ShowDialog(this) == DialogResult.OK)
                    {
                    if (f.SuspenderSolicitado) SuspenderTicketActual();
                    else if (f.PendienteSeleccionado != null) RecuperarPendiente(f.PendienteSeleccionado);
                    }
                }
            _txtBusqueda.Focus();
            }

        private void SuspenderTicketActual()
            {
            // An empty ticket is not suspended.
            if (Carrito.Count == 0) return;
            var totales = CalcularTicketActual();
            var p = new Pendiente
                {
                Numero = TicketActivo.Numero,
                UsuarioId = _s.Session.UsuarioActual.Id,
                DescuentoGeneral = TicketActivo.DescuentoGeneral,
                DescuentoGeneralPorcentaje = TicketActivo.DescuentoGeneralPorcentaje,
                TotalCalculado = totales.Total,
                };
            // Lines are added before the cart is cleared; in the other order there would be
            // nothing to save.
            p.Lineas.AddRange(Carrito);
            _s.Pendientes.Guardar(p);
            Carrito.Clear();
            TicketActivo.LimpiarDescuentos();
            Refrescar();
            MessageBox.Show("Ticket suspendido. Puedes recuperarlo desde 'Tickets pendientes'.", "ZenviRel");
            }

        private void RecuperarPendiente(Pendiente p)
            {
            // The recovered ticket opens in a new tab with a fresh number rather than its saved
            // one, and PendienteId links it back to the stored copy.
            var ticket = new TicketEnVenta
                {
                Numero = ++_contador,
                PendienteId = p.Id,
                DescuentoGeneral = p.DescuentoGeneral,
                DescuentoGeneralPorcentaje = p.DescuentoGeneralPorcentaje,
                };
            ticket.Lineas.AddRange(p.Lineas);
            _tickets.Add(ticket);
            _activo = _tickets.Count - 1;
            // The stored copy is deleted only after the tab has been added.
            _s.Pendientes.Eliminar(p.Id);
            RefrescarTabs();
            Refrescar();
            }

        private void CerrarSesion()
            {
            bool hayLineas = false;
            // Same test as TieneTicketsSinCobrar: lines in any ticket count.
            foreach (var t in _tickets) if (t.Lineas.Count > 0) { hayLineas = true; break; }
            if (hayLineas)
                {
                if (MessageBox.Show("Hay tickets con productos sin cobrar. ¿Cerrar sesión de todos modos?",
                    "ZenviRel", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                }
            CerrarSesionSolicitado = true;
            // The logout is audited before the form closes.
            _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "logout", null, null, null);
            Close();
            }
        }
    }
