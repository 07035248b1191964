/*
 * Collects the owner's service choices and cloud credentials, then drives an IAccountServicesFlow
 * step by step. Start turns the choices into a draft, calls Prepare, then immediately calls Apply.
 * Each result goes to Show, which decides which follow-up controls appear: the branch list, the
 * code fields, retry or done. Those controls call Apply or Confirm again with the same flow and
 * preparation. Every async step goes through Run, which ignores clicks while one is active and
 * reports busy changes to the host. Once preparation exists, the choice controls stay locked for
 * the life of the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalrarel.Access.Backups;
using ZenviRel.Services;

namespace ZenviRel.UI.Forms
{
    /// <summary>Closed: left without finishing; Skipped: chose to start without services; Completed: every chosen service is on.</summary>
    public enum AccountServicesFinish { Closed, Skipped, Completed }

    /// <summary>
    /// The owner's online services in one account: recovery e-mail, e-mail reports, cloud backup
    /// and transfers. Used as a dialog body (Cuenta y nube) and embedded in the first-run wizard.
    /// </summary>
    public class AccountServicesForm : Form
    {
        /// <summary>
        /// Start calls this to obtain the flow that every later step reuses.
        /// </summary>
        readonly Func<IAccountServicesFlow> flowFactory;
        /// <summary>
        /// Set only when the form is embedded in the wizard. Start calls it with the draft,
        /// skipping calls it with null, and its presence turns the skip button into "Omitir y
        /// empezar".
        /// </summary>
        readonly Action<EmailServicesSetupDraft> ensureLocal;
        /// <summary>
        /// When set, it supplies the local password, and the local password field stays hidden.
        /// </summary>
        readonly Func<string> freshLocalPassword;
        readonly FlowLayoutPanel page = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(24, 12, 24, 12) };
        readonly CheckBox recovery = Check("Correo de recuperación de acceso", "ServicioRecuperacion");
        readonly CheckBox reports = Check("Informes por correo", "ServicioInformes");
        readonly CheckBox cuts = Check("Cortes de caja", "InformeCortes"), daily = Check("Resumen diario", "InformeDiario"),
            weekly = Check("Resumen semanal", "InformeSemanal"), alerts = Check("Alertas de inventario", "InformeAlertas");
        readonly NumericUpDown hour = new NumericUpDown { Name = "HoraInformes", Minimum = 0, Maximum = 23, Value = 8, Width = 60 };
        readonly CheckBox cloud = Check("Respaldo en la nube", "ServicioNube");
        readonly CheckBox transfers = Check("Traspasos entre sucursales", "ServicioTraspasos");
        /// <summary>
        /// Input caps every one of these boxes at 254 characters.
        /// </summary>
        readonly TextBox email = Input("CorreoCuenta"), ownerPassword = Input("PasswordCuenta", true), branch = Input("NombreSucursal"),
            localPassword = Input("PasswordLocal", true), recoveryCode = Input("CodigoRecuperacion"), reportsCode = Input("CodigoInformes");
        /// <summary>
        /// Its state goes to Prepare, which decides there whether the account is created or signed
        /// into.
        /// </summary>
        readonly CheckBox createAccount = Check("Crear la cuenta con este correo (primera vez)", "CrearCuenta");
        readonly ComboBox purpose = new ComboBox { Name = "TipoSucursal", DropDownStyle = ComboBoxStyle.DropDownList, Width = 460 };
        readonly Label status = new Label { Name = "EstadoServicios", AutoSize = true, MaximumSize = new Size(560, 0), ForeColor = UiTheme.Texto, Margin = new Padding(0, 8, 0, 8) };
        readonly ListBox branches = new ListBox { Name = "SucursalesCuenta", Width = 460, Height = 110, Visible = false };
        readonly Button activate = Action("Activar servicios", "ActivarServicios", UiTheme.Primario), skip,
            useBranch = Action("Usar esta opción", "UsarSucursal", UiTheme.Primario), confirm = Action("Confirmar códigos", "ConfirmarCodigos", UiTheme.Primario),
            retry = Action("Reintentar", "ReintentarServicios", UiTheme.TextoSuave), done = Action("Terminar", "TerminarServicios", UiTheme.Exito);
        /// <summary>
        /// Every non-label control added as a choice. Start disables them all once Prepare
        /// succeeds.
        /// </summary>
        readonly List<Control> choiceControls = new List<Control>();
        Label localPasswordLabel, recoveryCodeLabel, reportsCodeLabel;
        /// <summary>
        /// Stays null until Start runs, so the follow-up buttons are hidden until then.
        /// </summary>
        IAccountServicesFlow flow;
        /// <summary>
        /// Null until Prepare returns. UpdateChoices, SetBusy and the error path in Run all test it
        /// to know whether the choices are locked.
        /// </summary>
        AccountServicesPreparation preparation;
        /// <summary>
        /// Makes sure the emergency codes dialog appears at most once, even when several results
        /// carry codes.
        /// </summary>
        bool codesShown;
        readonly string currentRecoveryEmail;
        readonly bool needsLocalPassword;

        /// <summary>
        /// Raised on every SetBusy call, with true when a step starts and false when it ends.
        /// </summary>
        public event Action<bool> BusyChanged;
        public event Action<AccountServicesFinish> Finished;
        public bool IsBusy { get; private set; }

        public AccountServicesForm(AppServices s, Func<IAccountServicesFlow> flowFactory, AccountServicesDefaults defaults, Action<EmailServicesSetupDraft> ensureLocal, Func<string> freshLocalPassword)
        {
            // A null factory falls back to the shared account service.
            this.flowFactory = flowFactory ?? (() => s.CuentaCompartida);
            this.ensureLocal = ensureLocal;
            this.freshLocalPassword = freshLocalPassword;
            // With no defaults, every value below falls back to its own built-in default.
            defaults = defaults ?? new AccountServicesDefaults();
            Text = "Cuenta y servicios · ZenviRel"; Name = "ServiciosCuenta";
            BackColor = Color.White; Font = UiTheme.FuenteBase; ClientSize = new Size(640, 620);
            Controls.Add(page);

            Add(new Label { Text = defaults.Summary ?? "Una sola cuenta del dueño para recuperar el acceso, recibir informes y respaldar en la nube.", AutoSize = true, MaximumSize = new Size(560, 0), ForeColor = UiTheme.TextoSuave }, true);
            Heading("Servicios");
            // Added as choices, so Start locks them once Prepare has succeeded.
            Add(recovery, true); Add(reports, true);
            var reportRow = Row(cuts, daily, weekly, alerts);
            Add(reportRow, true);
            Add(Row(new Label { Text = "Hora de envío", AutoSize = true, Margin = new Padding(0, 6, 6, 0) }, hour), true);
            Add(cloud, true); Add(transfers, true);
            Heading("Cuenta del dueño");
            Field("Correo de la cuenta (también recibe los códigos y los informes)", email);
            Field("Contraseña de la cuenta en la nube", ownerPassword);
            Add(createAccount, true);
            Field("Nombre de esta sucursal", branch);
            Add(new Label { Text = "Esta computadora es…", AutoSize = true, Margin = new Padding(0, 6, 0, 2) }, true);
            purpose.Items.AddRange(new object[] { "La sucursal de esta base (elegir al vincular)", "Un negocio nuevo", "Una sucursal nueva de mi negocio", "Una sucursal existente (reemplaza su computadora)" });
            Add(purpose, true);
            // Not a choice: after a wrong password the right one is typed and Reintentar goes on.
            localPasswordLabel = Field("Tu contraseña local (para registrar el correo de recuperación)", localPassword, false);
            var actions = Row(activate);
            // In dialog mode the same button just closes, reporting Closed.
            skip = ensureLocal != null ? Action("Omitir y empezar", "OmitirServicios", UiTheme.TextoSuave) : Action("Cerrar", "CerrarServicios", UiTheme.TextoSuave);
            actions.Controls.Add(skip);
            // The action row, status, branch list and code fields are not choices, so they stay
            // usable after the choices lock.
            Add(actions, false);
            Add(status, false);
            Add(branches, false);
            Add(useBranch, false);
            recoveryCodeLabel = Field("Código de recuperación recibido por correo", recoveryCode, false);
            reportsCodeLabel = Field("Código de informes recibido por correo", reportsCode, false);
            // Confirm, retry and done are hidden here and shown by Show according to each result.
            Add(Row(confirm, retry, done), false);
            // Room below the last row, so scrolling reaches it when the rows below appear.
            Add(new Label { Height = 60, Width = 1 }, false);

            var choices = defaults.Choices;
            // With no saved choices, recovery and reports start checked only when an address for
            // them already exists.
            recovery.Checked = choices?.Recovery ?? !string.IsNullOrEmpty(defaults.CurrentRecoveryEmail);
            reports.Checked = choices?.Reports ?? !string.IsNullOrEmpty(defaults.CurrentReportEmail);
            // Without saved choices, cuts, daily and alerts start on and weekly starts off.
            cuts.Checked = choices?.Cuts ?? true; daily.Checked = choices?.Daily ?? true; weekly.Checked = choices?.Weekly ?? false; alerts.Checked = choices?.Alerts ?? true;
            hour.Value = choices?.Hour ?? 8;
            cloud.Checked = choices?.Cloud ?? defaults.CloudConfigured;
            transfers.Checked = choices?.Transfers ?? defaults.TransfersConfigured;
            // A bound e-mail wins over the suggested one.
            email.Text = defaults.BoundEmail ?? defaults.Email ?? "";
            // A database bound to an account keeps it: the owner only signs in again.
            email.ReadOnly = !string.IsNullOrEmpty(defaults.BoundEmail);
            branch.Text = defaults.Branch ?? "";
            // Maps the stored purpose onto the combo. "new-branch" gives index 2; null or an
            // unknown string gives IndexOf -1, which becomes index 0. Start uses the same array to
            // map back.
            purpose.SelectedIndex = Math.Max(0, Array.IndexOf(new[] { null, "new-business", "new-branch", "existing" }, defaults.BranchPurpose ?? choices?.BranchPurpose));
            currentRecoveryEmail = defaults.CurrentRecoveryEmail;
            needsLocalPassword = defaults.NeedsLocalPassword;
            // All follow-up controls start hidden; Show reveals them from the flow's results.
            foreach (var control in new Control[] { recoveryCode, recoveryCodeLabel, reportsCode, reportsCodeLabel, useBranch, confirm, retry, done }) control.Visible = false;

            reports.CheckedChanged += (_, _) => UpdateChoices(); cloud.CheckedChanged += (_, _) => UpdateChoices();
            // Transfers need the cloud account, so checking it checks cloud too. Unchecking
            // transfers leaves cloud as it is.
            transfers.CheckedChanged += (_, _) => { if (transfers.Checked) cloud.Checked = true; UpdateChoices(); };
            recovery.CheckedChanged += (_, _) => UpdateChoices(); email.TextChanged += (_, _) => UpdateChoices();
            // Run drops the click while another step is still running.
            activate.Click += async (_, _) => await Run(Start);
            skip.Click += (_, _) =>
            {
                if (IsBusy) return;
                try
                {
                    // Without ensureLocal, skipping only reports Closed and creates nothing.
                    if (ensureLocal == null) { Finished?.Invoke(AccountServicesFinish.Closed); return; }
                    // If ensureLocal throws, the message shows and Finished is not raised, so the
                    // wizard stays on this page.
                    ensureLocal(null);
                    Finished?.Invoke(AccountServicesFinish.Skipped);
                }
                catch (Exception ex) { Say(ex.Message, true); }
            };
            useBranch.Click += async (_, _) =>
            {
                var option = branches.SelectedItem as BranchOption;
                if (option == null) { Say("Elige una opción de la lista.", true); return; }
                // Each option carries a CloudBranch built by Show: an Id for an existing branch,
                // only a BusinessId to add a branch, or empty for a new business.
                await Run(async () => Show(await flow.Apply(preparation, LocalPassword(), option.Selection)));
            };
            // Both code boxes are sent as typed, including an empty box for a service that is not
            // pending.
            confirm.Click += async (_, _) => await Run(async () => Show(await flow.Confirm(preparation, recoveryCode.Text, reportsCode.Text)));
            // Reapplies the same preparation with no branch selection, after a failure or once a
            // code has arrived.
            retry.Click += async (_, _) => await Run(async () => Show(await flow.Apply(preparation, LocalPassword(), null)));
            // Reachable only after a complete result, since done is visible only then.
            done.Click += (_, _) => Finished?.Invoke(AccountServicesFinish.Completed);
            UpdateChoices();
        }

        void UpdateChoices()
        {
            // The report details only matter while reports is checked, and none can change once
            // preparation exists.
            foreach (var control in new Control[] { cuts, daily, weekly, alerts, hour }) control.Enabled = reports.Checked && preparation == null;
            ownerPassword.Enabled = createAccount.Enabled = purpose.Enabled = cloud.Checked && preparation == null;
            // Registering a new recovery address asks for the local password, as EmailRegistrationForm does.
            localPassword.Visible = localPasswordLabel.Visible = freshLocalPassword == null && (needsLocalPassword ||
                recovery.Checked && !string.Equals(email.Text.Trim(), currentRecoveryEmail, StringComparison.OrdinalIgnoreCase));
        }

        async Task Start()
        {
            // Each report kind is ANDed with the master reports box, so unchecking reports sends
            // all four as false. The purpose index maps back to null, "new-business", "new-branch"
            // or "existing".
            var choices = new EmailServicesSetupDraft(email.Text, branch.Text, recovery.Checked, cloud.Checked,
                reports.Checked && cuts.Checked, reports.Checked && daily.Checked, reports.Checked && weekly.Checked,
                reports.Checked && alerts.Checked, (int)hour.Value, transfers.Checked,
                new[] { null, "new-business", "new-branch", "existing" }[Math.Max(0, purpose.SelectedIndex)]);
            // Checked before ensureLocal and before anything goes online. Run shows the message
            // and nothing is created.
            if (cloud.Checked && string.IsNullOrEmpty(ownerPassword.Text)) throw new ArgumentException("Escribe la contraseña de la cuenta del dueño.");
            // In the wizard the local administrator is created here, before anything goes online.
            ensureLocal?.Invoke(choices);
            flow = flowFactory();
            // If Prepare throws, preparation stays null, the choices stay editable, and Run keeps
            // retry hidden.
            preparation = await flow.Prepare(choices, ownerPassword.Text, createAccount.Checked);
            // Cleared once Prepare has used it, so the owner password does not stay in the box.
            ownerPassword.Text = "";
            foreach (var control in choiceControls) control.Enabled = false;
            // Runs again because preparation is now set, which also disables the report details
            // and the cloud-only fields.
            UpdateChoices();
            // The first Apply goes without a branch selection; the flow may answer by asking for
            // one.
            Show(await flow.Apply(preparation, LocalPassword(), null));
        }

        /// <summary>
        /// The field is read only when no freshLocalPassword is given.
        /// </summary>
        string LocalPassword() => freshLocalPassword != null ? freshLocalPassword() : localPassword.Text;

        /// <summary>
        /// Each requested service gets a line: "✔" when complete, "✖" when its state is "error",
        /// otherwise "…". For example, a pending recovery with message "Revisa tu correo" gives "…
        /// Correo de recuperación: Revisa tu correo".
        /// </summary>
        void Show(AccountServicesResult result)
        {
            var lines = new List<string>();
            void Line(string name, AccountServiceResult service)
            {
                if (service == null || !service.Requested) return;
                lines.Add((service.Complete ? "✔ " : service.State == "error" ? "✖ " : "… ") + name + (service.Message != null ? ": " + service.Message : service.Complete ? ": activo" : ""));
            }
            Line("Respaldo en la nube", result.Cloud);
            Line("Traspasos", result.Transfers);
            Line("Correo de recuperación", result.Recovery);
            Line("Informes por correo", result.Reports);
            if (result.BranchName != null) lines.Add("Sucursal: " + result.BusinessName + " · " + result.BranchName);
            // Builds one option per existing branch, one per distinct business to add this branch
            // to it, and one for a new business. Two branches of one business give 2 + 1 + 1 = 4
            // options.
            if (result.NeedsBranchSelection)
            {
                lines.Add("Elige qué es esta computadora en tu cuenta:");
                branches.Items.Clear();
                foreach (var b in result.Branches)
                    branches.Items.Add(new BranchOption("Es la sucursal " + b.Business + " · " + b.Name, new CloudBranch { Id = b.Id }));
                foreach (var business in result.Branches.GroupBy(b => b.BusinessId))
                    branches.Items.Add(new BranchOption("Agregar la sucursal " + branch.Text.Trim() + " a " + business.First().Business, new CloudBranch { BusinessId = business.Key }));
                branches.Items.Add(new BranchOption("Crear un negocio nuevo con la sucursal " + branch.Text.Trim(), new CloudBranch()));
            }
            branches.Visible = useBranch.Visible = result.NeedsBranchSelection;
            // A code box appears only for a requested, incomplete service in state "pendiente"
            // that has a message.
            bool recoveryPending = result.Recovery?.Requested == true && !result.Recovery.Complete && result.Recovery.State == "pendiente" && result.Recovery.Message != null;
            bool reportsPending = result.Reports?.Requested == true && !result.Reports.Complete && result.Reports.State == "pendiente" && result.Reports.Message != null;
            recoveryCode.Visible = recoveryCodeLabel.Visible = recoveryPending;
            reportsCode.Visible = reportsCodeLabel.Visible = reportsPending;
            confirm.Visible = recoveryPending || reportsPending;
            // Retry also shows beside the code fields, so a pending service can be applied again
            // without confirming.
            retry.Visible = result.CanRetry || recoveryPending || reportsPending;
            done.Visible = result.Complete;
            if (result.Complete) lines.Add("Listo. Los servicios elegidos quedaron activos.");
            // The status is red only when the result is incomplete and can be retried.
            Say(string.Join(Environment.NewLine, lines), !result.Complete && result.CanRetry);
            if (result.EmergencyCodes.Length > 0 && !codesShown)
            {
                codesShown = true;
                using (var codes = new EmergencyCodesForm(result.EmergencyCodes)) codes.ShowDialog(this);
            }
        }

        /// <summary>
        /// The single entry point for async steps, so only one flow call runs at a time.
        /// </summary>
        async Task Run(Func<Task> work)
        {
            if (IsBusy) return;
            SetBusy(true);
            // A failure shows in red, and retry appears only if Prepare has already succeeded.
            try { await work(); }
            catch (Exception ex) { Say(ex.Message, true); retry.Visible = preparation != null; }
            finally { SetBusy(false); }
        }

        void SetBusy(bool busy)
        {
            IsBusy = busy;
            UseWaitCursor = busy;
            // Every action is disabled while busy. Activate then stays disabled for good once
            // preparation exists, so Start runs only once.
            foreach (var button in new[] { activate, skip, useBranch, confirm, retry, done }) button.Enabled = !busy;
            activate.Enabled = !busy && preparation == null;
            if (busy) Say("Un momento…", false);
            // The host uses this to refresh its summary and to block closing while a step runs.
            BusyChanged?.Invoke(busy);
        }

        void Say(string text, bool error)
        {
            status.ForeColor = error ? UiTheme.Peligro : UiTheme.Texto;
            status.Text = text;
        }

        void Heading(string text) => Add(new Label { Text = text, AutoSize = true, Font = UiTheme.FuenteGrande, ForeColor = UiTheme.PrimarioOscuro, Margin = new Padding(0, 14, 0, 6) }, false);

        Label Field(string label, TextBox input, bool choice = true)
        {
            var caption = new Label { Text = label, AutoSize = true, Margin = new Padding(0, 6, 0, 2) };
            Add(caption, choice); Add(input, choice);
            return caption;
        }

        /// <summary>
        /// Every control goes into the scrolling page. A non-label control added as a choice is
        /// also recorded for locking.
        /// </summary>
        void Add(Control control, bool choice)
        {
            page.Controls.Add(control);
            if (choice && !(control is Label)) choiceControls.Add(control);
        }

        static FlowLayoutPanel Row(params Control[] controls)
        {
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 2) };
            row.Controls.AddRange(controls);
            return row;
        }

        static CheckBox Check(string text, string name) => new CheckBox { Text = text, Name = name, AutoSize = true, Margin = new Padding(0, 3, 12, 3) };

        static TextBox Input(string name, bool password = false) => new TextBox { Name = name, Width = 460, UseSystemPasswordChar = password, MaxLength = 254 };

        static Button Action(string text, string name, Color color)
        {
            var button = new Button { Text = text, Name = name, AutoSize = true, Height = 36, Margin = new Padding(0, 8, 10, 4), Padding = new Padding(10, 0, 10, 0) };
            UiTheme.EstiloBoton(button, color);
            return button;
        }

        /// <summary>
        /// Pairs the text shown in the list, through ToString, with the CloudBranch passed to
        /// Apply.
        /// </summary>
        sealed class BranchOption
        {
            public readonly string Text; public readonly CloudBranch Selection;
            public BranchOption(string text, CloudBranch selection) { Text = text; Selection = selection; }
            public override string ToString() => Text;
        }
    }
}
