/*
 * Collects one phone top-up or service payment for a sale ticket. The radio buttons switch the
 * company list. The quick-amount buttons fill in the amount. Aceptar checks the company and a
 * positive amount, then sets Descripcion and Monto for the caller to read after an OK result.
 * Nothing is stored here; the caller uses the two properties.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
namespace ZenviRel.UI.Forms
{
    /// <summary>Venta directa de recargas de celular y pagos de servicios.</summary>
    public class RecargaForm : Form
    {
        /// <summary>
        /// These are the fixed choices loaded into the company combo: Recargas when "Recarga" is
        /// checked, Servicios otherwise.
        /// </summary>
        private static readonly string[] Recargas = { "Telcel", "AT&T", "Movistar", "Unefon", "Bait", "Virgin" };
        private static readonly string[] Servicios = { "CFE (luz)", "Agua", "Gas Natural", "SKY", "Izzi", "Totalplay", "Dish", "Telmex" };
        private RadioButton _rbRecarga, _rbServicio;
        private ComboBox _cboCompania;
        private TextBox _txtReferencia, _txtMonto;
        /// <summary>
        /// Set only by a successful Aceptar. After a cancel they stay null and 0.
        /// </summary>
        public string Descripcion { get; private set; }
        public decimal Monto { get; private set; }

        public RecargaForm()
        {
            Text = "Recargas y servicios";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(420, 360); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var hdr = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = UiTheme.Header };
            hdr.Controls.Add(new Label { Text = "  Recargas / Servicios", ForeColor = Color.White, Font = UiTheme.FuenteTitulo,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
            Controls.Add(hdr);

            _rbRecarga = new RadioButton { Text = "Recarga", Left = 24, Top = 60, Width = 130, Checked = true };
            _rbServicio = new RadioButton { Text = "Pago de servicio", Left = 170, Top = 60, Width = 180 };
            // CheckedChanged fires when this button is checked and when it is unchecked, so
            // selecting either radio reloads the list through this one handler.
            _rbRecarga.CheckedChanged += (s, e) => CargarCompanias();
            Controls.Add(_rbRecarga); Controls.Add(_rbServicio);

            Controls.Add(new Label { Text = "Compañía:", Left = 24, Top = 96, Width = 372 });
            // DropDown style lets the user type a company that is not in the list. Aceptar reads
            // Text, which holds either the selection or the typed name.
            _cboCompania = new ComboBox { Left = 24, Top = 118, Width = 372, Height = 28, DropDownStyle = ComboBoxStyle.DropDown };
            Controls.Add(_cboCompania);

            Controls.Add(new Label { Text = "Teléfono / referencia:", Left = 24, Top = 154, Width = 372 });
            _txtReferencia = new TextBox { Left = 24, Top = 176, Width = 372, Height = 28 };
            Controls.Add(_txtReferencia);

            Controls.Add(new Label { Text = "Monto:", Left = 24, Top = 212, Width = 120 });
            _txtMonto = new TextBox { Left = 24, Top = 234, Width = 180, Height = 30, Font = new Font("Segoe UI", 14f) };
            Controls.Add(_txtMonto);
            int x = 214;
            // The five quick buttons land at x 214, 252, 290, 328 and 366. The last one ends at
            // 402, inside the 420-wide form.
            foreach (int m in new[] { 20, 30, 50, 100, 200 })
            {
                var bm = new Button { Text = m.ToString(), Left = x, Top = 234, Width = 36, Height = 30 };
                UiTheme.EstiloBoton(bm, UiTheme.Acento); bm.Height = 30;
                bm.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                // Each pass of the foreach has its own m, so every button writes its own amount.
                bm.Click += (s, e) => _txtMonto.Text = m.ToString();
                Controls.Add(bm); x += 38;
            }

            var ok = new Button { Text = "Agregar al ticket", Left = 24, Top = 300, Width = 220, Height = 44 };
            var cancel = new Button { Text = "Cancelar", Left = 256, Top = 300, Width = 140, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(ok); UiTheme.EstiloBoton(cancel, UiTheme.TextoSuave);
            ok.Click += (s, e) => Aceptar();
            Controls.Add(ok); Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
            CargarCompanias();
        }

        private void CargarCompanias()
        {
            _cboCompania.Items.Clear();
            _cboCompania.Items.AddRange(_rbRecarga.Checked ? Recargas : Servicios);
            // Selecting the first entry means the company never starts empty after a switch.
            if (_cboCompania.Items.Count > 0) _cboCompania.SelectedIndex = 0;
        }

        private void Aceptar()
        {
            string comp = (_cboCompania.Text ?? "").Trim();
            if (comp.Length == 0) { MessageBox.Show("Indica la compañía.", "Recargas"); return; }
            decimal monto;
            // The amount must parse in the current culture and be above zero, so "0" and "-20" are
            // both rejected.
            if (!decimal.TryParse(_txtMonto.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out monto) || monto <= 0)
            { MessageBox.Show("Escribe un monto válido.", "Recargas", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); return; }
            string tipo = _rbRecarga.Checked ? "Recarga" : "Servicio";
            string refn = _txtReferencia.Text.Trim();
            // With a reference this gives, for example, "Servicio Agua · 4471". With an empty
            // reference it gives "Recarga Telcel".
            Descripcion = tipo + " " + comp + (refn.Length > 0 ? " · " + refn : "");
            Monto = monto;
            // OK is set only after both checks pass, so the caller can rely on Descripcion and
            // Monto being filled.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
