/*
 * Lets the owner sign in to the cloud account and then either stop there, proving ownership, or go
 * on to choose a branch and one of its cloud backups and restore it into a data folder. In
 * verify-only mode it uses the cloud service already held by the passed services. For recovery it
 * builds its own CloudBackupService over zenvirel.db in the given folder. Every button and list
 * event goes through Run, which lets one operation proceed at a time, shows failures in the status
 * label and, through busy, holds off closing. SignIn leads into ListBackups, whose selection feeds
 * Restore, and both success paths close the form by setting DialogResult to OK.
 */
using Dalrarel.Access.Backups;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZenviRel.Data.Database;
using ZenviRel.Services;

namespace ZenviRel.UI.Forms
{
    /// <summary>
    /// The owner signs in to the cloud account, either to recover a branch's cloud backup into a
    /// data folder that has no database yet, or (verifyOnly) just to prove it is the owner.
    /// </summary>
    public class CloudBackupForm : Form
    {
        readonly AppServices services;
        readonly bool verifyOnly, requireOwner;
        readonly Action<CloudReply> verified;
        readonly CloudBackupService nube;
        readonly TextBox email = new TextBox { Name = "CorreoDueno", Width = 440 };
        readonly TextBox password = new TextBox { Name = "PasswordDueno", Width = 440, UseSystemPasswordChar = true };
        readonly ComboBox branches = new ComboBox { Name = "SucursalRecuperar", Width = 440, DropDownStyle = ComboBoxStyle.DropDownList, Visible = false };
        readonly ListBox backups = new ListBox { Name = "CopiasNube", Width = 440, Height = 140, Visible = false };
        readonly Button signIn = new Button { Name = "VerificarDueno", AutoSize = true, Height = 36 };
        readonly Button restore = new Button { Name = "RecuperarCopia", Text = "Recuperar esta copia", AutoSize = true, Height = 36, Visible = false };
        readonly Label status = new Label { Name = "EstadoRecuperacion", AutoSize = true, MaximumSize = new Size(460, 0), Margin = new Padding(0, 10, 0, 0) };
        /// <summary>
        /// This is the account reply kept from a recovery sign-in, which ListBackups and Restore
        /// need. It stays null in verify-only mode.
        /// </summary>
        CloudReply owner;
        /// <summary>
        /// busy is true while Run awaits an operation. Repeat clicks are dropped and closing is
        /// refused during that time.
        /// </summary>
        bool busy;

        /// <summary>
        /// Set only by a verify-only sign-in that passed the owner check.
        /// </summary>
        public CloudReply VerifiedAccount { get; private set; }

