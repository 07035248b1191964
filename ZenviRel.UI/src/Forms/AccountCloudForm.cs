/*
 * Builds one of two dialogs, depending on section. The account view shows a cloud summary and
 * hosts an AccountServicesForm as a borderless child that fills the window. That child's events
 * refresh the summary, block closing while it works, and close this dialog when it finishes. The
 * reports view lays out checkboxes and an hour picker for e-mail reports above a grid of past
 * sends. Fill reloads everything from s.Informes after building, after each save, and after the
 * nested account dialog closes.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Dalrarel.Access.Backups;
using ZenviRel.Services;

namespace ZenviRel.UI.Forms
{
    /// <summary>
    /// "Cuenta y nube": the owner's account and the services turned on with it; with section
    /// "informes", the e-mail reports' preferences and history.
    /// </summary>
    public class AccountCloudForm : Form
    {
        /// <summary>
        /// The application's services. They are required because both layouts read from them at
        /// build time.
        /// </summary>
        readonly AppServices s;

        /// <param name="owner">An owner already verified in this session; only its e-mail is used, to fill the form.</param>
        public AccountCloudForm(AppServices s, CloudReply owner = null, string section = null)
        {
            this.s = s ?? throw new ArgumentNullException(nameof(s));
            Icon = UiTheme.AppIcon; StartPosition = FormStartPosition.CenterParent; BackColor = Color.White;
            Font = UiTheme.FuenteBase; AutoScaleMode = AutoScaleMode.Dpi; MinimumSize = new Size(620, 520);
            // Any section other than "informes", null included, gives the account view.
            if (section == "informes") Reports();
            else Account(owner);
            // Runs after either layout has set its ClientSize, so the monitor adjustment works
            // from the final size.
            UiTheme.AjustarAlMonitor(this);
        }

        void Account(CloudReply owner)
        {
            Text = "Cuenta y nube · ZenviRel"; Name = "CuentaNube"; ClientSize = new Size(700, 720);
            // Reads s.Nube.Summary() once here, and again each time the embedded form stops being
            // busy.
            var summary = new Label { Name = "ResumenCuentaNube", Dock = DockStyle.Top, AutoSize = true, MaximumSize = new Size(660, 0), Padding = new Padding(24, 14, 24, 4), ForeColor = UiTheme.PrimarioOscuro, Text = s.Nube.Summary() };
            var defaults = s.CuentaCompartida.Defaults();
            // The verified owner's e-mail only fills an empty default; an e-mail already in the
            // defaults is kept.
            if (owner != null && string.IsNullOrEmpty(defaults.Email)) defaults.Email = owner.Email;
            defaults.Summary = "Con la cuenta del dueño activas la recuperación de acceso, los informes por correo, el respaldo en la nube y los traspasos de esta sucursal.";
            // The factory hands back s.CuentaCompartida. Passing no ensureLocal makes the child's
            // skip button read "Cerrar" and report Closed. Passing no freshLocalPassword lets the
            // child ask for the local password itself.
            var services = new AccountServicesForm(s, () => s.CuentaCompartida, defaults, null, null)
            {
                TopLevel = false, FormBorderStyle = FormBorderStyle.None, Dock = DockStyle.Fill
            };
            // Any outcome, whether Closed, Skipped or Completed, ends this dialog.
            services.Finished += _ => Close();
            // Refreshes the summary after each step, so it reflects services just turned on or
            // still pending.
            services.BusyChanged += busy => { if (!busy) summary.Text = s.Nube.Summary(); };
            // Keeps the dialog open while an online step is running, so the child is not disposed
            // in the middle of an await.
            FormClosing += (_, e) => e.Cancel = services.IsBusy;
            Controls.Add(summary);
            // Added once this dialog shows: a modal dialog disables the forms already open when it starts.
            Load += (_, _) => { Controls.Add(services); services.BringToFront(); services.Show(); };
        }

        void Reports()
        {
            Text = "Informes e historial · ZenviRel"; Name = "InformesHistorial"; ClientSize = new Size(760, 600);
            var page = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(20, 14, 20, 6) };
            var summary = new Label { Name = "ResumenInformes", AutoSize = true, MaximumSize = new Size(700, 0), ForeColor = UiTheme.PrimarioOscuro };
            var enabled = new CheckBox { Name = "InformesActivos", Text = "Enviar informes automáticamente", AutoSize = true };
            var cuts = new CheckBox { Name = "InformeCortes", Text = "Cortes de caja", AutoSize = true };
            var daily = new CheckBox { Name = "InformeDiario", Text = "Resumen diario", AutoSize = true };
            var weekly = new CheckBox { Name = "InformeSemanal", Text = "Resumen semanal", AutoSize = true };
            var alerts = new CheckBox { Name = "InformeAlertas", Text = "Alertas de inventario", AutoSize = true };
            // The 0–23 range limits the value to an hour of the day. Fill clamps the stored value
            // into this range before assigning it.
            var hour = new NumericUpDown { Name = "HoraInformes", Minimum = 0, Maximum = 23, Width = 60 };
            var save = new Button { Name = "GuardarInformes", Text = "Guardar preferencias", AutoSize = true, Height = 34 };
            var account = new Button { Name = "CuentaInformes", Text = "Cambiar correo o activar informes", AutoSize = true, Height = 34 };
            var close = new Button { Name = "CerrarInformes", Text = "Cerrar", AutoSize = true, Height = 34, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(save); UiTheme.EstiloBoton(account, UiTheme.Primario); UiTheme.EstiloBoton(close, UiTheme.TextoSuave);
            CancelButton = close;
            var status = new Label { Name = "EstadoInformes", AutoSize = true, MaximumSize = new Size(700, 0) };
            var grid = new DataGridView { Name = "HistorialInformes", Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            UiTheme.EstiloGrid(grid);
            // Reloads every control from the stored settings and history, overwriting any unsaved
            // checkbox changes.
            void Fill()
            {
                var settings = s.Informes.Settings();
                summary.Text = EmailReportSetupDraft.Summary(settings, EmailReportSetupDraft.Read(s.Config));
                enabled.Checked = settings.Enabled; cuts.Checked = settings.Cuts; daily.Checked = settings.Daily;
                // Setting a NumericUpDown Value outside Minimum..Maximum throws, so a stored hour
                // of 25 shows as 23 and -1 as 0.
                weekly.Checked = settings.Weekly; alerts.Checked = settings.Alerts; hour.Value = Math.Max(0, Math.Min(23, settings.Hour));
                // Saving is possible only once the settings carry a ClientId. Until then the
                // account button is the way forward.
                save.Enabled = !string.IsNullOrEmpty(settings.ClientId);
                // Projects each entry onto Spanish property names, which become the column
                // headers. ToList gives the grid a bindable list.
                grid.DataSource = s.Informes.History().Select(h => new { Informe = h.Kind, Periodo = h.Period, Estado = h.State, Intentos = h.Attempts, Error = h.LastError }).ToList();
            }
            save.Click += (_, _) =>
            {
                try
                {
                    // Any exception from the save goes to the status label in red, and the
                    // controls keep their unsaved values.
                    s.Informes.SaveSettings(enabled.Checked, cuts.Checked, daily.Checked, weekly.Checked, alerts.Checked, (int)hour.Value);
                    status.ForeColor = UiTheme.Exito; status.Text = "Preferencias guardadas.";
                    // Re-reads after saving, so the summary and checkboxes show what was actually
                    // stored.
                    Fill();
                }
                catch (Exception ex) { status.ForeColor = UiTheme.Peligro; status.Text = ex.Message; }
            };
            account.Click += (_, _) =>
            {
                // Opens this same class in the account layout as a nested modal. The later Fill
                // picks up a changed e-mail or newly activated reports.
                using (var dialog = new AccountCloudForm(s)) dialog.ShowDialog(this);
                Fill();
            };
            var hourRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            hourRow.Controls.Add(new Label { Text = "Hora de envío", AutoSize = true, Margin = new Padding(0, 6, 6, 0) }); hourRow.Controls.Add(hour);
            var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            buttons.Controls.Add(save); buttons.Controls.Add(account); buttons.Controls.Add(close);
            page.Controls.AddRange(new Control[] { summary, enabled, cuts, daily, weekly, alerts, hourRow, buttons, status,
                new Label { Text = "Historial de envíos", AutoSize = true, Font = UiTheme.FuenteGrande, Margin = new Padding(0, 10, 0, 4) } });
            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 0, 20, 16) };
            body.Controls.Add(grid);
            // WinForms docks controls added later first, so the top page takes its strip and the
            // Fill body with the grid gets the rest.
            Controls.Add(body); Controls.Add(page);
            // Loads the initial values once every control is in place.
            Fill();
        }
    }
}
