/*
 * Runs a three-step first-run wizard: step 0 collects the administrator, step 1 the business data
 * and PIN, and step 2 hosts an embedded AccountServicesForm. Mostrar rebuilds the body for the
 * current paso, and Continue validates before advancing. The embedded form calls back into
 * EnsureLocal, which saves the local setup through FirstRunService and logs in, and into
 * FreshLocalPassword, which hands over the saved password. Finish and GuardClosing turn the
 * created flag into the dialog result, and closing is refused while the embedded form is busy.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ZenviRel.Core.Models;
using ZenviRel.Services;
using ZenviRel.UI.Controls;

namespace ZenviRel.UI.Forms;

public sealed class AsistenteInicialForm : Form
{
    private readonly AppServices _s;
    /// <summary>
    /// Handed to AccountServicesForm. When no factory is supplied it falls back to the shared
    /// account flow on the services object.
    /// </summary>
    private readonly Func<IAccountServicesFlow> flowFactory;
    private AccountServicesForm? account;
    /// <summary>
    /// paso indexes the three-entry step and title arrays in Mostrar, so it must stay between 0 and
    /// 2. createdUserId stays 0 until EnsureLocal logs the new administrator in.
    /// </summary>
    private int paso, createdUserId;
    /// <summary>
    /// Becomes true only after FirstRunService.Completar returns. From then on Back is refused and
    /// the dialog result is OK.
    /// </summary>
    private bool created;
    private readonly TextBox nombre = Input(120), usuario = Input(80), clave = Input(128), confirmar = Input(128),
        negocio = Input(150), direccion = Input(250), telefono = Input(30);
    private readonly Panel body = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White };
    private readonly Panel footer = new() { Dock = DockStyle.Bottom, Height = 72, BackColor = AccessStyle.Soft };
    private readonly Label step = new() { Dock = DockStyle.Top, Height = 25, ForeColor = AccessStyle.Accent, Font = AccessStyle.Font(10, FontStyle.Bold) };
    private readonly Label title = new() { Dock = DockStyle.Top, Height = 43, ForeColor = AccessStyle.Ink, Font = AccessStyle.Font(22, FontStyle.Bold) };
    private readonly Label error = new() { Dock = DockStyle.Bottom, AutoSize = true, ForeColor = Color.FromArgb(170, 34, 34), Padding = new Padding(24, 6, 24, 6) };
    private readonly Button next = AccessStyle.Action("Continuar"), back = AccessStyle.Action("Volver"), exit = AccessStyle.Action("Salir");
    private readonly LinkLabel backToBusiness = new()
    {
        Name = "VolverInicial",
        Text = "Volver al negocio",
        AutoSize = true,
        Anchor = AnchorStyles.Top | AnchorStyles.Right
    };
    /// <summary>
    /// The 8-character cap matches the upper end of the PIN label. Any other PIN rules come from
    /// AuthService.ValidarPinNuevo.
    /// </summary>
    private readonly TextBox pin = new() { Name = "PinAdministradorInicial", UseSystemPasswordChar = true, MaxLength = 8 };
    private readonly TextBox confirmPin = new() { Name = "ConfirmarPinAdministradorInicial", UseSystemPasswordChar = true, MaxLength = 8 };

    public bool ConfigurarServiciosAlEntrar => false;
    public bool ConfigurarInformesAlEntrar => false;
    public bool ConfigurarNubeAlEntrar => false;
    /// <summary>
    /// True only when this wizard saved an account, logged it in, and the session's current user
    /// has that id. Before the first login createdUserId is 0, so this is false.
    /// </summary>
    public bool AutenticadoEnEstaInstalacion => created && createdUserId > 0
        && (_s.Session?.Autenticado ?? false)
        && _s.Session.UsuarioActual.Id == createdUserId;

    private readonly bool addBranch;
    /// <summary>
    /// These are captured when the account is saved. Re-login in EnsureLocal then uses the stored
    /// credentials rather than whatever the text boxes hold later.
    /// </summary>
    private string? committedUser;
    private string? committedPassword;

    public AsistenteInicialForm(AppServices services, Func<IAccountServicesFlow>? flowFactory = null,
        bool addBranch = false)
    {
        this.addBranch = addBranch;
        _s = services ?? throw new ArgumentNullException(nameof(services));
        this.flowFactory = flowFactory ?? (() => _s.CuentaCompartida);
        Text = "ZenviRel · Configuración inicial"; Name = "AsistenteInicial"; Icon = UiTheme.AppIcon;
        Font = AccessStyle.Font(10); AutoScaleMode = AutoScaleMode.Dpi; ClientSize = new Size(850, 650); MinimumSize = new Size(700, 540);
        StartPosition = FormStartPosition.CenterScreen; BackColor = Color.White;
        clave.UseSystemPasswordChar = confirmar.UseSystemPasswordChar = true;
        nombre.Name = "NombreAdministradorInicial"; usuario.Name = "UsuarioAdministradorInicial";
        clave.Name = "PasswordAdministradorInicial"; confirmar.Name = "ConfirmarPasswordAdministradorInicial";
        negocio.Name = "NombreNegocioInicial"; direccion.Name = "DireccionNegocioInicial"; telefono.Name = "TelefonoNegocioInicial";
        var header = new Panel { Dock = DockStyle.Top, Height = 100, Padding = new Padding(24, 17, 24, 8), BackColor = AccessStyle.Soft };
        var logo = IntegratedLogo.Create(155, 58); logo.Dock = DockStyle.Right;
        var textArea = new Panel { Dock = DockStyle.Fill };
        // Docked controls added later claim their edge first. So step sits above title, and the
        // logo takes the right edge before textArea fills the rest.
        textArea.Controls.Add(title); textArea.Controls.Add(step); header.Controls.Add(textArea); header.Controls.Add(logo);
        // In front of the logo, whose docked area reaches below the link's row.
        header.Controls.Add(backToBusiness); backToBusiness.BringToFront();
        // This is only a first guess before the header has its final width. The Resize handler
        // keeps the link at least 24 px from the left edge.
        backToBusiness.Location = new Point(Width - 180, 76);
        header.Resize += (_, _) => backToBusiness.Location = new Point(
            Math.Max(24, header.Width - backToBusiness.Width - 26), 76);
        backToBusiness.LinkClicked += (_, _) => Back();
        next.Name = "ContinuarInicial"; back.Name = "VolverPasoInicial"; exit.Name = "SalirAsistenteInicial";
        next.Anchor = AnchorStyles.Top | AnchorStyles.Right; next.Width = 200; back.Width = 100; exit.Width = 100;
        back.BackColor = exit.BackColor = Color.White; back.ForeColor = exit.ForeColor = AccessStyle.Ink;
        footer.Controls.Add(next); footer.Controls.Add(back); footer.Controls.Add(exit);
        footer.Resize += (_, _) => { next.Location = new Point(footer.Width - next.Width - 24, 13); back.Location = new Point(24, 13); exit.Location = new Point(134, 13); };
        next.Click += (_, _) => Continue(); back.Click += (_, _) => Back(); exit.Click += (_, _) => Close();
        // body is added first so that its Fill docking takes whatever space header, footer and
        // error leave.
        Controls.Add(body); Controls.Add(error); Controls.Add(footer); Controls.Add(header);
        FormClosing += GuardClosing;
        // Assigning an empty string to error hides the label, and any message shows it.
        error.Visible = false; error.TextChanged += (_, _) => error.Visible = !string.IsNullOrEmpty(error.Text);
        // A zero height with the form's width lets the auto-sized error label wrap long messages.
        Resize += (_, _) => error.MaximumSize = new Size(ClientSize.Width, 0);
        Mostrar(); UiTheme.AjustarAlMonitor(this);
    }
    private void Mostrar()
    {
        error.Text = "";
        // The reused text boxes are detached before the body's children are disposed. This way
        // only the page panels die and typed values survive going back and forth.
        foreach (Control control in new Control[] { nombre, usuario, clave, confirmar,
            negocio, direccion, telefono, pin, confirmPin })
            control.Parent?.Controls.Remove(control);
        // The embedded form is detached too, so its state survives leaving step 2.
        if (account is not null) body.Controls.Remove(account);
        while (body.Controls.Count > 0) body.Controls[0].Dispose();
        step.Text = new[] { "1 de 3 · Administrador", "2 de 3 · Negocio", "3 de 3 · Servicios opcionales" }[paso];
        title.Text = new[] { "Tu acceso a esta computadora", "Los datos de tu negocio", "Todo en una sola cuenta" }[paso];
        // On step 2 the footer and the Enter/Escape bindings are dropped. Navigation there goes
        // through the embedded form and the backToBusiness link.
        footer.Visible = paso < 2; back.Visible = paso > 0; AcceptButton = paso < 2 ? next : null; CancelButton = paso < 2 ? exit : null;
        backToBusiness.Visible = paso == 2 && !created;
        if (paso == 2)
        {
            // The embedded form is built once and reused on later visits to step 2.
            if (account == null)
            {
                // Adding a branch starts with an empty branch name and a new-branch purpose, while
                // a first install defaults to "Principal". EnsureLocal and FreshLocalPassword are
                // passed in as callbacks.
                account = new AccountServicesForm(_s, flowFactory, new AccountServicesDefaults
                {
                    Branch = addBranch ? "" : "Principal",
                    BranchPurpose = addBranch ? "new-branch" : null,
                    NeedsLocalPassword = true,
                    Summary = "Elige los servicios que quieres activar. El respaldo local automático queda disponible aunque los omitas."
                }, EnsureLocal, FreshLocalPassword);
                account.TopLevel = false; account.FormBorderStyle = FormBorderStyle.None; account.Dock = DockStyle.Fill;
                // While an operation runs, the link back is disabled. When it ends, any stale
                // error is cleared.
                account.BusyChanged += busy => {
                    backToBusiness.Enabled = !busy && !created;
                    if (!busy) error.Text = "";
                };
                account.Finished += Finish;
            }
            // Returning here skips the field layout used by steps 0 and 1.
            body.Controls.Add(account); account.Show(); return;
        }
        var page = AccessStyle.Stack(); page.Padding = new Padding(30, 24, 30, 12); body.Controls.Add(page);
        AccessStyle.Add(page, AccessStyle.Copy(paso == 0
            ? "Este usuario y contraseña permiten trabajar sin internet. Guarda tus datos para volver a entrar."
            : "Escríbelos una sola vez. Podrás modificarlos desde Ajustes."));
        if (paso == 0)
        {
            Pair(page, "Tu nombre", nombre, "Usuario para entrar", usuario);
            Pair(page, "Contraseña local", clave, "Confirmar contraseña local", confirmar);
            AccessStyle.Add(page, AccessStyle.Copy("Mínimo 8 caracteres. Elige una contraseña que puedas guardar de forma segura."));
        }
        else
        {
            Field(page, "Nombre del negocio", negocio);
            Field(page, "Dirección (opcional)", direccion);
            Field(page, "Teléfono (opcional)", telefono);
            Field(page, "PIN de autorización (4 a 8 dígitos)", pin);
            Field(page, "Confirma el PIN", confirmPin);
            AccessStyle.Add(page, AccessStyle.Copy("En el siguiente paso podrás elegir informes, recuperación de acceso y respaldo en la nube, o empezar con el respaldo local."));
        }
    }
    private void Continue()
    {
        try
        {
            // paso is assigned only after validation passes. A thrown exception therefore leaves
            // the step unchanged and shows its message.
            if (paso == 0) { ValidateAdministrator(); paso = 1; }
            else { ValidateLocalData(); paso = 2; }
            Mostrar();
        }
        catch (Exception ex) { error.Text = ex.Message; }
    }
    private void Back()
    {
        // Going back is refused after the account is saved, while the embedded form is busy, or on
        // the first step.
        if (created || account?.IsBusy == true || paso == 0) return;
        paso--; Mostrar();
    }
    private void ValidateAdministrator()
    {
        if (string.IsNullOrWhiteSpace(nombre.Text) || string.IsNullOrWhiteSpace(usuario.Text)) throw new ArgumentException("Completa tu nombre y usuario.");
        AuthService.ValidarPasswordNueva(clave.Text);
        if (clave.Text != confirmar.Text) throw new ArgumentException("Las contraseñas no coinciden.");
    }
    private void ValidateLocalData()
    {
        // The administrator fields are checked again because EnsureLocal calls this method
        // directly at save time.
        ValidateAdministrator();
        AuthService.ValidarPinNuevo(pin.Text, obligatorio: true);
        if (pin.Text != confirmPin.Text) throw new ArgumentException("Los PIN no coinciden.");
        if (string.IsNullOrWhiteSpace(negocio.Text)) throw new ArgumentException("Escribe el nombre del negocio.");
    }
    /// <summary>
    /// May run more than once. Only the first successful call saves the data, and later calls just
    /// reload configuration and log in again if the session no longer matches.
    /// </summary>
    private void EnsureLocal(EmailServicesSetupDraft choices)
    {
        if (!created)
        {
            ValidateLocalData();
            new FirstRunService(_s.Factory).Completar(nombre.Text, usuario.Text, clave.Text, negocio.Text,
                direccion.Text, telefono.Text, choices, pin.Text);
            // If Completar throws, created stays false and a later call retries the whole save.
            created = true;
            committedUser = usuario.Text.Trim();
            committedPassword = clave.Text;
            backToBusiness.Visible = false;
        }
        _s.Config.Recargar();
        // Nothing more to do when the session already belongs to the saved administrator.
        if (AutenticadoEnEstaInstalacion) return;
        var user = _s.Auth.Login(committedUser!, committedPassword!);
        // Fails when login returns null, or when it returns a different user than an earlier login
        // did.
        if (user == null || createdUserId > 0 && createdUserId != user.Id)
            throw new InvalidOperationException("La cuenta local ya se guardó. Revisa tu acceso para continuar.");
        createdUserId = user.Id;
        // The session also receives the user's permissions and any cash register the user has
        // open.
        _s.Session.Iniciar(user, _s.Auth.ObtenerPermisos(user.Id));
        _s.Session.CajaActual = _s.Caja.ObtenerAbiertaDeUsuario(user.Id);
        _s.Auditoria.Registrar(user.Id, "login",
            detalle: $"Inició sesión tras configurar su cuenta local {user.NombreUsuario}");
    }
    /// <summary>
    /// Supplies the saved password to the embedded form, but only once the new administrator is the
    /// logged-in user.
    /// </summary>
    private string FreshLocalPassword()
    {
        if (!AutenticadoEnEstaInstalacion || string.IsNullOrEmpty(committedPassword))
            throw new InvalidOperationException("Inicia sesión con el administrador recién creado para continuar.");
        return committedPassword;
    }
    /// <summary>
    /// Set by Finish so that GuardClosing does not assign DialogResult a second time.
    /// </summary>
    bool finishing;
    private void Finish(AccountServicesFinish result)
    {
        if (account?.IsBusy == true) return;
        // Closing the services step before anything was saved just closes. GuardClosing then sets
        // Cancel.
        if (result == AccountServicesFinish.Closed && !created)
        {
            Close();
            return;
        }
        finishing = true;
        DialogResult = created ? DialogResult.OK : DialogResult.Cancel;
        Close();
    }
    private void GuardClosing(object? sender, FormClosingEventArgs args)
    {
        if (account?.IsBusy == true)
        {
            args.Cancel = true;
            error.Text = "Estamos terminando la operación. Espera unos segundos antes de cerrar.";
            return;
        }
        // Covers closes not started by Finish, such as the Salir button or the window's close box.
        if (!finishing) DialogResult = created ? DialogResult.OK : DialogResult.Cancel;
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Drops the in-memory password copies when the form is disposed.
            committedPassword = null;
            if (!clave.IsDisposed) clave.Text = "";
            if (!confirmar.IsDisposed) confirmar.Text = "";
            // account is not always a child of body, because Mostrar detaches it, so it is
            // disposed here explicitly.
            account?.Dispose(); account = null;
        }
        base.Dispose(disposing);
    }
    private static TextBox Input(int max) => new() { MaxLength = max, Dock = DockStyle.Top, Font = AccessStyle.Font(12), Margin = new Padding(0, 0, 0, 18) };
    /// <summary>
    /// The label text doubles as the input's accessible name.
    /// </summary>
    private static void Field(TableLayoutPanel page, string label, TextBox input)
    { AccessStyle.Add(page, AccessStyle.Copy(label, 10, true)); input.AccessibleName = label; AccessStyle.Add(page, input); }
    private static void Pair(TableLayoutPanel page, string firstLabel, TextBox first, string secondLabel, TextBox second)
    {
        // Two equal columns separated by a fixed 20 px gap.
        var row = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3, Margin = Padding.Empty };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 20)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        var a = AccessStyle.Stack(); a.Padding = Padding.Empty; var b = AccessStyle.Stack(); b.Padding = Padding.Empty;
        Field(a, firstLabel, first); Field(b, secondLabel, second);
        row.Controls.Add(a, 0, 0); row.Controls.Add(b, 2, 0); AccessStyle.Add(page, row);
    }
}
