/*
 * Shows one client's purchase history in two tabs: the list of sales and a per-product summary
 * with a refill hint. The constructor builds the header, the tabs and the footer, then calls
 * Cargar once. Cargar fills both grids from the Ventas service using the client's Id. A product is
 * due for refill when its days since last purchase reach DiasResurtido, which turns its Resurtido
 * cell red; otherwise the cell is green. Each grid gets a placeholder row when the service returns
 * nothing.
 */
using System;
using System.Windows.Forms;
using ZenviRel.UI.Controls;

namespace ZenviRel.UI.Forms
{
    /// <summary>
    /// Historial de un cliente (paciente): sus compras por fecha y los
    /// productos que lleva, con el resurtido sugerido (si ya pasó mucho
    /// tiempo desde su última compra de algo).
    /// </summary>
    public class HistorialClienteForm : Form
    {
        private readonly AppServices _s;
        private readonly ZenviRel.Core.Models.Cliente _cliente;
        private DataGridView _gridVentas = null!;
        private DataGridView _gridProductos = null!;

        /// <summary>
        /// Days since the last purchase at or above this value mark a product as due: 30 shows
        /// "Hace 30 días", while 29 shows "Reciente".
        /// </summary>
        private const int DiasResurtido = 30; // Umbral de "te toca resurtir ya".

        public HistorialClienteForm(AppServices s, ZenviRel.Core.Models.Cliente cliente)
        {
            _s = s;
            _cliente = cliente;
            Text = $"Historial — {cliente.Nombre}";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(760, 560);
            UiTheme.AjustarAlMonitor(this);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 50,
                BackColor = UiTheme.Header
            };
            header.Controls.Add(new Label
            {
                Text = "  Historial del paciente — " + cliente.Nombre,
                ForeColor = System.Drawing.Color.White,
                Font = UiTheme.FuenteTitulo,
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            });

            var tabs = new TabControl { Dock = DockStyle.Fill };

            // -------- Pestana 1: compras del cliente --------
            var tabCompras = new TabPage("Compras");
            _gridVentas = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_gridVentas);
            // Auto sizing is off so the fixed widths given to Col hold; only columns created with
            // fill stretch.
            _gridVentas.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _gridVentas.Columns.Add(Col("Folio", "Folio", 130));
            _gridVentas.Columns.Add(Col("Fecha", "Fecha", 160));
            _gridVentas.Columns.Add(Col("Total", "Total", 130, right: true));
            _gridVentas.Columns.Add(Col("Estado", "Estado", 150, fill: true));
            tabCompras.Controls.Add(_gridVentas);

            // -------- Pestana 2: productos y resurtido --------
            var tabProductos = new TabPage("Productos y resurtido");
            _gridProductos = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_gridProductos);
            _gridProductos.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _gridProductos.Columns.Add(Col("Producto", "Producto", 260, fill: true));
            _gridProductos.Columns.Add(Col("Ultima", "Última compra", 140));
            _gridProductos.Columns.Add(Col("Veces", "Veces", 80, right: true));
            _gridProductos.Columns.Add(Col("Cantidad", "Cant. total", 100, right: true));
            _gridProductos.Columns.Add(Col("Resurtir", "Resurtido", 130));
            tabProductos.Controls.Add(_gridProductos);

            tabs.TabPages.Add(tabCompras);
            tabs.TabPages.Add(tabProductos);

            var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(8) };
            var btnCerrar = new Button { Text = "Cerrar", Width = 140, Height = 40, Margin = new Padding(4), DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnCerrar, UiTheme.TextoSuave);
            footer.Controls.Add(btnCerrar);

            // The Fill control is added before the Top and Bottom panels, so the header and footer
            // claim their edges first and the tabs take the remaining space.
            Controls.Add(tabs);
            Controls.Add(footer);
            Controls.Add(header);
            // Esc triggers Cerrar, whose Cancel result closes the dialog.
            CancelButton = btnCerrar;

            Cargar();
        }

        /// <summary>
        /// Builds a text column. Name is the key used to address cells, as in Cells["Resurtir"],
        /// while header is only the visible caption. Fill columns are sized by the grid rather than
        /// by the given width.
        /// </summary>
        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool right = false, bool fill = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            c.DefaultCellStyle.Alignment = right
                ? DataGridViewContentAlignment.MiddleRight
                : DataGridViewContentAlignment.MiddleLeft;
            return c;
        }

        private void Cargar()
        {
            _gridVentas.Rows.Clear();
            foreach (var v in _s.Ventas.VentasDeCliente(_cliente.Id))
            {
                // Rows.Add returns the new row's index, which is used just below to grey out
                // cancelled sales.
                var i = _gridVentas.Rows.Add(
                    v.Folio,
                    v.Fecha.ToString("dd/MM/yyyy HH:mm"),
                    UiTheme.Money(v.Total),
                    EstadoTexto(v.Estado));
                // The status comparison ignores case, matching EstadoTexto.
                if (string.Equals(v.Estado, "cancelada", StringComparison.OrdinalIgnoreCase))
                    _gridVentas.Rows[i].DefaultCellStyle.ForeColor = UiTheme.TextoSuave;
            }
            // The check runs after the loop, so the placeholder appears only when no sale was
            // added. It is an ordinary data row.
            if (_gridVentas.Rows.Count == 0)
                _gridVentas.Rows.Add("—", "Sin compras registradas", "", "");

            _gridProductos.Rows.Clear();
            foreach (var p in _s.Ventas.ProductosDeCliente(_cliente.Id))
            {
                // Example: a product last bought 45 days ago gives toca true and "Hace 45 días" in
                // red.
                bool toca = p.DiasDesdeUltima >= DiasResurtido;
                string aviso = toca ? $"Hace {p.DiasDesdeUltima} días" : "Reciente";
                // Quantity is shown with up to two decimals and no trailing zeros: 2.50 shows as
                // 2.5, and 3 as 3.
                var i = _gridProductos.Rows.Add(
                    p.Producto,
                    p.UltimaCompra.ToString("dd/MM/yyyy"),
                    p.Veces.ToString(),
                    p.CantidadTotal.ToString("0.##"),
                    aviso);
                var row = _gridProductos.Rows[i];
                // Only the Resurtido cell is colored, not the whole row.
                row.Cells["Resurtir"].Style.ForeColor = toca ? UiTheme.Peligro : UiTheme.ExitoOscuro;
            }
            if (_gridProductos.Rows.Count == 0)
                _gridProductos.Rows.Add("Sin productos comprados", "", "", "", "");
        }

        /// <summary>
        /// Any status other than cancelada, in any letter case, shows as Completada, including null
        /// or unknown values.
        /// </summary>
        private static string EstadoTexto(string estado)
        {
            return string.Equals(estado, "cancelada", StringComparison.OrdinalIgnoreCase)
                ? "Cancelada"
                : "Completada";
        }
    }
}