        /// <param name="services">Null before a database exists (recovery at installation).</param>
        /// <param name="dataDirectory">Folder to recover into; only without verifyOnly.</param>
        /// <param name="emailHint">Account e-mail to fill in; else the one this branch is bound to.</param>
        /// <param name="verifyOnly">Only verify the owner; VerifiedAccount holds the reply.</param>
        /// <param name="requireOwner">The account must be the one this database is bound to.</param>
        /// <param name="verified">Called with the verified owner.</param>
        public CloudBackupForm(AppServices services, string dataDirectory, string emailHint, bool verifyOnly, bool requireOwner, Action<CloudReply> verified)
        {
            this.services = services;
            this.verifyOnly = verifyOnly;
            this.requireOwner = requireOwner;
            this.verified = verified;
            // In verify-only mode, services must be non-null because its Nube is taken. For
            // recovery, services may be null, and a new service targets zenvirel.db inside
            // dataDirectory, tagged with this assembly's three-part version.
            nube = verifyOnly
                ? services.Nube
                : new CloudBackupService(new SqliteConnectionFactory(Path.Combine(dataDirectory, "zenvirel.db")), dataDirectory,
                    typeof(CloudBackupForm).Assembly.GetName().Version.ToString(3), true, AppServices.NubeUrl("farmacia-local-respaldos/api/v1/"));
            Text = (verifyOnly ? "Verificar la cuenta del dueño" : "Recuperar información") + " · ZenviRel";
            Name = "RespaldoNube"; Icon = UiTheme.AppIcon; StartPosition = FormStartPosition.CenterScreen;
            Font = UiTheme.FuenteBase; BackColor = Color.White; AutoScaleMode = AutoScaleMode.Dpi;
            // The recovery layout is taller to make room for the branch list, the backup list and
            // the restore button that appear after sign-in.
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; ClientSize = new Size(510, verifyOnly ? 340 : 560);
            var page = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(24, 16, 24, 12), AutoScroll = true };
            Controls.Add(page);
            page.Controls.Add(new Label { Text = verifyOnly ? "Cuenta del dueño" : "Recuperar una sucursal desde la nube", AutoSize = true, Font = UiTheme.FuenteGrande, ForeColor = UiTheme.PrimarioOscuro });
            page.Controls.Add(new Label
            {
                AutoSize = true, MaximumSize = new Size(460, 0), ForeColor = UiTheme.TextoSuave, Margin = new Padding(0, 6, 0, 8),
                Text = verifyOnly ? "Inicia sesión con la cuenta del dueño de esta sucursal para autorizar la operación."
                    : "Inicia sesión con la cuenta del dueño, elige la sucursal y la copia. La información se instala en esta computadora, que queda como la principal de esa sucursal."
            });
            page.Controls.Add(new Label { Text = "Correo de la cuenta", AutoSize = true }); page.Controls.Add(email);
            page.Controls.Add(new Label { Text = "Contraseña", AutoSize = true, Margin = new Padding(0, 6, 0, 0) }); page.Controls.Add(password);
            signIn.Text = verifyOnly ? "Verificar" : "Iniciar sesión";
            UiTheme.EstiloBoton(signIn, UiTheme.Primario); UiTheme.EstiloBoton(restore, UiTheme.Exito);
            var cancel = new Button { Name = "CancelarRespaldoNube", Text = "Cancelar", AutoSize = true, Height = 36, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(cancel, UiTheme.TextoSuave);
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 10, 0, 0) };
            row.Controls.Add(signIn); row.Controls.Add(cancel);
            page.Controls.Add(row);
            page.Controls.Add(branches); page.Controls.Add(backups); page.Controls.Add(restore); page.Controls.Add(status);
            AcceptButton = signIn; CancelButton = cancel;
            // The e-mail hint comes first. In verify-only mode, the e-mail in the cloud service
            // state is the fallback. Otherwise the box starts empty.
            email.Text = emailHint ?? (verifyOnly ? nube.State().Email : null) ?? "";
            // Each handler awaits Run, so exceptions thrown by the work are caught there and shown
            // in the status label instead of escaping the async event handler.
            signIn.Click += async (_, _) => await Run(SignIn);
            // Setting DataSource in SignIn raises this event while busy is still true, so Run
            // drops it. That is why SignIn calls ListBackups itself for the first branch.
            branches.SelectedIndexChanged += async (_, _) => await Run(ListBackups);
            restore.Click += async (_, _) => await Run(Restore);
            // Closing is refused while an operation runs. The exception is when that operation has
            // already set DialogResult to OK to close the form on success.
            FormClosing += (_, e) => { if (busy && DialogResult != DialogResult.OK) e.Cancel = true; };
        }

        async Task SignIn()
        {
            // The password box is cleared once the sign-in call returns, whether or not the
            // account then passes the checks below.
            var reply = await nube.SignIn(email.Text, password.Text, false);
            password.Text = "";
            if (verifyOnly)
            {
                // With requireOwner, the signed-in account must equal the one this database is
                // bound to. An unbound database (BoundAccount null) also fails, with a message
                // pointing to where to bind it. The exception ends up as the status text through
                // Run.
                if (requireOwner && nube.BoundAccount != reply.AccountId)
                    throw new InvalidOperationException(nube.BoundAccount == null
                        ? "Esta sucursal aún no está vinculada a una cuenta. Vincúlala desde Configuración → Cuenta y nube."
                        : "Esa cuenta no es la del dueño de esta sucursal.");
                // The verified reply is remembered by the account service, exposed through
                // VerifiedAccount and passed to the callback, and only then does the dialog close
                // with OK.
                services.CuentaNube.Remember(reply, 1);
                VerifiedAccount = reply;
                verified?.Invoke(reply);
                DialogResult = DialogResult.OK;
                return;
            }
            owner = reply;
            var list = await nube.Branches(owner);
            // An account without branches stops here with a message, and the lists stay hidden.
            if (list.Count == 0) throw new InvalidOperationException("Esta cuenta no tiene sucursales con respaldo.");
            // Each branch is paired with "business · name" display text. DisplayMember "Value"
            // shows that text, while SelectedItem still yields the pair whose Key is the branch.
            branches.DataSource = list.Select(b => new KeyValuePair<CloudBranch, string>(b, b.Business + " · " + b.Name)).ToList();
            branches.DisplayMember = "Value";
            branches.Visible = backups.Visible = restore.Visible = true;
            // After a recovery sign-in, the e-mail is locked and sign-in is disabled, so the owner
            // cannot change mid-flow. Enter now triggers restore.
            email.ReadOnly = true; signIn.Enabled = false; AcceptButton = restore;
            await ListBackups();
        }

        async Task ListBackups()
        {
            // Returns quietly before sign-in or when nothing is selected, which also covers events
            // raised while the list is being filled.
            if (owner == null || !(branches.SelectedItem is KeyValuePair<CloudBranch, string> selected)) return;
            var list = await nube.Backups(owner, selected.Key);
            backups.DataSource = list.Select(b => new KeyValuePair<CloudBackupEntry, string>(b, Describe(b))).ToList();
            backups.DisplayMember = "Value";
            // An empty list is reported in the error colour, and the restore step then has no
            // backup to pick.
            Say(list.Count == 0 ? "Esta sucursal todavía no tiene copias en la nube." : "Elige la copia a recuperar; la primera es la más reciente.", list.Count == 0);
        }

        async Task Restore()
        {
            // Both lists must have a selection. Otherwise the thrown message reaches the status
            // label through Run.
            if (!(branches.SelectedItem is KeyValuePair<CloudBranch, string> branch) || !(backups.SelectedItem is KeyValuePair<CloudBackupEntry, string> backup))
                throw new InvalidOperationException("Elige la sucursal y la copia.");
            // Any answer but Yes backs out before anything is downloaded or written.
            if (MessageBox.Show(this, "Se instalará la información de " + branch.Value + " (" + backup.Value + ") en esta computadora, que quedará como la principal de esa sucursal. ¿Continuar?",
                "Recuperar información", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Say("Descargando y verificando la copia…", false);
            var manifest = await nube.Restore(owner, branch.Key, backup.Key);
            // The success message appends any LastError the service left. It also lists the
            // settings the manifest says must be set up again on this computer. A null or empty
            // Reconfigure list adds nothing.
            string text = "La información se recuperó." + (nube.LastError != null ? "\n\n" + nube.LastError : "")
                + (manifest.Reconfigure?.Count > 0 ? "\n\nConfigura de nuevo en esta computadora:\n· " + string.Join("\n· ", manifest.Reconfigure) : "");
            MessageBox.Show(this, text, "Recuperar información", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
        }

        static string Describe(CloudBackupEntry backup)
        {
            DateTimeOffset created;
            // CreatedUtc is parsed with invariant culture and shown in local time. If it does not
            // parse, the backup Id is shown in its place.
            string when = DateTimeOffset.TryParse(backup.CreatedUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out created)
                ? created.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : backup.Id;
            // Sizes from 1,048,576 bytes up show one decimal in MB, so 1,572,864 bytes gives "1.5
            // MB" with the current culture's decimal mark. Smaller sizes show whole KB with a
            // floor of 1, so 300 bytes gives "1 KB" and 524,288 bytes gives "512 KB".
            return when + " · " + (backup.Bytes >= 1048576 ? (backup.Bytes / 1048576.0).ToString("0.0") + " MB" : Math.Max(1, backup.Bytes / 1024) + " KB");
        }

        async Task Run(Func<Task> work)
        {
            // A call made while another operation runs returns at once and does nothing.
            if (busy) return;
            busy = true; UseWaitCursor = true;
            // Any exception, including the ones the work throws on purpose, becomes red status
            // text. The finally block releases busy and the wait cursor either way.
            try { await work(); }
            catch (Exception ex) { Say(ex.Message, true); }
            finally { busy = false; UseWaitCursor = false; }
        }

        void Say(string text, bool error)
        {
            // The error flag picks the danger colour; otherwise the normal text colour is used.
            status.ForeColor = error ? UiTheme.Peligro : UiTheme.Texto;
            status.Text = text;
        }
    }
}
