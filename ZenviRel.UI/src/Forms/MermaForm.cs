/*
 * Records the removal of stock from one lot, either as a loss or as an exchange returned to a
 * supplier. The constructor shows the lot's product, code, expiry and quantity, fills the supplier
 * list and prefills quantity and reason. An expired lot is shown in the danger colour with the
 * reason Caducado. Registrar validates the input and passes lot id, quantity, reason, type,
 * supplier and current user to the losses service. It closes with OK on success and shows the
 * error message otherwise.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Forms
{
    /// <summary>
    /// Baja de un lote: merma (caducado, dañado) o canje con el proveedor. Descuenta el lote y la
    /// existencia del producto.
    /// </summary>
    public class MermaForm : Form
    {
        private readonly AppServices _s;
        private readonly Lote _lote;
        private RadioButton _rbMerma, _rbCanje;
        /// <summary>
        /// Enabled only while the exchange option is checked; its items are ItemProv pairs of id
        /// and name.
        /// </summary>
        private ComboBox _cboProveedor;
        private TextBox _txtCantidad, _txtMotivo;

        public MermaForm(AppServices s, Lote lote)
        {
            _s = s; _lote = lote;
            Text = "Dar de baja / canje";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(440, 420);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            Controls.Add(new Label { Text = lote.ProductoNombre, Left = 24, Top = 14, Width = 392, Height = 28, Font = UiTheme.FuenteGrande });
            Controls.Add(new Label
            {
                Text = "Lote " + (string.IsNullOrEmpty(lote.CodigoLote) ? "(sin lote)" : lote.CodigoLote) +
                    " · Caducidad " + (lote.FechaCaducidad.HasValue ? lote.FechaCaducidad.Value.ToString("dd/MM/yyyy") : "—") +
                    " · Existencia " + lote.Cantidad.ToString("0.###"),
                Left = 24, Top = 46, Width = 392, ForeColor = lote.Caducado ? UiTheme.Peligro : UiTheme.TextoSuave
            });

            _rbMerma = new RadioButton { Text = "Merma (baja)", Left = 24, Top = 80, Width = 170, Checked = true };
            _rbCanje = new RadioButton { Text = "Canje a proveedor", Left = 200, Top = 80, Width = 200 };
            // Fires on both check and uncheck, so choosing Merma again disables the supplier list;
            // the field it uses is assigned a few lines below, before the user can click.
            _rbCanje.CheckedChanged += (a, b) => _cboProveedor.Enabled = _rbCanje.Checked;
            Controls.Add(_rbMerma); Controls.Add(_rbCanje);

            Controls.Add(new Label { Text = "Proveedor (canje)", Left = 24, Top = 116, Width = 392 });
            _cboProveedor = new ComboBox { Left = 24, Top = 138, Width = 392, DropDownStyle = ComboBoxStyle.DropDownList, Enabled = false };
            foreach (var p in _s.Proveedores.Listar(true)) _cboProveedor.Items.Add(new ItemProv(p.Id, p.Nombre));
            Controls.Add(_cboProveedor);

            Controls.Add(new Label { Text = "Cantidad *", Left = 24, Top = 178, Width = 392 });
            // Starts at the whole lot, the usual case for an expired one.
            _txtCantidad = new TextBox { Left = 24, Top = 200, Width = 190, Height = 28, Text = lote.Cantidad.ToString("0.###") };
            Controls.Add(_txtCantidad);
            Controls.Add(new Label { Text = "Motivo", Left = 24, Top = 240, Width = 392 });
            // Reason is limited to 200 characters and starts as Caducado only for an expired lot.
            _txtMotivo = new TextBox { Left = 24, Top = 262, Width = 392, Height = 28, MaxLength = 200, Text = lote.Caducado ? "Caducado" : "" };
            Controls.Add(_txtMotivo);

            var ok = new Button { Text = "Registrar", Left = 24, Top = 350, Width = 190, Height = 44 };
            var cancel = new Button { Text = "Cancelar", Left = 226, Top = 350, Width = 190, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(ok, UiTheme.Peligro); UiTheme.EstiloBoton(cancel, UiTheme.TextoSuave);
            ok.Click += (a, b) => Registrar();
            Controls.Add(ok); Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
        }

        private void Registrar()
        {
            try
            {
                // Parses a required, non-negative amount; a bad value throws, and its message
                // reaches the user through the catch below.
                decimal cantidad = ProductoInputParser.DecimalNoNegativo(_txtCantidad.Text, "Cantidad", obligatorio: true);
                bool canje = _rbCanje.Checked;
                // For a loss the supplier is always null, even if one was picked earlier while
                // Canje was checked.
                int? proveedorId = canje ? (_cboProveedor.SelectedItem as ItemProv)?.Id : null;
                // An exchange with no supplier selected is refused before anything is written.
                if (canje && proveedorId == null) throw new ArgumentException("Elige el proveedor del canje.");
                // The type goes to the service as the literal text canje or merma, the same value
                // MermasForm compares against when listing.
                _s.Mermas.Registrar(_lote.Id, cantidad, _txtMotivo.Text.Trim(), canje ? "canje" : "merma",
                    proveedorId, _s.Session.UsuarioActual.Id);
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex)
            {
                // Any failure, from validation or from the service, keeps the form open with the
                // input intact.
                MessageBox.Show(this, ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Combo item whose ToString gives the supplier name shown in the list, while Id is kept
        /// for the service call.
        /// </summary>
        private class ItemProv
        {
            public int Id { get; private set; }
            public string Nombre { get; private set; }
            public ItemProv(int id, string nombre) { Id = id; Nombre = nombre; }
            public override string ToString() { return Nombre; }
        }
    }
}
