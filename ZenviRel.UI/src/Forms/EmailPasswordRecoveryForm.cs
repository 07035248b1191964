/*
 * Runs password recovery through a registered email, with an offline path that uses a saved
 * emergency code. Send looks up the accounts tied to the email, asks the user to pick one when
 * there are several, and starts a reset request whose id is kept in requestId. Save then submits
 * either the typed code or a code taken from an incoming link, together with the new password. A
 * 300 ms timer drives the resend countdown on the send button and polls TakeLink, which fills the
 * form from a pending reset link; the busy flag blocks linking, closing and both buttons while a
 * request runs.
 */
using System;
using System.Threading.Tasks;
using Dalrarel.Access;
using ZenviRel.Services;
using System.Windows.Forms;

namespace ZenviRel.UI.Forms;

public sealed class EmailPasswordRecoveryForm : Form
{
    private readonly AppServices s;
    private readonly TextBox email, code, password, confirm;
    private readonly ComboBox accounts;
    private readonly Button send, save;
    private readonly Label status;
    private readonly CheckBox emergency;
    private readonly Timer timer = new() { Interval = 300 };
    /// <summary>
    /// requestId comes from Send or a link and enables saving outside emergency mode; autoCode is a
    /// link code used instead of the code box while that box is read-only.
    /// </summary>
    private string requestId, autoCode;
    private DateTime resendAfter;
    private bool busy;

    public string RecoveredUsername { get; private set; }

    public EmailPasswordRecoveryForm(AppServices services)
    {
        s = services;
        var layout = AccessFormLayout.Start(this, "Recupera tu acceso", "Escribe tu correo registrado. Te enviaremos tu usuario y una autorización para elegir una contraseña nueva.");
        ClientSize = new(520, 690);
        email = AccessFormLayout.Field(layout, "Correo registrado", "CorreoRecuperacion");
        accounts = new() { Name = "UsuarioRecuperacion", AccessibleName = "Usuario que deseas recuperar", DropDownStyle = ComboBoxStyle.DropDownList, Visible = false, Margin = new(0, 5, 0, 6) };
        AccessFormLayout.Add(layout, accounts);
        send = AccessFormLayout.Button(layout, "Enviar correo", "EnviarRecuperacion");
        send.Click += async (_, _) => await Send();
        code = AccessFormLayout.Field(layout, "Código de autorización", "CodigoAutorizacion");
        code.Enabled = false; code.MaxLength = 128;
        password = AccessFormLayout.Field(layout, "Contraseña nueva (mínimo 8 caracteres)", "NuevaPassword", true);
        password.Enabled = false;
        confirm = AccessFormLayout.Field(layout, "Confirmar contraseña nueva", "ConfirmarPassword", true);
        confirm.Enabled = false;
        AccessFormLayout.ShowPassword(layout, password, confirm);
        save = AccessFormLayout.Button(layout, "Guardar contraseña", "GuardarPassword");
        save.Enabled = false;
        save.Click += async (_, _) => await Save();
        status = AccessFormLayout.Status(layout);
        emergency = new() { Name = "UsarEmergencia", Text = "Usar un código de emergencia sin internet", AutoSize = true, Margin = new(0, 16, 0, 4) };
        AccessFormLayout.Add(layout, emergency);
        emergency.CheckedChanged += (_, _) =>
        {
            autoCode = null;
            code.ReadOnly = false;
            code.Clear();
            email.Enabled = send.Visible = !emergency.Checked;
            // Leaving emergency mode keeps the code and password fields open only if a reset
            // request already exists.
            code.Enabled = password.Enabled = confirm.Enabled = save.Enabled = emergency.Checked || requestId is not null;
            status.Text = emergency.Checked ? "Escribe uno de los códigos que guardaste al verificar tu correo." : "";
        };
        code.TextChanged += (_, _) =>
        {
            // Typing into the code box discards a link code; TakeLink sets ReadOnly before writing
            // its placeholder text, so its own change keeps the code.
            if (!code.ReadOnly) autoCode = null;
        };
        email.TextChanged += (_, _) =>
        {
            // A different email invalidates the request and the account choice, so the next Send
            // looks the accounts up again.
            requestId = autoCode = null;
            accounts.Items.Clear();
            accounts.Visible = false;
        };
        AccessFormLayout.Link(layout, "Volver al inicio de sesión").Click += (_, _) => Close();
        AcceptButton = send;
        timer.Tick += (_, _) =>
        {
            // Rounds the remaining wait up to whole seconds and never below zero: 4.2 s left shows
            // "Reenviar en 5 s", and once resendAfter has passed the button is enabled again.
            var wait = (int)Math.Ceiling(Math.Max(0, (resendAfter - DateTime.UtcNow).TotalSeconds));
            send.Enabled = !busy && wait == 0;
            send.Text = busy ? "Enviando…" : wait > 0 ? $"Reenviar en {wait} s" : requestId is null ? "Enviar correo" : "Reenviar correo";
            TakeLink();
        };
        Shown += (_, _) => { timer.Start(); TakeLink(); email.Focus(); };
        FormClosing += (_, e) =>
        {
            // Closing is refused while a request is awaited, so its continuation never runs
            // against a closed form; the password boxes are cleared on close.
            if (busy) { e.Cancel = true; return; }
            timer.Stop(); password.Clear(); confirm.Clear();
        };
    }

