/*
 * Lists supplier purchases within a date range in a grid, optionally for a single supplier, and
 * opens the dialogs that add purchases. Cargar reads the filters, asks _s.Compras for the list and
 * rebuilds the rows, storing each Compra in its row Tag; double-clicking a row fetches that
 * purchase again by id to show its lines. The constructor builds the UI, which fills the supplier
 * combo, before calling Cargar, which reads that combo. A saved new purchase or a confirmed shared
 * reception triggers a reload.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Forms
{
    /// <summary>
    /// Ventana que lista las compras a proveedores y da acceso a registrar nuevas.
    /// </summary>
    public class ComprasForm : Form
    {
        private readonly AppServices _s;
        private DateTimePicker _dtDesde;
        private DateTimePicker _dtHasta;
        private ComboBox _cboProveedor;
        private DataGridView _grid;
        /// <summary>
        /// Result of the last Cargar; each grid row's Tag also holds its own Compra.
        /// </summary>
        private List<Compra> _datos = new List<Compra>();

        public ComprasForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            Cargar();
        }

        private void ConstruirUi()
        {
            Text = "Compras"; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(920, 560); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var panelTop = new Panel { Dock = DockStyle.Top, Height = 98, Padding = new Padding(8) };
            panelTop.Controls.Add(new Label { Text = "Del:", Left = 8, Top = 18, Width = 32 });
            // The default range runs from 30 days ago up to today.
            _dtDesde = new DateTimePicker { Left = 44, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(-30) };
            panelTop.Controls.Add(new Label { Text = "Al:", Left = 174, Top = 18, Width = 26 });
            _dtHasta = new DateTimePicker { Left = 202, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            panelTop.Controls.Add(_dtDesde); panelTop.Controls.Add(_dtHasta);
            _cboProveedor = new ComboBox { Left = 336, Top = 14, Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
            panelTop.Controls.Add(_cboProveedor);
            var btnFiltrar = new Button { Text = "Filtrar", Left = 566, Top = 12, Width = 80, Height = 32 };
            UiTheme.EstiloBoton(btnFiltrar, UiTheme.Acento); btnFiltrar.Height = 32;
            btnFiltrar.Click += (s, e) => Cargar();
            var btnPedido = new Button { Text = "Pedido sugerido", Left = 652, Top = 12, Width = 130, Height = 32 };
            UiTheme.EstiloBoton(btnPedido, UiTheme.Exito); btnPedido.Height = 32;
            // The suggested order dialog is shown modally, and the grid is not reloaded
            // afterwards.
            btnPedido.Click += (s, e) => { using (var f = new SugeridoCompraForm(_s)) f.ShowDialog(this); };
            var btnNueva = new Button { Text = "Nueva compra", Left = 788, Top = 12, Width = 124, Height = 32 };
            UiTheme.EstiloBoton(btnNueva); btnNueva.Height = 32;
            btnNueva.Click += (s, e) => Nueva();
            panelTop.Controls.Add(btnFiltrar); panelTop.Controls.Add(btnPedido); panelTop.Controls.Add(btnNueva);
            var btnRecepcion = new Button { Text = "Recepción compartida", Left = 8, Top = 52, Width = 182 };
            UiTheme.EstiloBoton(btnRecepcion, UiTheme.Acento);
            // An InvalidOperationException from creating or showing the shared reception dialog is
            // shown as an information message; the list reloads only when that dialog reports a
            // confirmed purchase.
            btnRecepcion.Click += (s, e) =>
            {
                try
                {
                    using (var f = new RecepcionCompartidaForm(_s))
                    {
                        f.ShowDialog(this);
                        if (f.CompraConfirmada) Cargar();
                    }
                }
                catch (InvalidOperationException ex)
                {
                    MessageBox.Show(this, ex.Message, "Recepción compartida", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            panelTop.Controls.Add(btnRecepcion);

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            // Auto sizing is off so the fixed widths from Col apply, with only the Proveedor
            // column filling the remaining width.
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Id", "#", 60));
            _grid.Columns.Add(Col("Fecha", "Fecha", 160));
            _grid.Columns.Add(Col("Proveedor", "Proveedor", 240, true));
            _grid.Columns.Add(Col("Usuario", "Registró", 160));
            _grid.Columns.Add(Col("Total", "Total", 140));
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) VerDetalle(); };

            // The Fill grid is added before the Top panel, so the panel takes its strip first and
            // the grid fills only the remaining space.
            Controls.Add(_grid); Controls.Add(panelTop);
            // The supplier list is filled here, so Cargar, which the constructor calls next, finds
            // a selected entry.
            CargarProveedores();
        }

        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (name == "Total") c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        private void CargarProveedores()
        {
            _cboProveedor.Items.Clear();
            // The entry with a null id means no supplier filter.
            _cboProveedor.Items.Add(new ItemProv(null, "(Todos los proveedores)"));
            foreach (var p in _s.Proveedores.Listar(true))
                _cboProveedor.Items.Add(new ItemProv(p.Id, p.Nombre));
            _cboProveedor.SelectedIndex = 0;
        }

        private void Cargar()
        {
            // Both a null SelectedItem and the "all suppliers" entry give a null supplier id.
            int? provId = _cboProveedor.SelectedItem == null ? (int?)null : ((ItemProv)_cboProveedor.SelectedItem).Id;
            _datos = _s.Compras.Listar(_dtDesde.Value, _dtHasta.Value, provId);
            _grid.Rows.Clear();
            // Rows.Add returns the new row index, which is used to attach the Compra as that row's
            // Tag; purchases with no supplier name show "(sin proveedor)".
            foreach (var c in _datos)
                _grid.Rows[_grid.Rows.Add(c.Id, c.Fecha.ToString("dd/MM/yyyy HH:mm"), string.IsNullOrEmpty(c.ProveedorNombre) ? "(sin proveedor)" : c.ProveedorNombre,
                    c.UsuarioNombre, UiTheme.Money(c.Total))].Tag = c;
        }

        private void Nueva()
        {
            using (var f = new NuevaCompraForm(_s))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    // After a saved purchase, both the supplier list and the grid are rebuilt;
                    // because CargarProveedores resets the combo to the "all" entry, the grid then
                    // shows every supplier.
                    CargarProveedores();
                    Cargar();
                }
            }
        }

        private void VerDetalle()
        {
            // Rows without a Compra Tag are ignored; the purchase is re-read by id to get its
            // lines, and nothing is shown if it is not found.
            if (!(_grid.CurrentRow.Tag is Compra fila)) return;
            var c = _s.Compras.ObtenerPorId(fila.Id);
            if (c == null) return;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Compra #" + c.Id + "   " + c.Fecha.ToString("dd/MM/yyyy HH:mm"));
            sb.AppendLine("Proveedor: " + (string.IsNullOrEmpty(c.ProveedorNombre) ? "(sin proveedor)" : c.ProveedorNombre));
            if (!string.IsNullOrWhiteSpace(c.Nota)) sb.AppendLine("Nota: " + c.Nota);
            sb.AppendLine();
            // Quantities show up to three decimals, so 2.5 prints as x2.5 and 3 prints as x3.
            foreach (var d in c.Detalles)
                sb.AppendLine(d.ProductoNombre + "  x" + d.Cantidad.ToString("0.###") + "  @ " + UiTheme.Money(d.CostoUnitario) + "  = " + UiTheme.Money(d.Subtotal));
            sb.AppendLine(); sb.AppendLine("TOTAL: " + UiTheme.Money(c.Total));
            MessageBox.Show(sb.ToString(), "Detalle de compra", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Combo entry with a nullable supplier id; ToString supplies the text the combo shows.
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
