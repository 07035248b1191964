/*
 * Two account screens built on the credit service. CarteraForm lists the clients returned by
 * Credito.Cartera with their limit and balance, and totals what is owed. Double-clicking a row
 * opens CreditoClienteForm for that client. CreditoClienteForm shows one client's balance, an
 * optional loyalty-point balance and the charge/payment history, and records payments through
 * AbonoCreditoForm, whose callback writes the payment and an audit entry. After a child dialog
 * returns, each form calls its own Cargar again, which clears the grid before refilling it so rows
 * are never duplicated.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Enums;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Forms
{
    /// <summary>Cuenta de un cliente: saldo + historial de cargos/abonos + registrar abono.</summary>
    public class CreditoClienteForm : Form
    {
        private readonly AppServices _s;
        private readonly Cliente _cliente;
        /// <summary>
        /// Read once in the constructor. It decides whether the points label is visible, whether
        /// the points button is created and whether Cargar queries points, so Puntos is never
        /// touched when it is null.
        /// </summary>
        private readonly bool _puntosActivo;
        private Label _lblSaldo, _lblPuntos;
        private DataGridView _grid;

        public CreditoClienteForm(AppServices s, Cliente cliente)
        {
            _s = s; _cliente = cliente;
            _puntosActivo = _s.Puntos != null && _s.Puntos.Activo;
            Text = "Cuenta — " + cliente.Nombre;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(640, 520);
            UiTheme.AjustarAlMonitor(this);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  Cuenta — " + cliente.Nombre, ForeColor = Color.White, Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });

            var resumen = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = Color.FromArgb(244, 247, 250) };
            _lblSaldo = new Label { Left = 12, Top = 12, Width = 360, Height = 46, Font = new Font("Segoe UI", 20F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
            _lblPuntos = new Label
            {
                Left = 376, Top = 16, Width = 250, Height = 40, Font = new Font("Segoe UI", 13F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleRight, ForeColor = UiTheme.Primario, Visible = _puntosActivo
            };
            resumen.Controls.Add(_lblSaldo);
            resumen.Controls.Add(_lblPuntos);

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Fecha", "Fecha", 140));
            _grid.Columns.Add(Col("Tipo", "Tipo", 90));
            _grid.Columns.Add(Col("Folio", "Folio / nota", 220, right: true));
            _grid.Columns.Add(Col("Monto", "Monto", 130, right: true));

            var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8) };
            var btnAbonar = new Button { Text = "Registrar abono", Width = 180, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(btnAbonar, UiTheme.Exito);
            btnAbonar.Click += (sen, e) => Abonar();
            pie.Controls.Add(btnAbonar);
            if (_puntosActivo)
            {
                var btnPuntos = new Button { Text = "Ver movimientos de puntos", Width = 210, Height = 42, Margin = new Padding(4) };
                UiTheme.EstiloBoton(btnPuntos, UiTheme.Acento);
                btnPuntos.Click += (sen, e) => MostrarMovimientosPuntos();
                pie.Controls.Add(btnPuntos);
            }
            var btnCerrar = new Button { Text = "Cerrar", Width = 120, Height = 42, Margin = new Padding(4), DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnCerrar, UiTheme.TextoSuave);
            pie.Controls.Add(btnCerrar);

            // WinForms docks controls from the last added to the first, so header and pie claim
            // their edges, then resumen stacks under header, and the grid, added first, fills only
            // the space left over.
            Controls.Add(_grid); Controls.Add(resumen); Controls.Add(pie); Controls.Add(header);
            CancelButton = btnCerrar;
            // Loads the data before the form is shown, so the first paint already has the balance
            // and history.
            Cargar();
        }

        // El tamaño de "Folio" es solo relleno: se ajusta a lo que sobra.
        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool right = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (name == "Folio") c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            c.DefaultCellStyle.Alignment = right ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft;
            return c;
        }

        /// <summary>
        /// Refills the balance label, the optional points label and the history grid from the
        /// services, so calling it again after a payment shows current figures.
        /// </summary>
        private void Cargar()
        {
            var saldo = _s.Credito.Saldo(_cliente.Id);
            _lblSaldo.Text = "Saldo: " + UiTheme.Money(saldo);
            // A positive balance means the client owes and shows in the danger colour; zero or a
            // negative balance shows dark green.
            _lblSaldo.ForeColor = saldo > 0 ? UiTheme.Peligro : UiTheme.ExitoOscuro;

            if (_puntosActivo)
            {
                var pts = _s.Puntos.Saldo(_cliente.Id);
                // Points use "0.##", so 12.5 points prints as "12.5" and 12 prints as "12",
                // followed by their peso value from ValorEnPesos.
                _lblPuntos.Text = "Puntos: " + pts.ToString("0.##") + " · " + UiTheme.Money(_s.Puntos.ValorEnPesos(pts));
            }

            // Clearing first keeps repeated calls from stacking duplicate rows.
            _grid.Rows.Clear();
            foreach (var m in _s.Credito.Movimientos(_cliente.Id))
            {
                // A charge reads "Venta " plus its folio. A payment uses its note, or "Abono" when
                // the note is empty; with MetodoPago "Transferencia" it ends up as "Abono ·
                // Transferencia".
                var nota = m.EsCargo ? "Venta " + m.Folio
                         : string.IsNullOrEmpty(m.Nota) ? "Abono" : m.Nota;
                if (!m.EsCargo && !string.IsNullOrEmpty(m.MetodoPago)) nota += " · " + m.MetodoPago;
                // Charges get "+" and payments "-" in front of the formatted amount; the sign
                // comes from EsCargo, not from the stored Monto.
                var monto = (m.EsCargo ? "+" : "-") + UiTheme.Money(m.Monto);
                int i = _grid.Rows.Add(m.Fecha.ToString("dd/MM/yyyy HH:mm"), m.EsCargo ? "Cargo" : "Abono", nota, monto);
                // Cell 3 is the Monto column; it is coloured the same way as the balance label.
                _grid.Rows[i].Cells[3].Style.ForeColor = m.EsCargo ? UiTheme.Peligro : UiTheme.ExitoOscuro;
            }
        }

        /// <summary>Movimientos de puntos = acumulaciones por venta + canjes + reversas.</summary>
        private void MostrarMovimientosPuntos()
        {
            // Any exception while reading movements or building the dialog shows as a warning
            // titled "Lealtad", and the account form stays open.
            try
            {
                var mov = _s.Puntos.Movimientos(_cliente.Id);
                using (var f = new Form())
                {
                    f.Text = "Movimientos de puntos — " + _cliente.Nombre;
                    f.StartPosition = FormStartPosition.CenterParent;
                    f.ClientSize = new Size(640, 430);
                    f.BackColor = UiTheme.Panel; f.Font = UiTheme.FuenteBase;
                    UiTheme.AjustarAlMonitor(f);

                    var head = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = Color.FromArgb(244, 247, 250) };
                    head.Controls.Add(new Label
                    {
                        Text = "Saldo: " + _s.Puntos.Saldo(_cliente.Id).ToString("0.##") + " puntos",
                        Left = 14, Top = 8, Width = 600, Height = 28,
                        Font = new Font("Segoe UI", 13F, FontStyle.Bold), ForeColor = UiTheme.Primario
                    });
                    head.Controls.Add(new Label
                    {
                        Text = "Los puntos se canjean al cobrar una venta en el mostrador.",
                        Left = 14, Top = 39, Width = 610, Height = 24, ForeColor = UiTheme.TextoSuave
                    });

                    var grid = new DataGridView { Dock = DockStyle.Fill };
                    UiTheme.EstiloGrid(grid);
                    grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
                    grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Fecha", Width = 140 });
                    grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Movimiento", Width = 145 });
                    grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Venta", Width = 130 });
                    grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Puntos", Width = 90 });
                    grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Valor", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });

                    foreach (var x in mov)
                    {
                        // Known movement codes get readable labels; any other code is shown as it
                        // is stored.
                        var tipo = x.Tipo == "acumula" ? "Acumulación" :
                                   x.Tipo == "canje" ? "Canje" :
                                   x.Tipo == "revierte_acumula" ? "Cancelación de venta" :
                                   x.Tipo == "revierte_canje" ? "Devolución de puntos" : x.Tipo;
                        // Redemptions and reversed accruals take points away, so they get a minus
                        // sign and the danger colour; every other type, unknown ones included,
                        // shows as a gain.
                        bool resta = x.Tipo == "canje" || x.Tipo == "revierte_acumula";
                        int i = grid.Rows.Add(x.Fecha.ToString("dd/MM/yyyy HH:mm"), tipo,
                            string.IsNullOrWhiteSpace(x.Folio) ? "—" : x.Folio,
                            (resta ? "−" : "+") + x.Puntos.ToString("0"),
                            x.ValorPesos > 0 ? UiTheme.Money(x.ValorPesos) : "—");
                        grid.Rows[i].Cells[3].Style.ForeColor = resta ? UiTheme.Peligro : UiTheme.ExitoOscuro;
                    }

                    var pie = new Panel { Dock = DockStyle.Bottom, Height = 58 };
                    var btnC = new Button { Text = "Cerrar", Width = 120, Height = 40, Left = 504, Top = 8, Anchor = AnchorStyles.Right | AnchorStyles.Top, DialogResult = DialogResult.Cancel };
                    UiTheme.EstiloBoton(btnC, UiTheme.TextoSuave);
                    pie.Controls.Add(btnC);

                    f.Controls.Add(grid);
                    f.Controls.Add(pie);
                    f.Controls.Add(head);
                    f.CancelButton = btnC;
                    // Blocks until closed; the using block disposes the dialog and its controls
                    // afterwards.
                    f.ShowDialog(this);
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Lealtad", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void Abonar()
        {
            // The balance is read fresh rather than taken from the label, in case it changed since
            // the last load.
            var saldo = _s.Credito.Saldo(_cliente.Id);
            // With no debt (zero or negative balance) the payment dialog never opens.
            if (saldo <= 0) { MessageBox.Show("El cliente no tiene saldo pendiente.", "Crédito"); return; }
            // AbonoCreditoForm receives the debt and a callback that does the actual writing;
            // Cargar runs only when the dialog returns OK.
            using (var f = new AbonoCreditoForm(saldo, (monto, metodo) =>
            {
                var cajaId = _s.Session.CajaActual?.Id;
                // A cash payment needs an open till to attach to; other methods go through with a
                // null cajaId.
                if (metodo == MetodoPago.Efectivo && !cajaId.HasValue)
                    throw new InvalidOperationException("Abre tu caja para registrar un abono en efectivo.");
                _s.Credito.RegistrarAbono(_cliente.Id, monto, _s.Session.UsuarioActual.Id, "Abono", metodo, cajaId);
                // The audit entry is written only after RegistrarAbono returns, so a payment that
                // throws leaves no audit record.
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "credito.abono", "clientes", _cliente.Id.ToString(),
                    "Abono " + UiTheme.Money(monto) + " · " + metodo);
            }))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }
    }

    /// <summary>Cartera por cobrar: clientes con saldo pendiente, mayor deuda primero.</summary>
    public class CarteraForm : Form
    {
        private readonly AppServices _s;

        private DataGridView _grid;
        private Label _lblTotal;
        /// <summary>
        /// Each grid row keeps its Cliente in its Tag, so sorting the grid keeps the match.
        /// </summary>
        private System.Collections.Generic.List<Cliente> _datos = new System.Collections.Generic.List<Cliente>();

        public CarteraForm(AppServices s)
        {
            _s = s;
            Text = "Cartera por cobrar";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(640, 500);
            UiTheme.AjustarAlMonitor(this);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  Cartera por cobrar (clientes que deben)", ForeColor = Color.White, Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Nombre", "Cliente", 240, right: true));
            _grid.Columns.Add(Col("Telefono", "Teléfono", 150));
            _grid.Columns.Add(Col("Limite", "Límite", 110, right: true));
            _grid.Columns.Add(Col("Saldo", "Debe", 120, right: true));
            // The header row reports RowIndex -1, so double-clicking it opens nothing.
            _grid.CellDoubleClick += (sen, e) => { if (e.RowIndex >= 0) AbrirCliente(); };

            _lblTotal = new Label { Dock = DockStyle.Bottom, Height = 40, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 16, 0), Font = UiTheme.FuenteGrande, ForeColor = UiTheme.Peligro };

            // Same docking order as the account form: the grid goes in first so it takes only what
            // the header and total label leave.
            Controls.Add(_grid); Controls.Add(_lblTotal); Controls.Add(header);
            Cargar();
        }

        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool right = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            // Only the client-name column stretches to take the leftover width.
            if (name == "Nombre") c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            c.DefaultCellStyle.Alignment = right ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft;
            return c;
        }

        /// <summary>
        /// Replaces the list, rebuilds the rows and sums the balances in one pass.
        /// </summary>
        private void Cargar()
        {
            _datos = _s.Credito.Cartera();
            _grid.Rows.Clear();
            decimal total = 0;
            foreach (var c in _datos)
            {
                int r = _grid.Rows.Add(c.Nombre, c.Telefono,
                    c.LimiteCredito > 0 ? UiTheme.Money(c.LimiteCredito) : "—",
                    UiTheme.Money(c.Saldo));
                _grid.Rows[r].Tag = c;
                // Two clients owing 150 and 350 give a total of 500 in the label.
                total += c.Saldo;
            }
            _lblTotal.Text = _datos.Count + " cliente(s) · Total por cobrar: " + UiTheme.Money(total);
        }

        private void AbrirCliente()
        {
            // The client comes from the row's Tag, not from a position in _datos; with no current
            // row the cast yields null and nothing opens.
            var cli = _grid.CurrentRow?.Tag as Cliente;
            if (cli == null) return;
            using (var f = new CreditoClienteForm(_s, cli)) f.ShowDialog(this);
            // Reloads after the account dialog closes, so a payment made there shows up in the
            // balances and the total.
            Cargar();
        }
    }
}
