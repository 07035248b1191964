// ZenviRel.UI/Forms/ProductosForm.cs
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Models;
using ZenviRel.Services;

namespace ZenviRel.UI.Forms
{
    /// <summary>Catálogo de productos y administración de inventario.</summary>
    public class ProductosForm : Form
    {
        /// <summary>
        /// A product catalogue window lists products in a grid and can filter them by free text, by
        /// category and by low stock. From the grid it opens dialogs to create, edit, delete,
        /// adjust stock, manage lots, categories, promotions and labels, import a CSV and export
        /// inventory. Cargar is the one refresh path: each filter control's change event calls it,
        /// and so do most actions once their dialog closes. It rebuilds _datos and the grid rows,
        /// tagging each row with its Producto so that Seleccionado and the low-stock formatter can
        /// read the product back. CargarCategorias rebinds the category combo under the
        /// _cargandoCategorias flag so the rebinding does not trigger reloads part-way through.
        /// </summary>
        private readonly AppServices _s;
        private TextBox _txtBuscar;
        private DataGridView _grid;
        private CheckBox _chkBajoStock;
        private ComboBox _cmbCategoria;
        /// <summary>
        /// True only while CargarCategorias sets DataSource and SelectedItem. Both raise
        /// SelectedIndexChanged, and the handler skips Cargar while this is set, so a rebind causes
        /// no reloads against a half-bound combo.
        /// </summary>
        private bool _cargandoCategorias;
        /// <summary>
        /// Holds the products currently shown, in grid order. ExportarInventario hands this list to
        /// the export dialog, so it must match the filters on screen.
        /// </summary>
        private List<Producto> _datos = new List<Producto>();

        public ProductosForm(AppServices s)
        {
            _s = s;
            // The controls must exist before either loader reads them. Categories load before
            // products so the combo already holds the Id 0 "Todas las categorías" entry, and the
            // first Cargar applies no category filter.
            ConstruirUi();
            CargarCategorias();
            Cargar();
        }

        private void ConstruirUi()
        {
            Text = "Productos e inventario";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1160, 600);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var panelBuscar = new Panel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(8) };
            _txtBuscar = new TextBox { Dock = DockStyle.Left, Width = 280, Font = new Font("Segoe UI", 12f) };
            // Every keystroke reloads the whole list from the service.
            _txtBuscar.TextChanged += (a, b) => Cargar();
            var lblBuscar = new Label { Text = "  Buscar: ", Dock = DockStyle.Left, Width = 70, TextAlign = ContentAlignment.MiddleLeft };
            _chkBajoStock = new CheckBox { Text = "Solo bajo stock", Dock = DockStyle.Right, Width = 150, TextAlign = ContentAlignment.MiddleLeft };
            _chkBajoStock.CheckedChanged += (a, b) => Cargar();
            _cmbCategoria = new ComboBox
            {
                Dock = DockStyle.Left,
                Width = 230,
                DropDownStyle = ComboBoxStyle.DropDownList,
                DisplayMember = nameof(Categoria.Nombre),
                ValueMember = nameof(Categoria.Id),
                AccessibleName = "Filtrar por categoría"
            };
            _cmbCategoria.SelectedIndexChanged += (a, b) => { if (!_cargandoCategorias) Cargar(); };
            var lblCategoria = new Label { Text = "  Categoría:", Dock = DockStyle.Left, Width = 90, TextAlign = ContentAlignment.MiddleLeft };
            // WinForms docks the last-added control first, so the left-docked items appear from
            // left to right as the Buscar label, the search box, the Categoría label and then the
            // combo, while the check box sits at the right edge.
            panelBuscar.Controls.Add(_cmbCategoria);
            panelBuscar.Controls.Add(lblCategoria);
            panelBuscar.Controls.Add(_txtBuscar);
            panelBuscar.Controls.Add(lblBuscar);
            panelBuscar.Controls.Add(_chkBajoStock);

