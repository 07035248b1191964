/*
 * Collects payment for a sale in a modal dialog. The cashier splits the amount due across cash,
 * card, transfer and credit fields, optionally picks a customer and, when points are enabled,
 * redeems loyalty points that lower the total. Every edit to a field or to the points spinner goes
 * through Recalcular, which recomputes the amount due, the paid sum, the change or shortfall, and
 * whether Aceptar is enabled. Aceptar repeats the checks, and only when they all pass does it fill
 * Pagos and EfectivoRecibido and close with DialogResult.OK for the caller to read after
 * ShowDialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Enums;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Forms
{
    /// <summary>
    /// Ventana de cobro dentro de ZenviRel. Soporta efectivo/tarjeta/transfer/crédito.
    /// </summary>
    public class CobroForm : Form
    {
        /// <summary>
        /// Amount passed in, before any points discount; it is used as the amount due whenever
        /// points are inactive.
        /// </summary>
        private readonly decimal _totalOriginal;
        private readonly IList<Cliente> _clientes;
        private readonly bool _puntosActivos;
        /// <summary>
        /// Returns a customer's points balance for a customer id; ActualizarClientePuntos catches
        /// any exception it throws.
        /// </summary>
        private readonly Func<int, decimal> _consultarSaldoPuntos;
        /// <summary>
        /// Converts a number of points into a money discount; the binary search in MaximoCanje
        /// assumes this value never drops as the points rise.
        /// </summary>
        private readonly Func<decimal, decimal> _calcularValorPuntos;
        /// <summary>
        /// Turns a discount into the new amount due; Recalcular stores its result in _totalAPagar.
        /// </summary>
        private readonly Func<decimal, decimal> _calcularTotalConPuntos;
        /// <summary>
        /// Upper limit on the discount that points may give in one sale; the constructor raises
        /// negative inputs to zero.
        /// </summary>
        private readonly decimal _maxValorPuntos;
        /// <summary>
        /// Amount actually due after the points discount; it is rewritten on every Recalcular and
        /// read by the Exacto button and by Aceptar.
        /// </summary>
        private decimal _totalAPagar;
        private TextBox _txtEfectivo;
        private TextBox _txtTarjeta;
        private TextBox _txtTransfer;
        private TextBox _txtCredito;
        private ComboBox _cboCliente;
        private NumericUpDown _numPuntos;
        private Label _lblTotal;
        private Label _lblSaldoPuntos;
        private Label _lblDescuentoPuntos;
        private Label _lblPagado;
        private Label _lblCambio;
        private Button _btnAceptar;

        /// <summary>
        /// Set only by a successful Aceptar, with one entry per method whose amount is above zero;
        /// it stays null if the dialog is cancelled.
        /// </summary>
        public List<PagoInput> Pagos { get; private set; }
        /// <summary>
        /// Holds the full cash typed in, change included: for example, 500 against a 300 total
        /// stores 500.
        /// </summary>
        public decimal EfectivoRecibido { get; private set; }
        public int ClienteId { get; private set; }
        public decimal PuntosACanjear { get; private set; }

        public CobroForm(decimal total,
            IList<Cliente> clientes = null,
            bool puntosActivos = false,
            Func<int, decimal> consultarSaldoPuntos = null,
            Func<decimal, decimal> calcularValorPuntos = null,
            Func<decimal, decimal> calcularTotalConPuntos = null,
            decimal maxValorPuntos = 0m)
        {
            _totalOriginal = total;
            _totalAPagar = total;
            _clientes = clientes ?? new List<Cliente>();
            // Points count as active only when the caller enables them and supplies all three
            // callbacks, so later code calls the callbacks without null checks.
            _puntosActivos = puntosActivos && consultarSaldoPuntos != null && calcularValorPuntos != null && calcularTotalConPuntos != null;
            _consultarSaldoPuntos = consultarSaldoPuntos;
            _calcularValorPuntos = calcularValorPuntos;
            _calcularTotalConPuntos = calcularTotalConPuntos;
            _maxValorPuntos = Math.Max(0m, maxValorPuntos);
            // The controls must exist before Recalcular runs, because it fills the labels and sets
            // the Aceptar state.
            ConstruirUi();
            Recalcular();
        }

        private void ConstruirUi()
        {
            Text = "Cobro";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // Extra height for the points panel; every control below the customer box is shifted
            // down by this amount.
            int extra = _puntosActivos ? 112 : 0;
            ClientSize = new Size(440, 600 + extra);
            UiTheme.AjustarAlMonitor(this);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var lblTitulo = new Label { Text = "TOTAL A PAGAR", Left = 20, Top = 16, Width = 400,
                Font = new Font("Segoe UI", 11f, FontStyle.Bold) };
            _lblTotal = new Label { Text = UiTheme.Money(_totalOriginal), Left = 20, Top = 40, Width = 400, Height = 56,
                Font = UiTheme.FuenteTotal, ForeColor = UiTheme.Exito };

            _txtEfectivo = Campo("Efectivo", 108, "");
            _txtTarjeta = Campo("Tarjeta", 158, "");
            _txtTransfer = Campo("Transferencia", 208, "");
            _txtCredito = Campo("Crédito", 258, "");

            var lblCliente = new Label { Text = "Cliente:", Left = 20, Top = 304, Width = 120 };
            _cboCliente = new ComboBox { Left = 150, Top = 300, Width = 270, Height = 28, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Texto" };
            // The entry with id 0 means no customer; Aceptar treats any id of 0 or less as missing
            // when credit or points are used.
            _cboCliente.Items.Add(new ItemCliente(0, "(sin cliente)"));
            foreach (var c in _clientes) _cboCliente.Items.Add(new ItemCliente(c.Id, c.Nombre));
            _cboCliente.SelectedIndex = 0;
            // The handler is attached after the initial selection, so setting index 0 above does
            // not trigger a points lookup.
            _cboCliente.SelectedIndexChanged += (s, e) => ActualizarClientePuntos();

            if (_puntosActivos)
            {
                var panelPuntos = new Panel
                {
                    Left = 20,
                    Top = 338,
                    Width = 400,
                    Height = 102,
                    BackColor = Color.FromArgb(235, 244, 250),
                    BorderStyle = BorderStyle.FixedSingle
                };
                panelPuntos.Controls.Add(new Label
                {
                    Text = "Puntos de lealtad",
                    Left = 10,
                    Top = 7,
                    Width = 370,
                    Height = 22,
                    Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                    ForeColor = UiTheme.Primario
                });
                _lblSaldoPuntos = new Label { Text = "Elige un cliente para consultar sus puntos.", Left = 10, Top = 32, Width = 376, Height = 22, ForeColor = UiTheme.TextoSuave };
                panelPuntos.Controls.Add(_lblSaldoPuntos);
                panelPuntos.Controls.Add(new Label { Text = "Canjear:", Left = 10, Top = 66, Width = 72, Height = 24 });
                // Starts disabled with a maximum of 0; ActualizarClientePuntos raises the maximum
                // once a customer with redeemable points is chosen.
                _numPuntos = new NumericUpDown
                {
                    Left = 84,
                    Top = 63,
                    Width = 94,
                    Height = 28,
                    Minimum = 0,
                    Maximum = 0,
                    DecimalPlaces = 0,
                    ThousandsSeparator = true,
                    Enabled = false
                };
                _numPuntos.ValueChanged += (s, e) => Recalcular();
                panelPuntos.Controls.Add(_numPuntos);
                _lblDescuentoPuntos = new Label
                {
                    Text = "Descuento: " + UiTheme.Money(0),
                    Left = 184,
                    Top = 64,
                    Width = 200,
                    Height = 26,
                    TextAlign = ContentAlignment.MiddleRight,
                    Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                    ForeColor = UiTheme.ExitoOscuro
                };
                panelPuntos.Controls.Add(_lblDescuentoPuntos);
                Controls.Add(panelPuntos);
            }

            // Botones rápidos de efectivo
            var panelRapido = new FlowLayoutPanel { Left = 130, Top = 344 + extra, Width = 310, Height = 40 };
            // Exacto reads _totalAPagar at click time, so it follows the current points discount.
            AgregarRapido(panelRapido, "Exacto", () => SetEfectivo(_totalAPagar), 64);
            // Each lambda captures its own loop value of b, so each button adds its own amount to
            // the cash field.
            foreach (decimal b in new[] { 50m, 100m, 200m, 500m })
                AgregarRapido(panelRapido, "+" + b.ToString("0"), () => SumarEfectivo(b));

            _lblPagado = new Label { Left = 20, Top = 400 + extra, Width = 400, Height = 26, Font = UiTheme.FuenteGrande };
            _lblCambio = new Label { Left = 20, Top = 430 + extra, Width = 400, Height = 40,
                Font = new Font("Segoe UI", 18f, FontStyle.Bold), ForeColor = UiTheme.Exito };

            _btnAceptar = new Button { Text = "Aceptar (Enter)", Left = 20, Top = 490 + extra, Width = 250, Height = 54 };
            var btnCancelar = new Button { Text = "Cancelar", Left = 286, Top = 490 + extra, Width = 134, Height = 54, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(_btnAceptar); UiTheme.EstiloBoton(btnCancelar, UiTheme.TextoSuave);
            _btnAceptar.Click += (s, e) => Aceptar();

            Controls.Add(lblTitulo); Controls.Add(_lblTotal);
            Controls.Add(lblCliente); Controls.Add(_cboCliente);
            Controls.Add(panelRapido);
            Controls.Add(_lblPagado); Controls.Add(_lblCambio);
            Controls.Add(_btnAceptar); Controls.Add(btnCancelar);
            AcceptButton = _btnAceptar; CancelButton = btnCancelar;
            // Once the dialog is shown, focus goes to the cash field with its text selected, so
            // typing replaces it.
            Shown += (s, e) => { _txtEfectivo.Focus(); _txtEfectivo.SelectAll(); };
        }

        private void ActualizarClientePuntos()
        {
            if (!_puntosActivos || _numPuntos == null) return;
            // Clears any redemption left from the previous customer before the new balance is
            // known; if the lookup fails, the spinner stays at 0 and disabled.
            _numPuntos.Value = 0m;
            _numPuntos.Maximum = 0m;
            _numPuntos.Enabled = false;

            int clienteId = ((ItemCliente)_cboCliente.SelectedItem).Id;
            if (clienteId <= 0)
            {
                _lblSaldoPuntos.Text = "Elige un cliente para consultar sus puntos.";
                Recalcular();
                return;
            }

            try
            {
                // Negative balances count as zero. Example: a balance of 250.7 with points worth
                // 0.10 each and a limit of 12 shows "Disponibles: 250" and allows up to 120
                // points.
                decimal saldo = Math.Max(0m, _consultarSaldoPuntos(clienteId));
                decimal maxCanjeable = MaximoCanje(saldo);
                _numPuntos.Maximum = maxCanjeable;
                _numPuntos.Enabled = maxCanjeable > 0m;
                _lblSaldoPuntos.Text = "Disponibles: " + Math.Floor(saldo).ToString("0")
                    + " · canjeables en esta venta: " + maxCanjeable.ToString("0");
            }
            catch (Exception)
            {
                _lblSaldoPuntos.Text = "No se pudo consultar el saldo de puntos.";
            }
            // Recalcular runs on both the success path and the failure path, so the total reflects
            // the reset spinner.
            Recalcular();
        }

        /// <summary>
        /// Finds the largest whole number of points whose value stays within _maxValorPuntos,
        /// capped at the floored balance and at 100,000,000, using a binary search over that range.
        /// </summary>
        private decimal MaximoCanje(decimal saldo)
        {
            decimal bruto = Math.Min(100000000m, Math.Floor(saldo));
            // Returns 0 when there is nothing to redeem or when a single point is worth nothing.
            if (bruto <= 0m || _calcularValorPuntos(1m) <= 0m) return 0m;
            decimal izquierda = 0m;
            decimal derecha = bruto;
            while (izquierda < derecha)
            {
                // Rounding the midpoint up keeps the loop moving when izquierda and derecha are
                // adjacent; rounding down would pick izquierda again forever. Trace with 250
                // points at 0.10 each and a limit of 12: 125 is worth 12.5, so derecha becomes
                // 124; 62 is worth 6.2, so izquierda becomes 62; the range keeps halving until
                // both meet at 120.
                decimal medio = Math.Floor((izquierda + derecha + 1m) / 2m);
                if (_calcularValorPuntos(medio) <= _maxValorPuntos) izquierda = medio;
                else derecha = medio - 1m;
            }
            return izquierda;
        }

        /// <summary>
        /// Adds a label and text box pair at the given top and wires the box to Recalcular, so
        /// totals update as each payment field is typed in.
        /// </summary>
        private TextBox Campo(string etiqueta, int top, string valor)
        {
            var lbl = new Label { Text = etiqueta, Left = 20, Top = top + 4, Width = 120 };
            var txt = new TextBox { Left = 150, Top = top, Width = 270, Height = 30, Font = UiTheme.FuenteGrande, Text = valor };
            txt.TextChanged += (s, e) => Recalcular();
            Controls.Add(lbl); Controls.Add(txt);
            return txt;
        }

        private void AgregarRapido(FlowLayoutPanel panel, string texto, Action accion, int width = 50)
        {
            var b = new Button { Text = texto, Width = width, Height = 34, Margin = new Padding(2) };
            UiTheme.EstiloBoton(b, UiTheme.Acento);
            b.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            b.Click += (s, e) => accion();
            panel.Controls.Add(b);
        }

        /// <summary>
        /// Writes the amount with two decimals in the current culture, the same culture Parse reads
        /// with.
        /// </summary>
        private void SetEfectivo(decimal v) { _txtEfectivo.Text = v.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture); Recalcular(); }
        /// <summary>
        /// Unreadable cash text counts as 0, so "+100" on an invalid entry sets the cash field to
        /// 100.00.
        /// </summary>
        private void SumarEfectivo(decimal v) { SetEfectivo(Parse(_txtEfectivo.Text) + v); }

        /// <summary>
        /// Removes "$" and spaces, then parses in the current culture. Empty, blank or unparseable
        /// text yields 0, so bad input counts as nothing paid. In a culture that uses "." for
        /// decimals, "$1 250.50" becomes 1250.50.
        /// </summary>
        private static decimal Parse(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0m;
            s = s.Replace("$", "").Replace(" ", "").Trim();
            decimal d;
            return decimal.TryParse(s, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out d) ? d : 0m;
        }

        /// <summary>
        /// True when all four fields are blank; Recalcular and Aceptar then treat the sale as paid
        /// in exact cash.
        /// </summary>
        private bool TodoVacio()
        {
            return string.IsNullOrWhiteSpace(_txtEfectivo.Text) && string.IsNullOrWhiteSpace(_txtTarjeta.Text)
                && string.IsNullOrWhiteSpace(_txtTransfer.Text) && string.IsNullOrWhiteSpace(_txtCredito.Text);
        }

        private void Recalcular()
        {
            // Handlers wired in ConstruirUi can fire before these two controls exist; returning
            // early keeps them from being touched.
            if (_lblPagado == null || _btnAceptar == null) return;
            decimal descuentoPuntos = _puntosActivos ? _calcularValorPuntos(_numPuntos.Value) : 0m;
            _totalAPagar = _puntosActivos ? _calcularTotalConPuntos(descuentoPuntos) : _totalOriginal;
            _lblTotal.Text = UiTheme.Money(_totalAPagar);
            if (_puntosActivos) _lblDescuentoPuntos.Text = "Descuento: " + UiTheme.Money(descuentoPuntos);

            // With no amounts typed, the sale counts as exact cash: no change is shown, and
            // Aceptar only needs a total that is not negative.
            if (TodoVacio())
            {
                _lblPagado.Text = _puntosActivos && _numPuntos.Value > 0m && _totalAPagar == 0m
                    ? "Cubierto con puntos"
                    : "Pago exacto en efectivo";
                _lblCambio.Text = "Cambio: " + UiTheme.Money(0m);
                _lblCambio.ForeColor = UiTheme.Acento;
                _btnAceptar.Enabled = _totalAPagar >= 0m;
                return;
            }
            decimal pagado = Parse(_txtEfectivo.Text) + Parse(_txtTarjeta.Text)
                + Parse(_txtTransfer.Text) + Parse(_txtCredito.Text);
            decimal cambio = pagado - _totalAPagar;
            _lblPagado.Text = "Pagado: " + UiTheme.Money(pagado);
            // Card, transfer and credit together may not exceed the total, so any change can only
            // come from cash. Example: a total of 300 with card 200 and cash 500 shows change of
            // 400, while card 350 shows "Revisa pagos sin efectivo" in red and disables Aceptar.
            decimal sinEfectivo = Parse(_txtTarjeta.Text)
                + Parse(_txtTransfer.Text)
                + Parse(_txtCredito.Text);
            _lblCambio.Text = sinEfectivo > _totalAPagar + 0.0001m
                ? "Revisa pagos sin efectivo"
                : cambio >= 0m
                    ? "Cambio: " + UiTheme.Money(cambio)
                    : "Falta: " + UiTheme.Money(-cambio);
            _lblCambio.ForeColor = cambio >= 0m
                && sinEfectivo <= _totalAPagar + 0.0001m
                    ? UiTheme.Acento
                    : UiTheme.Peligro;
            // The 0.0001 margins absorb tiny decimal differences when comparing payments with the
            // total.
            _btnAceptar.Enabled = pagado + 0.0001m >= _totalAPagar
                && sinEfectivo <= _totalAPagar + 0.0001m
                && _totalAPagar >= 0m;
        }

        /// <summary>
        /// Runs its checks in order: the payment covers the total, non-cash stays within the total,
        /// a customer is chosen for points, then a customer is chosen for credit. The first check
        /// that fails shows a message and returns without building Pagos.
        /// </summary>
        private void Aceptar()
        {
            decimal efec = Parse(_txtEfectivo.Text);
            decimal tarjeta = Parse(_txtTarjeta.Text);
            decimal transfer = Parse(_txtTransfer.Text);
            decimal credito = Parse(_txtCredito.Text);

            // Si todos vacíos asumimos efectivo exacto
            if (TodoVacio()) efec = _totalAPagar;

            if (efec + tarjeta + transfer + credito + 0.0001m < _totalAPagar)
            {
                MessageBox.Show("El pago es menor al total.", "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (tarjeta + transfer + credito > _totalAPagar + 0.0001m)
            {
                MessageBox.Show("Tarjeta, transferencia y crédito no pueden superar el total a pagar.",
                    "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // ClienteId and PuntosACanjear are assigned before the remaining checks, so they can
            // hold values even when the dialog stays open.
            ClienteId = ((ItemCliente)_cboCliente.SelectedItem).Id;
            if (_puntosActivos && _numPuntos.Value > 0m && ClienteId <= 0)
            {
                MessageBox.Show("Para canjear puntos elige al cliente.", "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _cboCliente.Focus();
                return;
            }
            PuntosACanjear = _puntosActivos ? _numPuntos.Value : 0m;
            if (credito > 0m && ClienteId <= 0)
            {
                MessageBox.Show("Para cobrar a crédito elige el cliente al que se le fía.",
                    "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _cboCliente.Focus();
                return;
            }
            // Only methods above zero get an entry; a zero total with blank fields gives an empty
            // list.
            Pagos = new List<PagoInput>();
            if (efec > 0) Pagos.Add(new PagoInput(MetodoPago.Efectivo, efec));
            if (tarjeta > 0) Pagos.Add(new PagoInput(MetodoPago.Tarjeta, tarjeta));
            if (transfer > 0) Pagos.Add(new PagoInput(MetodoPago.Transferencia, transfer));
            if (credito > 0) Pagos.Add(new PagoInput(MetodoPago.Credito, credito));

            EfectivoRecibido = efec;
            // DialogResult is set before Close, so ShowDialog returns OK to the caller.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Combo entry that pairs a customer id with its shown text; both DisplayMember and
        /// ToString point at Texto.
        /// </summary>
        private class ItemCliente
        {
            public int Id { get; private set; }
            public string Texto { get; private set; }
            public ItemCliente(int id, string texto) { Id = id; Texto = texto; }
            public override string ToString() { return Texto; }
        }
    }
}