    private async Task Send()
    {
        SetBusy(true); status.ForeColor = UiTheme.TextoSuave;
        try
        {
            var choices = s.CorreoAcceso.Accounts(email.Text);
            // With several accounts on the email and none chosen, the list is shown and nothing is
            // sent; the next click sends for the chosen one. With one account or none, 0 goes out
            // as the user id.
            if (choices.Count > 1 && accounts.SelectedItem is null)
            {
                accounts.Items.Clear();
                foreach (var choice in choices) accounts.Items.Add(choice);
                accounts.Visible = true;
                status.Text = "Selecciona el usuario que quieres recuperar y pulsa Enviar correo.";
                return;
            }
            var selected = accounts.SelectedItem as AccessAccount;
            var result = await s.CorreoAcceso.BeginReset(email.Text, selected?.UserId ?? 0);
            requestId = result.RequestId;
            resendAfter = DateTime.UtcNow.AddSeconds(result.RetryAfterSeconds);
            autoCode = null;
            code.ReadOnly = false;
            // Any earlier link code is dropped and the form opens for the new code, with Enter now
            // pressing save.
            code.Clear(); code.Enabled = password.Enabled = confirm.Enabled = save.Enabled = true;
            AcceptButton = save;
            status.Text = result.Message + " Revisa también la carpeta de correo no deseado.";
            code.Focus();
        }
        catch (Exception ex) { status.ForeColor = UiTheme.Peligro; status.Text = ex.Message; }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Skips while busy, so a link never overwrites state mid-request; a link is applied only when
    /// the service reports a pending request of kind "reset", and otherwise it stays in the
    /// channel.
    /// </summary>
    private void TakeLink()
    {
        if (busy) return;
        var link = AccessLinkChannel.Peek;
        if (link is null) return;
        var pending = s.CorreoAcceso.Pending(link.RequestId);
        if (pending is null || pending.Kind != "reset") return;
        // Unchecking emergency and setting the email both fire handlers that clear requestId and
        // autoCode, so those are assigned only afterwards.
        emergency.Checked = false;
        email.Text = s.CorreoAcceso.Profile(pending.UserId, false)?.Email ?? "";
        requestId = link.RequestId;
        autoCode = link.Code;
        code.ReadOnly = true;
        code.Text = "Autorización del enlace cargada";
        code.Enabled = password.Enabled = confirm.Enabled = save.Enabled = true;
        status.Text = "La autorización está cargada. Elige tu contraseña nueva.";
        AcceptButton = save;
        // The link is removed from the channel only after it has been applied.
        AccessLinkChannel.Clear(link);
        Activate(); password.Focus();
    }

    private async Task Save()
    {
        SetBusy(true);
        try
        {
            AccessSaved saved;
            if (emergency.Checked)
            {
                // Control text is copied to locals on the UI thread because the offline reset runs
                // on a pool thread through Task.Run.
                var emergencyCode = code.Text;
                var newPassword = password.Text;
                var confirmation = confirm.Text;
                saved = await Task.Run(() => s.CorreoAcceso.ResetOffline(emergencyCode, newPassword, confirmation));
            }
            else saved = await s.CorreoAcceso.Reset(requestId, autoCode ?? code.Text, password.Text, confirm.Text);
            RecoveredUsername = saved.Username;
            password.Clear(); confirm.Clear();
            status.ForeColor = UiTheme.Exito;
            status.Text = $"Contraseña actualizada. Tu usuario es {RecoveredUsername}.";
            // busy must be false before DialogResult is set, since the FormClosing handler cancels
            // the close while busy.
            SetBusy(false);
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex) { status.ForeColor = UiTheme.Peligro; status.Text = ex.Message; }
        finally { SetBusy(false); }
    }

    private void SetBusy(bool value)
    {
        // Save stays disabled without a request unless emergency mode is on, and the email box
        // stays disabled in emergency mode.
        busy = value; send.Enabled = !value; save.Enabled = !value && (emergency.Checked || requestId is not null);
        save.Text = value ? "Guardando…" : "Guardar contraseña";
        email.Enabled = !value && !emergency.Checked; emergency.Enabled = !value;
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is a plain field rather than part of a components container, so it is disposed
        // here.
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }
}