            var cloudStrip = new LinkLabel
            {
                Name = "InventarioInformesNube",
                Dock = DockStyle.Bottom,
                Height = 38,
                Padding = new Padding(12, 7, 12, 5),
                BackColor = Color.FromArgb(239, 245, 253),
                Text = "Inventario de esta sucursal · Respaldos, informes por correo y conexiones en Cuenta y nube",
                AccessibleName = "Consultar nube, informes y sucursales"
            };
            cloudStrip.LinkClicked += (a, b) =>
            {
                // Users without "configuracion.editar" only get a pointer to the owner's settings
                // screen, and the cloud dialog is not opened.
                if (!_s.Session.TienePermiso("configuracion.editar"))
                {
                    MessageBox.Show(this, "El dueño puede consultar el estado y autorizar informes desde Configuración → Cuenta y nube.", "Cuenta y nube");
                    return;
                }
                using (var cloud = new AccountCloudForm(_s, null, "informes")) cloud.ShowDialog(this);
            };

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            // Turning off auto-sizing lets the fixed widths passed to Col take effect. Only the
            // Nombre column, created with fill set, stretches to the remaining width.
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Codigo", "Código", 130));
            _grid.Columns.Add(Col("Nombre", "Producto", 280, true));
            _grid.Columns.Add(Col("Categoria", "Categoría", 140));
            _grid.Columns.Add(Col("Precio", "Precio", 100));
            _grid.Columns.Add(Col("Exist", "Exist.", 80));
            _grid.Columns.Add(Col("Min", "Mín.", 70));
            // A RowIndex of -1 is the header row, so double-clicking a header does not open the
            // editor.
            _grid.CellDoubleClick += (a, e) => { if (e.RowIndex >= 0) Editar(); };
            _grid.CellFormatting += ResaltarBajoStock;

