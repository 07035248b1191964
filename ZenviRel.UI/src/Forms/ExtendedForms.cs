/*
 * Windows Forms screens for a point-of-sale app, each building its controls in code and loading
 * data through AppServices. BitacoraForm loads audit entries for a date range, then filters them
 * by register in memory. BuscarProductoForm searches products as the user types and returns the
 * pick through Seleccionado with DialogResult.OK. BusinessLogoEditor turns an image file into a
 * base64 PNG and two packed one-bit raster strings, and holds them until Apply copies them into
 * the caller's dictionary. CaducidadesForm lists lots that are expired or about to expire, and
 * opens a write-off dialog for the selected lot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ZenviRel.Core;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Forms
{
    /// <summary>Bitácora: qué se registró en cada caja (ventas, cortes, timbrado...).</summary>
    public class BitacoraForm : Form
    {
        /// <summary>
        /// Supplies the data for this form; only Auditoria.Listar is used here.
        /// </summary>
        private readonly AppServices _s;
        private DateTimePicker _dtDesde, _dtHasta;
        private ComboBox _cboCaja;
        private DataGridView _grid;
        private Label _lblResumen;
        /// <summary>
        /// Holds the entries for the last date range loaded; Refrescar filters this list without
        /// querying again, so changing the register only redraws the grid.
        /// </summary>
        private List<Auditoria> _datos = new List<Auditoria>();

        public BitacoraForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            // Cargar runs after ConstruirUi because it reads the date pickers and fills _cboCaja
            // and _grid.
            Cargar();
        }

        private void ConstruirUi()
        {
            Text = "Bitácora (actividad por caja)";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1000, 600);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            Panel header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            header.Controls.Add(new Label
            {
                Text = "  Bitácora — actividad por caja", ForeColor = Color.White,
                Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft
            });

            Panel top = new Panel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(10, 8, 10, 8) };
            top.Controls.Add(new Label { Text = "Del:", Left = 6, Top = 16, Width = 32 });
            _dtDesde = new DateTimePicker { Left = 40, Top = 12, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            top.Controls.Add(new Label { Text = "Al:", Left = 170, Top = 16, Width = 26 });
            _dtHasta = new DateTimePicker { Left = 198, Top = 12, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            top.Controls.Add(_dtDesde);
            top.Controls.Add(_dtHasta);
            top.Controls.Add(new Label { Text = "Caja:", Left = 332, Top = 16, Width = 40 });
            _cboCaja = new ComboBox { Left = 374, Top = 12, Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
            // Choosing a register only re-filters the loaded rows; only Buscar queries again with
            // the new dates.
            _cboCaja.SelectedIndexChanged += (a, b) => Refrescar();
            top.Controls.Add(_cboCaja);
            Button btnBuscar = new Button { Text = "Buscar", Left = 548, Top = 10, Width = 100, Height = 30 };
            UiTheme.EstiloBoton(btnBuscar, UiTheme.Acento); btnBuscar.Height = 30;
            btnBuscar.Click += (a, b) => Cargar();
            top.Controls.Add(btnBuscar);

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            // Auto-sizing is off so the fixed widths from Col apply; only Detalle stretches to
            // fill the rest.
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Fecha", "Fecha", 140));
            _grid.Columns.Add(Col("Caja", "Caja", 150));
            _grid.Columns.Add(Col("Usuario", "Usuario", 150));
            _grid.Columns.Add(Col("Accion", "Acción", 180));
            _grid.Columns.Add(Col("Detalle", "Detalle", 330, true));

            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(10, 8, 10, 8) };
            _lblResumen = new Label
            {
                Dock = DockStyle.Left, Width = 400, Font = UiTheme.FuenteBase,
                ForeColor = UiTheme.Primario, TextAlign = ContentAlignment.MiddleLeft
            };
            Button btnCerrar = new Button { Text = "Cerrar", Dock = DockStyle.Right, Width = 140, Height = 34 };
            UiTheme.EstiloBoton(btnCerrar, UiTheme.Primario);
            btnCerrar.Click += (a, b) => Close();
            bottom.Controls.Add(btnCerrar); bottom.Controls.Add(_lblResumen);

            // Docked controls added later take the outer edge, so header sits above the filter
            // bar, and the Fill grid, added first, takes only the space left over.
            Controls.Add(_grid); Controls.Add(bottom); Controls.Add(top); Controls.Add(header);
        }

        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false)
        {
            DataGridViewTextBoxColumn c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            return c;
        }

        private void Cargar()
        {
            _datos = _s.Auditoria.Listar(_dtDesde.Value, _dtHasta.Value);

            // Lista de cajas presentes
            string seleccion = _cboCaja.SelectedItem as string;
            // The previous selection was saved before clearing so it can be restored if that
            // register still appears in the new range.
            _cboCaja.Items.Clear();
            _cboCaja.Items.Add("Todas");
            List<string> visto = new List<string>();
            foreach (Auditoria a in _datos)
            {
                // A blank Equipo is shown as "(sin caja)"; Refrescar makes the same substitution,
                // so filtering on that entry finds these rows.
                string caja = string.IsNullOrEmpty(a.Equipo) ? "(sin caja)" : a.Equipo;
                // Each register is listed once, in the order it first appears in _datos.
                if (!visto.Contains(caja)) { visto.Add(caja); _cboCaja.Items.Add(caja); }
            }
            // Example: "Caja 2" was selected but the new range has no entries from it, so IndexOf
            // gives -1 and the selection falls back to 0, "Todas". On first load SelectedItem is
            // null, which also gives 0.
            int idx = seleccion != null ? _cboCaja.Items.IndexOf(seleccion) : 0;
            _cboCaja.SelectedIndex = idx < 0 ? 0 : idx;
            Refrescar();
        }

        private void Refrescar()
        {
            // Index 0 is "Todas" and -1 means nothing is selected; both leave caja null, which
            // shows every row.
            string caja = _cboCaja.SelectedIndex <= 0 ? null : _cboCaja.SelectedItem as string;
            _grid.Rows.Clear();
            int n = 0;
            foreach (Auditoria a in _datos)
            {
                string c = string.IsNullOrEmpty(a.Equipo) ? "(sin caja)" : a.Equipo;
                if (caja != null && c != caja) continue;
                // A missing user is shown as a dash and a missing detail as an empty cell.
                _grid.Rows.Add(a.Fecha.ToString("dd/MM/yyyy HH:mm:ss"), c,
                    string.IsNullOrEmpty(a.UsuarioNombre) ? "—" : a.UsuarioNombre,
                    AccionTexto(a.Accion), a.Detalle ?? "");
                n++;
            }
            // Example: 12 rows under "Caja 1" give "12 movimientos en Caja 1"; with no filter the
            // text is just "12 movimientos".
            _lblResumen.Text = n + " movimientos" + (caja != null ? " en " + caja : "");
        }

        private static string AccionTexto(string accion)
        {
            // Known action codes get readable labels; any other code, null included, is returned
            // unchanged.
            switch (accion)
            {
                case "venta": return "Venta registrada";
                case "venta.cancelar": return "Venta cancelada";
                case "caja.apertura": return "Apertura de caja";
                case "caja.entrada": return "Entrada de dinero";
                case "caja.salida": return "Salida de dinero";
                case "caja.corte": return "Corte de caja";
                case "cfdi.timbrar": return "Factura timbrada";
                case "cfdi.cancelar": return "Factura cancelada";
                case "cfdi.global": return "Factura global";
                case "configuracion.editar": return "Configuración editada";
                default: return accion;
            }
        }
    }

    /// <summary>Buscador de producto: F3 durante la venta.</summary>
    public class BuscarProductoForm : Form
    {
        private readonly AppServices _s;
        private TextBox _txt;
        private DataGridView _grid;
        private List<Producto> _resultados = new List<Producto>();

        /// <summary>
        /// Set only by Elegir, together with DialogResult.OK; it stays null when the dialog is
        /// closed any other way.
        /// </summary>
        public Producto Seleccionado { get; private set; }

        public BuscarProductoForm(AppServices s, string terminoInicial)
        {
            _s = s;
            Text = "Buscar producto";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(700, 500);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            UiTheme.AjustarAlMonitor(this);

            // Text is set before the TextChanged handler is attached, so the initial term does not
            // start a search here; the Buscar call at the end of the constructor does that.
            _txt = new TextBox
            {
                Dock = DockStyle.Top, Font = new Font("Segoe UI", 14f), Height = 36,
                Text = terminoInicial ?? ""
            };
            _txt.TextChanged += (a, b) => Buscar();
            _txt.KeyDown += (a, e) =>
            {
                // Enter with exactly one match picks it at once; otherwise focus moves to the grid
                // so the user can choose with the arrows and Enter. SuppressKeyPress keeps the key
                // from reaching the text box.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; if (_resultados.Count == 1) Elegir(0); else _grid.Focus(); }
                else if (e.KeyCode == Keys.Down && _grid.Rows.Count > 0) { _grid.Focus(); _grid.CurrentCell = _grid.Rows[0].Cells[0]; }
            };

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Codigo", "Código", 130));
            _grid.Columns.Add(Col("Nombre", "Producto", 320, true));
            _grid.Columns.Add(Col("Precio", "Precio", 110));
            _grid.Columns.Add(Col("Exist", "Exist.", 90));
            // RowIndex -1 is the header row, so double-clicking the header picks nothing.
            _grid.CellDoubleClick += (a, e) => { if (e.RowIndex >= 0) Elegir(e.RowIndex); };
            // Enter picks the current row instead of letting the grid move to the next one.
            _grid.KeyDown += (a, e) => { if (e.KeyCode == Keys.Return && _grid.CurrentRow != null) { e.SuppressKeyPress = true; Elegir(_grid.CurrentRow.Index); } };

            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(8) };
            Button btnElegir = new Button { Text = "Elegir (Enter)", Dock = DockStyle.Right, Width = 160 };
            UiTheme.EstiloBoton(btnElegir);
            btnElegir.Click += (a, b) => { if (_grid.CurrentRow != null) Elegir(_grid.CurrentRow.Index); };
            bottom.Controls.Add(btnElegir);

            Controls.Add(_grid); Controls.Add(bottom); Controls.Add(_txt);
            Buscar();
            // Focus is set on Shown because the text box cannot take focus before the form is
            // visible.
            Shown += (a, b) => _txt.Focus();
        }

        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false)
        {
            DataGridViewTextBoxColumn c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            return c;
        }

        private void Buscar()
        {
            // Runs on every keystroke with the trimmed text and a limit of 100 passed to
            // Productos.Buscar. The grid is rebuilt with one row per result, so the row count
            // equals _resultados.Count, which Elegir uses for its bounds check.
            _resultados = _s.Productos.Buscar(_txt.Text.Trim(), 100);
            _grid.Rows.Clear();
            foreach (Producto p in _resultados)
                _grid.Rows[_grid.Rows.Add(p.CodigoBarras, p.Nombre, UiTheme.Money(p.PrecioVenta), p.Existencia.ToString("0.###"))].Tag = p;
        }

        private void Elegir(int index)
        {
            // Each row carries its product in Tag, so the choice holds after the grid is sorted.
            if (index < 0 || index >= _resultados.Count) return;
            Seleccionado = (Producto)_grid.Rows[index].Tag;
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    public sealed class BusinessLogoEditor : UserControl
    {
        /// <summary>
        /// Setting keys under which the constructor reads the three values and Apply writes them
        /// back.
        /// </summary>
        public const string PngKey = "negocio.logo_png";
        public const string Raster58Key = "negocio.logo_raster58";
        public const string Raster80Key = "negocio.logo_raster80";
        /// <summary>
        /// Base64 strings: the PNG used for the preview and the raster data for the two sizes; an
        /// empty string means no logo.
        /// </summary>
        private string _png, _r58, _r80;
        /// <summary>
        /// Set by a load or a removal; until then Apply writes nothing, so saving the settings
        /// leaves the stored values as they were.
        /// </summary>
        private bool _changed;
        private readonly PictureBox _preview;
        private readonly Label _status;

        /// <summary>
        /// Receives the current values, unsaved ones included, when "Ver ticket" is pressed.
        /// </summary>
        public Action<string, string, string> PreviewRequested { get; set; }

        /// <summary>
        /// get returns the stored value for each key; ShowLogo then shows the PNG or the no-logo
        /// message.
        /// </summary>
        public BusinessLogoEditor(Func<string, string> get)
        {
            Size = new Size(510, 215);
            Controls.Add(new Label { Text = "Logo del negocio para el ticket", Left = 0, Top = 0, Width = 500, Height = 25, Font = new Font(Font, FontStyle.Bold) });
            _preview = new PictureBox { Left = 0, Top = 30, Width = 180, Height = 110, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, SizeMode = PictureBoxSizeMode.Zoom, AccessibleName = "Vista previa del logo" };
            Controls.Add(_preview);
            Button load = new Button { Text = "Cargar logo...", Left = 195, Top = 30, Width = 170, Height = 36 };
            load.Click += (s, e) => Choose();
            Controls.Add(load);
            Button preview = new Button { Text = "Ver ticket", Left = 375, Top = 30, Width = 130, Height = 36 };
            preview.Click += (s, e) => PreviewRequested?.Invoke(_png, _r58, _r80);
            Controls.Add(preview);
            Button remove = new Button { Text = "Quitar logo", Left = 195, Top = 77, Width = 170, Height = 36 };
            // Removing stores empty strings and marks a change, so Apply clears all three keys.
            remove.Click += (s, e) => { _png = _r58 = _r80 = ""; _changed = true; ShowLogo(); };
            Controls.Add(remove);
            _status = new Label { Left = 0, Top = 148, Width = 500, Height = 28 };
            Controls.Add(_status);
            Controls.Add(new Label { Text = "PNG, JPG o BMP; hasta 5 MB y 4096 × 4096 píxeles.\nLa impresora térmica imprime el logo en blanco y negro.", Left = 0, Top = 177, Width = 500, Height = 36 });
            _png = get(PngKey); _r58 = get(Raster58Key); _r80 = get(Raster80Key);
            ShowLogo();
        }

        private void Choose()
        {
            using (OpenFileDialog d = new OpenFileDialog { Title = "Selecciona el logo de tu negocio", Filter = "Imágenes PNG, JPG o BMP|*.png;*.jpg;*.jpeg;*.bmp", CheckFileExists = true })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // Any failure in LoadFile, whether in reading, size, format or decoding, is shown
                // as a warning. The previous logo stays because LoadFile assigns its fields only
                // at the end.
                try
                {
                    LoadFile(d.FileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "No se pudo cargar el logo. " + ex.Message,
                        "Logo del negocio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        public void LoadFile(string path)
        {
            FileInfo info = new FileInfo(path);
            // The size is checked from file info before reading so an oversized file is never
            // loaded; it is checked again on the bytes actually read, which also rejects an empty
            // file.
            if (info.Length > 5L * 1024L * 1024L) throw new ArgumentException("El archivo debe pesar como máximo 5 MB.");
            byte[] bytes = File.ReadAllBytes(path);
            if (bytes.Length == 0 || bytes.Length > 5 * 1024 * 1024) throw new ArgumentException("El archivo debe pesar como máximo 5 MB.");
            // Decoding from an in-memory copy leaves the file unlocked; validateImageData set to
            // true makes FromStream check the data up front.
            using (MemoryStream input = new MemoryStream(bytes))
            using (Image original = Image.FromStream(input, true, true))
            {
                if (original.Width > 4096 || original.Height > 4096)
                    throw new ArgumentException("La imagen debe medir como máximo 4096 × 4096 píxeles.");
                // The format comes from the decoded data, not the extension, so for example a GIF
                // renamed to .png is rejected.
                if (original.RawFormat.Guid != System.Drawing.Imaging.ImageFormat.Png.Guid && original.RawFormat.Guid != System.Drawing.Imaging.ImageFormat.Jpeg.Guid && original.RawFormat.Guid != System.Drawing.Imaging.ImageFormat.Bmp.Guid)
                    throw new ArgumentException("Usa una imagen PNG, JPG o BMP.");
                using (Bitmap b58 = Fit(original, 384, 160))
                using (Bitmap b80 = Fit(original, 576, 240))
                using (MemoryStream png = new MemoryStream())
                {
                    // The stored PNG is the larger fitted copy, not the original, so it is at most
                    // 576 × 240.
                    b80.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                    string pngValue = Convert.ToBase64String(png.ToArray());
                    string r58 = Convert.ToBase64String(Raster(b58)); string r80 = Convert.ToBase64String(Raster(b80));
                    // The fields are assigned only after every conversion has succeeded, so no
                    // half-updated state is left.
                    _png = pngValue; _r58 = r58; _r80 = r80; _changed = true; ShowLogo();
                }
            }
        }

        private static Bitmap Fit(Image src, int maxW, int maxH)
        {
            // The scale factor is the tighter of the two limits, capped at 1 so small images are
            // not enlarged. Example: 1000 × 500 into 384 × 160 gives min(1, 0.384, 0.32) = 0.32,
            // so 320 × 160; into 576 × 240 it gives 0.48, so 480 × 240.
            double ratio = Math.Min(1.0, Math.Min((double)maxW / src.Width, (double)maxH / src.Height));
            // Math.Max(1, ...) keeps a very thin image at least one pixel wide or high.
            Bitmap target = new Bitmap(Math.Max(1, (int)(src.Width * ratio)), Math.Max(1, (int)(src.Height * ratio)));
            // Clearing to white first makes transparent areas white; otherwise the new bitmap's
            // transparent pixels read as black, and Raster would mark them as dark.
            using (Graphics g = Graphics.FromImage(target)) { g.Clear(Color.White); g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; g.DrawImage(src, 0, 0, target.Width, target.Height); }
            return target;
        }

        private static byte[] Raster(Bitmap b)
        {
            // Each row is packed one bit per pixel, rounded up to whole bytes, after an 8-byte
            // header. Example: 320 × 160 gives row = 40 and an array of 8 + 40 × 160 = 6408 bytes.
            int row = (b.Width + 7) / 8; byte[] o = new byte[8 + row * b.Height];
            // The first four bytes are fixed. Bytes 4–5 hold the row width in bytes and bytes 6–7
            // the height, low byte first; for 320 × 160 that is 40, 0, 160, 0.
            o[0] = 29; o[1] = 118; o[2] = 48; o[3] = 0; o[4] = (byte)row; o[5] = (byte)(row >> 8); o[6] = (byte)b.Height; o[7] = (byte)(b.Height >> 8);
            // The weights add up to 1000, so the 160000 limit sets a bit for pixels whose weighted
            // brightness is below 160 of 255. The leftmost pixel takes the highest bit; e.g. x =
            // 10 sets 128 >> 2 = 32 in byte 1 of its row.
            for (int y = 0; y < b.Height; y++) for (int x = 0; x < b.Width; x++) { Color p = b.GetPixel(x, y); if (p.R * 299 + p.G * 587 + p.B * 114 < 160000) o[8 + y * row + x / 8] |= (byte)(128 >> (x % 8)); }
            return o;
        }

        private void ShowLogo()
        {
            // The old image is disposed before it is replaced, since the PictureBox does not
            // dispose images on its own.
            _preview.Image?.Dispose(); _preview.Image = null;
            // Copying into a new Bitmap lets the stream and the decoded image be disposed while
            // the preview keeps its own copy.
            try { if (!string.IsNullOrEmpty(_png)) using (MemoryStream s = new MemoryStream(Convert.FromBase64String(_png))) using (Image image = Image.FromStream(s)) _preview.Image = new Bitmap(image); }
            catch { _status.Text = "Logo no legible. Puedes cargarlo de nuevo."; return; }
            // Messages are chosen in this order: a pending change first, then no logo, then a
            // saved logo. A decoding failure has already returned with its own message.
            _status.Text = _changed ? "Pulsa Guardar para aplicar el cambio." : _preview.Image == null ? "Sin logo: el ticket conserva el nombre del negocio." : "Logo guardado. Puedes cambiarlo o quitarlo.";
        }

        public void Apply(System.Collections.Generic.IDictionary<string, string> values)
        {
            // All three keys are written together, so the PNG and both rasters always come from
            // the same image or are all cleared.
            if (_changed) { values[PngKey] = _png; values[Raster58Key] = _r58; values[Raster80Key] = _r80; }
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the last preview bitmap that ShowLogo created.
            if (disposing) _preview.Image?.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>Caducidades: lotes próximos a caducar y caducados.</summary>
    public class CaducidadesForm : Form
    {
        private readonly AppServices _s;
        private DataGridView _grid;
        private NumericUpDown _numDias;
        private RadioButton _rbPorCaducar, _rbCaducados;
        private Label _lblResumen;
        /// <summary>
        /// The lots shown in the grid; each row also carries its lot in Tag for Resaltar and
        /// DarDeBaja.
        /// </summary>
        private List<Lote> _datos = new List<Lote>();

        public CaducidadesForm(AppServices s)
        {
            _s = s;
            Text = "Caducidades";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(820, 560);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            Panel header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  Caducidades", ForeColor = Color.White, Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });

            Panel top = new Panel { Dock = DockStyle.Top, Height = 54, Padding = new Padding(10, 12, 10, 8) };
            _rbPorCaducar = new RadioButton { Text = "Próximos a caducar", Left = 12, Top = 14, Width = 170, Checked = true };
            _rbCaducados = new RadioButton { Text = "Caducados", Left = 190, Top = 14, Width = 110 };
            // Only this radio has a handler. Switching to either view checks or unchecks it, so
            // CheckedChanged fires once per switch.
            _rbPorCaducar.CheckedChanged += (a, b) => Cargar();
            Label lblDias = new Label { Text = "Días:", Left = 320, Top = 16, Width = 40 };
            // Value is set before the ValueChanged handler is attached, so nothing loads during
            // construction. DiasAlerta must be between 1 and 999, or NumericUpDown throws.
            _numDias = new NumericUpDown { Left = 362, Top = 12, Width = 70, Minimum = 1, Maximum = 999, Value = s.Lotes.DiasAlerta };
            // The day count only affects the upcoming view; Cargar disables the spinner in the
            // expired view.
            _numDias.ValueChanged += (a, b) => { if (_rbPorCaducar.Checked) Cargar(); };
            top.Controls.Add(_rbPorCaducar); top.Controls.Add(_rbCaducados); top.Controls.Add(lblDias); top.Controls.Add(_numDias);

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Producto", "Producto", 280, true));
            _grid.Columns.Add(Col("Lote", "Lote", 130));
            _grid.Columns.Add(Col("Caducidad", "Caducidad", 120));
            _grid.Columns.Add(Col("Dias", "Días", 90));
            _grid.Columns.Add(Col("Cantidad", "Cantidad", 100, false, true));
            _grid.CellFormatting += Resaltar;

            _lblResumen = new Label
            {
                Dock = DockStyle.Bottom, Height = 36, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 0, 0), Font = UiTheme.FuenteGrande
            };

            FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(8) };
            Button btnBaja = new Button { Text = "Dar de baja / canje", Width = 200, Height = 40, Margin = new Padding(4) };
            UiTheme.EstiloBoton(btnBaja, UiTheme.Peligro);
            btnBaja.Click += (a, b) => DarDeBaja();
            Button btnMermas = new Button { Text = "Mermas y canjes", Width = 180, Height = 40, Margin = new Padding(4) };
            UiTheme.EstiloBoton(btnMermas, UiTheme.Acento);
            // The losses list opens modally, and this grid is not reloaded afterwards.
            btnMermas.Click += (a, b) => { using (MermasForm f = new MermasForm(_s)) f.ShowDialog(this); };
            bottom.Controls.Add(btnBaja); bottom.Controls.Add(btnMermas);

            // The grid is added first so it fills the rest. The label is added after the button
            // bar, so it takes the bottom edge with the buttons above it, and header, added last,
            // sits at the very top.
            Controls.Add(_grid); Controls.Add(bottom); Controls.Add(_lblResumen);
            Controls.Add(top); Controls.Add(header);
            Cargar();
        }

        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false, bool right = false)
        {
            DataGridViewTextBoxColumn c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        private void Cargar()
        {
            _numDias.Enabled = _rbPorCaducar.Checked;
            // The expired view uses Caducados(); the other view asks for lots expiring within the
            // spinner's number of days.
            _datos = _rbCaducados.Checked ? _s.Lotes.Caducados() : _s.Lotes.ProximosACaducar((int)_numDias.Value);
            _grid.Rows.Clear();
            decimal total = 0;
            foreach (Lote l in _datos)
            {
                // Lots with no date or no day count show a dash; lots with no code show "(sin
                // lote)".
                string fecha = l.FechaCaducidad.HasValue ? l.FechaCaducidad.Value.ToString("dd/MM/yyyy") : "—";
                string dias = l.DiasParaCaducar.HasValue ? l.DiasParaCaducar.Value.ToString() : "—";
                int r = _grid.Rows.Add(l.ProductoNombre, string.IsNullOrEmpty(l.CodigoLote) ? "(sin lote)" : l.CodigoLote,
                    fecha, dias, l.Cantidad.ToString("0.###"));
                _grid.Rows[r].Tag = l;
                total += l.Cantidad;
            }
            // Example: 3 lots of 2, 1.5 and 4 give "3 lote(s) · 7.5 pieza(s)"; the expired view
            // adds the note about losses.
            _lblResumen.Text = _datos.Count + " lote(s) · " + total.ToString("0.###") + " pieza(s)" + (_rbCaducados.Checked ? "  — merma por caducidad" : "");
            _lblResumen.ForeColor = _datos.Count > 0 ? UiTheme.Peligro : UiTheme.TextoSuave;
        }

        private void Resaltar(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Each row carries its lot in Tag, so sorting the grid keeps the right colour. Rows
            // without a lot, while the grid is refilled, are skipped.
            if (e.RowIndex < 0 || !(_grid.Rows[e.RowIndex].Tag is Lote lote)) return;
            // Expired lots are shown in the danger colour and all other lots in the warning
            // colour.
            if (lote.Caducado)
                _grid.Rows[e.RowIndex].DefaultCellStyle.ForeColor = UiTheme.Peligro;
            else
                _grid.Rows[e.RowIndex].DefaultCellStyle.ForeColor = UiTheme.Advertencia;
        }

        private void DarDeBaja()
        {
            if (_grid.CurrentRow == null) { MessageBox.Show("Selecciona un lote.", "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // A row with no lot in its Tag does nothing.
            if (!(_grid.CurrentRow.Tag is Lote lote)) return;
            using (MermaForm f = new MermaForm(_s, lote))
            {
                // The list reloads only on OK, so a lot that has been written off drops out of it.
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
            }
        }
    }
}
