/*
 * Shows the sign-in dialog: a branding panel on the left and the credential form on the right,
 * built once by ConstruirUI from the constructor. Entrar checks the fields and calls
 * _s.Auth.Login. If a PIN is required it opens PIN setup first. It then starts the session,
 * attaches the user's open cash register, writes an audit entry and closes with DialogResult.OK. A
 * 400 ms timer, started on Shown, polls AccessLinkChannel and opens the email recovery dialog for
 * pending reset requests. _lblError carries both error and success text, so each path sets its
 * color before writing.
 */
using ZenviRel.Core.Models;
using ZenviRel.Licensing;
using ZenviRel.UI.Controls;
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace ZenviRel.UI.Forms
{
    public class LoginForm : Form
    {
        private readonly AppServices _s;
        private TextBox _txtUsuario;
        private TextBox _txtPassword;
        private Label _lblError;
        private Button _btnEntrar;
        /// <summary>
        /// Kept open for as long as _logoImage exists, because an Image built with Image.FromStream
        /// needs its source stream to stay open. Dispose releases the image first, then the stream.
        /// </summary>
        private Stream _logoStream;
        private Image _logoImage;
        /// <summary>
        /// Polls every 400 ms, but only from the first Shown event onward.
        /// </summary>
        private readonly Timer _accessTimer = new Timer { Interval = 400 };
        private readonly Color _verde = Color.FromArgb(35, 127, 74);

        public LoginForm(AppServices app)
        {
            _s = app;
            ConstruirUI();

            // Runs only while the form is visible and enabled. An unknown request clears the link.
            // Any kind other than "reset" leaves the link in place, so it is checked again on the
            // next tick.
            _accessTimer.Tick += (_, __) =>
            {
                if (!Visible || !Enabled) return;
                var link = AccessLinkChannel.Peek;
                if (link is null) return;
                var pending = _s.CorreoAcceso.Pending(link.RequestId);
                // No pending request matches the link's RequestId. Clearing it stops the same
                // message from being written on every tick.
                if (pending is null)
                {
                    AccessLinkChannel.Clear(link);
                    _lblError.Text = "Solicita un correo desde esta computadora para continuar.";
                    return;
                }
                if (pending.Kind == "reset")
                    RecuperarPassword();
            };
            Shown += (_, __) => _accessTimer.Start();
        }

        private void ConstruirUI()
        {
            Text = "ZenviRel — Iniciar sesión";
            Icon = UiTheme.AppIcon;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(900, 610);
            BackColor = Color.White;
            Font = AccessStyle.Font(10);

            // The root table has a 780x590 minimum inside an auto-scrolling panel. When the client
            // area is smaller, scrollbars appear instead of the layout being squeezed.
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White };
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                MinimumSize = new Size(780, 590),
                ColumnCount = 2,
                RowCount = 1,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            // At the initial 900 px client width this gives 405 px for branding and 495 px for the
            // form.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            scroll.Controls.Add(root);
            Controls.Add(scroll);

            var marca = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                BackColor = Color.FromArgb(237, 248, 240),
                Margin = Padding.Empty,
                Padding = new Padding(30, 30, 30, 24)
            };
            marca.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The logo, tagline and footer rows are fixed, and the headline row takes the rest. At
            // the 590 px minimum: 590 - 30 - 24 padding - 184 - 84 - 44 = 224 px for the headline.
            marca.RowStyles.Add(new RowStyle(SizeType.Absolute, 184));
            marca.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            marca.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));
            marca.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));

            // The name must match the embedded resource exactly. A null stream throws, so the form
            // cannot be constructed without the logo.
            _logoStream = typeof(LoginForm).Assembly.GetManifestResourceStream("ZenviRel.Logo.png");
            if (_logoStream == null) throw new InvalidOperationException("No se encontró el logo incluido en la aplicación.");
            _logoImage = Image.FromStream(_logoStream);
            var logo = new IntegratedLogo
            {
                Name = "LogoZenviRel", Image = _logoImage, SizeMode = PictureBoxSizeMode.Zoom,
                Dock = DockStyle.Fill, BackColor = marca.BackColor, Margin = Padding.Empty,
                AccessibleName = "ZenviRel", TabStop = false
            };
            marca.Controls.Add(logo, 0, 0);
            marca.Controls.Add(new Label
            {
                Text = "Tu farmacia, lista\npara atender.", Dock = DockStyle.Fill,
                Font = AccessStyle.Font(25, FontStyle.Bold), ForeColor = Color.FromArgb(29, 33, 49),
                TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 16, 0, 0)
            }, 0, 1);
            marca.Controls.Add(new Label
            {
                Text = "Productos, lotes y caducidades.\nTodo a la mano en cada turno.", Dock = DockStyle.Fill,
                Font = AccessStyle.Font(11), ForeColor = Color.FromArgb(79, 82, 105),
                Margin = Padding.Empty
            }, 0, 2);
            marca.Controls.Add(new Label
            {
                Text = "ZENVIREL · DALRAREL SISTEMAS", Dock = DockStyle.Fill,
                Font = AccessStyle.Font(9, FontStyle.Bold),
                ForeColor = _verde, TextAlign = ContentAlignment.BottomLeft, Margin = Padding.Empty
            }, 0, 3);
            root.Controls.Add(marca, 0, 0);

            var form = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 14,
                Padding = new Padding(40, 30, 40, 20),
                Margin = Padding.Empty,
                BackColor = Color.White
            };
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // These 13 fixed heights fill rows 0–12, and the percent row 13 holds the version
            // label, matching RowCount 14. They sum to 482 px, plus 50 px vertical padding, which
            // leaves 58 px for the version row at the 590 px minimum. Row 8, the error label, gets
            // 64 px so longer messages can wrap.
            foreach (var height in new[] { 46, 42, 24, 46, 24, 42, 34, 22, 64, 46, 32, 32, 28 })
                form.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            form.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            form.Controls.Add(new Label
            {
                Text = "Bienvenido", Dock = DockStyle.Fill,
                Font = AccessStyle.Font(24, FontStyle.Bold), ForeColor = Color.FromArgb(29, 33, 49),
                Margin = Padding.Empty
            }, 0, 0);
            form.Controls.Add(new Label
            {
                Text = "Ingresa con tu cuenta para comenzar el turno.", Dock = DockStyle.Fill,
                Font = AccessStyle.Font(10), ForeColor = UiTheme.TextoSuave, Margin = Padding.Empty
            }, 0, 1);
            form.Controls.Add(Etiqueta("Usuario"), 0, 2);
            _txtUsuario = Campo("Usuario");
            _txtUsuario.TabIndex = 0;
            form.Controls.Add(_txtUsuario, 0, 3);
            form.Controls.Add(Etiqueta("Contraseña"), 0, 4);
            _txtPassword = Campo("Contraseña");
            _txtPassword.TabIndex = 1;
            _txtPassword.UseSystemPasswordChar = true;
            form.Controls.Add(_txtPassword, 0, 5);
            // Any edit clears the result label, including the green success text set after a
            // password recovery.
            _txtUsuario.TextChanged += (_, __) => _lblError.Text = "";
            _txtPassword.TextChanged += (_, __) => _lblError.Text = "";

            var mostrar = new CheckBox
            {
                Name = "MostrarPassword", Text = "Mostrar contraseña", AutoSize = true,
                ForeColor = Color.FromArgb(79, 82, 105), Font = AccessStyle.Font(9),
                TabIndex = 2, Margin = new Padding(0, 2, 0, 0)
            };
            // Unmasks the password while the box is ticked and masks it again when unticked.
            mostrar.CheckedChanged += (_, __) => _txtPassword.UseSystemPasswordChar = !mostrar.Checked;
            form.Controls.Add(mostrar, 0, 6);
            var caps = new Label
            {
                Name = "AvisoMayusculas", Dock = DockStyle.Fill,
                Font = AccessStyle.Font(9), ForeColor = Color.FromArgb(132, 76, 10),
                Margin = Padding.Empty
            };
            // Caps Lock is re-checked on key release and on entering the password box. It is also
            // re-checked on form activation, so toggling it in another window updates the warning
            // on return.
            Action avisoMayusculas = () => caps.Text = Control.IsKeyLocked(Keys.CapsLock)
                ? "Bloq Mayús está activado"
                : "";
            _txtPassword.KeyUp += (_, __) => avisoMayusculas();
            _txtPassword.Enter += (_, __) => avisoMayusculas();
            Activated += (_, __) => avisoMayusculas();
            form.Controls.Add(caps, 0, 7);

            _lblError = new Label
            {
                Name = "ErrorAcceso",
                ForeColor = UiTheme.Peligro,
                Dock = DockStyle.Fill,
                Font = AccessStyle.Font(9),
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 0, 0, 4),
                AccessibleName = "Resultado del inicio de sesión"
            };
            form.Controls.Add(_lblError, 0, 8);

            _btnEntrar = new Button
            {
                Name = "Entrar",
                Text = "Iniciar sesión",
                AccessibleName = "Iniciar sesión",
                Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 4), TabIndex = 3
            };
            UiTheme.EstiloBoton(_btnEntrar, _verde);
            // AcceptButton is also set to this button, so pressing Enter in either text box runs
            // Entrar as well.
            _btnEntrar.Click += (_, __) => Entrar();
            form.Controls.Add(_btnEntrar, 0, 9);

            var olvide = Enlace("Olvidé mi usuario o contraseña", 4);
            // The password is cleared and focused even when the recovery dialog is cancelled.
            olvide.Click += (_, __) =>
            {
                RecuperarPassword();
                _txtPassword.Clear();
                _txtPassword.Focus();
            };
            form.Controls.Add(olvide, 0, 10);
            var soporte = Enlace("Necesito ayuda · Centro de soporte", 5);
            soporte.Click += (_, __) => { using var f = new CentroSoporteForm(_s); f.ShowDialog(this); };
            form.Controls.Add(soporte, 0, 11);
            // Its Cancel DialogResult and its role as CancelButton let Esc close the dialog. A
            // modal caller sees Cancel rather than OK.
            var salir = new Button
            {
                Name = "Salir", Text = "Salir", AutoSize = true, Anchor = AnchorStyles.None,
                FlatStyle = FlatStyle.Flat, ForeColor = UiTheme.TextoSuave,
                Font = AccessStyle.Font(9), Margin = Padding.Empty, TabIndex = 6,
                DialogResult = DialogResult.Cancel
            };
            salir.FlatAppearance.BorderSize = 0;
            salir.Click += (_, __) => Close();
            form.Controls.Add(salir, 0, 12);

            // Only the first three version parts are shown, e.g. 2.4.1 for 2.4.1.0.
            var version = typeof(LoginForm).Assembly.GetName().Version;
            form.Controls.Add(new Label
            {
                Text = "Versión " + version.Major + "." + version.Minor + "." + version.Build,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomCenter,
                Font = AccessStyle.Font(8.5f), ForeColor = UiTheme.TextoSuave, Margin = Padding.Empty
            }, 0, 13);
            root.Controls.Add(form, 1, 0);

            AcceptButton = _btnEntrar;
            CancelButton = salir;
            Shown += (_, __) => _txtUsuario.Focus();
        }

        private Label Etiqueta(string texto) => new Label
        {
            Text = texto, Dock = DockStyle.Fill,
            Font = AccessStyle.Font(10, FontStyle.Bold), ForeColor = Color.FromArgb(29, 33, 49),
            Margin = Padding.Empty
        };

        private TextBox Campo(string nombre)
        {
            var campo = new TextBox
            {
                Name = nombre == "Usuario" ? "Usuario" : "Password",
                AccessibleName = nombre,
                Dock = DockStyle.Top,
                Font = AccessStyle.Font(0xD),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(250, 252, 250),
                ForeColor = Color.FromArgb(29, 33, 49),
                Margin = new Padding(0, 0, 0, 10)
            };
            // The field is tinted with the branding panel color while focused and restored on
            // leave.
            campo.Enter += (_, __) => campo.BackColor = Color.FromArgb(237, 248, 240);
            campo.Leave += (_, __) => campo.BackColor = Color.FromArgb(250, 252, 250);
            return campo;
        }

        private LinkLabel Enlace(string texto, int tab) => new LinkLabel
        {
            Text = texto, AutoSize = true, Anchor = AnchorStyles.None,
            LinkColor = _verde, ActiveLinkColor = Color.FromArgb(23, 91, 51),
            LinkBehavior = LinkBehavior.HoverUnderline,
            Font = AccessStyle.Font(0x9), TabIndex = tab, Margin = new Padding(0, 6, 0, 0)
        };

        /// <summary>Libera el temporizador y el logo incluido.</summary>
        protected override void Dispose(bool disposing)
        {
            // Managed objects are released only on the disposing path. The image goes before the
            // stream it was read from.
            if (disposing)
            {
                _accessTimer.Dispose();
                _logoImage?.Dispose();
                _logoStream?.Dispose();
            }
            base.Dispose(disposing);
        }

        private void RecuperarPassword()
        {
            using var f = new EmailPasswordRecoveryForm(_s);
            // Only OK copies the recovered username back. Cancelling leaves both fields unchanged.
            if (f.ShowDialog(this) == DialogResult.OK)
            {
                _txtUsuario.Text = f.RecoveredUsername;
                _txtPassword.Clear();
                _txtPassword.Focus();
                // Switches the shared label to the success color. Entrar switches it back before
                // showing any error.
                _lblError.ForeColor = UiTheme.Exito;
                _lblError.Text = "Contraseña actualizada. Inicia sesión con tu contraseña nueva.";
            }
        }

        private void Entrar()
        {
            // Resets the color in case a recovery success message left it green.
            _lblError.ForeColor = UiTheme.Peligro;
            _lblError.Text = "";
            // Only the username is trimmed. The password is sent exactly as typed, so spaces
            // inside it count.
            var usuario = _txtUsuario.Text.Trim();
            if (usuario.Length == 0) { _lblError.Text = "Escribe tu usuario para continuar."; _txtUsuario.Focus(); return; }
            if (_txtPassword.Text.Length == 0) { _lblError.Text = "Escribe tu contraseña para continuar."; _txtPassword.Focus(); return; }

            // Login runs synchronously on the UI thread. Refresh repaints the disabled
            // "Verificando…" state before the call blocks message processing, and disabling stops
            // a second click from starting another attempt.
            _btnEntrar.Enabled = false;
            _btnEntrar.Text = "Verificando…";
            _btnEntrar.Refresh();
            try
            {
                var u = _s.Auth.Login(usuario, _txtPassword.Text);
                // A null result means the credentials were rejected. The password is selected so
                // the next keystroke replaces it.
                if (u is null)
                {
                    _lblError.Text = "Usuario o contraseña incorrectos. Inténtalo de nuevo.";
                    _txtPassword.SelectAll();
                    _txtPassword.Focus();
                    return;
                }

                if (_s.Auth.RequiereConfigurarPin(u))
                {
                    using var pinForm = new ConfigurarPinForm(_s, u);
                    // Anything other than OK, including closing the dialog, stops the sign-in
                    // before a session is started.
                    if (pinForm.ShowDialog(this) != DialogResult.OK)
                    {
                        _lblError.Text = "Configura tu PIN de autorización para continuar. Tu contraseña sigue siendo válida.";
                        return;
                    }
                    // Reloads the user by Id so the steps below work with the record as it stands
                    // after PIN setup.
                    u = _s.Usuarios.ObtenerPorId(u.Id)!;
                }

                // Permissions are loaded and the session is started before the cash register and
                // audit steps. The dialog closes with OK only after all of them have run.
                var permisos = _s.Auth.ObtenerPermisos(u.Id);
                _s.Session.Iniciar(u, permisos);
                _s.Session.CajaActual = _s.Caja.ObtenerAbiertaDeUsuario(u.Id);
                _s.Auditoria.Registrar(u.Id, "login", detalle: "Inició sesión " + u.NombreUsuario);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // Any exception from the steps above lands here. The inline hint and a message box
                // with the exception text are shown, and the form stays open.
                _lblError.Text = "No se pudo iniciar sesión. Consulta el Centro de soporte.";
                MessageBox.Show("Error al iniciar sesión:\n" + ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Restores the button on every path: success, rejection, early return or
                // exception. The IsDisposed check skips this if the form was torn down during the
                // attempt.
                if (!_btnEntrar.IsDisposed)
                {
                    _btnEntrar.Enabled = true;
                    _btnEntrar.Text = "Iniciar sesión";
                }
            }
        }
    }
}
