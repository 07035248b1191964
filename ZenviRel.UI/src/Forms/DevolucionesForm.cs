/*
 * Lets a user look up sale tickets by date range and folio text and reverse a whole ticket as a
 * return. Cargar fetches summaries for the chosen dates into _tickets, and FiltrarLista rebuilds
 * the upper grid from that list. Each selection change runs CargarDetalle, which loads the full
 * sale into _ventaActual and the lower grid. Devolver works only on _ventaActual: it checks the
 * sale's state, the open cash session and a permission, asks for confirmation, cancels the sale
 * through the sales service, writes an audit entry and reloads the list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Models;
using ZenviRel.Services;

namespace ZenviRel.UI.Forms
{
    public class DevolucionesForm : Form
    {
        private readonly AppServices _s;
        private DateTimePicker _dtDesde, _dtHasta;
        private TextBox _txtFolio;
        private DataGridView _gridLista, _gridDetalle;
        private Label _lblTotal;
        /// <summary>
        /// Full sale behind the selected row, or null when nothing is selected or the sale could
        /// not be loaded; Devolver acts only on this value.
        /// </summary>
        private Venta _ventaActual;
        /// <summary>
        /// Summaries from the last Cargar; the folio filter works on this list in memory, so typing
        /// never queries the service again.
        /// </summary>
        private List<VentaResumen> _tickets = new List<VentaResumen>();

        public DevolucionesForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            // Cargar reads the date pickers, so it must run after ConstruirUi has created them.
            Cargar();
        }

        private void ConstruirUi()
        {
            Text = "Devoluciones";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(900, 640);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  Devoluciones", ForeColor = Color.White,
                Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });

            var filtros = new Panel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(10, 8, 10, 8) };
            filtros.Controls.Add(new Label { Text = "Del:", Left = 6, Top = 16, Width = 32 });
            // The range opens on the last seven days up to today.
            _dtDesde = new DateTimePicker { Left = 40, Top = 12, Width = 120,
                Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(-7) };
            filtros.Controls.Add(new Label { Text = "Al:", Left = 170, Top = 16, Width = 26 });
            _dtHasta = new DateTimePicker { Left = 198, Top = 12, Width = 120,
                Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            filtros.Controls.Add(_dtDesde); filtros.Controls.Add(_dtHasta);
            filtros.Controls.Add(new Label { Text = "# Ticket:", Left = 332, Top = 16, Width = 60 });
            _txtFolio = new TextBox { Left = 396, Top = 12, Width = 140 };
            // Filtering runs on every keystroke against the tickets already loaded; only Buscar
            // fetches again with new dates.
            _txtFolio.TextChanged += (s, e) => FiltrarLista();
            filtros.Controls.Add(_txtFolio);
            var buscar = new Button { Text = "Buscar", Left = 548, Top = 10, Width = 100, Height = 30 };
            UiTheme.EstiloBoton(buscar, UiTheme.Acento);
            buscar.Height = 30;
            buscar.Click += (s, e) => Cargar();
            filtros.Controls.Add(buscar);

            _gridLista = new DataGridView { Dock = DockStyle.Top, Height = 210 };
            UiTheme.EstiloGrid(_gridLista);
            _gridLista.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _gridLista.Columns.Add(Col("Folio", "Ticket", 140));
            _gridLista.Columns.Add(Col("Importe", "Importe", 130, right: true));
            _gridLista.Columns.Add(Col("Atendio", "Atendió", 220, fill: true));
            _gridLista.Columns.Add(Col("Fecha", "Fecha", 190));
            _gridLista.Columns.Add(Col("Estado", "Estado", 120));
            // Every change of the current row reloads the detail grid and the total.
            _gridLista.SelectionChanged += (s, e) => CargarDetalle();

            var lblDet = new Label { Dock = DockStyle.Top, Height = 26, Text = "  Detalle del Ticket",
                Font = new Font("Segoe UI", 11, FontStyle.Bold), ForeColor = UiTheme.Primario };

            _gridDetalle = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_gridDetalle);
            _gridDetalle.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _gridDetalle.Columns.Add(Col("Cant", "Cantidad", 90, right: true));
            _gridDetalle.Columns.Add(Col("Prod", "Producto", 360, fill: true));
            _gridDetalle.Columns.Add(Col("Precio", "Precio", 120, right: true));
            _gridDetalle.Columns.Add(Col("Imp", "Importe", 130, right: true));

            var pie = new Panel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(10, 8, 10, 8) };
            _lblTotal = new Label { Dock = DockStyle.Left, Width = 320,
                Font = new Font("Segoe UI", 14, FontStyle.Bold), ForeColor = UiTheme.Peligro,
                TextAlign = ContentAlignment.MiddleLeft };
            var devolver = new Button { Dock = DockStyle.Right, Width = 220, Text = "↩ Devolver ticket" };
            UiTheme.EstiloBoton(devolver, UiTheme.Peligro);
            devolver.Click += (s, e) => Devolver();
            var cerrar = new Button { Dock = DockStyle.Right, Width = 120, Text = "Cerrar", DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(cerrar, UiTheme.TextoSuave);
            // With right docking the control added last sits closest to the edge, so Cerrar ends
            // up rightmost, then the spacer label, then Devolver.
            pie.Controls.Add(devolver);
            pie.Controls.Add(new Label { Dock = DockStyle.Right, Width = 10 });
            pie.Controls.Add(cerrar);
            pie.Controls.Add(_lblTotal);

            // Docked controls are laid out from the last added to the first, so header, filters,
            // footer and list claim their edges first, and the fill-docked detail grid, added
            // first, gets the remaining space.
            Controls.Add(_gridDetalle); Controls.Add(lblDet);
            Controls.Add(_gridLista); Controls.Add(pie); Controls.Add(filtros); Controls.Add(header);
            CancelButton = cerrar;
        }

        /// <summary>
        /// Builds a text column of fixed width w; fill makes it absorb leftover width and right
        /// aligns cell contents to the right, as used for amounts.
        /// </summary>
        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false, bool right = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        private void Cargar()
        {
            // Replaces the whole ticket list for the picker dates, then reapplies the current
            // folio filter.
            _tickets = _s.Ventas.ListarTickets(_dtDesde.Value, _dtHasta.Value);
            FiltrarLista();
        }

        private void FiltrarLista()
        {
            // Case-insensitive substring match on the folio: typing " b7 " becomes "b7" and keeps
            // a folio such as "AB70"; an empty filter keeps every ticket, and a null folio is
            // matched as empty text.
            var filtro = _txtFolio.Text.Trim().ToLowerInvariant();
            _gridLista.Rows.Clear();
            foreach (var t in _tickets)
            {
                if (filtro.Length > 0 && (t.Folio ?? "").ToLowerInvariant().IndexOf(filtro) < 0) continue;
                // Any state other than "cancelada" is shown as Finalizada.
                _gridLista.Rows.Add(t.Folio, UiTheme.Money(t.Total), t.UsuarioNombre,
                    t.Fecha.ToString("dd/MM/yyyy HH:mm"),
                    t.Estado == "cancelada" ? "Cancelada" : "Finalizada");
            }
            // Clearing and refilling the rows may leave a different current row or none, so the
            // detail is refreshed explicitly to match the new list.
            CargarDetalle();
        }

        /// <summary>
        /// Maps the current row back to its summary by folio text; if two tickets share a folio,
        /// List.Find returns the first, and null comes back when no row is current or nothing
        /// matches.
        /// </summary>
        private VentaResumen Sel()
        {
            if (_gridLista.CurrentRow == null) return null;
            var folio = _gridLista.CurrentRow.Cells["Folio"].Value as string;
            return _tickets.Find(t => t.Folio == folio);
        }

        private void CargarDetalle()
        {
            // Mono's DataGridView clears its selection while the closing form disposes it, after
            // the detail grid is already gone.
            if (_gridDetalle.IsDisposed) return;
            // Grid, total and _ventaActual are reset before the lookup, so an empty selection or a
            // missing sale leaves nothing stale for Devolver.
            _gridDetalle.Rows.Clear();
            _lblTotal.Text = "";
            _ventaActual = null;
            var sel = Sel();
            if (sel == null) return;
            _ventaActual = _s.Ventas.ObtenerPorId(sel.Id);
            if (_ventaActual == null) return;
            // Quantities use "0.###": 3 shows as "3", 2.5 as "2.5" and 1.23456 as "1.235".
            foreach (var d in _ventaActual.Detalles)
                _gridDetalle.Rows.Add(d.Cantidad.ToString("0.###"), d.Descripcion,
                    UiTheme.Money(d.PrecioUnitario), UiTheme.Money(d.Subtotal));
            _lblTotal.Text = "Total a devolver:  " + UiTheme.Money(_ventaActual.Total);
        }

        /// <summary>
        /// Guards run in order: a loaded sale, not already cancelled, an open cash session, then
        /// the permission check; each failing guard shows its message and stops.
        /// </summary>
        private void Devolver()
        {
            if (_ventaActual == null)
            {
                MessageBox.Show("Seleccione un ticket.", "ZenviRel");
                return;
            }
            if (_ventaActual.Estado == "cancelada")
            {
                MessageBox.Show("El ticket ya fue devuelto o cancelado.", "ZenviRel");
                return;
            }
            if (_s.Session.CajaActual == null)
            {
                MessageBox.Show("Abra la caja para registrar la devolución.", "ZenviRel");
                return;
            }
            if (!PermisoHelper.Asegurar(_s, this, "venta.cancelar", "Devolver ticket")) return;

            // Sums only payments whose method is cash, ignoring case; for 150 paid in efectivo and
            // 50 by card this yields 150.
            decimal efectivo = 0;
            foreach (var p in _ventaActual.Pagos)
                if (string.Equals(p.Metodo, "efectivo", StringComparison.OrdinalIgnoreCase))
                    efectivo += p.Monto;

            // If the sale belongs to a different cash session than the one now open and included
            // cash, the confirmation announces an outflow of that amount, 150 in the example
            // above; in the session of origin, or with no cash, that sentence is left out.
            bool cajaOrigen = _ventaActual.CajaSesionId == _s.Session.CajaActual.Id;
            bool reingresarEfectivo = efectivo > 0 && !cajaOrigen;

            try
            {
                bool regresarInventario;
                // The helper can abort the return, and through its out value it decides whether
                // stock and lots are put back, which changes the wording of both the confirmation
                // and the final message.
                if (!DevolucionLotesHelper.Confirmar(this, _s, _ventaActual, out regresarInventario)) return;
                var r = MessageBox.Show($"¿Devolver el ticket {_ventaActual.Folio} por {UiTheme.Money(_ventaActual.Total)}?\n" +
                    $"Se cancela la venta{(regresarInventario ? " y se reintegran existencias y lotes" : " sin reintegrar existencias automáticamente")}" +
                    (reingresarEfectivo
                        ? $", y se registra la salida de {UiTheme.Money(efectivo)} en efectivo."
                        : "."),
                    "ZenviRel", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                if (r != DialogResult.Yes) return;
                var uid = _s.Session.UsuarioActual.Id;
                // The open cash session is passed with the cancellation; the audit entry is
                // written only after this call returns.
                _s.Ventas.CancelarConDevolucion(_ventaActual.Id, uid, "Devolución " + _ventaActual.Folio,
                    regresarInventario, _s.Session.CajaActual);
                _s.Auditoria.Registrar(uid, "venta.devolucion", "ventas", _ventaActual.Id.ToString(),
                    "Devolución " + _ventaActual.Folio + " por " + UiTheme.Money(_ventaActual.Total));
                MessageBox.Show(regresarInventario
                    ? "Devolución registrada."
                    : "Devolución registrada. Queda pendiente registrar las cantidades devueltas en inventario y lotes.",
                    "ZenviRel");
                // Reloading also reruns CargarDetalle through FiltrarLista, so _ventaActual is
                // read again from the service.
                Cargar();
            }
            catch (Exception ex)
            {
                // Any failure from the helper, the service or the audit call is shown as its
                // message, and the form stays open.
                MessageBox.Show(ex.Message, "ZenviRel");
            }
        }
    }
}