            // Barra de botones
            var barra = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(8), FlowDirection = FlowDirection.LeftToRight };
            barra.Controls.Add(Boton("Nuevo (Ins)", UiTheme.Primario, (a, b) => Nuevo()));
            barra.Controls.Add(Boton("Editar", UiTheme.Acento, (a, b) => Editar()));
            barra.Controls.Add(Boton("Eliminar", UiTheme.Peligro, (a, b) => Eliminar()));
            barra.Controls.Add(Boton("Ajustar inventario", UiTheme.Acento, (a, b) => Ajustar()));
            barra.Controls.Add(Boton("Lotes", UiTheme.Exito, (a, b) => AbrirLotes()));
            barra.Controls.Add(Boton("Categorías", UiTheme.TextoSuave, (a, b) => AbrirCategorias()));
            barra.Controls.Add(Boton("Promociones", UiTheme.Primario, (a, b) => { using (var promociones = new PromocionesForm(_s)) promociones.ShowDialog(this); }));
            barra.Controls.Add(Boton("Importar CSV", UiTheme.TextoSuave, (a, b) => Importar()));
            var btnExport = Boton("Exportar inventario", UiTheme.Acento, (a, b) => ExportarInventario());
            btnExport.Width = 164;
            barra.Controls.Add(btnExport);
            barra.Controls.Add(Boton("Etiquetas", UiTheme.Primario, (a, b) =>
            {
                var seleccionado = Seleccionado();
                if (seleccionado == null) { MessageBox.Show(this, "Selecciona un producto para imprimir sus etiquetas.", "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                using (var etiquetas = new EtiquetasForm(seleccionado)) etiquetas.ShowDialog(this);
            }));
            var btnEtiquetasLote = Boton("Etiquetas por lote", UiTheme.Exito, (a, b) => { using (var etiquetas = new EtiquetasLoteForm(_s)) etiquetas.ShowDialog(this); });
            btnEtiquetasLote.Name = "AbrirEtiquetasLote";
            btnEtiquetasLote.Width = 180;
            barra.Controls.Add(btnEtiquetasLote);

            // Docking is applied from the last-added control back to the first. The search panel
            // takes the top, the button bar takes the very bottom, the cloud strip sits just above
            // the bar, and the grid, added first, fills what is left.
            Controls.Add(_grid);
            Controls.Add(cloudStrip);
            Controls.Add(barra);
            Controls.Add(panelBuscar);

            // KeyPreview lets Insert reach the form's KeyDown even while the grid or the search
            // box has focus.
            KeyPreview = true;
            KeyDown += (a, e) => { if (e.KeyCode == Keys.Insert) Nuevo(); };
        }

        /// <summary>
        /// Builds a themed button 132 wide and 42 high that runs the given handler on click;
        /// callers widen it afterwards for longer labels.
        /// </summary>
        private Button Boton(string texto, Color color, EventHandler h)
        {
            var b = new Button { Text = texto, Width = 132, Height = 42, Margin = new Padding(3) };
            UiTheme.EstiloBoton(b, color);
            b.Click += h;
            return b;
        }

        /// <summary>
        /// The column's Name is the key used to identify it, while the header is the visible text;
        /// with fill set, the column absorbs any spare grid width.
        /// </summary>
        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            return c;
        }

        /// <summary>
        /// Picks one data source in priority order: a text search wins over the low-stock list,
        /// which wins over the full list. Category and low-stock filters are then applied in
        /// memory. For example, searching "leche" with the box checked returns every match, and
        /// FindAll then keeps only those marked BajoStock.
        /// </summary>
        private void Cargar()
        {
            string buscar = _txtBuscar.Text.Trim();
            if (buscar.Length > 0)
                _datos = _s.Productos.Buscar(buscar, int.MaxValue);
            else if (_chkBajoStock.Checked)
                _datos = _s.Productos.ListarBajoStock();
            else
                _datos = _s.Productos.Listar(true);
            var categoria = _cmbCategoria.SelectedItem as Categoria;
            // Id 0 is the "Todas" entry inserted by CargarCategorias, and selecting it means no
            // category filter.
            if (categoria != null && categoria.Id != 0)
                _datos = _datos.FindAll(p => p.CategoriaId == categoria.Id);
            if (_chkBajoStock.Checked)
                _datos = _datos.FindAll(p => p.BajoStock);
            // Rows are rebuilt from scratch each time, and every Tag holds its Producto so
            // selection returns the object rather than cell text.
            _grid.Rows.Clear();
            foreach (var p in _datos)
            {
                var idx = _grid.Rows.Add(p.CodigoBarras, p.Nombre, p.CategoriaNombre,
                    UiTheme.Money(p.PrecioVenta), p.Existencia.ToString("0.###"), p.StockMinimo.ToString("0.###"));
                _grid.Rows[idx].Tag = p;
            }
        }

        /// <summary>
        /// Chooses the category to reselect in this order: the explicit argument, then the current
        /// selection's Id, then 0. It falls back to the "Todas" entry if that Id is no longer in
        /// the reloaded list. It does not reload products itself; callers follow it with Cargar
        /// when needed.
        /// </summary>
        private void CargarCategorias(int? seleccionada = null)
        {
            int id = seleccionada ?? (_cmbCategoria.SelectedItem as Categoria)?.Id ?? 0;
            var categorias = _s.Productos.ListarCategorias(true);
            categorias.Insert(0, new Categoria { Id = 0, Nombre = "Todas las categorías" });
            // The flag is cleared in finally so that, if binding throws, later combo changes still
            // reload the grid.
            _cargandoCategorias = true;
            try
            {
                _cmbCategoria.DataSource = categorias;
                _cmbCategoria.SelectedItem = categorias.Find(c => c.Id == id) ?? categorias[0];
            }
            finally { _cargandoCategorias = false; }
        }

        /// <summary>
        /// Checks the permission first because the export includes costs and prices. Cargar runs
        /// again so _datos reflects current stock under the active filters before it is passed on.
        /// The criteria text describes those same filters for the export.
        /// </summary>
        private void ExportarInventario()
        {
            if (!PermisoHelper.Asegurar(_s, this, "reportes.ver", "Exportar inventario (incluye costos y precios)"))
                return;
            Cargar();
            var cat = _cmbCategoria.SelectedItem as Categoria;
            string criterios = "Lista filtrada · Categoría: " + (cat?.Nombre ?? "Todas las categorías");
            if (_txtBuscar.Text.Trim().Length > 0) criterios += " · Búsqueda: " + _txtBuscar.Text.Trim();
            if (_chkBajoStock.Checked) criterios += " · Solo bajo stock";
            using (var frm = new ExportarInventarioForm(_s, _datos, criterios))
                frm.ShowDialog(this);
        }

        /// <summary>
        /// Runs while the categories dialog is still open. It selects the category picked there in
        /// this window's combo and reloads, so the grid follows the dialog's selection live; a null
        /// selection is ignored.
        /// </summary>
        private void CategoriaCambiada(object sender, EventArgs e)
        {
            var categoria = ((CategoriasForm)sender).CategoriaSeleccionada;
            if (categoria == null) return;
            CargarCategorias(categoria.Id);
            Cargar();
        }

        /// <summary>
        /// The product is read from the row Tag set by Cargar. The whole row's text turns to the
        /// danger colour when the product is below minimum stock.
        /// </summary>
        private void ResaltarBajoStock(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0) return;
            if (_grid.Rows[e.RowIndex].Tag is Producto p && p.BajoStock)
                _grid.Rows[e.RowIndex].DefaultCellStyle.ForeColor = UiTheme.Peligro;
        }

        /// <summary>
        /// Returns the product attached to the grid's current row, or null when no row is current.
        /// </summary>
        private Producto Seleccionado()
        {
            if (_grid.CurrentRow == null) return null;
            return _grid.CurrentRow.Tag as Producto;
        }

        /// <summary>
        /// Categories are reloaded whatever the dialog result, keeping the current selection. The
        /// product list only reloads when the dialog returns OK.
        /// </summary>
        private void Nuevo()
        {
            using (var f = new ProductoEditForm(_s, null))
            { var r = f.ShowDialog(this); CargarCategorias(); if (r == DialogResult.OK) Cargar(); }
        }

        private void Editar()
        {
            var p = Seleccionado();
            if (p == null) return;
            using (var f = new ProductoEditForm(_s, p))
            { var r = f.ShowDialog(this); CargarCategorias(); if (r == DialogResult.OK) Cargar(); }
        }

        /// <summary>
        /// Steps run in order: selection, then permission, then confirmation, and only after a Yes
        /// the service delete, an audit entry with the user, action, table, id and name, and a
        /// reload.
        /// </summary>
        private void Eliminar()
        {
            var p = Seleccionado();
            if (p == null) return;
            if (!PermisoHelper.Asegurar(_s, this, "producto.eliminar", "Eliminar producto")) return;
            if (MessageBox.Show("¿Eliminar (dar de baja) el producto '" + p.Nombre + "'?", "ZenviRel",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            _s.Productos.Eliminar(p.Id);
            _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "producto.eliminar", "productos", p.Id.ToString(), p.Nombre);
            Cargar();
        }

        /// <summary>
        /// The product is fetched again by Id because the object in the grid may be out of date; a
        /// missing or inactive product throws into the catch below, which shows the message.
        /// </summary>
        private void Ajustar()
        {
            var p = Seleccionado();
            if (p == null) return;
            if (!PermisoHelper.Asegurar(_s, this, "inventario.ajustar", "Ajustar inventario")) return;
            try
            {
                p = _s.Productos.ObtenerPorId(p.Id);
                if (p == null || !p.Activo) throw new InvalidOperationException("El producto ya no está disponible.");
                var lotes = _s.Lotes.ListarPorProducto(p.Id, false);
                using (var frm = new AjusteInventarioForm(p, lotes,
                    (lote, cantidad, motivo) =>
                    {
                        // The dialog reports the target count, and the difference is taken against
                        // the chosen lot's quantity, or against the product's stock when no lot is
                        // chosen. For example, with stock 10 and an entered 7, diff is -3. A zero
                        // difference makes no service call and writes no audit entry.
                        decimal diff = cantidad - (lote?.Cantidad ?? p.Existencia);
                        if (diff == 0) return;
                        decimal total = _s.Productos.AjustarInventario(p.Id, diff, "ajuste", motivo, _s.Session.UsuarioActual.Id,
                            lote == null ? (decimal?)p.Existencia : null, lote);
                        // The audit detail names where the change was made, the total returned by
                        // the service, and the reason entered.
                        string ubicacion = lote == null ? "Existencia general" : "Lote #" + lote.Id;
                        _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "inventario.ajustar", "productos", p.Id.ToString(),
                            ubicacion + " · total " + total.ToString("0.###") + " · " + motivo);
                    }))
                {
                    // The grid reloads only when the adjustment dialog closes with OK.
                    if (frm.ShowDialog(this) == DialogResult.OK) Cargar();
                }
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void AbrirLotes()
        {
            var p = Seleccionado();
            if (p == null) { MessageBox.Show("Selecciona un producto.", "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // The grid reloads after the lots dialog closes, whatever its result.
            using (var f = new LotesForm(_s, p)) f.ShowDialog(this);
            Cargar();
        }

        private void AbrirCategorias()
        {
            using (var f = new CategoriasForm(_s))
            {
                // Subscribing lets selections made inside the dialog filter this grid while it is
                // still open, through CategoriaCambiada.
                f.SeleccionCambiada += CategoriaCambiada;
                f.ShowDialog(this);
            }
            // Rebinding after close keeps the current selection, or falls back to "Todas" if that
            // category is no longer listed.
            CargarCategorias();
            Cargar();
        }

        /// <summary>
        /// Shows the expected column layout before asking for a file, then runs the service import.
        /// The created, updated and error counts go to the audit log with no table or record id.
        /// Categories are rebound before the grid reloads. The summary uses a warning icon when any
        /// row failed, and any exception is reported instead of the summary.
        /// </summary>
        private void Importar()
        {
            MessageBox.Show(
                "Selecciona un archivo CSV con estas columnas (en este orden):\n\n" +
                "codigo, nombre, precio, costo, existencia, categoria, clave, mayoreo, minimo\n\n" +
                "• Solo 'nombre' y 'precio' son obligatorios.\n" +
                "• Si el 'codigo' ya existe, el producto se actualiza.\n" +
                "• Puedes exportar tu lista desde Excel como CSV.",
                "Importar productos", MessageBoxButtons.OK, MessageBoxIcon.Information);
            using (var dlg = new OpenFileDialog { Filter = "Archivos CSV (*.csv)|*.csv|Texto (*.txt)|*.txt|Todos|*.*" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    var r = _s.Productos.ImportarProductos(dlg.FileName);
                    _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "producto.importar", null, null,
                        "Creados " + r.Creados + ", actualizados " + r.Actualizados + ", errores " + r.Errores);
                    CargarCategorias();
                    Cargar();
                    string msg = "Importación terminada:\n\n• Creados: " + r.Creados +
                        "\n• Actualizados: " + r.Actualizados + "\n• Con error: " + r.Errores;
                    if (r.Mensajes.Count > 0) msg += "\n\nDetalles:\n" + string.Join("\n", r.Mensajes.ToArray());
                    MessageBox.Show(msg, "Importar productos", MessageBoxButtons.OK,
                        r.Errores > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("No se pudo importar:\n" + ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }
    }
}
