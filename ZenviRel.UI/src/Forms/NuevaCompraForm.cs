/*
 * Builds a purchase from lines added by hand or scanned as GS1 codes, then saves it with a
 * supplier, a note and the cost-update flag. Manual entry runs through a product search, quantity
 * and cost prompts, and an optional lot and expiry dialog. A scan takes the quantity, lot and
 * expiry from the code. _lineas holds the purchase: every change calls Refrescar, which rebuilds
 * the grid and total from it and tags each row with its line so Quitar can find it. Guardar hands
 * the lines to the purchases service and then writes an audit entry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core;
using ZenviRel.Core.Dtos;

namespace ZenviRel.UI.Forms
{
    /// <summary>Registro de compra / entrada de mercancía.</summary>
    public class NuevaCompraForm : Form
    {
        /// <summary>
        /// Gives access to the supplier list, the product search and GTIN lookup, purchase saving,
        /// auditing and the current session user.
        /// </summary>
        private readonly AppServices _s;
        private ComboBox _cboProveedor;
        private TextBox _txtNota;
        private TextBox _txtGs1;
        private CheckBox _chkActualizarCosto;
        private DataGridView _grid;
        private Label _lblTotal;
        /// <summary>
        /// Holds the purchase lines; the grid only displays this list and is rebuilt from it.
        /// </summary>
        private readonly List<CompraLinea> _lineas = new List<CompraLinea>();

        public NuevaCompraForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            // Runs once at start so the total label reads zero before any line exists.
            Refrescar();
        }

        private void ConstruirUi()
        {
            Text = "Nueva compra / entrada de mercancía";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(760, 560);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            UiTheme.AjustarAlMonitor(this);

            var top = new Panel { Dock = DockStyle.Top, Height = 134, Padding = new Padding(12) };
            // Fila 1: proveedor + nuevo.
            top.Controls.Add(new Label { Text = "Proveedor:", Left = 12, Top = 14, Width = 80 });
            _cboProveedor = new ComboBox { Left = 96, Top = 10, Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
            top.Controls.Add(_cboProveedor);
            var btnNuevoProv = new Button { Text = "+ Proveedor", Left = 404, Top = 8, Width = 130, Height = 28 };
            UiTheme.EstiloBoton(btnNuevoProv, UiTheme.Acento);
            btnNuevoProv.Height = 28;
            btnNuevoProv.Click += (s, e) => NuevoProveedor();
            top.Controls.Add(btnNuevoProv);
            // Fila 2: nota; "Actualizar costo" a la derecha.
            top.Controls.Add(new Label { Text = "Nota:", Left = 12, Top = 56, Width = 80 });
            _txtNota = new TextBox { Left = 96, Top = 52, Width = 438, Height = 28 };
            top.Controls.Add(_txtNota);
            _chkActualizarCosto = new CheckBox { Text = "Actualizar el costo de los productos con esta compra", Left = 552, Top = 12, Width = 200, Height = 60, Checked = true };
            top.Controls.Add(_chkActualizarCosto);
            // Fila 3: escaneo GS1.
            top.Controls.Add(new Label { Text = "Escanear caja (GS1):", Left = 12, Top = 96, Width = 130 });
            _txtGs1 = new TextBox { Left = 146, Top = 92, Width = 388, Height = 28, Font = new Font("Consolas", 11f) };
            // Enter processes the scanned text; SuppressKeyPress keeps the key from reaching the
            // text box.
            _txtGs1.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; ProcesarGs1(); } };
            top.Controls.Add(_txtGs1);
            top.Controls.Add(new Label { Text = "(captura lote y caducidad solos)", Left = 542, Top = 96, Width = 240, ForeColor = UiTheme.TextoSuave });

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            // Turns off grid-wide autosizing so the widths passed to Col hold; Col makes only
            // Producto a Fill column.
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Producto", "Producto", 260));
            _grid.Columns.Add(Col("Cantidad", "Cantidad", 90, true));
            _grid.Columns.Add(Col("Lote", "Lote", 110));
            _grid.Columns.Add(Col("Caducidad", "Caducidad", 100));
            _grid.Columns.Add(Col("Costo", "Costo unit.", 110, true));
            _grid.Columns.Add(Col("Subtotal", "Subtotal", 120, true));

            var pie = new Panel { Dock = DockStyle.Bottom, Height = 110, Padding = new Padding(12) };
            var btnAgregar = new Button { Text = "Agregar producto (Ins)", Left = 12, Top = 8, Width = 220, Height = 40 };
            UiTheme.EstiloBoton(btnAgregar, UiTheme.Primario);
            btnAgregar.Click += (s, e) => AgregarProducto();
            var btnQuitar = new Button { Text = "Quitar", Left = 244, Top = 8, Width = 120, Height = 40 };
            UiTheme.EstiloBoton(btnQuitar, UiTheme.TextoSuave);
            btnQuitar.Click += (s, e) => Quitar();
            _lblTotal = new Label { Left = 400, Top = 8, Width = 340, Height = 40, Font = UiTheme.FuenteGrande, TextAlign = ContentAlignment.MiddleRight };
            var btnGuardar = new Button { Text = "Guardar compra", Left = 12, Top = 56, Width = 220, Height = 44 };
            UiTheme.EstiloBoton(btnGuardar);
            btnGuardar.Click += (s, e) => Guardar();
            var btnCancelar = new Button { Text = "Cancelar", Left = 244, Top = 56, Width = 120, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnCancelar, UiTheme.TextoSuave);
            pie.Controls.Add(btnAgregar); pie.Controls.Add(btnQuitar); pie.Controls.Add(_lblTotal);
            pie.Controls.Add(btnGuardar); pie.Controls.Add(btnCancelar);

            // Docking runs from the last-added control back to the first, so the grid, added
            // first, docks last and fills the space between top and pie.
            Controls.Add(_grid);
            Controls.Add(pie);
            Controls.Add(top);
            CancelButton = btnCancelar;
            // KeyPreview lets the form see Insert even while the grid or a text box has focus.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Insert) AgregarProducto(); };

            CargarProveedores();
        }

        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool right = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (name == "Producto") c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // Numeric columns are right-aligned; the name check keeps Producto left-aligned even
            // if true were passed.
            if (right && name != "Producto") c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        private void CargarProveedores()
        {
            _cboProveedor.Items.Clear();
            // The first entry has a null Id and stands for no supplier; Guardar passes that null
            // on as the supplier id.
            _cboProveedor.Items.Add(new ItemProv(null, "(Sin proveedor)"));
            foreach (var p in _s.Proveedores.Listar(true)) _cboProveedor.Items.Add(new ItemProv(p.Id, p.Nombre));
            // Every reload resets the selection to "(Sin proveedor)", including the reload after
            // adding a supplier.
            _cboProveedor.SelectedIndex = 0;
        }

        private void NuevoProveedor()
        {
            // The list reloads only when the supplier dialog returns OK.
            using (var f = new ProveedorEditForm(_s, null))
                if (f.ShowDialog(this) == DialogResult.OK) CargarProveedores();
        }

        /// <summary>Pregunta cantidad y costo; agrega o suma a la línea.</summary>
        private void AgregarProducto()
        {
            ZenviRel.Core.Models.Producto prod = null;
            using (var bf = new BuscarProductoForm(_s, ""))
                if (bf.ShowDialog(this) == DialogResult.OK) prod = bf.Seleccionado;
            if (prod == null) return;

            // The default quantity is 1. Cancelling (null) or entering zero or less adds nothing.
            decimal? cant = PromptForm.Numero(this, "Cantidad", "Cantidad comprada de " + prod.Nombre + ":", 1);
            if (cant == null || cant <= 0) return;
            // The prompt starts at the product's current cost. Zero is accepted, but a negative
            // value or a cancel adds nothing.
            decimal? costo = PromptForm.Numero(this, "Costo", "Costo unitario de " + prod.Nombre + ":", prod.Costo);
            if (costo == null || costo < 0) return;

            // Lote / caducidad por línea (opcionales). Se piden siempre, pero se
            // marca la caducidad por defecto en productos controlados.
            string lote; DateTime? caducidad;
            PedirLote(prod, out lote, out caducidad);

            // Reutiliza la línea solo si es el mismo producto sin lote/caducidad.
            var linea = string.IsNullOrWhiteSpace(lote) && !caducidad.HasValue
                ? _lineas.Find(x => x.ProductoId == prod.Id && string.IsNullOrEmpty(x.CodigoLote) && !x.FechaCaducidad.HasValue)
                : null;
            // On a merge the unit cost is replaced by the latest entry, not averaged.
            if (linea != null) { linea.Cantidad += cant.Value; linea.CostoUnitario = costo.Value; }
            else _lineas.Add(new CompraLinea
            {
                ProductoId = prod.Id, Nombre = prod.Nombre, Cantidad = cant.Value, CostoUnitario = costo.Value,
                CodigoLote = lote, FechaCaducidad = caducidad
            });
            Refrescar();
        }

        /// <summary>Captura de lote + caducidad para la línea (Cancelar = sin lote).</summary>
        private void PedirLote(ZenviRel.Core.Models.Producto prod, out string lote, out DateTime? cad)
        {
            // These defaults mean "Sin lote" (Cancel) leaves the line with no lot and no expiry.
            lote = null; cad = null;
            // A product counts as medicine when it has a non-blank active substance or needs a
            // prescription; only then does the expiry box start checked.
            bool esMedic = !string.IsNullOrWhiteSpace(prod.SustanciaActiva) || prod.RequiereReceta;
            using (var f = new LoteCompraForm(prod.Nombre, esMedic))
                if (f.ShowDialog(this) == DialogResult.OK) { lote = f.CodigoLote; cad = f.Caducidad; }
        }

        /// <summary>Diálogo pequeño: código de lote + caducidad con casilla.</summary>
        private class LoteCompraForm : Form
        {
            private readonly TextBox _txtLote;
            private readonly DateTimePicker _dt;
            public string CodigoLote { get; private set; }
            public DateTime? Caducidad { get; private set; }
            public LoteCompraForm(string producto, bool esMedicamento)
            {
                Text = "Lote y caducidad (opcional)";
                StartPosition = FormStartPosition.CenterParent;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false; MinimizeBox = false;
                ClientSize = new Size(380, 230);
                BackColor = UiTheme.Panel;
                Font = UiTheme.FuenteBase;
                Controls.Add(new Label { Text = producto, Left = 18, Top = 14, Width = 344, Font = UiTheme.FuenteGrande });
                Controls.Add(new Label { Text = "Código de lote (opcional):", Left = 18, Top = 52, Width = 344 });
                _txtLote = new TextBox { Left = 18, Top = 74, Width = 344, Height = 28 };
                Controls.Add(_txtLote);
                Controls.Add(new Label { Text = "Fecha de caducidad (marca la casilla):", Left = 18, Top = 110, Width = 344 });
                // The default expiry is one year from today; it is used only if the box stays
                // checked.
                _dt = new DateTimePicker
                {
                    Left = 18, Top = 132, Width = 344, Format = DateTimePickerFormat.Short,
                    ShowCheckBox = true, Checked = esMedicamento, Value = DateTime.Today.AddMonths(12)
                };
                Controls.Add(_dt);
                var ok = new Button { Text = "Aceptar", Left = 18, Top = 176, Width = 170, Height = 42 };
                var btnSin = new Button { Text = "Sin lote", Left = 200, Top = 176, Width = 162, Height = 42, DialogResult = DialogResult.Cancel };
                UiTheme.EstiloBoton(ok); UiTheme.EstiloBoton(btnSin, UiTheme.TextoSuave);
                // The lot is trimmed and may end up empty; the expiry keeps only the date part, or
                // is null when the box is unchecked.
                ok.Click += (s, e) => { CodigoLote = _txtLote.Text.Trim(); Caducidad = _dt.Checked ? (DateTime?)_dt.Value.Date : null; DialogResult = DialogResult.OK; Close(); };
                Controls.Add(ok); Controls.Add(btnSin);
                AcceptButton = ok; CancelButton = btnSin;
            }
        }

        /// <summary>Procesa un escaneo GS1: busca por GTIN y usa cantidad/lote/caducidad
        /// de la caja; si el producto no existe, avisa.</summary>
        private void ProcesarGs1()
        {
            // The box is cleared and refocused first, so the next scan starts in an empty field
            // even when this one is rejected.
            string raw = _txtGs1.Text; _txtGs1.Clear(); _txtGs1.Focus();
            if (string.IsNullOrWhiteSpace(raw)) return;
            Gs1Datos d;
            // A code that parses but has no GTIN is rejected as well, because the GTIN is the only
            // key used to find the product.
            if (!Gs1Parser.TryParse(raw, out d) || string.IsNullOrEmpty(d.Gtin))
            {
                MessageBox.Show("No se reconoció un código GS1 válido. Escanea el código 2D (DataMatrix) de la caja.", "GS1", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var prod = _s.Productos.ObtenerPorGtin(d.Gtin);
            if (prod == null)
            {
                MessageBox.Show("No hay un producto con el código " + d.Gtin + ".\nDa de alta el producto con ese código de barras y vuelve a escanear.", "GS1", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The quantity in the code is used only when it is present and positive; otherwise one
            // unit is assumed.
            decimal cantidad = d.Cantidad.HasValue && d.Cantidad.Value > 0 ? d.Cantidad.Value : 1;
            // Scanned lines are always appended, never merged, and take the product's current cost
            // without a prompt.
            _lineas.Add(new CompraLinea
            {
                ProductoId = prod.Id, Nombre = prod.Nombre, Cantidad = cantidad,
                CostoUnitario = prod.Costo, CodigoLote = d.Lote, FechaCaducidad = d.Caducidad
            });
            Refrescar();
        }

        private void Quitar()
        {
            if (_grid.CurrentRow == null) return;
            // A grid row with no line in its Tag is skipped.
            if (_grid.CurrentRow.Tag is CompraLinea l) { _lineas.Remove(l); Refrescar(); }
        }

        private void Refrescar()
        {
            // The grid is fully rebuilt from _lineas, so its rows always match the list order.
            _grid.Rows.Clear();
            decimal total = 0;
            foreach (var l in _lineas)
            {
                string cad = l.FechaCaducidad.HasValue ? l.FechaCaducidad.Value.ToString("dd/MM/yyyy") : "—";
                // Rows.Add returns the new row's index, and the row's Tag then keeps the line
                // object for Quitar.
                _grid.Rows[_grid.Rows.Add(l.Nombre, l.Cantidad.ToString("0.###"), string.IsNullOrEmpty(l.CodigoLote) ? "—" : l.CodigoLote,
                    cad, UiTheme.Money(l.CostoUnitario), UiTheme.Money(l.Subtotal))].Tag = l;
                // The total is the sum of each line's Subtotal, the same value shown in the
                // Subtotal column.
                total += l.Subtotal;
            }
            _lblTotal.Text = "TOTAL: " + UiTheme.Money(total);
        }

        private void Guardar()
        {
            if (_lineas.Count == 0) { MessageBox.Show("Agregue al menos un producto.", "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            try
            {
                // SelectedItem is an ItemProv because CargarProveedores adds only ItemProv entries
                // and selects index 0.
                int? provId = ((ItemProv)_cboProveedor.SelectedItem).Id;
                // The cost-update checkbox and the current user's id go to the service with the
                // lines. An exception shows its message and leaves the form open with the lines
                // kept.
                var compra = _s.Compras.RegistrarCompra(provId, _lineas, _txtNota.Text.Trim(), _chkActualizarCosto.Checked, _s.Session.UsuarioActual.Id);
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "compra", "compras", compra.Id.ToString(), "Compra #" + compra.Id + " total " + UiTheme.Money(compra.Total));
                MessageBox.Show("Compra registrada. Inventario actualizado.\nTotal: " + UiTheme.Money(compra.Total), "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The dialog closes with OK only after the purchase and the audit entry are
                // written.
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// A combo entry that pairs a supplier id with its name; ToString supplies the text the
        /// combo shows.
        /// </summary>
        private class ItemProv
        {
            public int? Id { get; private set; }
            public string Nombre { get; private set; }
            public ItemProv(int? id, string nombre) { Id = id; Nombre = nombre; }
            public override string ToString() { return Nombre; }
        }
    }
}
