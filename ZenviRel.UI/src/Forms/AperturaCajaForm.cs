/*
 * Asks for the opening cash of the current user's register session, opens the session through the
 * Caja service and writes an audit entry, closing with OK only when both calls succeed. Abrir
 * strips dollar signs and surrounding spaces and parses the rest with the current culture. An
 * unparsable amount, or any exception from the services, shows a message and leaves the dialog
 * open for another try.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ZenviRel.UI.Forms
{
    /// <summary>Apertura de caja: registra el fondo inicial de la sesión del usuario actual.</summary>
    public class AperturaCajaForm : Form
    {
        private readonly AppServices _s;
        private TextBox _txtMonto;

        /// <summary>
        /// Callers re-read the open register from the service after OK, so the form only opens it.
        /// </summary>
        public AperturaCajaForm(AppServices s)
        {
            _s = s;
            Text = "Apertura de caja";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(380, 250);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            var hdr = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = UiTheme.Header };
            hdr.Controls.Add(new Label { Text = "  Abrir caja", ForeColor = Color.White, Font = UiTheme.FuenteTitulo,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
            Controls.Add(hdr);

            // Needs a logged-in user; the same UsuarioActual supplies the id used for opening the
            // register and for the audit entry.
            Controls.Add(new Label { Text = "Cajero: " + _s.Session.UsuarioActual.Nombre, Left = 20, Top = 62, Width = 340, ForeColor = UiTheme.TextoSuave });
            Controls.Add(new Label { Text = "Efectivo inicial en caja:", Left = 20, Top = 96, Width = 340 });
            // An empty box opens the register with no float.
            _txtMonto = new TextBox { Left = 20, Top = 120, Width = 340, Height = 30, Font = UiTheme.FuenteGrande, Text = "0" };
            Controls.Add(_txtMonto);

            var ok = new Button { Text = "Abrir caja (Enter)", Left = 20, Top = 180, Width = 220, Height = 46 };
            var cancel = new Button { Text = "Cancelar", Left = 252, Top = 180, Width = 108, Height = 46, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(ok, UiTheme.Exito); UiTheme.EstiloBoton(cancel, UiTheme.TextoSuave);
            ok.Click += (a, b) => Abrir();
            Controls.Add(ok); Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
            Shown += (a, b) => { _txtMonto.Focus(); _txtMonto.SelectAll(); };
        }

        private void Abrir()
        {
            // Under an English-style culture, "$1,500.50" becomes "1,500.50", which then parses to
            // 1500.50.
            string t = (_txtMonto.Text ?? "").Replace("$", "").Trim();
            decimal monto = 0m;
            // NumberStyles.Number accepts signs, group separators and decimals but no currency
            // symbol, which is why the $ is removed above.
            if (t.Length > 0 && !decimal.TryParse(t, NumberStyles.Number, CultureInfo.CurrentCulture, out monto))
            {
                MessageBox.Show("Escribe un monto válido.", "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // The service rejects a negative float and a second open register of the same user.
                var sesion = _s.Caja.AbrirCaja(_s.Session.UsuarioActual.Id, monto);
                // The audit entry is written only after the register has opened and uses the new
                // session's id as its key.
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "caja.apertura", "caja_sesiones", sesion.Id.ToString(),
                    "Fondo inicial " + UiTheme.Money(monto));
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
