/*
 * Shows the license state from the service, lets the user copy this machine's code and enter a
 * key, and closes with OK either after a successful activation or when the continue button is
 * pressed. The constructor builds the controls and then calls MostrarEstado, which reads
 * LicenseService.Estado and sets the status colour and whether continuing is offered. Activar
 * hands the typed key to the service. On failure the error stays in the form; on success the state
 * is refreshed before the dialog closes. Cerrar, also reached with Escape, closes with Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Services;

namespace ZenviRel.UI.Forms
{
    /// <summary>
    /// Estado de la licencia y activación con llave. OK means "go on": after an activation, or
    /// when the trial still runs and the user continues with it. The caller checks PuedeUsar.
    /// </summary>
    public class ActivacionForm : Form
    {
        /// <summary>
        /// The service whose state the dialog shows and through which the typed key is activated.
        /// </summary>
        private readonly LicenseService _licencia;
        /// <summary>
        /// _lblError carries both activation errors in the danger colour and the copy confirmation
        /// in the success colour, so its colour is set each time its text is.
        /// </summary>
        private readonly Label _lblEstado, _lblError;
        private readonly TextBox _txtLlave;
        private readonly Button _btnContinuar;

        public ActivacionForm(LicenseService licencia)
        {
            _licencia = licencia;
            Text = "ZenviRel · Licencia"; Icon = UiTheme.AppIcon; Font = UiTheme.FuenteBase; BackColor = UiTheme.Panel;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(560, 430);

            Controls.Add(new Label { Text = "Licencia de ZenviRel POS", Left = 24, Top = 18, Width = 510, Height = 34, Font = UiTheme.FuenteTitulo, ForeColor = UiTheme.Texto });
            _lblEstado = new Label { Name = "EstadoLicencia", Left = 24, Top = 58, Width = 510, Height = 44, Font = UiTheme.FuenteGrande };
            Controls.Add(_lblEstado);

            Controls.Add(new Label { Text = "Código de esta computadora (dáselo a tu distribuidor para recibir tu llave):", Left = 24, Top = 108, Width = 510, Height = 22, ForeColor = UiTheme.TextoSuave });
            // Read-only so the code can be selected and copied but not edited; the copy button
            // copies this box's text.
            var txtCodigo = new TextBox { Name = "CodigoEquipo", Left = 24, Top = 134, Width = 330, ReadOnly = true, Font = new Font("Consolas", 12), Text = licencia.MachineCodigo };
            Controls.Add(txtCodigo);
            var btnCopiar = new Button { Text = "Copiar código", Left = 366, Top = 130, Width = 168, Height = 34 };
            UiTheme.EstiloBoton(btnCopiar, UiTheme.Acento); btnCopiar.Height = 34; btnCopiar.Font = UiTheme.FuenteBase;
            // The handler uses _lblError, which is assigned further down; a click can only happen
            // after the constructor has finished, so the field is set by then.
            btnCopiar.Click += (s, e) => { Clipboard.SetText(txtCodigo.Text); _lblError.ForeColor = UiTheme.Exito; _lblError.Text = "Código copiado."; };
            Controls.Add(btnCopiar);

            Controls.Add(new Label { Text = "Llave de licencia:", Left = 24, Top = 180, Width = 510, Height = 22, Font = new Font("Segoe UI", 10, FontStyle.Bold) });
            _txtLlave = new TextBox { Name = "LlaveLicencia", Left = 24, Top = 204, Width = 510, Height = 80, Multiline = true, ScrollBars = ScrollBars.Vertical };
            Controls.Add(_txtLlave);
            _lblError = new Label { Name = "ResultadoActivacion", Left = 24, Top = 290, Width = 510, Height = 48, ForeColor = UiTheme.Peligro };
            Controls.Add(_lblError);

            var btnActivar = new Button { Name = "Activar", Text = "Activar", Left = 24, Top = 364, Width = 160 };
            UiTheme.EstiloBoton(btnActivar, UiTheme.Exito);
            btnActivar.Click += (s, e) => Activar();
            Controls.Add(btnActivar);
            // Its DialogResult closes the dialog with OK without a click handler; MostrarEstado
            // decides whether it is visible.
            _btnContinuar = new Button { Name = "ContinuarPrueba", Text = "Continuar con la prueba", Left = 196, Top = 364, Width = 220, DialogResult = DialogResult.OK };
            UiTheme.EstiloBoton(_btnContinuar);
            Controls.Add(_btnContinuar);
            var btnCerrar = new Button { Name = "CerrarLicencia", Text = "Cerrar", Left = 428, Top = 364, Width = 106, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnCerrar, UiTheme.TextoSuave);
            Controls.Add(btnCerrar);
            CancelButton = btnCerrar;

            // Must run after _btnContinuar exists, since MostrarEstado sets its visibility and
            // text.
            MostrarEstado();
            Shown += (s, e) => _txtLlave.Focus();
        }

        private void MostrarEstado()
        {
            var estado = _licencia.Estado();
            _lblEstado.Text = estado.Mensaje;
            // Activated shows Exito, usable but not activated shows Advertencia, and anything else
            // shows Peligro, as for a trial that can no longer be used.
            _lblEstado.ForeColor = estado.Activado ? UiTheme.Exito : estado.PuedeUsar ? UiTheme.Advertencia : UiTheme.Peligro;
            // Continuing is offered only while the product can be used without a new key.
            _btnContinuar.Visible = estado.PuedeUsar;
            _btnContinuar.Text = estado.Activado ? "Continuar" : "Continuar con la prueba";
        }

        private void Activar()
        {
            string error;
            // The service reports why a key is rejected through error, and that text is shown as
            // it comes.
            if (!_licencia.Activar(_txtLlave.Text, out error))
            {
                _lblError.ForeColor = UiTheme.Peligro;
                _lblError.Text = error;
                // Focus goes back to the key box so the user can correct the key and try again.
                _txtLlave.Focus();
                return;
            }
            // Refreshing first updates the status label and the continue button before the message
            // box appears over them.
            MostrarEstado();
            MessageBox.Show(this, "Licencia activada. Gracias por usar ZenviRel POS.", "Licencia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
