/*
 * Several registers capture one supplier invoice together through this window. The constructor
 * checks the permission, builds the controls, fills the supplier and pending lists, and starts
 * with no receipt shown. Every action calls a Recepciones service method inside Intentar, then
 * reads the receipt again with Obtener and passes it to Mostrar. Mostrar is the only place that
 * sets _recepcion, rebuilds the grid and enables or disables the actions, so the screen always
 * reflects the last read. Confirming registers the purchase, sets CompraConfirmada and closes the
 * window with OK.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ZenviRel.Core;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Forms
{
    /// <summary>
    /// Recepción de la factura de un proveedor capturada desde varias cajas a la vez: cada caja
    /// abre el mismo proveedor y folio (o la elige de las pendientes), escanea o agrega partidas y
    /// una de ellas confirma, lo que registra la compra.
    /// </summary>
    public class RecepcionCompartidaForm : Form
    {
        /// <summary>
        /// Gives access to the receipts, suppliers and products services; every read and write in
        /// this form goes through it.
        /// </summary>
        private readonly AppServices _s;
        private ComboBox _cboProveedor, _cboPendientes;
        private TextBox _txtFolio, _txtEscanear;
        private Label _lblRecepcion, _lblTotal;
        private DataGridView _grid;
        private CheckBox _chkActualizarCosto;
        /// <summary>
        /// Holds the scan box and its buttons; it sits in _acciones, and disabling the panel
        /// disables everything inside it.
        /// </summary>
        private Panel _captura;
        /// <summary>What works on the open receipt; disabled while there is none or it is confirmed.</summary>
        private Control[] _acciones;
        /// <summary>
        /// The receipt as last read; its Revision is sent back with every edit. Row i of the grid
        /// shows Lineas[i].
        /// </summary>
        private RecepcionCompartida _recepcion;

        /// <summary>True once this window confirmed the receipt and the purchase was registered.</summary>
        public bool CompraConfirmada { get; private set; }

        /// <summary>
        /// The permission check runs before any control exists, so a refusal leaves the constructor
        /// by exception without building the window. Mostrar(null) runs last because it needs
        /// _acciones and the labels that ConstruirUi creates.
        /// </summary>
        public RecepcionCompartidaForm(AppServices s)
        {
            _s = s;
            // Without the permission the window does not open; ComprasForm shows the message.
            _s.Recepciones.ComprobarPermiso();
            ConstruirUi();
            CargarProveedores();
            CargarPendientes();
            Mostrar(null);
        }

        /// <summary>
        /// Builds four docked regions from top to bottom: the open/continue bar, the capture panel,
        /// the grid and the footer.
        /// </summary>
        private void ConstruirUi()
        {
            Text = "Recepción compartida de mercancía";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(900, 620);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            UiTheme.AjustarAlMonitor(this);

            var top = new Panel { Dock = DockStyle.Top, Height = 96, Padding = new Padding(12) };
            top.Controls.Add(new Label { Text = "Proveedor:", Left = 12, Top = 14, Width = 80 });
            _cboProveedor = new ComboBox { Left = 96, Top = 10, Width = 260, DropDownStyle = ComboBoxStyle.DropDownList };
            top.Controls.Add(new Label { Text = "Folio factura:", Left = 370, Top = 14, Width = 96 });
            _txtFolio = new TextBox { Left = 470, Top = 10, Width = 180, MaxLength = 100, AccessibleName = "Folio de la factura" };
            var btnAbrir = new Button { Text = "Abrir", Left = 662, Top = 8, Width = 110, Height = 30 };
            // The height is set again after styling, so the button stays 30 pixels tall whatever
            // the style call leaves.
            UiTheme.EstiloBoton(btnAbrir); btnAbrir.Height = 30;
            btnAbrir.Click += (a, b) => Abrir();
            top.Controls.Add(new Label { Text = "Pendientes:", Left = 12, Top = 56, Width = 80 });
            _cboPendientes = new ComboBox { Left = 96, Top = 52, Width = 554, DropDownStyle = ComboBoxStyle.DropDownList };
            var btnContinuar = new Button { Text = "Continuar", Left = 662, Top = 50, Width = 110, Height = 30 };
            UiTheme.EstiloBoton(btnContinuar, UiTheme.Acento); btnContinuar.Height = 30;
            btnContinuar.Click += (a, b) => Continuar();
            top.Controls.Add(_cboProveedor); top.Controls.Add(_txtFolio); top.Controls.Add(btnAbrir);
            top.Controls.Add(_cboPendientes); top.Controls.Add(btnContinuar);

            _captura = new Panel { Dock = DockStyle.Top, Height = 92, Padding = new Padding(12), BackColor = UiTheme.Fondo };
            _lblRecepcion = new Label { Left = 12, Top = 8, Width = 860, Height = 24, Font = UiTheme.FuenteGrande };
            _captura.Controls.Add(_lblRecepcion);
            _captura.Controls.Add(new Label { Text = "Escanear (código, GS1 o SKU):", Left = 12, Top = 50, Width = 200 });
            _txtEscanear = new TextBox { Left = 214, Top = 46, Width = 300, Font = new Font("Consolas", 11f), AccessibleName = "Escanear código" };
            // Enter ends a scan; SuppressKeyPress keeps it out of the box.
            _txtEscanear.KeyDown += (a, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Escanear(); } };
            var btnAgregar = new Button { Text = "Agregar producto (Ins)", Left = 526, Top = 42, Width = 200, Height = 34 };
            UiTheme.EstiloBoton(btnAgregar, UiTheme.Primario); btnAgregar.Height = 34;
            btnAgregar.Click += (a, b) => AgregarProducto();
            var btnActualizar = new Button { Text = "Actualizar", Left = 736, Top = 42, Width = 130, Height = 34 };
            UiTheme.EstiloBoton(btnActualizar, UiTheme.TextoSuave); btnActualizar.Height = 34;
            // Shows what the other registers captured meanwhile.
            btnActualizar.Click += (a, b) => Recargar();
            _captura.Controls.Add(_txtEscanear); _captura.Controls.Add(btnAgregar); _captura.Controls.Add(btnActualizar);

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Producto", "Producto", 260, true));
            _grid.Columns.Add(Col("Lote", "Lote", 120));
            _grid.Columns.Add(Col("Caducidad", "Caducidad", 100));
            _grid.Columns.Add(Col("Cantidad", "Cantidad", 90, right: true));
            _grid.Columns.Add(Col("Costo", "Costo unit.", 110, right: true));
            _grid.Columns.Add(Col("Subtotal", "Subtotal", 120, right: true));
            // A header double-click reports RowIndex -1, so only real rows open the quantity and
            // cost prompts.
            _grid.CellDoubleClick += (a, e) => { if (e.RowIndex >= 0) CambiarPartida(); };

            var pie = new Panel { Dock = DockStyle.Bottom, Height = 110, Padding = new Padding(12) };
            var btnCambiar = new Button { Text = "Cantidad / costo", Left = 12, Top = 8, Width = 180, Height = 40 };
            UiTheme.EstiloBoton(btnCambiar, UiTheme.Acento);
            btnCambiar.Click += (a, b) => CambiarPartida();
            var btnQuitar = new Button { Text = "Quitar", Left = 204, Top = 8, Width = 120, Height = 40 };
            UiTheme.EstiloBoton(btnQuitar, UiTheme.TextoSuave);
            btnQuitar.Click += (a, b) => Quitar();
            // Starts checked; its state is read only when confirming and sent to the service with
            // the confirmation.
            _chkActualizarCosto = new CheckBox { Text = "Actualizar el costo de los productos", Left = 340, Top = 14, Width = 280, Checked = true };
            _lblTotal = new Label { Left = 560, Top = 56, Width = 320, Height = 40, Font = UiTheme.FuenteGrande, TextAlign = ContentAlignment.MiddleRight };
            var btnConfirmar = new Button { Text = "Confirmar recepción", Left = 12, Top = 56, Width = 312, Height = 44 };
            UiTheme.EstiloBoton(btnConfirmar, UiTheme.Exito);
            btnConfirmar.Click += (a, b) => Confirmar();
            var btnCerrar = new Button { Text = "Cerrar", Left = 336, Top = 56, Width = 150, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnCerrar, UiTheme.TextoSuave);
            pie.Controls.Add(btnCambiar); pie.Controls.Add(btnQuitar); pie.Controls.Add(_chkActualizarCosto);
            pie.Controls.Add(_lblTotal); pie.Controls.Add(btnConfirmar); pie.Controls.Add(btnCerrar);
            // Cerrar is left out of this list, so the window can still be closed when no receipt
            // is open or the receipt is already confirmed.
            _acciones = new Control[] { _captura, btnCambiar, btnQuitar, _chkActualizarCosto, btnConfirmar };

            // The grid goes first so it fills what the docked panels leave.
            Controls.Add(_grid); Controls.Add(pie); Controls.Add(_captura); Controls.Add(top);
            // Cerrar already carries DialogResult.Cancel, so Esc closes the window the same way as
            // the button.
            CancelButton = btnCerrar;
            // KeyPreview lets the form see Insert before the focused control does, so the shortcut
            // works from the grid or the scan box.
            KeyPreview = true;
            KeyDown += (a, e) => { if (e.KeyCode == Keys.Insert && _recepcion != null) AgregarProducto(); };
        }

        /// <summary>
        /// Builds a text column; a fill column takes the width the fixed columns leave, and right
        /// alignment is used for the numeric columns.
        /// </summary>
        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false, bool right = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        /// <summary>
        /// Each entry keeps the supplier id for Abrir and shows its name; the first supplier is
        /// preselected when the list is not empty.
        /// </summary>
        private void CargarProveedores()
        {
            _cboProveedor.Items.Clear();
            foreach (var p in _s.Proveedores.Listar(true)) _cboProveedor.Items.Add(new Item(p.Id, p.Nombre));
            if (_cboProveedor.Items.Count > 0) _cboProveedor.SelectedIndex = 0;
        }

        /// <summary>
        /// Rebuilt after each Abrir so a receipt just created at this register shows up among the
        /// pending ones.
        /// </summary>
        private void CargarPendientes()
        {
            _cboPendientes.Items.Clear();
            foreach (var r in _s.Recepciones.Pendientes())
                _cboPendientes.Items.Add(new Item(r.Id, "Factura " + r.Folio + " · " + r.Proveedor));
            if (_cboPendientes.Items.Count > 0) _cboPendientes.SelectedIndex = 0;
        }

        /// <summary>
        /// The same supplier and folio typed at another register opens the same receipt.
        /// </summary>
        private void Abrir()
        {
            // With no supplier selected the id sent is 0, and the folio goes as typed; the service
            // decides whether to refuse either.
            var proveedor = _cboProveedor.SelectedItem as Item;
            Intentar(() => Mostrar(_s.Recepciones.Abrir(proveedor?.Id ?? 0, _txtFolio.Text)));
            // Runs after Intentar whether or not the open succeeded.
            CargarPendientes();
        }

        private void Continuar()
        {
            // Returns quietly when the pending list is empty or nothing is selected.
            if (!(_cboPendientes.SelectedItem is Item pendiente)) return;
            Intentar(() => Mostrar(_s.Recepciones.Obtener(pendiente.Id)));
        }

        private void Recargar()
        {
            // Does nothing while no receipt is open.
            if (_recepcion != null) Intentar(() => Mostrar(_s.Recepciones.Obtener(_recepcion.Id)));
        }

        /// <summary>
        /// Passing null clears the screen. Actions are enabled only while a receipt is open and has
        /// no CompraId, so a confirmed receipt can be viewed but not edited.
        /// </summary>
        private void Mostrar(RecepcionCompartida recepcion)
        {
            _recepcion = recepcion;
            foreach (var c in _acciones) c.Enabled = recepcion != null && recepcion.CompraId == null;
            // The grid is rebuilt entirely from the lines just read; no earlier rows or selection
            // survive, which is why Seleccionar is called afterwards.
            _grid.Rows.Clear();
            if (recepcion == null)
            {
                _lblRecepcion.Text = "Abre una factura o continúa una pendiente.";
                _lblTotal.Text = "";
                return;
            }
            _lblRecepcion.Text = "Factura " + recepcion.Folio + " · " + recepcion.Proveedor +
                (recepcion.CompraId.HasValue ? " · confirmada (compra #" + recepcion.CompraId + ")" : "");
            decimal total = 0;
            foreach (var l in recepcion.Lineas)
            {
                // Caducidad arrives as yyyy-MM-dd text and is shown as dd/MM/yyyy; an empty value
                // shows a dash, and text in any other shape makes ParseExact throw
                // FormatException.
                string cad = string.IsNullOrEmpty(l.Caducidad) ? "—" : DateTime.ParseExact(l.Caducidad, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture).ToString("dd/MM/yyyy");
                // Rows.Add returns the new row's index, and the line is kept in its Tag for Sel.
                // The quantity format drops trailing zeros and keeps up to three decimals: 3 shows
                // as "3", 2.5 as "2.5", 1.23456 as "1.235".
                _grid.Rows[_grid.Rows.Add(l.Nombre, string.IsNullOrEmpty(l.CodigoLote) ? "—" : l.CodigoLote, cad,
                    l.Cantidad.ToString("0.###"), UiTheme.Money(l.CostoUnitario), UiTheme.Money(l.Subtotal))].Tag = l;
                // The total adds the Subtotal values the service returned; nothing is recomputed
                // from quantity and cost here.
                total += l.Subtotal;
            }
            _lblTotal.Text = "TOTAL: " + UiTheme.Money(total);
            // Focus goes back to the scan box so the next scan can follow at once.
            _txtEscanear.Focus();
        }

        /// <summary>Selects the grid row of a line after the grid was rebuilt.</summary>
        private void Seleccionar(int partidaId)
        {
            // FindIndex gives -1 when the line is no longer in the receipt, and the null check
            // gives -1 when no receipt is open; either way no cell is selected.
            int i = _recepcion?.Lineas.FindIndex(l => l.Id == partidaId) ?? -1;
            if (i >= 0) _grid.CurrentCell = _grid.Rows[i].Cells[0];
        }

        /// <summary>
        /// Returns the line stored in the current row's Tag, or null when no receipt or row is
        /// current.
        /// </summary>
        private LineaRecepcion Sel()
        {
            if (_recepcion == null || _grid.CurrentRow == null) return null;
            return _grid.CurrentRow.Tag as LineaRecepcion;
        }

        private void Escanear()
        {
            // The text is read and the box cleared before anything else, so the next scan starts
            // empty even if this one fails.
            string codigo = _txtEscanear.Text;
            _txtEscanear.Clear(); _txtEscanear.Focus();
            if (_recepcion == null || string.IsNullOrWhiteSpace(codigo)) return;
            Intentar(() =>
            {
                try
                {
                    // The service returns the id of the line the code went to, used to select it
                    // after the grid is rebuilt.
                    int partida = _s.Recepciones.Escanear(_recepcion.Id, codigo);
                    Mostrar(_s.Recepciones.Obtener(_recepcion.Id));
                    Seleccionar(partida);
                }
                catch (ArgumentException ex)
                {
                    // A code the service refuses is offered as a new product; when nothing is
                    // offered the exception is rethrown so Intentar shows the service's message.
                    if (!OfrecerAlta(codigo, ex.Message)) throw;
                }
            });
        }

        /// <summary>
        /// A code that matches no product may be given a new product file when the user is allowed
        /// to; the code is then scanned again. Returns false when nothing was offered.
        /// </summary>
        private bool OfrecerAlta(string codigo, string mensaje)
        {
            // The code is trimmed before parsing. When it parses as GS1 with a GTIN, the GTIN is
            // the product code and the product is looked up by GTIN; otherwise the whole code is
            // looked up with BuscarParaVenta.
            codigo = codigo.Trim();
            string codigoProducto = Gs1Parser.TryParse(codigo, out var gs1) && !string.IsNullOrEmpty(gs1.Gtin) ? gs1.Gtin : codigo;
            bool desconocido = codigoProducto == codigo
                ? _s.Productos.BuscarParaVenta(codigo) == null
                : _s.Productos.ObtenerPorGtin(codigoProducto) == null;
            // Codes the service would refuse as barcodes are not offered either.
            if (!desconocido || codigoProducto.Length > 100 || codigoProducto.Any(char.IsControl) || !_s.Recepciones.PuedeDarAlta()) return false;
            // Answering No returns true, so the refusal message is not shown a second time.
            if (MessageBox.Show(this, mensaje + "\n\n¿Dar de alta un producto con el código " + codigoProducto + "?", "Recepción compartida",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return true;
            // The edit form starts with the code filled in; cancelling it or ending without a
            // saved product also counts as handled.
            using (var f = new ProductoEditForm(_s, null, paraRecepcion: true, codigoInicial: codigoProducto))
                if (f.ShowDialog(this) != DialogResult.OK || f.ProductoGuardado == null) return true;
            // The trimmed code is scanned again inside a new Intentar. If the service still
            // refuses it, the product is now known, OfrecerAlta returns false and that message is
            // shown.
            _txtEscanear.Text = codigo;
            Escanear();
            return true;
        }

        /// <summary>Product from the search window, then its lot and expiry; the line starts at quantity 0.</summary>
        private void AgregarProducto()
        {
            if (_recepcion == null) return;
            Producto prod = null;
            // The search starts with an empty term.
            using (var bf = new BuscarProductoForm(_s, ""))
                if (bf.ShowDialog(this) == DialogResult.OK) prod = bf.Seleccionado;
            if (prod == null) return;
            using (var lote = new LoteRecepcionForm())
            {
                if (lote.ShowDialog(this) != DialogResult.OK) return;
                Intentar(() =>
                {
                    int partida = _s.Recepciones.Agregar(_recepcion.Id, prod.Id, lote.CodigoLote, lote.Caducidad);
                    Mostrar(_s.Recepciones.Obtener(_recepcion.Id));
                    Seleccionar(partida);
                    // The new line is selected first so CambiarPartida prompts for that line's
                    // quantity and cost right away.
                    CambiarPartida();
                });
            }
        }

        /// <summary>
        /// Works on the current grid row. Cancelling either prompt leaves the line as it was. The
        /// edit carries the Revision last read, and the last argument is false here, while Quitar
        /// sends true through the same call.
        /// </summary>
        private void CambiarPartida()
        {
            var l = Sel();
            if (l == null) return;
            decimal? cantidad = PromptForm.Numero(this, "Cantidad", "Cantidad recibida de " + l.Nombre + ":", l.Cantidad);
            if (cantidad == null) return;
            decimal? costo = PromptForm.Numero(this, "Costo", "Costo unitario de " + l.Nombre + ":", l.CostoUnitario);
            if (costo == null) return;
            Intentar(() =>
            {
                _s.Recepciones.CambiarPartida(_recepcion.Id, _recepcion.Revision, l.Id, cantidad.Value, costo.Value, false);
                Mostrar(_s.Recepciones.Obtener(_recepcion.Id));
                Seleccionar(l.Id);
            });
        }

        private void Quitar()
        {
            var l = Sel();
            if (l == null) return;
            if (MessageBox.Show(this, "¿Quitar " + l.Nombre + " de la recepción?", "Recepción compartida",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Intentar(() =>
            {
                // Removal goes through the same call with the line's current quantity and cost and
                // true as the last argument.
                _s.Recepciones.CambiarPartida(_recepcion.Id, _recepcion.Revision, l.Id, l.Cantidad, l.CostoUnitario, true);
                Mostrar(_s.Recepciones.Obtener(_recepcion.Id));
            });
        }

        /// <summary>
        /// Sends the Revision last read and the cost-update choice; the service returns the id of
        /// the purchase it registered.
        /// </summary>
        private void Confirmar()
        {
            if (_recepcion == null) return;
            if (MessageBox.Show(this, "¿Confirmar la factura " + _recepcion.Folio + "? Se registrará la compra y entrará la mercancía al inventario.",
                "Recepción compartida", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Intentar(() =>
            {
                int compraId = _s.Recepciones.Confirmar(_recepcion.Id, _recepcion.Revision, _chkActualizarCosto.Checked);
                CompraConfirmada = true;
                MessageBox.Show(this, "Recepción confirmada. Compra #" + compraId + " registrada e inventario actualizado.",
                    "Recepción compartida", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Setting DialogResult to OK closes the modal window; Close also ends it when the
                // form was shown without ShowDialog.
                DialogResult = DialogResult.OK; Close();
            });
        }

        /// <summary>
        /// Service refusals are shown. When another register changed or confirmed the receipt, it
        /// is read again so the user sees the current lines before retrying.
        /// </summary>
        private void Intentar(Action accion)
        {
            try { accion(); }
            catch (ArgumentException ex) { MessageBox.Show(this, ex.Message, "Recepción compartida", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(this, ex.Message, "Recepción compartida", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                if (_recepcion == null) return;
                // A user who lost the permission is left with no receipt open.
                try { Mostrar(_s.Recepciones.Obtener(_recepcion.Id)); }
                catch (InvalidOperationException) { Mostrar(null); }
            }
        }

        /// <summary>
        /// ToString supplies the text the combo boxes display, while Id travels with the entry for
        /// the service calls.
        /// </summary>
        private class Item
        {
            public int Id { get; private set; }
            public string Texto { get; private set; }
            public Item(int id, string texto) { Id = id; Texto = texto; }
            public override string ToString() { return Texto; }
        }
    }
}
