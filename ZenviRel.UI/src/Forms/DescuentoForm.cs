/*
 * A modal dialog that asks how to apply a manual discount: to the selected product or the whole
 * sale, as a percentage or a fixed amount, and with what value. After DialogResult.OK, the caller
 * reads AToda, EsPorcentaje and Valor. Aceptar validates the typed value before anything is set.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ZenviRel.UI.Forms
{
    /// <summary>Descuento manual de la venta: a un producto o a toda la venta, en % o en $.</summary>
    public class DescuentoForm : Form
    {
        private RadioButton _rbProducto, _rbVenta, _rbPorc, _rbMonto;
        private TextBox _txtValor;

        /// <summary>true si el descuento aplica a toda la venta; false si solo al producto.</summary>
        public bool AToda => _rbVenta.Checked;
        /// <summary>
        /// Both flags read the radio buttons directly, so they reflect the last choice even when
        /// the dialog was cancelled.
        /// </summary>
        public bool EsPorcentaje => _rbPorc.Checked;
        /// <summary>
        /// Set only by Aceptar after validation; on cancel it stays at 0.
        /// </summary>
        public decimal Valor { get; private set; }

        public DescuentoForm(bool hayProducto, string nombreProducto)
        {
            ConstruirUi(hayProducto, nombreProducto);
        }

        private void ConstruirUi(bool hayProducto, string nombreProducto)
        {
            Text = "Descuento";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(380, 280);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            Controls.Add(new Label { Text = "Aplicar el descuento a:", Left = 20, Top = 16, Width = 340, ForeColor = UiTheme.TextoSuave });
            // With no product selected, the product option is disabled and unchecked, and "Toda la
            // venta" starts checked instead.
            _rbProducto = new RadioButton { Text = hayProducto
                    ? "El producto: " + Recorta(nombreProducto) : "El producto seleccionado",
                Left = 24, Top = 40, Width = 336, Checked = hayProducto, Enabled = hayProducto };
            _rbVenta = new RadioButton { Text = "Toda la venta", Left = 24, Top = 66, Width = 336, Checked = !hayProducto };
            Controls.Add(_rbProducto); Controls.Add(_rbVenta);

            Controls.Add(new Label { Text = "Tipo de descuento:", Left = 20, Top = 102, Width = 340, ForeColor = UiTheme.TextoSuave });
            // Percentage is the default type.
            // The type pair sits in its own panel: radio buttons sharing a parent form one group, so
            // on the form itself choosing "Toda la venta" would clear "Porcentaje (%)".
            var grupoTipo = new Panel { Left = 0, Top = 126, Width = 380, Height = 26 };
            _rbPorc = new RadioButton { Text = "Porcentaje (%)", Left = 24, Top = 0, Width = 160, Checked = true };
            _rbMonto = new RadioButton { Text = "Cantidad ($)", Left = 200, Top = 0, Width = 160 };
            grupoTipo.Controls.Add(_rbPorc); grupoTipo.Controls.Add(_rbMonto);
            Controls.Add(grupoTipo);

            Controls.Add(new Label { Text = "Valor:", Left = 20, Top = 170, Width = 60 });
            _txtValor = new TextBox { Left = 84, Top = 162, Width = 270, Height = 30, Font = UiTheme.FuenteGrande };
            Controls.Add(_txtValor);

            var btn = new Button { Text = "Aplicar (Enter)", Left = 20, Top = 214, Width = 220, Height = 46 };
            UiTheme.EstiloBoton(btn, UiTheme.Exito);
            btn.Click += (s, e) => Aceptar();
            var btnCancelar = new Button { Text = "Cancelar", Left = 252, Top = 214, Width = 104, Height = 46, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnCancelar, UiTheme.TextoSuave);
            Controls.Add(btn); Controls.Add(btnCancelar);

            // Enter runs Aceptar through the accept button, and Escape closes with Cancel.
            AcceptButton = btn; CancelButton = btnCancelar;
            // Focus goes to the value box once the dialog is visible, so the user can type right
            // away.
            Shown += (s, e) => _txtValor.Focus();
        }

        private static string Recorta(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Names longer than 28 characters are cut to the first 28 plus "…"; a null or empty
            // name gives "", so the label reads "El producto: ".
            return s.Length <= 28 ? s : s.Substring(0, 28) + "…";
        }

        private void Aceptar()
        {
            // "$" and "%" are stripped before parsing with the current culture, so "15%" gives 15.
            // NumberStyles.Number accepts group separators and a sign, and negative results are
            // rejected.
            if (!decimal.TryParse((_txtValor.Text ?? "").Replace("$", "").Replace("%", "").Trim(),
                NumberStyles.Number, CultureInfo.CurrentCulture, out var v) || v < 0)
            {
                MessageBox.Show("Escribe un valor válido.", "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // A percentage is capped at 100, which is still accepted; fixed amounts have no upper
            // bound here.
            if (EsPorcentaje && v > 100) { MessageBox.Show("El porcentaje no puede ser mayor a 100.", "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            Valor = v;
            DialogResult = DialogResult.OK; Close();
        }
    }
}
