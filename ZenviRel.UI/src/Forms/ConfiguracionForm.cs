/*
 * Builds and runs the pharmacy settings window. The constructor first stacks every control top to
 * bottom on one scrolling panel and records where each titled section starts. OrganizarCategorias
 * then splits those controls into sections by their vertical position and wraps the panel with a
 * category list and a header. Choosing a category shows only its sections, which
 * DistribuirCategoria places as white cards drawn on the panel. Cargar fills the controls from
 * _s.Config, Guardar writes them back as one key/value dictionary plus the shared data folder path
 * kept by AppPaths, and the other methods handle the test and setup buttons.
 */
using ZenviRel.Core.Catalogos;
using ZenviRel.Core.Dtos;
using ZenviRel.Data;
using ZenviRel.Printing;
using ZenviRel.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;

namespace ZenviRel.UI.Forms
{
    /// <summary>Configuración de la farmacia + impresora de tickets.</summary>
    public class ConfiguracionForm : Form
    {
        private readonly AppServices _s;
        /// <summary>
        /// Logo editor; it reads its starting values from config keys, and in Guardar it gets the
        /// same dictionary, so its entries are saved in the same GuardarVarios call.
        /// </summary>
        private BusinessLogoEditor _logo;
        private TextBox _txtNombre, _txtSucursal, _txtDireccion, _txtTelefono, _txtRfc, _txtMensaje,
            _txtMoneda, _txtTasa, _txtPuntosPorPeso, _txtPuntosValor;
        private ComboBox _cboImpresionTicket, _cboAncho, _cboImpresora, _cboTema;
        private TextBox _txtRazonSocial, _txtCfdiCp, _txtCfdiSerie, _txtCsdCer, _txtCsdKey, _txtCsdPwd,
                _txtPacUsuario, _txtPacToken;
        private ComboBox _cboRegimen, _cboCfdiAmbiente;
        private CheckBox _chkElegirLotes, _chkNotaCarta, _chkLotesTicket, _chkCajon, _chkImpActivo, _chkImpIncluido,
            _chkPuntos, _chkCfdi;
        private Label _lblFolios;
        private CheckBox _chkBalanza;
        private ComboBox _cboBalanzaTipo, _cboBalanzaPuerto, _cboBalanzaBaud, _cboBalanzaUnidad;
        private TextBox _txtBalanzaPrefijos, _txtBalanzaDivisor;
        private TextBox _txtMulticaja;
        private ListView _lvTerminales;
        private Panel _settingsPanel;
        private Label _settingsTitle, _settingsDescription;
        /// <summary>
        /// Id of the category shown (for example "negocio"). It is null until OrganizarCategorias
        /// calls SeleccionarCategoria, and DistribuirCategoria does nothing while it is null.
        /// </summary>
        private string? _selectedCategory;
        /// <summary>
        /// Re-entry guard for DistribuirCategoria. Moving controls and setting AutoScrollMinSize
        /// can change the panel's client size, which raises ClientSizeChanged and calls the layout
        /// again; with this flag set, that nested call returns at once.
        /// </summary>
        private bool _layingOut;
        /// <summary>
        /// Sections in the order Seccion created them, so their OriginalTop values increase.
        /// OrganizarCategorias relies on that order to give each section the controls up to the
        /// next section's top.
        /// </summary>
        private readonly List<SettingsSection> _sections = new();
        /// <summary>
        /// One button per category, in the same order as the categories array. Each button's Tag
        /// holds that category's string[] of id, title and description.
        /// </summary>
        private readonly List<Button> _categoryButtons = new();
        /// <summary>
        /// Bold font shared by whichever category button is selected. It is disposed when the form
        /// closes.
        /// </summary>
        private readonly Font _categoryActiveFont = new("Segoe UI", 10, FontStyle.Bold);
        /// <summary>
        /// One titled block of the original stacked layout. It keeps its first position, the
        /// controls that belonged to it and the card rectangle from the last layout.
        /// </summary>
        private sealed class SettingsSection
        {
            public string Title = "";
            public string Category = "";
            public string Description = "";
            /// <summary>
            /// Top of the section's title label in the stacked layout. Each field's offset from
            /// this value is what DistribuirCategoria keeps when it moves the block.
            /// </summary>
            public int OriginalTop;
            /// <summary>
            /// Card rectangle in logical (unscrolled) coordinates. The Paint handler shifts it by
            /// AutoScrollPosition before drawing.
            /// </summary>
            public Rectangle CardBounds;
            /// <summary>
            /// Description label shown under the section title. It is created after the controls
            /// are captured, so it is never one of the section's Fields.
            /// </summary>
            public Label? Intro;
            /// <summary>
            /// Controls that sat between this section's top and the next section's top. The title
            /// label itself is included, at offset 0.
            /// </summary>
            public readonly List<SettingsField> Fields = new();
        }
        /// <summary>
        /// Pairs a control with its bounds in the stacked layout. Each layout pass starts from
        /// these saved bounds, not from wherever the control was last moved.
        /// </summary>
        private sealed class SettingsField
        {
            public Control Control = null!;
            public Rectangle Bounds;
        }

        /// <summary>
        /// Controls must exist before Cargar fills them, so building the UI comes first.
        /// </summary>
        public ConfiguracionForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            Cargar();
        }

