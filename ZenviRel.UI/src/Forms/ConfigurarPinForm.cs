/*
 * Shows a modal dialog in which an administrator account sets its authorization PIN, and closes
 * with OK only once the PIN is stored. The constructor builds two masked fields, an error label
 * and two buttons, and wires Enter to Guardar and Escape to a plain Cancel close. Guardar
 * validates the PIN through AuthService, requires both fields to match, saves the PIN through the
 * user service and writes an audit entry. If any of those steps throws, its message goes into the
 * red label and the dialog stays open, so callers should read DialogResult.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Models;
using ZenviRel.Services;

namespace ZenviRel.UI.Forms
{
    public sealed class ConfigurarPinForm : Form
    {
        private readonly AppServices _s;
        private readonly Usuario _usuario;
        private readonly TextBox _pin;
        private readonly TextBox _confirmar;
        private readonly Label _error;

        public ConfigurarPinForm(AppServices servicios, Usuario usuario)
        {
            _s = servicios; _usuario = usuario;
            Text = "Configura tu PIN de autorización";
            Icon = UiTheme.AppIcon;
            Font = UiTheme.FuenteBase;
            BackColor = UiTheme.Panel;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(460, 360);

            Controls.Add(new Label
            {
                Text = "Tu cuenta administradora necesita un PIN para autorizar acciones del personal." +
                       " Elige de 4 a 8 dígitos.",
                Left = 24, Top = 20, Width = 412, Height = 64
            });

            Controls.Add(new Label { Text = "Nuevo PIN", Left = 24, Top = 92, Width = 412, Height = 24 });
            _pin = Campo("NuevoPin", 116);
            Controls.Add(new Label { Text = "Confirmar PIN", Left = 24, Top = 160, Width = 412, Height = 24 });
            _confirmar = Campo("ConfirmarPin", 184);

            _error = new Label
            {
                Name = "ErrorPin", Left = 24, Top = 228, Width = 412, Height = 56,
                ForeColor = UiTheme.Peligro, AccessibleName = "Resultado de la configuración del PIN"
            };
            Controls.Add(_error);

            var guardar = new Button { Name = "GuardarPin", Text = "Guardar PIN y continuar", Left = 24, Top = 296, Width = 250, Height = 42 };
            // Setting DialogResult on this button lets it close the dialog with Cancel without a
            // click handler.
            var salir = new Button { Text = "Volver al acceso", Left = 286, Top = 296, Width = 150, Height = 42, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(guardar);
            UiTheme.EstiloBoton(salir, UiTheme.TextoSuave);
            guardar.Click += (s, e) => Guardar();
            Controls.Add(guardar); Controls.Add(salir);
            AcceptButton = guardar;
            CancelButton = salir;
            // Focus is moved on Shown so the user can type the PIN as soon as the dialog appears.
            Shown += (s, e) => _pin.Focus();
        }

        /// <summary>
        /// Builds the font from the form's Font, so it must run after the constructor sets Font.
        /// MaxLength stops typing after eight characters, and the password mask hides the digits.
        /// </summary>
        private TextBox Campo(string nombre, int top)
        {
            var campo = new TextBox
            {
                Name = nombre, Left = 24, Top = top, Width = 412, MaxLength = 8,
                UseSystemPasswordChar = true, Font = new Font(Font.FontFamily, 14),
                AccessibleName = nombre == "NuevoPin" ? "Nuevo PIN" : "Confirmar PIN"
            };
            Controls.Add(campo);
            return campo;
        }

        private void Guardar()
        {
            try
            {
                // Validation, comparison, saving and auditing all run in one try, so the first
                // exception from any of them stops the rest.
                AuthService.ValidarPinNuevo(_pin.Text, obligatorio: true);
                // The comparison is exact and ordinal, so "1234" and "1234 " count as different
                // PINs.
                if (_pin.Text != _confirmar.Text)
                    throw new ArgumentException("Los PIN no coinciden.");

                // The PIN is saved before the audit call, so an audit failure leaves the PIN
                // stored but keeps the dialog open showing the error.
                _s.Usuarios.EstablecerPin(_usuario.Id, _pin.Text);
                _s.Auditoria.Registrar(_usuario.Id, "usuario.pin", "usuarios", _usuario.Id.ToString(), "PIN configurado al iniciar sesión");
                // OK is set before Close so the caller can tell a successful save from the Cancel
                // button or the window's close box.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { _error.Text = ex.Message; }
        }
    }
}
