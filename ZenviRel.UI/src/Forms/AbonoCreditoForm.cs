/*
 * Records a payment against a customer's balance. The dialog shows the outstanding balance, fills
 * the amount box with it, and checks the typed amount when Enter or the register button is
 * pressed. It rejects a blank or non-numeric entry, zero, a negative amount and anything above the
 * balance. Only then does it pass the amount and the chosen payment method to the caller's
 * callback. The dialog returns OK only after that callback returns normally. Cancel or Esc closes
 * it through the cancel button's DialogResult and never calls the callback.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using ZenviRel.Core.Enums;

namespace ZenviRel.UI.Forms
{
    /// <summary>
    /// Abono a la cuenta de un cliente: monto (no mayor al saldo) y forma de pago. Quien abre el
    /// diálogo registra el abono en <c>registrar</c>; si lanza, el mensaje se muestra y el
    /// diálogo sigue abierto.
    /// </summary>
    public class AbonoCreditoForm : Form
    {
        /// <summary>
        /// The upper bound for an accepted amount. It is also repeated in the rejection message.
        /// </summary>
        private readonly decimal _saldo;
        /// <summary>
        /// Called once per accepted amount. The message of any exception it throws becomes the
        /// warning text.
        /// </summary>
        private readonly Action<decimal, MetodoPago> _registrar;
        private TextBox _txtMonto;
        private ComboBox _cboMetodo;

        /// <summary>Formas de pago de un abono, en el orden del combo (a crédito no se abona).</summary>
        private static readonly MetodoPago[] Metodos = { MetodoPago.Efectivo, MetodoPago.Tarjeta, MetodoPago.Transferencia };

        public AbonoCreditoForm(decimal saldo, Action<decimal, MetodoPago> registrar)
        {
            _saldo = saldo;
            _registrar = registrar;

            Text = "Registrar abono";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(380, 290);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            Controls.Add(new Label { Text = "Saldo pendiente:", Left = 20, Top = 16, Width = 340, ForeColor = UiTheme.TextoSuave });
            Controls.Add(new Label { Text = UiTheme.Money(saldo), Left = 20, Top = 38, Width = 340, Height = 30, Font = UiTheme.FuenteGrande, ForeColor = UiTheme.Peligro });

            Controls.Add(new Label { Text = "Monto del abono:", Left = 20, Top = 80, Width = 340 });
            // Opens with the whole balance, which pays the account off; the user can type less.
            _txtMonto = new TextBox { Left = 20, Top = 102, Width = 336, Height = 30, Font = UiTheme.FuenteGrande,
                Text = saldo.ToString("0.00", CultureInfo.CurrentCulture) };
            Controls.Add(_txtMonto);

            Controls.Add(new Label { Text = "Forma de pago:", Left = 20, Top = 146, Width = 340 });
            _cboMetodo = new ComboBox { Left = 20, Top = 168, Width = 336, DropDownStyle = ComboBoxStyle.DropDownList };
            // These entries must stay in the same order as Metodos, because Aceptar turns the
            // selected index straight into a method. Index 1 "Tarjeta" maps to MetodoPago.Tarjeta.
            _cboMetodo.Items.AddRange(new object[] { "Efectivo", "Tarjeta", "Transferencia" });
            // Starting at index 0 in a DropDownList means SelectedIndex is never -1 when Aceptar
            // reads it.
            _cboMetodo.SelectedIndex = 0;
            Controls.Add(_cboMetodo);

            var btn = new Button { Text = "Registrar (Enter)", Left = 20, Top = 222, Width = 220, Height = 46 };
            UiTheme.EstiloBoton(btn, UiTheme.Exito);
            btn.Click += (s, e) => Aceptar();
            // The DialogResult ends the modal dialog on click without any handler, so a cancel
            // never reaches _registrar.
            var btnCancelar = new Button { Text = "Cancelar", Left = 252, Top = 222, Width = 104, Height = 46, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnCancelar, UiTheme.TextoSuave);
            Controls.Add(btn); Controls.Add(btnCancelar);

            // Enter runs Aceptar through btn, and Esc acts like Cancelar.
            AcceptButton = btn; CancelButton = btnCancelar;
            // Selecting the prefilled balance on show lets the first keystroke replace it instead
            // of appending to it.
            Shown += (s, e) => { _txtMonto.Focus(); _txtMonto.SelectAll(); };
        }

        private void Aceptar()
        {
            // NumberStyles.Number accepts thousands separators and a sign but no currency symbol,
            // so "$" is removed first. In an en-US culture "$1,250.50" parses to 1250.50, while
            // "abc", "" or "-5" all end here.
            if (!decimal.TryParse((_txtMonto.Text ?? "").Replace("$", "").Trim(), NumberStyles.Number,
                    CultureInfo.CurrentCulture, out var monto) || monto <= 0)
            {
                MessageBox.Show("Escribe un monto mayor a cero.", "Crédito", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // With a balance of 500, an entry of 500.01 is refused and 500 passes, settling the
            // account.
            if (monto > _saldo)
            {
                MessageBox.Show("El abono no puede ser mayor al saldo pendiente (" + UiTheme.Money(_saldo) + ").",
                    "Crédito", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                _registrar(monto, Metodos[_cboMetodo.SelectedIndex]);
                // DialogResult is set before Close, so the caller's ShowDialog returns OK.
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex)
            {
                // The dialog stays open with the typed amount and method intact, so the user can
                // try again.
                MessageBox.Show(ex.Message, "Crédito", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