        private void ConstruirUi()
        {
            Text = "Configuración · ZenviRel";
            Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1000, 720); MinimumSize = new Size(860, 600);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            // Every setting is first added to this single panel with growing Top values. The
            // category view is built later by re-reading those Top values.
            var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(16) };

            // ========== Acceso, correo y nube ==========
            int y = 8;
            // Each Seccion call records the running y as a section start. Every control added
            // before the next Seccion call belongs to this section.
            Seccion(panel, "Tu acceso", ref y);
            var btnCuenta = new Button
            {
                Name = "ConfigurarCuentaCompartida", Text = "Cuenta y nube", Left = 16, Top = y,
                Width = 330, Height = 44
            };
            UiTheme.EstiloBoton(btnCuenta, UiTheme.Primario);
            btnCuenta.Click += (_, _) =>
            {
                using var dialog = new AccountCloudForm(_s);
                dialog.ShowDialog(this);
            };
            panel.Controls.Add(btnCuenta);
            y += 58;

            var btnSucursales = new Button
            {
                Name = "ConsultarSucursales", Text = "Mis sucursales y conexiones",
                Left = 16, Top = y, Width = 330, Height = 44
            };
            UiTheme.EstiloBoton(btnSucursales, UiTheme.Primario);
            btnSucursales.Click += (_, _) =>
            {
                // If the permission check fails, no dialog opens.
                if (!PermisoHelper.Asegurar(_s, this, "traspasos.ver", "Consultar sucursales")) return;
                // The callback lets the branches dialog open the account dialog owned by whatever
                // window it passes in.
                using var dialog = new ZenviRel.UI.Transfers.MisSucursalesForm(
                    new ZenviRel.UI.Transfers.TransferWorkspaceAdapter(_s),
                    owner =>
                    {
                        using var account = new AccountCloudForm(_s);
                        account.ShowDialog(owner);
                    },
                    true,
                    true);
                dialog.ShowDialog(this);
            };
            panel.Controls.Add(btnSucursales);
            y += 58;

            var btnCorreo = new Button
            {
                Name = "ConfigurarCorreoAcceso",
                Text = "Correo de recuperación", Left = 16, Top = y,
                Width = 250, Height = 36
            };
            UiTheme.EstiloBoton(btnCorreo, UiTheme.Primario);
            btnCorreo.Click += (_, _) =>
            {
                using var dialog = new AccountCloudForm(_s);
                dialog.ShowDialog(this);
            };
            btnCorreo.Dispose();

            var btnInformesCorreo = new Button
            {
                Name = "ConfigurarInformesCorreo",
                Text = "Informes por correo", Left = 16, Top = y,
                Width = 250, Height = 36
            };
            UiTheme.EstiloBoton(btnInformesCorreo, UiTheme.Primario);
            btnInformesCorreo.Click += (_, _) =>
            {
                using var dialog = new AccountCloudForm(_s, null, "informes");
                dialog.ShowDialog(this);
            };
            btnInformesCorreo.Text = "Informes e historial";
            panel.Controls.Add(btnInformesCorreo);
            y += 50;

            // Auto-sized summary of email report settings. Its height changes with the text, so
            // RefrescarInformes moves the controls below it to match.
            var estadoInformes = new Label
            {
                Name = "ResumenInformesCorreo", Font = UiTheme.FuenteBase, AutoSize = true,
                MaximumSize = new Size(480, 0), Left = 16, Top = y, ForeColor = UiTheme.TextoSuave
            };
            int alturaEstadoInformes = 0;
            // Rebuilds the report summary text. If the label's preferred height changed since the
            // last call, every other panel control whose Top is below the label moves by the
            // difference. For example, going from 40 to 60 pixels moves them down 20. The first
            // call only records the height.
            void RefrescarInformes()
            {
                estadoInformes.Text = EmailReportSetupDraft.Summary(
                    _s.Informes.Settings(), EmailReportSetupDraft.Read(_s.Config));
                int altura = estadoInformes.PreferredHeight;
                if (alturaEstadoInformes > 0 && altura != alturaEstadoInformes)
                {
                    foreach (Control control in panel.Controls)
                        if (control != estadoInformes && control.Top > estadoInformes.Top)
                            control.Top += altura - alturaEstadoInformes;
                }
                alturaEstadoInformes = altura;
            }
            RefrescarInformes();
            // Subscribed after the handler that opens the dialog, and the dialog is modal, so the
            // summary refreshes after the dialog closes.
            btnInformesCorreo.Click += (_, _) => RefrescarInformes();
            panel.Controls.Add(estadoInformes);
            // Uses the height recorded by the first refresh so the next section starts below the
            // summary.
            y += alturaEstadoInformes + 14;

            // ========== Negocio ==========
            Seccion(panel, "Apariencia", ref y);
            var lblTema = new Label { Text = "Tema de color", Left = 16, Top = y, Width = 250 };
            y += 22;
            _cboTema = new ComboBox { Left = 16, Top = y, Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (var t in UiTheme.Temas) _cboTema.Items.Add(t.Nombre);
            panel.Controls.Add(lblTema); panel.Controls.Add(_cboTema); y += 40;

            Seccion(panel, "Datos del negocio", ref y);
            _txtNombre = Campo(panel, "Nombre del negocio", ref y);
            _txtSucursal = Campo(panel, "Sucursal (opcional)", ref y);
            _txtDireccion = Campo(panel, "Dirección", ref y);
            _txtTelefono = Campo(panel, "Teléfono", ref y);
            _txtRfc = Campo(panel, "RFC", ref y);
            // The editor reads stored logo values through this delegate, with an empty string as
            // the default for a missing key.
            _logo = new BusinessLogoEditor(key => _s.Config.Get(key, ""))
            { Left = 16, Top = y };
            panel.Controls.Add(_logo);
            // Fixed vertical space reserved for the logo editor before the next section.
            y += 225;
            // The lambda reads _cboAncho, which is assigned further down this method but before
            // the user can request a preview. Index 0 means 58 mm and picks the r58 raster; any
            // other index uses 80 mm and r80.
            _logo.PreviewRequested = (png, r58, r80) =>
            {
                var data = new TicketData
                {
                    NegocioNombre = _txtNombre.Text,
                    AnchoMm = _cboAncho.SelectedIndex == 0 ? 58 : 80,
                    LogoPng = png,
                    LogoRaster = _cboAncho.SelectedIndex == 0 ? r58 : r80,
                    Folio = "VISTA PREVIA",
                    Fecha = DateTime.Now,
                    Mensaje = "Prueba del logo. No registra una venta."
                };
                using var preview = new TicketPreviewForm(
                    _s,
                    data,
                    "Vista previa: no registra una venta");
                preview.ShowDialog(this);
            };

            // ========== Ticket ==========
            Seccion(panel, "Ticket y dispositivos (impresora, lector, cajón)", ref y);
            _txtMensaje = Campo(panel, "Mensaje del ticket", ref y);

            var lblAncho = new Label { Text = "Tamaño de ticket", Left = 16, Top = y, Width = 250 };
            y += 22;
            _cboAncho = new ComboBox { Left = 16, Top = y, Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
            _cboAncho.Items.AddRange(new object[] { "58 mm", "80 mm" });
            panel.Controls.Add(lblAncho); panel.Controls.Add(_cboAncho); y += 40;

            var lblImp = new Label { Text = "Impresora de tickets", Left = 16, Top = y, Width = 400 };
            y += 22;
            _cboImpresora = new ComboBox { Left = 16, Top = y, Width = 360, DropDownStyle = ComboBoxStyle.DropDownList };
            // Index 0 is the "none" entry. Cargar falls back to it, Guardar stores an empty name
            // for it, and ProbarImpresora refuses it.
            _cboImpresora.Items.Add("(ninguna)");
            foreach (var p in _s.Printer.ListarImpresoras())
                _cboImpresora.Items.Add(p);
            // Left 386 is at least 350, so DistribuirCategoria moves this button right as the
            // panel widens.
            var btnProbar = new Button { Text = "Probar", Left = 386, Top = y - 2, Width = 130, Height = 30 };
            UiTheme.EstiloBoton(btnProbar, UiTheme.Acento); btnProbar.Height = 30;
            btnProbar.Click += (_, _) => ProbarImpresora();
            panel.Controls.Add(lblImp); panel.Controls.Add(_cboImpresora); panel.Controls.Add(btnProbar); y += 40;

            var lblImpresionTicket = new Label { Text = "Al terminar una venta", Left = 16, Top = y, Width = 400 };
            y += 22;
            _cboImpresionTicket = new ComboBox
            {
                Name = "ModoImpresionTicket",
                AccessibleName = "Impresión del ticket al terminar una venta",
                Left = 16, Top = y, Width = 360, DropDownStyle = ComboBoxStyle.DropDownList
            };
            _cboImpresionTicket.Items.AddRange(new object[] { "Imprimir automáticamente", "Preguntar antes de imprimir" });
            panel.Controls.Add(lblImpresionTicket); panel.Controls.Add(_cboImpresionTicket); y += 40;
            panel.Controls.Add(new Label
            {
                Text = "Si eliges no imprimir, la venta queda guardada y puedes reimprimir el ticket después.",
                Left = 16, Top = y, Width = 500, Height = 44, ForeColor = UiTheme.TextoSuave
            });
            y += 52;

            _chkLotesTicket = Check(panel, "Mostrar lote y caducidad en el ticket", ref y);
            _chkLotesTicket.Name = "MostrarLotesCaducidadTicket";
            panel.Controls.Add(new Label
            {
                Text = "Incluye los lotes vendidos y su fecha de caducidad debajo de cada producto.",
                Left = 16, Top = y, Width = 500, Height = 44, ForeColor = UiTheme.TextoSuave
            });
            y += 52;

            _chkElegirLotes = Check(panel, "Elegir lotes al agregar productos", ref y);
            _chkElegirLotes.Name = "ElegirLotesVenta";
            panel.Controls.Add(new Label
            {
                Text = "Opcional: muestra los lotes al escanear. Apagado conserva la selección automática por caducidad.",
                Left = 16, Top = y, Width = 500, Height = 44, ForeColor = UiTheme.TextoSuave
            });
            y += 52;

            _chkNotaCarta = Check(panel, "Habilitar nota de venta Carta / PDF", ref y);
            _chkNotaCarta.Name = "HabilitarNotaCarta";
            panel.Controls.Add(new Label
            {
                Text = "Agrega Nota Carta / PDF para la última venta y en Consultar ticket. Conserva tu impresora térmica.",
                Left = 16, Top = y, Width = 500, Height = 44, ForeColor = UiTheme.TextoSuave
            });
            y += 52;

            _chkCajon = Check(panel, "Abrir cajón de dinero al cobrar en efectivo", ref y);

            panel.Controls.Add(new Label
            {
                Text = "Báscula: etiquetas con peso o precio en el código de barras, y báscula conectada por puerto serie.",
                Left = 16, Top = y, Width = 500, Height = 44, ForeColor = UiTheme.TextoSuave
            });
            y += 52;
            _chkBalanza = Check(panel, "Leer etiquetas de báscula al escanear", ref y);
            var lblBalanzaTipo = new Label { Text = "La etiqueta trae", Left = 16, Top = y, Width = 250 };
            y += 22;
            _cboBalanzaTipo = new ComboBox { Left = 16, Top = y, Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
            _cboBalanzaTipo.Items.AddRange(new object[] { "El peso", "El precio" });
            panel.Controls.Add(lblBalanzaTipo); panel.Controls.Add(_cboBalanzaTipo); y += 40;
            _txtBalanzaPrefijos = Campo(panel, "Prefijos de las etiquetas (ej. 20,21,22 … 29)", ref y);
            _txtBalanzaDivisor = Campo(panel, "Divisor del valor (1000 = gramos a kg; 100 = centavos a pesos)", ref y);

            var lblPuerto = new Label { Text = "Puerto de la báscula conectada", Left = 16, Top = y, Width = 400 };
            y += 22;
            // DropDown rather than DropDownList, so a port that ListarPuertos did not report can
            // still be typed. The rest of the form reads the port from Text.
            _cboBalanzaPuerto = new ComboBox { Left = 16, Top = y, Width = 360, DropDownStyle = ComboBoxStyle.DropDown };
            _cboBalanzaPuerto.Items.AddRange(BasculaSerial.ListarPuertos());
            var btnProbarBascula = new Button { Text = "Probar báscula", Left = 386, Top = y - 2, Width = 130, Height = 30 };
            UiTheme.EstiloBoton(btnProbarBascula, UiTheme.Acento); btnProbarBascula.Height = 30;
            btnProbarBascula.Font = UiTheme.FuenteBase;
            btnProbarBascula.Click += (_, _) => ProbarBascula();
            panel.Controls.Add(lblPuerto); panel.Controls.Add(_cboBalanzaPuerto); panel.Controls.Add(btnProbarBascula); y += 40;

            var lblBaud = new Label { Text = "Velocidad (baudios) y unidad del peso que envía", Left = 16, Top = y, Width = 400 };
            y += 22;
            _cboBalanzaBaud = new ComboBox { Left = 16, Top = y, Width = 120, DropDownStyle = ComboBoxStyle.DropDownList };
            // Guardar and ProbarBascula parse the selected item as the baud rate, so only these
            // values can be stored from this list.
            _cboBalanzaBaud.Items.AddRange(new object[] { "1200", "2400", "4800", "9600", "19200", "38400" });
            _cboBalanzaUnidad = new ComboBox { Left = 146, Top = y, Width = 100, DropDownStyle = ComboBoxStyle.DropDownList };
            _cboBalanzaUnidad.Items.AddRange(new object[] { "kg", "g", "lb", "oz" });
            panel.Controls.Add(lblBaud); panel.Controls.Add(_cboBalanzaBaud); panel.Controls.Add(_cboBalanzaUnidad); y += 40;

            // ========== Impuestos y moneda ==========
            Seccion(panel, "Impuestos y moneda", ref y);
            _txtMoneda = Campo(panel, "Símbolo de moneda", ref y);
            _chkImpActivo = Check(panel, "Cobrar impuesto (IVA)", ref y);
            _txtTasa = Campo(panel, "Tasa de impuesto (%)", ref y);
            _chkImpIncluido = Check(panel, "El precio ya incluye el impuesto", ref y);

            // ========== Lealtad ==========
            Seccion(panel, "Lealtad (monedero de puntos)", ref y);
            _chkPuntos = Check(panel, "Activar puntos de lealtad para clientes", ref y);
            _txtPuntosPorPeso = Campo(panel, "Pesos de compra por cada punto (ej. 10 = 1 punto por cada $10)", ref y);
            _txtPuntosValor = Campo(panel, "Valor de cada punto en pesos (ej. 1 = $1 por punto)", ref y);

            // ========== Facturación electrónica (CFDI 4.0) ==========
            Seccion(panel, "Facturación electrónica (CFDI 4.0)", ref y);
            _chkCfdi = Check(panel, "Habilitar timbrado de facturas desde el POS", ref y);
            _txtRazonSocial = Campo(panel, "Razón social (tal cual el SAT)", ref y);
            _txtCfdiCp = Campo(panel, "C.P. del lugar de expedición", ref y);

            var lblRegimen = new Label { Text = "Régimen fiscal del emisor", Left = 16, Top = y, Width = 500 };
            y += 22;
            _cboRegimen = new ComboBox { Left = 16, Top = y, Width = 500, DropDownStyle = ComboBoxStyle.DropDownList };
            // Items are OpcionSat objects, so Cargar and Guardar match and store by Clave rather
            // than by display text.
            foreach (var r in SatCatalogos.RegimenesFiscales)
                _cboRegimen.Items.Add(new OpcionSat(r.Clave, r.Descripcion));
            panel.Controls.Add(lblRegimen); panel.Controls.Add(_cboRegimen); y += 40;

            _txtCfdiSerie = Campo(panel, "Serie de la factura (ej. F)", ref y);

            var lblAmb = new Label { Text = "Ambiente del PAC", Left = 16, Top = y, Width = 500 };
            y += 22;
            _cboCfdiAmbiente = new ComboBox { Left = 16, Top = y, Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
            // Index 1 maps to "produccion" and index 0 to "sandbox" in Cargar and Guardar.
            _cboCfdiAmbiente.Items.AddRange(new object[] { "sandbox (pruebas)", "produccion" });
            panel.Controls.Add(lblAmb); panel.Controls.Add(_cboCfdiAmbiente); y += 40;

            panel.Controls.Add(new Label
            {
                Text = "Certificado de Sello Digital (CSD) — se sella localmente, no se envía a nadie.",
                Left = 16, Top = y, Width = 520, ForeColor = UiTheme.TextoSuave
            });
            y += 26;
            // CampoArchivo places a 432-wide box with a browse button. The box is widened and the
            // button shifted right in the card layout.
            _txtCsdCer = CampoArchivo(panel, "Archivo .cer del CSD", "Certificado (*.cer)|*.cer|Todos|*.*", ref y);
            _txtCsdKey = CampoArchivo(panel, "Archivo .key del CSD", "Llave privada (*.key)|*.key|Todos|*.*", ref y);
            _txtCsdPwd = Campo(panel, "Contraseña del .key (clave privada del CSD)", ref y);
            _txtCsdPwd.UseSystemPasswordChar = true;

            var btnProbarCsd = new Button { Text = "Probar CSD", Left = 16, Top = y, Width = 160, Height = 30 };
            btnProbarCsd.Click += (_, _) => ProbarCsd();
            panel.Controls.Add(btnProbarCsd); y += 40;

            panel.Controls.Add(new Label
            {
                Text = "Credenciales del PAC (Finkok) — cuenta integradora.",
                Left = 16, Top = y, Width = 520, ForeColor = UiTheme.TextoSuave
            });
            y += 26;
            _txtPacUsuario = Campo(panel, "Usuario del PAC", ref y);
            _txtPacToken = Campo(panel, "Contraseña / token del PAC", ref y);
            _txtPacToken.UseSystemPasswordChar = true;

            // Shows the stamp balance. Cargar sets it from config and RecargarTimbres updates it
            // after a top-up.
            _lblFolios = new Label { Left = 16, Top = y, Width = 360, Height = 28, Font = UiTheme.FuenteBase, ForeColor = UiTheme.Primario, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
            var btnRecarga = new Button { Text = "Recargar timbres…", Left = 380, Top = y - 2, Width = 136, Height = 30 };
            btnRecarga.Click += (_, _) => RecargarTimbres();
            panel.Controls.Add(_lblFolios); panel.Controls.Add(btnRecarga); y += 38;

            // ===== Multicajas =====
            Seccion(panel, "Multicajas", ref y);
            panel.Controls.Add(new System.Windows.Forms.Label
            {
                Text = "Carpeta de datos compartida. Déjala vacía para usar este equipo solo. Aplica al reiniciar.",
                Left = 16, Top = y, Width = 520, ForeColor = UiTheme.TextoSuave
            });
            y += 26;
            // Empty means this machine keeps its own data. Guardar compares this text to the saved
            // path to decide whether a restart notice is needed.
            _txtMulticaja = CampoCarpeta(panel, "Carpeta compartida (ej. \\\\SERVIDOR\\ZenviRel\\datos)", ref y);

            var btnProbarRuta = new System.Windows.Forms.Button { Text = "Probar carpeta", Left = 16, Top = y, Width = 150, Height = 30 };
            btnProbarRuta.Click += (_, __) => ProbarCarpetaCompartida();
            var btnConfigServidor = new System.Windows.Forms.Button { Text = "Configurar SERVIDOR", Left = 176, Top = y, Width = 170, Height = 30 };
            btnConfigServidor.Click += (_, __) => ConfigurarServidor();
            var btnConfigCaja = new System.Windows.Forms.Button { Text = "Configurar esta caja", Left = 356, Top = y, Width = 160, Height = 30 };
            btnConfigCaja.Click += (_, __) => ConfigurarCaja();
            panel.Controls.Add(btnProbarRuta); panel.Controls.Add(btnConfigServidor); panel.Controls.Add(btnConfigCaja);
            y += 40;

            panel.Controls.Add(new System.Windows.Forms.Label
            {
                Text = "Cajas conectadas a esta base de datos:",
                Left = 16, Top = y, Width = 390
            });
            var btnActualizarTerminales = new System.Windows.Forms.Button { Text = "Actualizar", Left = 416, Top = y - 4, Width = 100, Height = 28 };
            // Re-reads the terminal list on demand. Cargar loads it once at startup.
            btnActualizarTerminales.Click += (_, __) => CargarTerminales();
            panel.Controls.Add(btnActualizarTerminales);
            y += 24;
            _lvTerminales = new System.Windows.Forms.ListView
            {
                Left = 16, Top = y, Width = 500, Height = 120,
                View = System.Windows.Forms.View.Details, FullRowSelect = true, GridLines = true
            };
            _lvTerminales.Columns.Add("Caja", 150);
            _lvTerminales.Columns.Add("Estado", 110);
            _lvTerminales.Columns.Add("Usuario", 120);
            _lvTerminales.Columns.Add("Últ. actividad", 110);
            panel.Controls.Add(_lvTerminales);
            y += 130;
            panel.Controls.Add(new System.Windows.Forms.Label
            {
                Text = "Si una caja no aparece: verifica que el equipo servidor esté encendido, que la carpeta esté compartida con permisos de escritura, y que el Firewall de Windows del servidor permita \"Compartir archivos e impresoras\".",
                Left = 16, Top = y, Width = 520, Height = 50,
                ForeColor = UiTheme.TextoSuave
            });
            y += 54;

            // ===== Respaldos =====
            Seccion(panel, "Respaldos", ref y);
            var btnRespaldos = new System.Windows.Forms.Button
            {
                Name = "ConfigurarRespaldosNube", Text = "Abrir centro de respaldos", Left = 16, Top = y,
                Width = 330, Height = 44
            };
            UiTheme.EstiloBoton(btnRespaldos, UiTheme.Primario);
            // After the backups dialog closes, the config is reloaded so ResumenProgramacion and
            // the cloud summary reflect changes made inside it.
            btnRespaldos.Click += (_, __) =>
            {
                using (var dialog = new RespaldoForm(_s))
                    dialog.ShowDialog(this);
                _s.Config.Recargar();
                ActualizarResumenNube();
            };
            panel.Controls.Add(btnRespaldos);
            y += 58;

            // Named so ActualizarResumenNube can find it again and refresh its text.
            panel.Controls.Add(new System.Windows.Forms.Label
            {
                Name = "ResumenProgramacionRespaldos",
                Text = ResumenProgramacion(),
                Left = 16, Top = y, Width = 500, Height = 48, ForeColor = UiTheme.PrimarioOscuro
            });
            y += 60;

            // Named so ActualizarResumenNube can find it. It auto-sizes up to 500 pixels wide.
            panel.Controls.Add(new System.Windows.Forms.Label
            {
                Name = "ResumenRespaldosNube",
                Text = _s.Nube.Summary(), Left = 16, Top = y, Width = 500, Height = 90,
                AutoSize = true, MaximumSize = new Size(500, 0), ForeColor = UiTheme.TextoSuave
            });
            y += 98;

            // Must run after the last control is added, because it snapshots panel.Controls and
            // assigns each control to a section by its Top.
            OrganizarCategorias(panel);

            // ========== Botones ==========
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 72, Padding = new Padding(20, 12, 20, 12), BackColor = Color.White };
            var btnGuardar = new Button { Name = "GuardarConfiguracion", Text = "Guardar cambios", Dock = DockStyle.Right, Width = 180 };
            UiTheme.EstiloBoton(btnGuardar);
            btnGuardar.Click += (_, _) => Guardar();
            var btnCancelar = new Button { Name = "CancelarConfiguracion", Text = "Cerrar", Dock = DockStyle.Right, Width = 100, Margin = new Padding(0, 0, 12, 0) };
            UiTheme.EstiloBoton(btnCancelar, Color.FromArgb(108, 117, 125));
            btnCancelar.Click += (_, _) => Close();
            var hint = new Label { Text = "Revisa tus cambios y guárdalos al terminar.", Dock = DockStyle.Fill, ForeColor = UiTheme.TextoSuave, TextAlign = ContentAlignment.MiddleLeft };
            footer.Controls.Add(hint);
            // Docked controls lay out from the last added to the first. btnGuardar takes the far
            // right, btnCancelar sits to its left, and the hint, added first, fills what remains.
            footer.Controls.Add(btnCancelar); footer.Controls.Add(btnGuardar);

            Controls.Add(footer);
            CancelButton = btnCancelar;
            // The shared bold font is released only here, after the buttons that use it are gone.
            FormClosed += (_, _) => _categoryActiveFont.Dispose();
            // Refreshes the backup summaries whenever the window regains focus, such as when
            // returning from another dialog.
            Activated += (_, _) => ActualizarResumenNube();
            UiTheme.AjustarAlMonitor(this);
        }

        /// <summary>
        /// Adds 6 pixels of space, places the title at the new y and records that y as the
        /// section's OriginalTop, then advances 32. The first control of the section therefore sits
        /// 32 pixels below the title.
        /// </summary>
        private void Seccion(Panel p, string titulo, ref int y)
        {
            y += 6;
            p.Controls.Add(new Label { Text = titulo, Left = 16, Top = y, Width = 500, Height = 30, Font = UiTheme.FuenteGrande, ForeColor = UiTheme.Primario });
            _sections.Add(new SettingsSection { Title = titulo, OriginalTop = y });
            y += 32;
        }

        /// <summary>
        /// Turns the stacked panel into a category view. It captures each section's controls by
        /// position, assigns a category and description from the section title, adds hidden intro
        /// labels, and builds the left navigation and top header. It then selects "negocio" to run
        /// the first layout.
        /// </summary>
        private void OrganizarCategorias(Panel panel)
        {
            _settingsPanel = panel;
            // Each row is id, button and header title, and header description. The id must match
            // the Category values set in the switch below for the category to show any sections.
            var categories = new[]
            {
                new[] { "negocio", "Negocio y apariencia", "Datos de tu farmacia, logo y presentación del sistema." },
                new[] { "equipos", "Ticket y dispositivos", "Impresión, tamaño del ticket, cajón de dinero y báscula." },
                new[] { "clientes", "Clientes y puntos", "Configura cómo se acumulan y se usan los puntos de lealtad." },
                new[] { "fiscal", "Impuestos y facturación", "Moneda, impuestos, datos fiscales, sellos y timbres." },
                new[] { "cajas", "Cajas conectadas", "Prepara la principal, conecta otras cajas y revisa su estado." },
                new[] { "correo", "Cuenta y nube", "Una cuenta, servicios, sucursales e informes con su estado confirmado." },
                new[] { "respaldos", "Respaldos y nube", "Copias locales, cuenta, automatización e historial en un solo centro." }
            };
            // Snapshot taken before the intro labels are added, so those labels are never captured
            // as fields of any section.
            var controls = panel.Controls.Cast<Control>().ToArray();
            for (int index = 0; index < _sections.Count; index++)
            {
                var section = _sections[index];
                // A section owns controls from its own top up to, but not including, the next
                // section's top. The last section has no upper limit.
                int until = index + 1 < _sections.Count ? _sections[index + 1].OriginalTop : int.MaxValue;
                // "Impuestos y moneda" and "Facturación electrónica…" match no earlier case, so
                // both fall through to "fiscal".
                section.Category = section.Title switch
                {
                    "Tu acceso" => "correo",
                    "Apariencia" or "Datos del negocio" => "negocio",
                    string text when text.StartsWith("Ticket") => "equipos",
                    string text when text.StartsWith("Lealtad") => "clientes",
                    "Multicajas" => "cajas",
                    "Respaldos" => "respaldos",
                    _ => "fiscal"
                };
                section.Description = section.Title switch
                {
                    "Tu acceso" => "Una cuenta compartida reúne recuperación, informes y nube. Elige los servicios para esta sucursal.",
                    "Apariencia" => "Elige el tema que te resulte más cómodo. Se aplicará al volver a abrir el programa.",
                    "Datos del negocio" => "Estos datos identifican tu farmacia en tickets y documentos.",
                    string text when text.StartsWith("Ticket") => "La prueba de impresión utiliza la impresora seleccionada y no registra una venta.",
                    string text when text.StartsWith("Lealtad") => "El programa acumula puntos según la compra y aplica el valor que definas para canjearlos.",
                    "Multicajas" => "La información permanece en la principal de esta sucursal. Los cambios de ubicación requieren reiniciar.",
                    "Respaldos" => "Abre el centro de respaldos para configurar la cuenta, ver las copias en la nube y revisar los envíos.",
                    string text when text.StartsWith("Facturación") => "Los sellos privados permanecen en este equipo. Revisa los datos contra tu constancia fiscal.",
                    _ => "Revisa las tasas y el comportamiento del impuesto antes de vender."
                };
                // The section's title label has Top equal to OriginalTop, so it is captured here
                // with an offset of 0. The layout uses that offset to style it as the card
                // heading.
                foreach (var control in controls.Where(c => c.Top >= section.OriginalTop && c.Top < until))
                    section.Fields.Add(new SettingsField { Control = control, Bounds = control.Bounds });
                section.Intro = new Label
                {
                    Text = section.Description,
                    BackColor = Color.White, ForeColor = UiTheme.TextoSuave, Font = UiTheme.FuenteBase,
                    Height = 48, Visible = false
                };
                panel.Controls.Add(section.Intro);
            }
            // Draws a white bordered card behind each visible section. Stored card bounds are
            // unscrolled, so they are shifted by AutoScrollPosition, which is zero or negative.
            // Width and height are reduced by one so the border stays inside the rectangle,
            // clamped at zero.
            panel.Paint += (_, e) =>
            {
                using var border = new Pen(Color.FromArgb(219, 228, 224));
                foreach (var section in _sections.Where(item => item.Category == _selectedCategory))
                {
                    var bounds = section.CardBounds;
                    bounds.Offset(panel.AutoScrollPosition);
                    e.Graphics.FillRectangle(Brushes.White, bounds);
                    e.Graphics.DrawRectangle(border, bounds.X, bounds.Y, Math.Max(0, bounds.Width - 1), Math.Max(0, bounds.Height - 1));
                }
            };
            // The cards are painted on the panel rather than being child controls, so scrolling
            // must repaint them.
            panel.Scroll += (_, _) => panel.Invalidate();

            var navigation = new Panel
            {
                Dock = DockStyle.Left, Width = 220,
                BackColor = Color.FromArgb(247, 250, 248),
                Padding = new Padding(14, 20, 14, 12)
            };
            var navigationTitle = new Label
            {
                Text = "AJUSTES DE TU FARMACIA", Dock = DockStyle.Top, Height = 46,
                ForeColor = UiTheme.PrimarioOscuro,
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            var list = new FlowLayoutPanel
            {
                Name = "CategoriasConfiguracion", Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true
            };
            // Each button's Tag holds its string[] row, which SeleccionarCategoria looks up by the
            // id in element 0.
            foreach (var data in categories)
            {
                var button = new Button
                {
                    Name = "CategoriaAjustes_" + data[0],
                    Text = data[1], AccessibleName = data[1], Width = 186, Height = 48,
                    FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Padding = new Padding(12, 0, 8, 0),
                    Margin = new Padding(0, 0, 0, 8), Tag = data
                };
                button.FlatAppearance.BorderSize = 0;
                button.Font = new Font("Segoe UI", 10, FontStyle.Regular);
                button.Click += (_, _) => SeleccionarCategoria(data[0]);
                list.Controls.Add(button);
                _categoryButtons.Add(button);
            }
            navigation.Controls.Add(list);
            // The title is added after the list, so it docks at the top first and the list fills
            // the space below.
            navigation.Controls.Add(navigationTitle);

            var header = new Panel { Dock = DockStyle.Top, Height = 112, BackColor = Color.White, Padding = new Padding(24, 16, 24, 12) };
            _settingsTitle = new Label
            {
                Name = "TituloCategoriaAjustes", Left = 24, Top = 14, Height = 38,
                Font = new Font("Segoe UI", 20, FontStyle.Bold),
                ForeColor = ZenviRel.UI.Controls.AccessStyle.Ink,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Width = 700
            };
            _settingsDescription = new Label
            {
                Left = 26, Top = 62, Width = 680, Height = 42,
                ForeColor = UiTheme.TextoSuave,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            header.Controls.Add(_settingsTitle);
            header.Controls.Add(_settingsDescription);

            var content = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Fondo };
            // The panel's outer padding is removed because DistribuirCategoria now sets positions
            // directly.
            panel.Padding = Padding.Empty;
            panel.BackColor = UiTheme.Fondo;
            panel.Name = "ContenidoCategoriaAjustes";
            content.Controls.Add(panel);
            // The header is added after the panel, so it docks at the top and the settings panel
            // fills the rest of the content area.
            content.Controls.Add(header);
            Controls.Add(content);
            Controls.Add(navigation);
            // Recomputes card widths and positions whenever the visible area of the panel changes
            // size.
            panel.ClientSizeChanged += (_, _) => DistribuirCategoria();
            SeleccionarCategoria("negocio");
        }

        /// <summary>
        /// Shows one category. It sets the header text from the button's Tag, highlights that
        /// button and resets the others, scrolls back to the top, and lays out again. An id that no
        /// button carries makes First throw InvalidOperationException.
        /// </summary>
        private void SeleccionarCategoria(string id)
        {
            var button = _categoryButtons.First(b => ((string[])b.Tag!)[0] == id);
            var data = (string[])button.Tag!;
            _selectedCategory = id;
            _settingsTitle.Text = data[1];
            _settingsDescription.Text = data[2];
            foreach (var item in _categoryButtons)
            {
                bool selected = ReferenceEquals(item, button);
                item.BackColor = selected ? UiTheme.Primario : Color.Transparent;
                item.ForeColor = selected ? Color.White : ZenviRel.UI.Controls.AccessStyle.Ink;
                item.Font = selected ? _categoryActiveFont : UiTheme.FuenteBase;
            }
            // Scroll is reset before the layout, so the layout's scroll offset is zero and the new
            // category starts at the top.
            _settingsPanel.AutoScrollPosition = Point.Empty;
            DistribuirCategoria();
        }

        /// <summary>
        /// Lays out the selected category's sections as stacked cards and hides every other
        /// section. A card starts 18 pixels down and places the title 18 pixels into it and the
        /// intro at 56. Other fields keep their original offset from the section title plus 82.
        /// Widths grow with the panel beyond a 540-pixel baseline.
        /// </summary>
        private void DistribuirCategoria()
        {
            if (_layingOut || _settingsPanel is null || _selectedCategory is null) return;
            _layingOut = true;
            try
            {
                _settingsPanel.SuspendLayout();
                // The card width is never below 540. For example, a client width of 780 gives 736
                // and a growth of 196 over the baseline that the branches below add.
                int width = Math.Max(540, _settingsPanel.ClientSize.Width - 44);
                int currentY = 18;
                // AutoScrollPosition.Y is zero or negative. Adding it turns logical positions into
                // the on-screen positions that SetBounds expects on a scrolled panel.
                int scroll = _settingsPanel.AutoScrollPosition.Y;
                foreach (var section in _sections)
                {
                    bool visible = section.Category == _selectedCategory;
                    // Intro and field visibility is set for every section before the others are
                    // skipped, so switching categories hides the previous one's controls.
                    section.Intro!.Visible = visible;
                    foreach (var field in section.Fields) field.Control.Visible = visible;
                    if (!visible) continue;

                    int controlsBottom = 0;
                    foreach (var field in section.Fields)
                    {
                        var control = field.Control;
                        var bounds = field.Bounds;
                        int left = bounds.Left + 20;
                        int localTop = bounds.Top - section.OriginalTop;
                        if (control is Label || control is CheckBox || control is UserControl) control.BackColor = Color.White;
                        // Example with currentY 18: the title goes to 36, a field 32 pixels below
                        // the original title goes to 18+32+82=132, and the intro at 74 with height
                        // 48 ends at 122. Fields therefore always start below the intro.
                        control.SetBounds(left, currentY + localTop + (localTop == 0 ? 18 : 82) + scroll, bounds.Width, bounds.Height);
                        if (localTop == 0)
                        {
                            control.Font = UiTheme.FuenteGrande;
                            control.ForeColor = UiTheme.PrimarioOscuro;
                            control.Width = width - 48;
                        }
                        else if (control is Label label && bounds.Width >= 400)
                        {
                            control.Width = width - 48;
                            if (label.AutoSize) label.MaximumSize = new Size(width - 48, 0);
                        }
                        else if ((control is TextBox || control is ComboBox) && bounds.Width >= 360)
                        {
                            control.Width = bounds.Width + (width - 540);
                        }
                        else if (control is Button && bounds.Left >= 350)
                        {
                            control.Left = bounds.Left + 20 + (width - 540);
                        }
                        // The on-screen bottom has the scroll offset subtracted back out, keeping
                        // controlsBottom in the same logical coordinates as currentY.
                        controlsBottom = Math.Max(controlsBottom, control.Bounds.Bottom - scroll);
                    }
                    section.Intro.SetBounds(40, currentY + 56 + scroll, width - 48, 48);
                    // The card runs from currentY to 24 pixels below its lowest control and is at
                    // least 130 tall. The next card starts 18 pixels below it.
                    section.CardBounds = new Rectangle(16, currentY, width, Math.Max(130, controlsBottom - currentY + 24));
                    currentY = section.CardBounds.Bottom + 18;
                }
                // The scrollable height covers the last card plus a 12-pixel margin.
                _settingsPanel.AutoScrollMinSize = new Size(0, currentY + 12);
            }
            finally
            {
                // The finally block resumes layout, repaints the cards and clears the guard even
                // if positioning throws.
                _settingsPanel.ResumeLayout();
                _settingsPanel.Invalidate();
                _layingOut = false;
            }
        }

        /// <summary>
        /// Finds the two backup summary labels by Name, refreshes their text, and lays out again.
        /// The layout pass restores stored bounds and repaints the cards after the text changes.
        /// </summary>
        private void ActualizarResumenNube()
        {
            var label = _settingsPanel.Controls.OfType<Label>().FirstOrDefault(control => control.Name == "ResumenRespaldosNube");
            if (label != null)
                label.Text = _s.Nube.Summary();
            var resumenProgramacion = _settingsPanel.Controls.OfType<Label>().FirstOrDefault(control => control.Name == "ResumenProgramacionRespaldos");
            if (resumenProgramacion != null)
                resumenProgramacion.Text = ResumenProgramacion();
            DistribuirCategoria();
        }

        /// <summary>
        /// Builds the backup schedule line from _s.Nube: a paused message when automatic copies are
        /// off, otherwise the interval in minutes.
        /// </summary>
        private string ResumenProgramacion()
        {
            if (!_s.Nube.AutomaticEnabled)
                return "Copias automáticas en pausa. Puedes activarlas desde Programación en el centro de respaldos.";
            return "Copias automáticas: cada " + _s.Nube.AutomaticMinutes.ToString() +
                   " minutos con ZenviRel abierto. Cambia la programación en el centro de respaldos.";
        }

        /// <summary>
        /// Adds a label and a 500-wide text box below it and advances y by 60 in all (22 plus 38).
        /// Because the box is at least 360 wide, the card layout widens it.
        /// </summary>
        private TextBox Campo(Panel p, string etiqueta, ref int y)
        {
            p.Controls.Add(new Label { Text = etiqueta, Left = 16, Top = y, Width = 500 });
            y += 22;
            var txt = new TextBox { Left = 16, Top = y, Width = 500, Height = 28 };
            y += 38;
            p.Controls.Add(txt);
            return txt;
        }

        /// <summary>Campo de ruta con botón "Examinar…" a la derecha (para CSD).</summary>
        private TextBox CampoArchivo(Panel p, string etiqueta, string filtro, ref int y)
        {
            p.Controls.Add(new Label { Text = etiqueta, Left = 16, Top = y, Width = 500 });
            y += 22;
            var txt = new TextBox { Left = 16, Top = y, Width = 432, Height = 28 };
            var btn = new Button { Text = "Examinar…", Left = 452, Top = y - 1, Width = 64, Height = 30 };
            // Only a confirmed OK replaces the box text; cancelling leaves the current path.
            btn.Click += (_, __) =>
            {
                using var dlg = new OpenFileDialog { Filter = filtro };
                if (dlg.ShowDialog() == DialogResult.OK) txt.Text = dlg.FileName;
            };
            p.Controls.Add(txt);
            p.Controls.Add(btn);
            y += 38;
            return txt;
        }

        /// <summary>Campo de carpeta con botón "Examinar…" a la derecha (para multicajas).</summary>
        private TextBox CampoCarpeta(Panel p, string etiqueta, ref int y)
        {
            p.Controls.Add(new Label { Text = etiqueta, Left = 16, Top = y, Width = 500 });
            y += 22;
            var txt = new TextBox { Left = 16, Top = y, Width = 432, Height = 28 };
            var btn = new Button { Text = "Examinar…", Left = 452, Top = y - 1, Width = 64, Height = 30 };
            btn.Click += (_, __) =>
            {
                using var dlg = new FolderBrowserDialog { Description = "Selecciona la carpeta de datos compartida" };
                if (dlg.ShowDialog() == DialogResult.OK) txt.Text = dlg.SelectedPath;
            };
            p.Controls.Add(txt);
            p.Controls.Add(btn);
            y += 38;
            return txt;
        }

        /// <summary>
        /// Fills the terminal list from _s.Terminal.Listar. Each row shows machine name (marked
        /// when it is this machine), online state, user (a dash when empty) and time since last
        /// activity. If nothing is returned, a single placeholder row is added so the list is not
        /// blank.
        /// </summary>
        private void CargarTerminales()
        {
            if (_lvTerminales == null) return;
            _lvTerminales.Items.Clear();
            foreach (var t in _s.Terminal.Listar())
            {
                var nombre = t.Equipo + (t.EsEsteEquipo ? " (este equipo)" : "");
                var estado = t.EnLinea ? "En línea" : "Desconectada";
                var actividad = HaceCuanto(t.SegundosInactiva);
                var item = new System.Windows.Forms.ListViewItem(new[]
                {
                    nombre, estado, string.IsNullOrEmpty(t.Usuario) ? "—" : t.Usuario, actividad
                });
                item.ForeColor = t.EnLinea ? UiTheme.ExitoOscuro : UiTheme.TextoSuave;
                _lvTerminales.Items.Add(item);
            }
            if (_lvTerminales.Items.Count == 0)
                _lvTerminales.Items.Add(new System.Windows.Forms.ListViewItem(new[] { "(sin registros)", "", "", "" }));
        }

        /// <summary>
        /// Converts idle seconds to the largest whole unit, truncating. For example, 45 gives "hace
        /// 45 s", 150 gives "hace 2 min", 7200 gives "hace 2 h" and 200000 gives "hace 2 d".
        /// </summary>
        private static string HaceCuanto(double segundos)
        {
            if (segundos < 60) return "hace " + (int)segundos + " s";
            if (segundos < 3600) return "hace " + (int)(segundos / 60) + " min";
            if (segundos < 86400) return "hace " + (int)(segundos / 3600) + " h";
            return "hace " + (int)(segundos / 86400) + " d";
        }

        /// <summary>Convierte ESTE equipo en servidor de datos para las demás cajas.</summary>
        private void ConfigurarServidor()
        {
            string carpeta = AppPaths.DataDirectory;
            string maquina = System.Environment.MachineName;
            string ruta = @"\\" + maquina + @"\ZenviRel";

            var resp = System.Windows.Forms.MessageBox.Show(
                "Se configurará ESTE equipo como SERVIDOR de datos para las demás cajas:\n\n" +
                "•  Carpeta de datos: " + carpeta + "\n" +
                "•  Se compartirá en red como:  " + ruta + "\n" +
                "•  Se darán permisos de lectura/escritura\n" +
                "•  Se habilitará \"Compartir archivos e impresoras\" en el Firewall de Windows\n\n" +
                "Windows pedirá permiso de administrador. ¿Continuar?",
                "Configurar servidor",
                System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Question);
            if (resp != System.Windows.Forms.DialogResult.Yes) return;

            // Script de PowerShell: crea la carpeta (si no existe), la comparte y abre el firewall.
            var script =
@"param([string]$folder)
$ErrorActionPreference='Stop'
try {
  New-Item -ItemType Directory -Force -Path $folder | Out-Null
  $autenticados = (New-Object System.Security.Principal.SecurityIdentifier('S-1-5-11')).Translate([System.Security.Principal.NTAccount]).Value
  if (-not (Get-SmbShare -Name 'ZenviRel' -ErrorAction SilentlyContinue)) {
    New-SmbShare -Name 'ZenviRel' -Path $folder -ChangeAccess $autenticados | Out-Null
  } else {
    Grant-SmbShareAccess -Name 'ZenviRel' -AccountName $autenticados -AccessRight Change -Force | Out-Null
  }
  & icacls $folder /grant '*S-1-5-11:(OI)(CI)M' | Out-Null
  Get-NetFirewallRule -Group '@FirewallAPI.dll,-28502' -ErrorAction SilentlyContinue | Enable-NetFirewallRule -ErrorAction SilentlyContinue
  exit 0
} catch { exit 1 }
";
            try
            {
                // The script is written to a fixed name in the temp folder, so a later run
                // overwrites it. It is deleted after the process ends.
                string scriptPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zenvirel_servidor.ps1");
                System.IO.File.WriteAllText(scriptPath, script);
                // UseShellExecute must be true for the "runas" verb to request elevation. The
                // folder path is passed quoted as the script's parameter.
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + scriptPath + "\" \"" + carpeta + "\"",
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                };
                var proc = System.Diagnostics.Process.Start(psi);
                // Blocks the UI thread until the elevated script finishes, so the exit code is
                // ready to read.
                proc.WaitForExit();
                try { System.IO.File.Delete(scriptPath); } catch { }

                if (proc.ExitCode == 0)
                {
                    System.Windows.Forms.MessageBox.Show(
                        "¡Servidor configurado correctamente!\n\n" +
                        "En CADA caja, abre Configuración → Multicajas, escribe esta ruta en \"Carpeta compartida\":\n\n" +
                        ruta + "\n\n" +
                        "Luego presiona \"Configurar esta caja\" y reinicia el programa en esa caja.",
                        "Multicajas", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show(
                        "La configuración no se completó. Asegúrate de aceptar el permiso de administrador e inténtalo de nuevo.",
                        "Multicajas", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Se canceló el permiso de administrador. No se hicieron cambios.",
                    "Multicajas", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    "No se pudo configurar el servidor:\n\n" + ex.Message,
                    "Multicajas", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        /// <summary>Apunta ESTA caja a la ruta compartida ya escrita en el campo.</summary>
        private void ConfigurarCaja()
        {
            string ruta = _txtMulticaja.Text.Trim();
            if (string.IsNullOrWhiteSpace(ruta))
            {
                System.Windows.Forms.MessageBox.Show(
                    "Primero escribe la carpeta compartida del servidor (ej. \\\\SERVIDOR\\ZenviRel) en el campo de arriba.",
                    "Multicajas", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            try
            {
                // A missing or unreachable folder is reported here, before any write is tried.
                if (!System.IO.Directory.Exists(ruta))
                {
                    System.Windows.Forms.MessageBox.Show(
                        "No se encontró la carpeta del servidor:\n" + ruta +
                        "\n\nVerifica que el servidor esté encendido y configurado, y que escribiste bien la ruta.",
                        "Multicajas", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                // Writing and then deleting a file proves write access, which an existence check
                // alone does not show. Any IO or permission error goes to the catch below.
                string prueba = System.IO.Path.Combine(ruta, "prueba_acceso.tmp");
                System.IO.File.WriteAllText(prueba, "ok");
                System.IO.File.Delete(prueba);

                ZenviRel.Data.AppPaths.GuardarRutaDatos(ruta);

                System.Windows.Forms.MessageBox.Show(
                    "¡Caja configurada!\n\nSe conectará al servidor:\n" + ruta +
                    "\n\nCierra y vuelve a abrir el programa para que tome efecto.",
                    "Multicajas", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                Close();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    "No se pudo conectar con el servidor:\n\n" + ex.Message +
                    "\n\nRevisa permisos de escritura, que el servidor esté encendido, y que el Firewall del servidor permita \"Compartir archivos e impresoras\".",
                    "Multicajas", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Runs the same existence and write test as ConfigurarCaja without saving anything. An
        /// empty box is reported as local mode rather than as an error.
        /// </summary>
        private void ProbarCarpetaCompartida()
        {
            string ruta = _txtMulticaja.Text.Trim();
            if (string.IsNullOrWhiteSpace(ruta))
            {
                System.Windows.Forms.MessageBox.Show(
                    "Esta caja usa su propia base local (no hay carpeta compartida).",
                    "Multicajas", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            try
            {
                if (!System.IO.Directory.Exists(ruta))
                {
                    System.Windows.Forms.MessageBox.Show(
                        "No se encontró la carpeta:\n" + ruta + "\n\nVerifica que el equipo servidor esté encendido y la carpeta compartida.",
                        "Multicajas", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                // Probar escritura real
                string prueba = System.IO.Path.Combine(ruta, "prueba_acceso.tmp");
                System.IO.File.WriteAllText(prueba, "ok");
                System.IO.File.Delete(prueba);

                System.Windows.Forms.MessageBox.Show(
                    "¡Conexión correcta!\n\nLa carpeta existe y se puede leer y escribir. Esta caja puede compartir datos.",
                    "Multicajas", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    "No se pudo escribir en la carpeta compartida:\n\n" + ex.Message +
                    "\n\nRevisa: permisos de escritura en la carpeta, que el servidor esté encendido, y que el Firewall de Windows del servidor permita \"Compartir archivos e impresoras\".",
                    "Multicajas", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Requires both CSD file paths but allows an empty password, then hands all three to
        /// _s.Timbrado.ProbarCsd. The result's RFC, certificate number and validity dates are
        /// shown, with a warning icon when Vigente is false. Any exception, such as a wrong
        /// password or an unreadable file, is shown as a message.
        /// </summary>
        private void ProbarCsd()
        {
            var cer = _txtCsdCer.Text.Trim();
            var key = _txtCsdKey.Text.Trim();
            var pwd = _txtCsdPwd.Text;
            if (string.IsNullOrWhiteSpace(cer) || string.IsNullOrWhiteSpace(key))
            {
                MessageBox.Show("Selecciona primero los archivos .cer y .key del CSD.", "ZenviRel",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                var info = _s.Timbrado.ProbarCsd(cer, key, pwd);
                string estado = info.Vigente ? "VIGENTE" : "FUERA DE VIGENCIA";
                MessageBox.Show(
                    $"CSD cargado correctamente.\n\nRFC: {info.Rfc}\nNo. de certificado: {info.NumeroCertificado}\nVigencia: {info.VigenciaInicio:dd/MM/yyyy} a {info.VigenciaFin:dd/MM/yyyy}\nEstado: {estado}",
                    "Probar CSD",
                    MessageBoxButtons.OK,
                    info.Vigente ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo abrir el CSD:\n\n" + ex.Message, "Probar CSD",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>Da de alta los folios (timbres) comprados al PAC para esta sucursal.</summary>
        private void RecargarTimbres()
        {
            var n = PromptForm.Numero(this, "Recargar timbres", "¿Cuántos timbres deseas agregar al saldo de esta sucursal?", 100);
            if (n == null) return;
            int cantidad = (int)n.Value;
            if (cantidad <= 0) { MessageBox.Show("Cantidad no válida.", "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            int nuevo = _s.Cfdi.RecargarFolios(cantidad);
            _s.Config.Recargar();
            _lblFolios.Text = "Timbres disponibles: " + nuevo;
            MessageBox.Show("Se agregaron " + cantidad + " timbres. Saldo: " + nuevo + ".",
                "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Adds one 500-wide check box and advances y by 34.
        /// </summary>
        private CheckBox Check(Panel p, string etiqueta, ref int y)
        {
            var chk = new CheckBox { Text = etiqueta, Left = 16, Top = y, Width = 500, Height = 26 };
            p.Controls.Add(chk);
            y += 34;
            return chk;
        }

        /// <summary>
        /// Copies stored settings into the controls, using defaults for missing keys and falling
        /// back to a valid list entry when a stored value matches none. Secrets go through
        /// Secretos.Desproteger before being shown. The terminal list is loaded last.
        /// </summary>
        private void Cargar()
        {
            var c = _s.Config;
            // Tema
            var temaActual = c.Get("ui.tema", "azul");
            // Index 0 is the fallback when the stored theme key matches no entry in UiTheme.Temas.
            _cboTema.SelectedIndex = 0;
            for (int i = 0; i < UiTheme.Temas.Length; i++) if (UiTheme.Temas[i].Clave == temaActual) { _cboTema.SelectedIndex = i; break; }
            _txtNombre.Text = c.Get("negocio.nombre", "");
            _txtSucursal.Text = c.Get("negocio.sucursal", "");
            _txtDireccion.Text = c.Get("negocio.direccion", "");
            _txtTelefono.Text = c.Get("negocio.telefono", "");
            _txtRfc.Text = c.Get("negocio.rfc", "");
            _txtMensaje.Text = c.Get("ticket.mensaje", "");
            // Only 58 selects the first entry; any other stored width shows as 80 mm, and Guardar
            // will then save "80".
            _cboAncho.SelectedIndex = c.TicketAncho == 58 ? 0 : 1;
            var impSel = c.TicketImpresora;
            // A printer name that is no longer installed gives IndexOf -1, so the selection falls
            // back to "(ninguna)".
            int idx = string.IsNullOrEmpty(impSel) ? 0 : _cboImpresora.Items.IndexOf(impSel);
            _cboImpresora.SelectedIndex = idx < 0 ? 0 : idx;
            _cboImpresionTicket.SelectedIndex = c.TicketPreguntarImpresion ? 1 : 0;
            _chkLotesTicket.Checked = c.TicketMostrarLotesCaducidad;
            _chkElegirLotes.Checked = c.VentaElegirLotes;
            _chkNotaCarta.Checked = c.VentaNotaCarta;
            _chkCajon.Checked = c.AbrirCajon;
            _chkBalanza.Checked = c.GetBool("balanza.activa", false);
            _cboBalanzaTipo.SelectedIndex = c.Get("balanza.tipo", "peso") == "precio" ? 1 : 0;
            _txtBalanzaPrefijos.Text = c.Get("balanza.prefijos", "20,21,22,23,24,25,26,27,28,29");
            _txtBalanzaDivisor.Text = c.GetDecimal("balanza.divisor", 1000m).ToString("0.##", CultureInfo.CurrentCulture);
            _cboBalanzaPuerto.Text = c.Get("balanza.puerto", "");
            // Only the listed rates can be selected. A stored value such as 115200 leaves
            // SelectedIndex at -1, and the next line falls back to 9600.
            _cboBalanzaBaud.SelectedItem = c.GetInt("balanza.baud", 9600).ToString(CultureInfo.InvariantCulture);
            if (_cboBalanzaBaud.SelectedIndex < 0) _cboBalanzaBaud.SelectedItem = "9600";
            _cboBalanzaUnidad.SelectedItem = c.Get("balanza.unidad_serial", "kg");
            if (_cboBalanzaUnidad.SelectedIndex < 0) _cboBalanzaUnidad.SelectedIndex = 0;
            _txtMoneda.Text = c.MonedaSimbolo;
            _chkImpActivo.Checked = c.ImpuestoActivo;
            // The rate is stored as a fraction and shown as a percent. For example, 0.16 displays
            // as "16", formatted in the user's culture.
            _txtTasa.Text = (c.ImpuestoTasa * 100m).ToString("0.##", CultureInfo.CurrentCulture);
            _chkImpIncluido.Checked = c.ImpuestoIncluido;
            _chkPuntos.Checked = c.GetBool("puntos.activo", false);
            _txtPuntosPorPeso.Text = c.GetDecimal("puntos.acumula_por_peso", 10m).ToString("0.##", CultureInfo.CurrentCulture);
            _txtPuntosValor.Text = c.GetDecimal("puntos.valor_punto", 1m).ToString("0.##", CultureInfo.CurrentCulture);
            // Facturación electrónica
            _chkCfdi.Checked = c.GetBool("cfdi.activo", false);
            _txtRazonSocial.Text = c.Get("negocio.razon_social", "");
            _txtCfdiCp.Text = c.Get("negocio.cp", "");
            var regSel = c.Get("negocio.regimen_fiscal", "");
            // Cleared first so a stored code that matches no OpcionSat.Clave leaves no regime
            // selected. Guardar then saves an empty code.
            _cboRegimen.SelectedIndex = -1;
            for (int i = 0; i < _cboRegimen.Items.Count; i++)
                if (((OpcionSat)_cboRegimen.Items[i]).Clave == regSel) { _cboRegimen.SelectedIndex = i; break; }
            _txtCfdiSerie.Text = c.Get("cfdi.serie", "F");
            _cboCfdiAmbiente.SelectedIndex = c.Get("cfdi.pac_ambiente", "sandbox") == "produccion" ? 1 : 0;
            _txtCsdCer.Text = c.Get("cfdi.csd_cer_path", "");
            _txtCsdKey.Text = c.Get("cfdi.csd_key_path", "");
            _txtCsdPwd.Text = ZenviRel.Services.Secretos.Desproteger(c.Get("cfdi.csd_password", ""));
            _txtPacUsuario.Text = c.Get("cfdi.pac_usuario", "");
            _txtPacToken.Text = ZenviRel.Services.Secretos.Desproteger(c.Get("cfdi.pac_token", ""));
            _lblFolios.Text = "Timbres disponibles: " + c.GetInt("cfdi.folios_saldo", 0);
            _txtMulticaja.Text = ZenviRel.Data.AppPaths.RutaDatosConfigurada() ?? "";
            CargarTerminales();
        }

        /// <summary>
        /// Validates and parses the numeric fields, builds one dictionary of every config key, and
        /// lets the logo editor add to it. It saves the dictionary in one call, stores the shared
        /// data path if it changed, logs an audit entry and closes. With mostrarConfirmacion false,
        /// no messages are shown and errors are rethrown to the caller instead of displayed.
        /// </summary>
        private void Guardar(bool mostrarConfirmacion = true)
        {
            try
            {
                decimal tasa;
                // A bad rate is an error only when tax is enabled. With tax off, an unparsable
                // entry leaves tasa at 0 and a rate of 0 is saved.
                if (!decimal.TryParse(_txtTasa.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out tasa) && _chkImpActivo.Checked)
                    throw new FormatException("La tasa de impuesto no es válida. Escribe un número, por ejemplo 16.");
                var factor = tasa / 100m; // 15 -> 0.15

                decimal acumulaPeso;
                // A points ratio that does not parse, or is zero or negative, silently becomes the
                // default of 10. The same rule gives 1 for point value and 1000 for the scale
                // divisor.
                if (!decimal.TryParse(_txtPuntosPorPeso.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out acumulaPeso) || acumulaPeso <= 0)
                    acumulaPeso = 10m;
                decimal valorPunto;
                if (!decimal.TryParse(_txtPuntosValor.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out valorPunto) || valorPunto <= 0)
                    valorPunto = 1m;
                decimal divisorBalanza;
                if (!decimal.TryParse(_txtBalanzaDivisor.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out divisorBalanza) || divisorBalanza <= 0)
                    divisorBalanza = 1000m;

                // A missing selection falls back to the first theme. Comparing with
                // UiTheme.TemaActual decides whether to add the restart note.
                string tema = UiTheme.Temas[_cboTema.SelectedIndex < 0 ? 0 : _cboTema.SelectedIndex].Clave;
                bool temaCambio = tema != UiTheme.TemaActual;

                // Numbers are parsed in the user's culture but stored with InvariantCulture. For
                // example, "16" becomes "0.16" whatever the decimal separator. Flags are stored as
                // "1" or "0", and empty currency and series fall back to "$" and "F".
                var datos = new System.Collections.Generic.Dictionary<string, string>
                {
                    ["ui.tema"] = tema,
                    ["negocio.nombre"] = _txtNombre.Text.Trim(),
                    ["negocio.sucursal"] = _txtSucursal.Text.Trim(),
                    ["negocio.direccion"] = _txtDireccion.Text.Trim(),
                    ["negocio.telefono"] = _txtTelefono.Text.Trim(),
                    ["negocio.rfc"] = _txtRfc.Text.Trim(),
                    ["ticket.mensaje"] = _txtMensaje.Text.Trim(),
                    ["ticket.ancho"] = _cboAncho.SelectedIndex == 0 ? "58" : "80",
                    ["ticket.impresora"] = _cboImpresora.SelectedIndex <= 0 ? "" : _cboImpresora.SelectedItem.ToString()!,
                    ["ticket.preguntar_impresion"] = _cboImpresionTicket.SelectedIndex == 1 ? "1" : "0",
                    ["ticket.mostrar_lotes_caducidad"] = _chkLotesTicket.Checked ? "1" : "0",
                    ["venta.elegir_lotes"] = _chkElegirLotes.Checked ? "1" : "0",
                    ["venta.nota_carta"] = _chkNotaCarta.Checked ? "1" : "0",
                    ["ticket.abrir_cajon"] = _chkCajon.Checked ? "1" : "0",
                    ["balanza.activa"] = _chkBalanza.Checked ? "1" : "0",
                    ["balanza.tipo"] = _cboBalanzaTipo.SelectedIndex == 1 ? "precio" : "peso",
                    ["balanza.prefijos"] = _txtBalanzaPrefijos.Text.Trim(),
                    ["balanza.divisor"] = divisorBalanza.ToString(CultureInfo.InvariantCulture),
                    ["balanza.puerto"] = _cboBalanzaPuerto.Text.Trim(),
                    ["balanza.baud"] = _cboBalanzaBaud.SelectedItem?.ToString() ?? "9600",
                    ["balanza.unidad_serial"] = _cboBalanzaUnidad.SelectedItem?.ToString() ?? "kg",
                    ["moneda.simbolo"] = string.IsNullOrWhiteSpace(_txtMoneda.Text) ? "$" : _txtMoneda.Text.Trim(),
                    ["impuesto.activo"] = _chkImpActivo.Checked ? "1" : "0",
                    ["impuesto.tasa"] = factor.ToString(CultureInfo.InvariantCulture),
                    ["impuesto.incluido"] = _chkImpIncluido.Checked ? "1" : "0",
                    ["puntos.activo"] = _chkPuntos.Checked ? "1" : "0",
                    ["puntos.acumula_por_peso"] = acumulaPeso.ToString(CultureInfo.InvariantCulture),
                    ["puntos.valor_punto"] = valorPunto.ToString(CultureInfo.InvariantCulture),
                    ["cfdi.activo"] = _chkCfdi.Checked ? "1" : "0",
                    ["negocio.razon_social"] = _txtRazonSocial.Text.Trim(),
                    ["negocio.cp"] = _txtCfdiCp.Text.Trim(),
                    ["negocio.regimen_fiscal"] = (_cboRegimen.SelectedItem is OpcionSat regimen) ? regimen.Clave : "",
                    ["cfdi.serie"] = string.IsNullOrWhiteSpace(_txtCfdiSerie.Text) ? "F" : _txtCfdiSerie.Text.Trim(),
                    ["cfdi.pac_ambiente"] = _cboCfdiAmbiente.SelectedIndex == 1 ? "produccion" : "sandbox",
                    ["cfdi.csd_cer_path"] = _txtCsdCer.Text.Trim(),
                    ["cfdi.csd_key_path"] = _txtCsdKey.Text.Trim(),
                    ["cfdi.csd_password"] = Secretos.Proteger(_txtCsdPwd.Text),
                    ["cfdi.pac_usuario"] = _txtPacUsuario.Text.Trim(),
                    ["cfdi.pac_token"] = Secretos.Proteger(_txtPacToken.Text.Trim())
                };
                // The logo editor writes its entries into the same dictionary before the save, so
                // logo and settings are stored together.
                _logo.Apply(datos);
                _s.Config.GuardarVarios(datos);
                string rutaActual = ZenviRel.Data.AppPaths.RutaDatosConfigurada() ?? "";
                string rutaNueva = _txtMulticaja.Text.Trim();
                // Paths are compared ignoring case, so "\\SERVIDOR\ZenviRel" and
                // "\\servidor\zenvirel" count as the same and trigger no restart notice.
                bool rutaCambio = !string.Equals(rutaActual, rutaNueva, System.StringComparison.OrdinalIgnoreCase);
                if (rutaCambio) ZenviRel.Data.AppPaths.GuardarRutaDatos(rutaNueva);
                // The audit entry uses the current session's user id, so a session user must be
                // present when saving.
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "configuracion.editar");
                // A changed data path takes priority over the theme message; the path notice,
                // naming "este equipo" when emptied, replaces it.
                if (rutaCambio)
                {
                    if (mostrarConfirmacion)
                        MessageBox.Show("Configuración guardada.\n\nCambiaste la carpeta de datos (multicaja). Cierra y vuelve a abrir el programa para que tome efecto.\n\nNueva ubicación: " + (string.IsNullOrEmpty(rutaNueva) ? "este equipo" : rutaNueva),
                            "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Close();
                    return;
                }
                if (mostrarConfirmacion && temaCambio)
                    MessageBox.Show("Configuración guardada.\n\nEl nuevo tema se aplicará al reiniciar el programa.",
                        "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else if (mostrarConfirmacion)
                    MessageBox.Show("Configuración guardada.", "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
            catch (Exception ex)
            {
                if (!mostrarConfirmacion) throw;
                MessageBox.Show(ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Requires a port, takes the baud rate from the selected item (9600 if none) and the unit
        /// (kg if none), and opens the scale test dialog with them.
        /// </summary>
        private void ProbarBascula()
        {
            string puerto = _cboBalanzaPuerto.Text.Trim();
            if (puerto.Length == 0)
            {
                MessageBox.Show("Elige o escribe el puerto de la báscula.", "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            int baud = int.Parse(_cboBalanzaBaud.SelectedItem?.ToString() ?? "9600", CultureInfo.InvariantCulture);
            using var dlg = new BasculaPruebaForm(puerto, baud, _cboBalanzaUnidad.SelectedItem?.ToString() ?? "kg");
            dlg.ShowDialog(this);
        }

        /// <summary>
        /// Sends a short ESC/POS test ticket straight to the selected printer as raw bytes. When
        /// the drawer option is checked, the drawer-open command is appended after the cut. Any
        /// failure, including an unavailable encoding or printer, is shown as a message.
        /// </summary>
        private void ProbarImpresora()
        {
            if (_cboImpresora.SelectedIndex <= 0)
            {
                MessageBox.Show("Seleccione una impresora.", "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Demo con acentos para verificar página de códigos (CP858) en la impresora.
            string printer = _cboImpresora.SelectedItem.ToString()!;
            try
            {
                // Text is encoded with code page 858 to match the EscPos.CodePage858 command sent
                // before it, so the accented test line prints correctly only when both agree.
                var enc = Encoding.GetEncoding(858);
                var b = new List<byte>();
                b.AddRange(EscPos.Init());
                b.AddRange(EscPos.CodePage858());
                b.AddRange(EscPos.Align(1));
                // Byte 10 is a line feed, which ends each printed line.
                b.AddRange(enc.GetBytes("ZENVIREL")); b.Add(10);
                b.AddRange(enc.GetBytes("Prueba de impresion")); b.Add(10);
                b.AddRange(enc.GetBytes("Acentos: áéíóú ñ")); b.Add(10);
                b.AddRange(EscPos.Feed(3)); b.AddRange(EscPos.Cut());
                if (_chkCajon.Checked) b.AddRange(EscPos.AbrirCajon());
                RawPrinterHelper.EnviarBytes(printer, b.ToArray());
                MessageBox.Show("Prueba enviada a la impresora.", "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo imprimir:\n" + ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
