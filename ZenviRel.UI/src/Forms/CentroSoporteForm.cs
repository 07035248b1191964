/*
 * Builds a fixed-size support dialog whose read-only text box holds a diagnostic summary of this
 * machine, composed once when the form is constructed. The constructor lays out a title, a hint,
 * the diagnostic body and a row of buttons, then fills the text from Diagnostico. Diagnostico
 * reads configuration, terminal, session, licence and data-folder details from the passed services
 * and from AppPaths. The buttons copy that text to the clipboard, open the data folder through the
 * shell, or close the dialog.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using ZenviRel.Data;
using ZenviRel.Services;

namespace ZenviRel.UI.Forms
{
    /// <summary>Datos de este equipo que soporte necesita para ayudar, listos para copiar.</summary>
    public class CentroSoporteForm : Form
    {
        public CentroSoporteForm(AppServices s)
        {
            Text = "ZenviRel · Centro de soporte"; Icon = UiTheme.AppIcon; Font = UiTheme.FuenteBase; BackColor = UiTheme.Panel;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(640, 480);

            var titulo = new Label { Text = "Centro de soporte", Dock = DockStyle.Top, Height = 48, Padding = new Padding(20, 14, 20, 0), Font = UiTheme.FuenteTitulo, ForeColor = UiTheme.Texto };
            var ayuda = new Label { Text = "Al pedir ayuda, copia este diagnóstico y envíalo a tu distribuidor o a soporte.", Dock = DockStyle.Top, Height = 30, Padding = new Padding(22, 4, 20, 0), ForeColor = UiTheme.TextoSuave };
            // The text is computed here, once. Nothing later rewrites it, so the report describes
            // the moment the dialog was opened.
            var diagnostico = new TextBox { Name = "Diagnostico", Text = Diagnostico(s), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = Color.FromArgb(244, 247, 250), Font = new Font("Consolas", 10) };
            var cuerpo = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 6, 20, 6) };
            cuerpo.Controls.Add(diagnostico);

            var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(16, 10, 16, 10), FlowDirection = FlowDirection.LeftToRight };
            var copiar = new Button { Name = "CopiarDiagnostico", Text = "Copiar diagnóstico", Width = 200 };
            UiTheme.EstiloBoton(copiar);
            copiar.Click += (a, e) =>
            {
                Clipboard.SetText(diagnostico.Text);
                MessageBox.Show(this, "Diagnóstico copiado. Pégalo en tu mensaje a soporte.", "Centro de soporte", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            var carpeta = new Button { Name = "AbrirCarpetaDatos", Text = "Abrir carpeta de datos", Width = 230 };
            UiTheme.EstiloBoton(carpeta, UiTheme.Acento);
            carpeta.Click += (a, e) =>
            {
                // UseShellExecute lets the shell open the folder path itself. Any exception is
                // caught and shown as a warning that includes the path, so it does not leave the
                // click handler.
                try { Process.Start(new ProcessStartInfo(AppPaths.DataDirectory) { UseShellExecute = true }); }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "No se pudo abrir la carpeta " + AppPaths.DataDirectory + ":\n" + ex.Message, "Centro de soporte", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            var cerrar = new Button { Name = "CerrarSoporte", Text = "Cerrar", Width = 140, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(cerrar, UiTheme.TextoSuave);
            pie.Controls.Add(copiar); pie.Controls.Add(carpeta); pie.Controls.Add(cerrar);
            // Escape triggers the Close button, whose Cancel result closes the modal dialog.
            CancelButton = cerrar;

            // Docking is applied in reverse order of addition. titulo, added last, takes the top
            // edge, ayuda goes below it and pie takes the bottom. The Fill panel added first gets
            // whatever space is left.
            Controls.Add(cuerpo); Controls.Add(pie); Controls.Add(ayuda); Controls.Add(titulo);
            // On show, this clears any selection in the text box and moves focus to the copy
            // button, so Enter or Space copies right away.
            Shown += (a, e) => { diagnostico.Select(0, 0); copiar.Focus(); };
        }

        /// <summary>
        /// Builds the report one line per item. The version is cut to three parts, the date is
        /// local time, and the user line reads "sin sesión" when UsuarioActual is null.
        /// </summary>
        private static string Diagnostico(AppServices s)
        {
            var d = new StringBuilder();
            d.AppendLine("ZenviRel POS " + typeof(CentroSoporteForm).Assembly.GetName().Version.ToString(3));
            d.AppendLine("Fecha: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
            d.AppendLine("Negocio: " + s.Config.NegocioNombre);
            d.AppendLine("Equipo: " + s.Terminal.EsteEquipo);
            var u = s.Session.UsuarioActual;
            d.AppendLine("Usuario: " + (u != null ? u.NombreUsuario + " (" + u.RolNombre + ")" : "sin sesión"));
            // A new LicenseService is created just for this report, and its machine code and
            // status message are written as they come.
            var licencia = new LicenseService();
            d.AppendLine("Código de equipo: " + licencia.MachineCodigo);
            d.AppendLine("Licencia: " + licencia.Estado().Mensaje);
            // Multicaja is checked before portable, so a folder flagged as both shows only the
            // shared label. With neither flag, nothing is appended.
            d.AppendLine("Carpeta de datos: " + AppPaths.DataDirectory
                + (AppPaths.EsMulticaja ? " (compartida, multicaja)" : AppPaths.EsPortable ? " (portable)" : ""));
            var db = new FileInfo(AppPaths.DatabasePath);
            // The size uses integer division into whole kilobytes. A 1,500-byte file reads "1 KB",
            // and anything under 1,024 bytes reads "0 KB".
            d.AppendLine("Base de datos: " + (db.Exists ? (db.Length / 1024) + " KB" : "no existe"));
            // This reports the bitness of the process, not of the OS, so a 32-bit process on
            // 64-bit Windows shows "32".
            d.AppendLine("Sistema: " + Environment.OSVersion + ", " + (Environment.Is64BitProcess ? "64" : "32") + " bits, .NET " + Environment.Version);
            return d.ToString();
        }
    }
}
