/*
 * Collects one free-text ticket line (description, unit price and quantity) in a modal dialog.
 * Pressing the OK button or Enter runs Aceptar, which stops at the first invalid field, shows a
 * message and leaves the dialog open. Only when all three fields pass does it fill the public
 * properties, set DialogResult.OK and close. Cancel or Escape closes the dialog with
 * DialogResult.Cancel and leaves the properties at their defaults.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ZenviRel.UI.Forms
{
    /// <summary>Producto común: una línea libre del ticket, sin producto de catálogo ni existencias.</summary>
    public class ProductoComunForm : Form
    {
        private TextBox _txtDescripcion, _txtPrecio, _txtCantidad;

        /// <summary>
        /// Descripcion, Precio and Cantidad are set only when the dialog closes with OK.
        /// </summary>
        public string Descripcion { get; private set; }
        public decimal Precio { get; private set; }
        public decimal Cantidad { get; private set; }

        public ProductoComunForm()
        {
            Text = "Producto común";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(420, 300);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            var hdr = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = UiTheme.Header };
            hdr.Controls.Add(new Label { Text = "  Producto común", ForeColor = Color.White, Font = UiTheme.FuenteTitulo,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
            Controls.Add(hdr);

            Controls.Add(new Label { Text = "Descripción:", Left = 24, Top = 60, Width = 372 });
            _txtDescripcion = new TextBox { Left = 24, Top = 82, Width = 372, Height = 28 };
            Controls.Add(_txtDescripcion);

            Controls.Add(new Label { Text = "Precio:", Left = 24, Top = 120, Width = 180 });
            _txtPrecio = new TextBox { Left = 24, Top = 142, Width = 180, Height = 30, Font = UiTheme.FuenteGrande };
            Controls.Add(_txtPrecio);
            Controls.Add(new Label { Text = "Cantidad:", Left = 216, Top = 120, Width = 180 });
            // Quantity starts at "1", so a single item needs only a description and a price.
            _txtCantidad = new TextBox { Left = 216, Top = 142, Width = 180, Height = 30, Font = UiTheme.FuenteGrande, Text = "1" };
            Controls.Add(_txtCantidad);

            // This button has no DialogResult, so a failed validation keeps the dialog open;
            // Aceptar is what closes it on success.
            var ok = new Button { Text = "Agregar al ticket", Left = 24, Top = 230, Width = 220, Height = 44 };
            var cancel = new Button { Text = "Cancelar", Left = 256, Top = 230, Width = 140, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(ok, UiTheme.Exito); UiTheme.EstiloBoton(cancel, UiTheme.TextoSuave);
            ok.Click += (s, e) => Aceptar();
            Controls.Add(ok); Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
            // Focus is set once the form is visible so typing starts in the description box.
            Shown += (s, e) => _txtDescripcion.Focus();
        }

        /// <summary>
        /// Removes any "$" and surrounding spaces, then parses with NumberStyles.Number in the
        /// current culture, which accepts grouping separators but not currency symbols. Zero,
        /// negative, empty or unparsable text all return false. With '.' as the decimal separator,
        /// "$1,250.50" gives 1250.50.
        /// </summary>
        private static bool Numero(TextBox t, out decimal v)
        {
            return decimal.TryParse((t.Text ?? "").Replace("$", "").Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out v) && v > 0;
        }

        private void Aceptar()
        {
            string d = (_txtDescripcion.Text ?? "").Trim();
            // Whitespace-only text becomes empty after Trim and is rejected here.
            if (d.Length == 0) { MessageBox.Show("Escribe la descripción.", "Producto común"); return; }
            if (!Numero(_txtPrecio, out var precio))
            { MessageBox.Show("Escribe un precio mayor a cero.", "Producto común", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); return; }
            if (!Numero(_txtCantidad, out var cantidad))
            { MessageBox.Show("Escribe una cantidad mayor a cero.", "Producto común", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); return; }
            Descripcion = d;
            // Math.Round uses banker's rounding by default, so 12.345 becomes 12.34 and 12.355
            // becomes 12.36. Quantity is not rounded, so a value such as 0.5 is kept as entered.
            Precio = Math.Round(precio, 2);
            Cantidad = cantidad;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
