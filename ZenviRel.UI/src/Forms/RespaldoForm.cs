/*
 * Manages local backups and the cloud copy from one scrolling column of controls. The constructor
 * builds the sections, wires the handlers and calls Cargar, which reads the configuration, the
 * backup list and the cloud state into the controls. Cargar runs again after saving, after the
 * account dialog and at the end of every Ejecutar job. Creating a backup and uploading run through
 * Ejecutar on a worker thread, and _ocupado blocks a second job, a restore and closing while one
 * runs. All status text goes to one label through Decir. A restore replaces the data and then
 * exits the program.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZenviRel.Data;

namespace ZenviRel.UI.Forms
{
    /// <summary>
    /// Centro de respaldos: respaldo local ahora, lista y restauración de respaldos locales, su
    /// carpeta y cuántos conservar, y el estado y la programación del respaldo en la nube.
    /// </summary>
    public class RespaldoForm : Form
    {
        /// <summary>
        /// Supplies the configuration, backup, cloud, audit and session services this window reads
        /// and writes.
        /// </summary>
        readonly AppServices _s;
        readonly TextBox _carpeta = new TextBox { Name = "CarpetaRespaldos", Width = 420 };
        /// <summary>
        /// The 1 to 365 range matches the clamp in Cargar; setting a NumericUpDown Value outside
        /// its range throws.
        /// </summary>
        readonly NumericUpDown _conservar = new NumericUpDown { Name = "RespaldosConservar", Minimum = 1, Maximum = 365, Width = 70 };
        readonly CheckBox _automatico = new CheckBox { Name = "RespaldoAutomatico", Text = "Respaldo local automático una vez al día", AutoSize = true };
        readonly DataGridView _lista = new DataGridView { Name = "ListaRespaldos", Width = 660, Height = 190, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        readonly Label _ultimo = new Label { Name = "UltimoRespaldo", AutoSize = true, ForeColor = UiTheme.TextoSuave };
        readonly Label _nube = new Label { Name = "EstadoNube", AutoSize = true, MaximumSize = new Size(660, 0), ForeColor = UiTheme.PrimarioOscuro };
        readonly CheckBox _nubeAutomatica = new CheckBox { Name = "NubeAutomatica", Text = "Copias automáticas en la nube", AutoSize = true };
        /// <summary>
        /// Interval for automatic cloud copies, from 15 minutes to a full day in steps of 15.
        /// </summary>
        readonly NumericUpDown _minutos = new NumericUpDown { Name = "NubeMinutos", Minimum = 15, Maximum = 1440, Increment = 15, Width = 80 };
        readonly Label _estado = new Label { Name = "EstadoRespaldos", AutoSize = true, MaximumSize = new Size(660, 0) };
        /// <summary>
        /// Kept as a field because Cargar enables or disables it from the cloud state.
        /// </summary>
        readonly Button _subir = Boton("Subir copia ahora", "SubirCopiaNube", UiTheme.Primario);
        /// <summary>
        /// Set for the length of an Ejecutar job; Restaurar and FormClosing check it.
        /// </summary>
        bool _ocupado;

        public RespaldoForm(AppServices s)
        {
            _s = s;
            Text = "Respaldos y nube · ZenviRel"; Name = "CentroRespaldos"; Icon = UiTheme.AppIcon;
            StartPosition = FormStartPosition.CenterParent; BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
            AutoScaleMode = AutoScaleMode.Dpi; ClientSize = new Size(740, 720); MinimumSize = new Size(640, 520);
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(20, 12, 20, 12) };
            Controls.Add(panel);

            Titulo(panel, "Respaldo local");
            panel.Controls.Add(_ultimo);
            var respaldar = Boton("Respaldar ahora", "RespaldarAhora", UiTheme.Exito);
            var restaurar = Boton("Restaurar el seleccionado", "RestaurarRespaldo", UiTheme.Peligro);
            panel.Controls.Add(Fila(respaldar, restaurar));
            UiTheme.EstiloGrid(_lista);
            panel.Controls.Add(_lista);

            Titulo(panel, "Programación");
            panel.Controls.Add(_automatico);
            panel.Controls.Add(new Label { Text = "Carpeta de respaldos", AutoSize = true, Margin = new Padding(0, 6, 0, 2) });
            var elegir = Boton("Elegir…", "ElegirCarpetaRespaldos", UiTheme.TextoSuave);
            panel.Controls.Add(Fila(_carpeta, elegir));
            panel.Controls.Add(Fila(new Label { Text = "Conservar los últimos", AutoSize = true, Margin = new Padding(0, 6, 6, 0) }, _conservar,
                new Label { Text = "respaldos", AutoSize = true, Margin = new Padding(6, 6, 0, 0) }));
            panel.Controls.Add(Fila(_nubeAutomatica, new Label { Text = "cada", AutoSize = true, Margin = new Padding(12, 6, 6, 0) }, _minutos,
                new Label { Text = "minutos", AutoSize = true, Margin = new Padding(6, 6, 0, 0) }));
            var guardar = Boton("Guardar programación", "GuardarProgramacion", UiTheme.Primario);
            panel.Controls.Add(guardar);

            Titulo(panel, "Respaldo en la nube");
            panel.Controls.Add(_nube);
            var cuenta = Boton("Cuenta y nube…", "AbrirCuentaNube", UiTheme.TextoSuave);
            var cerrar = Boton("Cerrar", "CerrarRespaldos", UiTheme.TextoSuave);
            cerrar.DialogResult = DialogResult.Cancel;
            CancelButton = cerrar;
            panel.Controls.Add(Fila(_subir, cuenta, cerrar));
            panel.Controls.Add(_estado);
            // An empty label that leaves space below the last section when the panel scrolls.
            panel.Controls.Add(new Label { Height = 40, Width = 1 });

            respaldar.Click += async (_, __) => await Ejecutar(async () =>
            {
                // The folder and keep count are read on the UI thread before Task.Run, because the
                // controls must not be touched from the worker thread.
                string carpeta = Carpeta();
                int conservar = (int)_conservar.Value;
                // Runs off the UI thread and returns the path of the file it created, whose name
                // is shown afterwards.
                string creado = await Task.Run(() => _s.Backup.CrearRespaldoYPodar(carpeta, conservar));
                // Counts as today's backup, like the automatic one.
                _s.Config.Guardar("respaldo.ultimo", DateTime.Now.ToString("yyyy-MM-dd"));
                Decir("Respaldo creado: " + Path.GetFileName(creado), false);
            });
            restaurar.Click += (_, __) => Restaurar();
            elegir.Click += (_, __) =>
            {
                // The dialog opens at the typed folder, or at the default folder when the box is
                // empty.
                using (var dialogo = new FolderBrowserDialog { Description = "Carpeta para los respaldos locales", SelectedPath = Carpeta() })
                    if (dialogo.ShowDialog(this) == DialogResult.OK) _carpeta.Text = dialogo.SelectedPath;
            };
            // Saves the three local settings in one GuardarVarios call. A blank folder is stored
            // empty, and Carpeta then falls back to the default. The cloud schedule is written
            // only when the cloud state has a branch. Cargar runs at the end so the controls show
            // what was stored.
            guardar.Click += (_, __) =>
            {
                try
                {
                    _s.Config.GuardarVarios(new System.Collections.Generic.Dictionary<string, string>
                    {
                        { "respaldo.automatico", _automatico.Checked ? "1" : "0" },
                        { "respaldo.carpeta", _carpeta.Text.Trim() },
                        { "respaldo.conservar", ((int)_conservar.Value).ToString(CultureInfo.InvariantCulture) }
                    });
                    if (_s.Nube.State().Branch != null) _s.Nube.SetAutomatic(_nubeAutomatica.Checked, (int)_minutos.Value);
                    Decir("Programación guardada.", false);
                    Cargar();
                }
                catch (Exception ex) { Decir(ex.Message, true); }
            };
            _subir.Click += async (_, __) => await Ejecutar(async () =>
            {
                Decir("Preparando y subiendo la copia…", false);
                // Runs the upload off the UI thread; the argument true is passed as given. Failure
                // is read afterwards from LastError and turned into an exception so Ejecutar shows
                // it in red.
                await Task.Run(() => _s.Nube.Tick(true));
                if (_s.Nube.LastError != null) throw new InvalidOperationException("No se pudo subir la copia: " + _s.Nube.LastError);
                Decir("Copia subida a la nube.", false);
            });
            cuenta.Click += (_, __) =>
            {
                // Cargar runs after the dialog closes, since the account or link may have changed
                // there.
                using (var dialogo = new AccountCloudForm(_s)) dialogo.ShowDialog(this);
                Cargar();
            };
            // Cancelling the close while a job runs also covers Esc and the Cerrar button, which
            // both try to close the window.
            FormClosing += (_, e) => { if (_ocupado) e.Cancel = true; };
            Cargar();
            UiTheme.AjustarAlMonitor(this);
        }

        /// <summary>
        /// An empty or blank box means the default backups folder; otherwise the trimmed text.
        /// </summary>
        string Carpeta() => string.IsNullOrWhiteSpace(_carpeta.Text) ? AppPaths.DefaultBackupsDirectory : _carpeta.Text.Trim();

        void Cargar()
        {
            // The configuration is reloaded first so the controls show stored values rather than
            // cached ones.
            _s.Config.Recargar();
            _automatico.Checked = _s.Config.GetBool("respaldo.automatico", true);
            _carpeta.Text = _s.Config.RespaldoCarpeta;
            // The stored count is clamped before reaching the control, which would throw on values
            // outside its range: 500 becomes 365, 0 becomes 1, and the default when unset is 14.
            _conservar.Value = Math.Max(1, Math.Min(365, _s.Config.GetInt("respaldo.conservar", 14)));
            string ultimo = _s.Config.Get("respaldo.ultimo", "");
            _ultimo.Text = ultimo.Length > 0 ? "Último respaldo local: " + ultimo : "Todavía no hay respaldo local.";
            // The Ruta column carries the full path that Restaurar reads by column name. Size uses
            // integer division: 1536 bytes shows "1 KB", and anything under 1024 bytes shows "0
            // KB".
            _lista.DataSource = _s.Backup.ListarRespaldos(Carpeta())
                .Select(f => new { Fecha = f.LastWriteTime.ToString("dd/MM/yyyy HH:mm"), Archivo = f.Name, Tamaño = (f.Length / 1024) + " KB", Ruta = f.FullName }).ToList();
            bool vinculada = _s.Nube.State().Branch != null;
            _nube.Text = _s.Nube.Summary();
            _nubeAutomatica.Checked = _s.Nube.AutomaticEnabled;
            _minutos.Value = _s.Nube.AutomaticMinutes;
            // The automatic cloud controls work only when a branch is linked, and uploading now is
            // allowed only on the primary computer.
            _nubeAutomatica.Enabled = _minutos.Enabled = vinculada;
            _subir.Enabled = _s.Nube.IsPrimary;
        }

        /// <summary>
        /// Runs on the UI thread rather than through Ejecutar, refuses while a job is running, and
        /// defaults the question to No.
        /// </summary>
        void Restaurar()
        {
            if (_ocupado) return;
            if (_lista.CurrentRow == null) { Decir("Elige el respaldo a restaurar.", true); return; }
            string ruta = Convert.ToString(_lista.CurrentRow.Cells["Ruta"].Value);
            if (MessageBox.Show(this, "La información actual se reemplazará por la del respaldo " + Path.GetFileName(ruta)
                + ". ZenviRel se cerrará al terminar para abrirla de nuevo. ¿Continuar?", "Restaurar respaldo",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            try
            {
                _s.Backup.Restaurar(ruta);
                // The audit entry is written only after the restore returns; the user id is passed
                // as null when nobody is signed in.
                _s.Auditoria.Registrar(_s.Session.UsuarioActual?.Id, "respaldo.restaurar", null, null, Path.GetFileName(ruta));
            }
            catch (Exception ex) { Decir(ex.Message, true); return; }
            MessageBox.Show(this, "Se restauró el respaldo. Abre ZenviRel de nuevo para continuar.", "Restaurar respaldo",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The program ends once this dialog has closed, so no open screen keeps the old data.
            Application.Idle += Salir;
            Close();
        }

        /// <summary>
        /// Detaches itself before exiting so it runs only once, on the first idle moment after the
        /// dialog closed.
        /// </summary>
        static void Salir(object sender, EventArgs e)
        {
            Application.Idle -= Salir;
            Application.Exit();
        }

        /// <summary>
        /// Silently ignores a second job while one is running. Errors become a red status message,
        /// and the finally block always clears the busy state and reloads, after success and after
        /// failure alike.
        /// </summary>
        async Task Ejecutar(Func<Task> trabajo)
        {
            if (_ocupado) return;
            _ocupado = true; UseWaitCursor = true;
            try { await trabajo(); }
            catch (Exception ex) { Decir(ex.Message, true); }
            finally { _ocupado = false; UseWaitCursor = false; Cargar(); }
        }

        /// <summary>
        /// Red for errors, green otherwise; each call replaces the previous message.
        /// </summary>
        void Decir(string texto, bool error)
        {
            _estado.ForeColor = error ? UiTheme.Peligro : UiTheme.Exito;
            _estado.Text = texto;
        }

        static void Titulo(Control panel, string texto) =>
            panel.Controls.Add(new Label { Text = texto, AutoSize = true, Font = UiTheme.FuenteGrande, ForeColor = UiTheme.PrimarioOscuro, Margin = new Padding(0, 12, 0, 6) });

        /// <summary>
        /// Lays the given controls out side by side on one line that sizes to its content.
        /// </summary>
        static FlowLayoutPanel Fila(params Control[] controles)
        {
            var fila = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 4) };
            fila.Controls.AddRange(controles);
            return fila;
        }

        static Button Boton(string texto, string nombre, Color color)
        {
            var boton = new Button { Text = texto, Name = nombre, AutoSize = true, Height = 36, Margin = new Padding(0, 4, 10, 4), Padding = new Padding(8, 0, 8, 0) };
            UiTheme.EstiloBoton(boton, color);
            return boton;
        }
    }
}
