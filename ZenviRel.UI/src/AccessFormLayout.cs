/*
 * Builds the single-column layout shared by the access dialogs, and checks a session permission
 * with an optional supervisor PIN. Start turns the form into a fixed 520 by 600 dialog, fills it
 * with a top-down panel holding the title and subtitle, and returns that panel. The other layout
 * helpers append a field, button, status label, link or show-password box through Add, so controls
 * appear in the order they are called. Asegurar lets a permitted user straight through; otherwise
 * it asks for a PIN and records who authorised the action.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.UI.Controls;
using ZenviRel.UI.Forms;

namespace ZenviRel.UI
{
    /// <summary>Columna única de las ventanas de correo de acceso (recuperación y registro).</summary>
    public static class AccessFormLayout
    {
        /// <summary>Client width 520 less the 36 px side padding.</summary>
        private const int Ancho = 448;

        /// <summary>
        /// Call this first, because the other helpers all add to the panel it returns. Changing the
        /// client width or the side padding also means changing Ancho.
        /// </summary>
        public static FlowLayoutPanel Start(Form form, string title, string subtitle)
        {
            form.Text = "ZenviRel · " + title; form.Icon = UiTheme.AppIcon; form.Font = AccessStyle.Font(10);
            form.BackColor = Color.White; form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false; form.MinimizeBox = false; form.StartPosition = FormStartPosition.CenterParent;
            form.AutoScaleMode = AutoScaleMode.Dpi; form.ClientSize = new Size(520, 600);
            // Top-down flow without wrapping keeps every control in one column, and AutoScroll
            // adds a scroll bar when the content is taller than 600 px.
            var layout = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoScroll = true, Padding = new Padding(36, 28, 36, 20)
            };
            form.Controls.Add(layout);
            Add(layout, new Label { Text = title, AutoSize = true, Font = AccessStyle.Font(18, FontStyle.Bold), ForeColor = AccessStyle.Ink, Margin = new Padding(0, 0, 0, 6) });
            var sub = AccessStyle.Copy(subtitle);
            // The maximum width keeps the subtitle inside the column, and the zero height leaves
            // its height unlimited.
            sub.ForeColor = AccessStyle.Muted; sub.MaximumSize = new Size(Ancho, 0); sub.Margin = new Padding(0, 0, 0, 16);
            Add(layout, sub);
            return layout;
        }

        /// <summary>
        /// The width is set before the control joins the panel, so the column width holds from the
        /// start.
        /// </summary>
        public static void Add(FlowLayoutPanel layout, Control control)
        {
            // Input boxes, lists and buttons take the whole column; labels and check boxes size to
            // their text.
            if (control is TextBox || control is ComboBox || control is Button) control.Width = Ancho;
            layout.Controls.Add(control);
        }

        public static TextBox Field(FlowLayoutPanel layout, string label, string name, bool password = false)
        {
            Add(layout, new Label { Text = label, AutoSize = true, Font = AccessStyle.Font(10, FontStyle.Bold), ForeColor = AccessStyle.Ink, Margin = new Padding(0, 6, 0, 4) });
            // The visible label text is reused as the accessible name so screen readers announce
            // the field.
            var field = new TextBox { Name = name, AccessibleName = label, UseSystemPasswordChar = password, Font = AccessStyle.Font(12), Margin = new Padding(0, 0, 0, 8) };
            Add(layout, field);
            return field;
        }

        public static Button Button(FlowLayoutPanel layout, string text, string name)
        {
            var button = AccessStyle.Action(text);
            // Only the height is set here; Add gives the button its width.
            button.Name = name; button.Height = 40; button.Margin = new Padding(0, 4, 0, 10);
            Add(layout, button);
            return button;
        }

        public static Label Status(FlowLayoutPanel layout)
        {
            var status = new Label { Name = "EstadoAcceso", AutoSize = true, MaximumSize = new Size(Ancho, 0), ForeColor = UiTheme.TextoSuave, Margin = new Padding(0, 6, 0, 6), AccessibleName = "Estado" };
            Add(layout, status);
            return status;
        }

        public static LinkLabel Link(FlowLayoutPanel layout, string text)
        {
            var link = new LinkLabel { Text = text, AutoSize = true, LinkColor = AccessStyle.Accent, LinkBehavior = LinkBehavior.HoverUnderline, Margin = new Padding(0, 12, 0, 0) };
            Add(layout, link);
            return link;
        }

        public static void ShowPassword(FlowLayoutPanel layout, TextBox password, TextBox confirmation)
        {
            var show = new CheckBox { Name = "MostrarPassword", Text = "Mostrar contraseña", AutoSize = true, ForeColor = AccessStyle.Muted, Margin = new Padding(0, 0, 0, 8) };
            // One check box drives both boxes: checking it shows the text in both, and clearing it
            // masks both again.
            show.CheckedChanged += (s, e) => password.UseSystemPasswordChar = confirmation.UseSystemPasswordChar = !show.Checked;
            Add(layout, show);
        }
    }

    /// <summary>Permisos de la sesión, con autorización por PIN de un supervisor.</summary>
    public static class PermisoHelper
    {
        /// <summary>
        /// True when the signed-in user holds the permission, or when a user who holds it types
        /// their PIN; that authorisation is audited under the authoriser.
        /// </summary>
        public static bool Asegurar(AppServices s, IWin32Window owner, string permiso, string accion)
        {
            // A user who already holds the permission gets no prompt and no audit entry.
            if (s.Session.TienePermiso(permiso)) return true;
            // When nobody can authorise this permission by PIN, the user gets a message instead of
            // a useless prompt.
            if (!s.Auth.HayAutorizadorPorPin(permiso))
            {
                MessageBox.Show(owner, "No tienes permiso para: " + accion + ".\nPide a un usuario autorizado que inicie sesión.",
                    "Permiso requerido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            var pin = PromptForm.Password(owner, "Autorización de supervisor", accion + ": PIN de un supervisor", 8);
            // A null PIN means the prompt was cancelled, so the action is refused without any
            // message.
            if (pin == null) return false;
            var autorizador = s.Auth.AutorizarPorPin(pin, permiso);
            if (autorizador == null)
            {
                MessageBox.Show(owner, "PIN incorrecto o sin permiso para autorizar: " + accion + ".",
                    "Permiso requerido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // The entry is recorded under the authoriser's Id; the name of the user who was helped
            // goes only into the text, and is empty when no user is signed in.
            s.Auditoria.Registrar(autorizador.Id, "autorizacion", permiso, null,
                "Autorizó " + accion + " a " + s.Session.UsuarioActual?.NombreUsuario);
            return true;
        }
    }
}
