/*
 * Lets the user look up past sales, then reprint, invoice or cancel the selected one, or open the
 * cash drawer. Cargar queries ticket summaries for the date range into _tickets. FiltrarLista
 * rebuilds the top grid from that cache on each folio keystroke without querying again, then calls
 * CargarDetalle. CargarDetalle also runs on every selection change; it loads the full sale into
 * _ventaActual and fills the detail grid and total. Each button action except Close and the drawer
 * uses _ventaActual and stops with a message when it is null. A successful cancellation calls
 * Cargar again so the list shows the new state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Forms
{
    public class ConsultarTicketForm : Form
    {
        private readonly AppServices _s;
        private DateTimePicker _dtDesde, _dtHasta;
        private TextBox _txtFolio;
        private DataGridView _gridLista, _gridDetalle;
        private Label _lblImporte;
        /// <summary>
        /// Full sale for the selected row. It is null while no row is selected or the lookup
        /// returns nothing, which is the guard used by every ticket action.
        /// </summary>
        private Venta _ventaActual;
        /// <summary>
        /// Cache of the last query. Only Cargar replaces it; folio filtering only reads it.
        /// </summary>
        private List<VentaResumen> _tickets = new List<VentaResumen>();

        /// <summary>
        /// The UI must be built first, because Cargar reads the date pickers and fills the grids.
        /// </summary>
        public ConsultarTicketForm(AppServices s) { _s = s; ConstruirUi(); Cargar(); }

        private void ConstruirUi()
        {
            Text = "Consultar Ticket";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1000, 660);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var banda = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            banda.Controls.Add(new Label { Text = "  Consultar Ticket", ForeColor = Color.White, Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });

            var filtro = new Panel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(10, 8, 10, 8) };
            filtro.Controls.Add(new Label { Text = "Del:", Left = 6, Top = 16, Width = 32 });
            _dtDesde = new DateTimePicker { Left = 40, Top = 12, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            filtro.Controls.Add(new Label { Text = "Al:", Left = 170, Top = 16, Width = 26 });
            _dtHasta = new DateTimePicker { Left = 198, Top = 12, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            filtro.Controls.Add(_dtDesde); filtro.Controls.Add(_dtHasta);
            filtro.Controls.Add(new Label { Text = "# Ticket:", Left = 332, Top = 16, Width = 60 });
            _txtFolio = new TextBox { Left = 396, Top = 12, Width = 140 };
            // Typing filters in memory. A new date range needs the Buscar button, which queries
            // again.
            _txtFolio.TextChanged += (a, b) => FiltrarLista();
            filtro.Controls.Add(_txtFolio);
            var buscar = new Button { Text = "Buscar", Left = 548, Top = 10, Width = 100, Height = 30 };
            UiTheme.EstiloBoton(buscar, UiTheme.Acento); buscar.Height = 30;
            buscar.Click += (a, b) => Cargar();
            filtro.Controls.Add(buscar);

            _gridLista = new DataGridView { Dock = DockStyle.Top, Height = 220 };
            UiTheme.EstiloGrid(_gridLista);
            _gridLista.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _gridLista.Columns.Add(Col("Folio", "Ticket", 140));
            _gridLista.Columns.Add(Col("Importe", "Importe", 130, false, true));
            _gridLista.Columns.Add(Col("Atendio", "Atendió", 220, true));
            _gridLista.Columns.Add(Col("Fecha", "Fecha", 200));
            _gridLista.Columns.Add(Col("Estado", "Estado", 130));
            _gridLista.SelectionChanged += (a, b) => CargarDetalle();

            var tituloDet = new Label { Dock = DockStyle.Top, Height = 26, Text = "  Detalle del Ticket", Font = new Font("Segoe UI", 11, FontStyle.Bold), ForeColor = UiTheme.Primario };
            _gridDetalle = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_gridDetalle);
            _gridDetalle.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _gridDetalle.Columns.Add(Col("Cant", "Cantidad", 90, false, true));
            _gridDetalle.Columns.Add(Col("Prod", "Producto", 320, true));
            _gridDetalle.Columns.Add(Col("Precio", "Precio", 110, false, true));
            _gridDetalle.Columns.Add(Col("Promo", "Promoción", 110));
            _gridDetalle.Columns.Add(Col("Desc", "Descuento", 110, false, true));
            _gridDetalle.Columns.Add(Col("Imp", "Importe", 120, false, true));

            // When the letter note is enabled, the taller footer holds the total label on top and
            // a full-width button row below it; otherwise both fit on one 58-pixel row.
            var pie = new Panel { Dock = DockStyle.Bottom, Height = _s.Config.VentaNotaCarta ? 112 : 58, Padding = new Padding(10, 8, 10, 8) };
            _lblImporte = new Label { Dock = DockStyle.Left, Width = 180, Font = new Font("Segoe UI", 14, FontStyle.Bold), ForeColor = UiTheme.Peligro, TextAlign = ContentAlignment.MiddleLeft };
            var bCajon = Boton("Abrir cajón", UiTheme.TextoSuave, () => AbrirCajon());
            var bImp = Boton("Imprimir", UiTheme.Acento, () => Imprimir());
            var bFact = Boton("Facturar", UiTheme.Primario, () => Facturar());
            var bCancel = Boton("Cancelar ticket", UiTheme.Peligro, () => CancelarTicket());
            var bCerrar = Boton("Cerrar", UiTheme.Primario, () => Close());
            // With RightToLeft flow, the first button added sits at the right edge. Left to right
            // the order is therefore: note (if present), drawer, print, invoice, cancel, close.
            var fila = new FlowLayoutPanel { Dock = _s.Config.VentaNotaCarta ? DockStyle.Fill : DockStyle.Right, Width = 790, AutoScroll = true, FlowDirection = FlowDirection.RightToLeft };
            fila.Controls.Add(bCerrar); fila.Controls.Add(bCancel); fila.Controls.Add(bFact); fila.Controls.Add(bImp); fila.Controls.Add(bCajon);
            if (_s.Config.VentaNotaCarta)
            {
                var bNota = Boton("Nota Carta / PDF", UiTheme.Acento,
                    () => { if (_ventaActual != null) NotaVentaForm.Abrir(_s, _ventaActual.Id, this); });
                bNota.Name = "NotaCartaTicket";
                fila.Controls.Add(bNota);
            }
            pie.Controls.Add(fila);
            if (_s.Config.VentaNotaCarta)
            {
                // Stacks the total above the buttons instead of beside them.
                _lblImporte.Dock = DockStyle.Top; _lblImporte.Height = 28;
            }
            // Added after the button row, so it docks first and the row takes the space that is
            // left.
            pie.Controls.Add(_lblImporte);

            // Later-added controls dock first. So the header band ends up on top, then the filter,
            // then the list and the detail title, with the footer at the bottom. The detail grid
            // is added first, so its Fill takes only the space that remains.
            Controls.Add(_gridDetalle); Controls.Add(tituloDet); Controls.Add(_gridLista); Controls.Add(pie);
            Controls.Add(filtro); Controls.Add(banda);
        }

        private Button Boton(string t, Color c, Action a)
        {
            var b = new Button { Text = t, Width = 150, Height = 40, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c); b.Click += (s, e) => a();
            return b;
        }

        /// <summary>
        /// Fill columns stretch to use spare grid width; the right flag right-aligns numeric
        /// columns.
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
            _tickets = _s.Ventas.ListarTickets(_dtDesde.Value, _dtHasta.Value);
            FiltrarLista();
        }

        private void FiltrarLista()
        {
            // An empty filter shows every cached ticket. Matching is case-insensitive on a
            // substring, so "0012" matches the folio "A-0012".
            string f = _txtFolio.Text.Trim().ToLowerInvariant();
            _gridLista.Rows.Clear();
            foreach (var t in _tickets)
            {
                // A null folio counts as empty text, so that ticket is hidden whenever a filter is
                // typed.
                if (f.Length > 0 && (t.Folio ?? "").ToLowerInvariant().IndexOf(f) < 0) continue;
                // Any state other than "cancelada" is shown as "Finalizada".
                _gridLista.Rows.Add(t.Folio, UiTheme.Money(t.Total), t.UsuarioNombre,
                    t.Fecha.ToString("dd/MM/yyyy HH:mm"), t.Estado == "cancelada" ? "Cancelada" : "Finalizada");
            }
            // Called explicitly so the detail and _ventaActual match the rebuilt list, even when
            // clearing the rows raises no selection event.
            CargarDetalle();
        }

        /// <summary>
        /// Maps the current grid row back to its summary by folio text. If two tickets share a
        /// folio, Find returns the first one in the cache.
        /// </summary>
        private VentaResumen TicketSeleccionado()
        {
            if (_gridLista.CurrentRow == null) return null;
            string folio = _gridLista.CurrentRow.Cells["Folio"].Value as string;
            return _tickets.Find(t => t.Folio == folio);
        }

        private void CargarDetalle()
        {
            // Mono's DataGridView clears its selection while the closing form disposes it, after
            // the detail grid is already gone.
            if (_gridDetalle.IsDisposed) return;
            // Clears the panel before the lookup, so an empty selection or a missing sale leaves
            // no stale detail and a null _ventaActual.
            _gridDetalle.Rows.Clear();
            _lblImporte.Text = ""; _ventaActual = null;
            var sel = TicketSeleccionado();
            if (sel == null) return;
            // Reloads the full sale from the service on every selection change, including its
            // detail lines.
            _ventaActual = _s.Ventas.ObtenerPorId(sel.Id);
            if (_ventaActual == null) return;
            foreach (var d in _ventaActual.Detalles)
            {
                bool promo = d.PromocionId.HasValue;
                // The "0.###" format drops trailing zeros: 2 shows as "2", 1.5 as "1.5" and 0.1234
                // as "0.123". A discount of zero or less shows as "-".
                _gridDetalle.Rows.Add(d.Cantidad.ToString("0.###"), d.Descripcion, UiTheme.Money(d.PrecioUnitario),
                    promo ? "Sí" : "-", d.Descuento > 0 ? UiTheme.Money(d.Descuento) : "-", UiTheme.Money(d.Subtotal));
            }
            _lblImporte.Text = "Importe Pagado:  " + UiTheme.Money(_ventaActual.Total);
        }

        private void Imprimir()
        {
            if (_ventaActual == null) { MessageBox.Show("Seleccione un ticket.", "ZenviRel"); return; }
            try
            {
                // The ticket is rebuilt from the stored sale, passing the sale total and 0m as the
                // last two arguments. Print errors go to the catch below.
                var ticket = _s.Ventas.ConstruirTicket(_ventaActual, _ventaActual.UsuarioNombre, _ventaActual.Total, 0m);
                _s.Ventas.ImprimirTicket(ticket);
                MessageBox.Show("Ticket enviado a la impresora.", "ZenviRel");
            }
            catch (Exception ex) { MessageBox.Show("No se pudo imprimir:\n" + ex.Message, "ZenviRel"); }
        }

        /// <summary>
        /// Checks run in order and stop at the first match: no selection, cancelled sale, CFDI
        /// stamping off, already in a global invoice, already stamped. An already stamped sale is
        /// offered only a new PDF.
        /// </summary>
        private void Facturar()
        {
            if (_ventaActual == null) { MessageBox.Show("Seleccione un ticket.", "ZenviRel"); return; }
            if (_ventaActual.Estado == "cancelada") { MessageBox.Show("No se puede facturar un ticket cancelado.", "ZenviRel"); return; }
            if (!_s.Cfdi.Activo)
            {
                MessageBox.Show("El timbrado CFDI no está activado. Actívalo en Configuración → Facturación electrónica.",
                    "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var existente = _s.Cfdi.ObtenerPorVenta(_ventaActual.Id);
            if (existente != null && existente.Estado == "global")
            {
                MessageBox.Show("Esta venta ya se incluyó en una factura global.\nUUID: " + existente.Uuid,
                    "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (existente != null && existente.Timbrado)
            {
                if (MessageBox.Show("Este ticket ya está timbrado.\nUUID: " + existente.Uuid +
                        "\n\n¿Generar de nuevo el PDF?", "ZenviRel", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    GuardarPdf(existente);
                return;
            }

            // A receiver is offered only when the sale has a client id above zero and that client
            // has a non-blank RFC. Yes bills the client, No bills the general public (null
            // receiver), Cancel aborts. Any other sale goes straight to the general public.
            int? receptorId = _ventaActual.ClienteId;
            bool aCliente = false;
            if (receptorId.HasValue && receptorId.Value > 0)
            {
                var c = _s.Clientes.ObtenerPorId(receptorId.Value);
                if (c != null && !string.IsNullOrWhiteSpace(c.Rfc))
                {
                    var r = MessageBox.Show("¿Facturar a nombre de \"" + c.Nombre + "\" (RFC " + c.Rfc +
                        ")?\n\nNo = Público en general.", "Facturar", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    if (r == DialogResult.Cancel) return;
                    aCliente = r == DialogResult.Yes;
                }
            }

            // The finally block restores the cursor on every path. The earlier resets make sure it
            // is normal while a message box is shown.
            Cursor = Cursors.WaitCursor;
            try
            {
                var res = _s.Timbrado.TimbrarVenta(_ventaActual.Id, aCliente ? receptorId : null);
                Cursor = Cursors.Default;
                // A PAC rejection comes back as a result with Ok false, not as an exception, and
                // nothing is audited in that case.
                if (!res.Ok)
                {
                    MessageBox.Show("El PAC rechazó la factura:\n\n" + res.Mensaje, "ZenviRel",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Only a successful stamping is audited, with the UUID as the detail.
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "cfdi.timbrar", "ventas",
                    _ventaActual.Id.ToString(), res.Uuid);
                MessageBox.Show("Factura timbrada correctamente.\n\nUUID: " + res.Uuid +
                    "\nTimbres restantes: " + res.FoliosRestantes, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                GuardarPdf(res.Documento);
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                MessageBox.Show("No se pudo timbrar:\n\n" + ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { Cursor = Cursors.Default; }
        }

        private void GuardarPdf(CfdiDocumento doc)
        {
            try
            {
                // The default name joins Serie and Folio directly; for example, Serie "A" and
                // Folio "15" give "CFDI_A15.pdf".
                using (var sfd = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = "CFDI_" + doc.Serie + doc.Folio + ".pdf" })
                {
                    // If the user cancels the save dialog, no PDF is generated.
                    if (sfd.ShowDialog() != DialogResult.OK) return;
                    _s.Timbrado.GenerarPdf(doc, sfd.FileName);
                    if (MessageBox.Show("PDF guardado:\n" + sfd.FileName + "\n\n¿Abrirlo ahora?", "ZenviRel",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                        System.Diagnostics.Process.Start(sfd.FileName);
                }
            }
            catch (Exception ex) { MessageBox.Show("No se pudo generar el PDF:\n" + ex.Message, "ZenviRel"); }
        }

        private void AbrirCajon()
        {
            // The drawer is opened through the printer configured for tickets.
            try { _s.Printer.AbrirCajon(_s.Config.TicketImpresora); }
            catch (Exception ex) { MessageBox.Show("No se pudo abrir el cajón:\n" + ex.Message, "ZenviRel"); }
        }

        private void CancelarTicket()
        {
            if (_ventaActual == null) { MessageBox.Show("Seleccione un ticket.", "ZenviRel"); return; }
            if (_ventaActual.Estado == "cancelada") { MessageBox.Show("El ticket ya está cancelado.", "ZenviRel"); return; }
            // Cancelling a sale needs the "venta.cancelar" permission through PermisoHelper; if it
            // returns false, the action stops.
            if (!PermisoHelper.Asegurar(_s, this, "venta.cancelar", "Cancelar ticket")) return;
            string motivo = PromptForm.Texto(this, "Cancelar ticket", "Motivo de la cancelación:");
            // A blank or whitespace reason aborts before anything is changed.
            if (string.IsNullOrWhiteSpace(motivo)) return;
            try
            {
                // Returns false to abort. Otherwise incluirLotes decides whether stock and lots
                // are restocked by this call or left to be entered by hand.
                if (!DevolucionLotesHelper.Confirmar(this, _s, _ventaActual, out bool incluirLotes))
                    return;

                // The current cash register is passed so a cash refund can be recorded as a cash
                // outflow.
                var resultado = _s.Ventas.CancelarConDevolucion(_ventaActual.Id,
                    _s.Session.UsuarioActual.Id, motivo, incluirLotes, _s.Session.CajaActual);
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "venta.cancelar", "ventas", _ventaActual.Id.ToString(), motivo);
                string aviso = incluirLotes
                    ? "Ticket cancelado y existencias reintegradas."
                    : "Ticket cancelado. Queda pendiente registrar las cantidades devueltas en inventario y lotes.";
                // Each refund line is added only when it applies: cash when an outflow was
                // recorded, card and transfer when their amount is above zero.
                if (resultado.SalidaCajaRegistrada)
                    aviso += "\nSalida de efectivo registrada: " + UiTheme.Money(resultado.Efectivo) + ".";
                if (resultado.Tarjeta > 0)
                    aviso += "\nReembolsa en la terminal: " + UiTheme.Money(resultado.Tarjeta) + ".";
                if (resultado.Transferencia > 0)
                    aviso += "\nReembolsa por transferencia: " + UiTheme.Money(resultado.Transferencia) + ".";
                MessageBox.Show(aviso, "ZenviRel");
                // Reloading the list resets the selection and the detail, and shows the ticket as
                // "Cancelada".
                Cargar();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "ZenviRel"); }
        }
    }
}
