/*
 * Registers and verifies a personal email for the signed-in user, whose id is read once at
 * construction and is 0 when nobody is signed in. Send starts a verification with the email and
 * the current password and keeps the returned requestId. Verify confirms it with the typed code or
 * a code taken from an incoming link, may ask for a second code, and on success shows the
 * emergency codes before closing with OK. A 300 ms timer keeps the resend countdown current and
 * polls TakeLink; closing without verifying calls Defer for the user.
 */
using System;
using System.Threading.Tasks;
using ZenviRel.Services;
using System.Windows.Forms;

namespace ZenviRel.UI.Forms;

public sealed class EmailRegistrationForm : Form
{
    private readonly AppServices s;
    private readonly int userId;
    private readonly TextBox email, password, code;
    private readonly Button send, verify;
    private readonly Label status;
    private readonly Timer timer = new() { Interval = 300 };
    private string requestId, autoCode;
    private DateTime resendAfter;
    private bool busy, verified;

    public EmailRegistrationForm(AppServices services)
    {
        s = services;
        userId = s.Session.UsuarioActual?.Id ?? 0;
        var layout = AccessFormLayout.Start(this, "Protege tu acceso",
            "Registra tu correo personal para recuperar tu usuario y contraseña cuando lo necesites. Podrás seguir trabajando sin internet.");
        // An email already stored on the profile is shown as verified and prefilled so it can be
        // changed.
        var profile = s.CorreoAcceso.Profile(userId, false);
        if (!string.IsNullOrEmpty(profile?.Email))
        {
            AccessFormLayout.Add(layout, new Label { Text = "Correo verificado: " + profile.Email,
                AutoSize = true, ForeColor = UiTheme.Exito, MaximumSize = new(448, 0) });
        }
        email = AccessFormLayout.Field(layout, "Correo personal", "CorreoPersonal");
        email.Text = profile?.Email ?? "";
        // verify is assigned further down the constructor, hence the null check; any edit drops
        // the request and link code and disables verification until a new Send.
        email.TextChanged += (_, _) => { requestId = autoCode = null; if (verify != null) verify.Enabled = false; };
        password = AccessFormLayout.Field(layout, "Tu contraseña actual", "PasswordActual", true);
        send = AccessFormLayout.Button(layout, "Enviar código de verificación", "EnviarVerificacion");
        send.Click += async (_, _) => await Send();
        code = AccessFormLayout.Field(layout, "Código recibido por correo", "CodigoCorreo");
        code.MaxLength = 128;
        // Typing discards a link code; TakeLink sets ReadOnly first, so its own placeholder text
        // keeps the code.
        code.TextChanged += (_, _) => { if (!code.ReadOnly) autoCode = null; };
        verify = AccessFormLayout.Button(layout, "Verificar correo", "VerificarCorreo");
        verify.Enabled = false;
        verify.Click += async (_, _) => await Verify();
        status = AccessFormLayout.Status(layout);
        AccessFormLayout.Link(layout, "Continuar sin configurar por ahora").Click += (_, _) => Close();
        AcceptButton = send;
        timer.Tick += (_, _) =>
        {
            // Remaining seconds are rounded up and floored at zero, so 4.2 s left shows 5 and a
            // past resendAfter enables the button.
            var wait = (int)Math.Ceiling(Math.Max(0, (resendAfter - DateTime.UtcNow).TotalSeconds));
            send.Enabled = !busy && wait == 0;
            send.Text = busy ? "Enviando…" : wait > 0 ? $"Reenviar en {wait} s" : requestId is null ? "Enviar código de verificación" : "Reenviar correo";
            TakeLink();
        };
        FormClosing += (_, e) =>
        {
            if (busy) { e.Cancel = true; return; }
            // Closing is refused while busy; closing unverified with a signed-in user calls Defer
            // for that user.
            timer.Stop(); password.Clear(); if (!verified && userId > 0) s.CorreoAcceso.Defer(userId);
        };
        Shown += (_, _) => { timer.Start(); TakeLink(); email.Focus(); };
    }

    private async Task Send()
    {
        SetBusy(true); status.ForeColor = UiTheme.TextoSuave;
        try
        {
            var result = await s.CorreoAcceso.BeginEmail(email.Text, password.Text);
            requestId = result.RequestId;
            resendAfter = DateTime.UtcNow.AddSeconds(result.RetryAfterSeconds);
            code.ReadOnly = false;
            code.Clear(); autoCode = null;
            verify.Enabled = true;
            AcceptButton = verify;
            status.Text = result.Message;
            code.Focus();
        }
        catch (Exception ex) { status.ForeColor = UiTheme.Peligro; status.Text = ex.Message; }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Accepts only a pending request of kind "email" that belongs to this form's user; setting
    /// email.Text fires the handler that clears requestId and autoCode, so both are assigned after
    /// it.
    /// </summary>
    private void TakeLink()
    {
        if (busy) return;
        var link = AccessLinkChannel.Peek;
        if (link is null) return;
        var pending = s.CorreoAcceso.Pending(link.RequestId);
        if (pending is null || pending.Kind != "email" || pending.UserId != userId) return;
        email.Text = pending.Email;
        requestId = link.RequestId;
        autoCode = link.Code;
        code.ReadOnly = true;
        code.Text = "Autorización del enlace cargada";
        verify.Enabled = true;
        AcceptButton = verify;
        status.Text = "El enlace está listo. Pulsa Verificar correo para continuar.";
        AccessLinkChannel.Clear(link);
        Activate();
    }

    private async Task Verify()
    {
        // Without a request there is nothing to confirm.
        if (requestId is null) return;
        SetBusy(true);
        try
        {
            var saved = await s.CorreoAcceso.ConfirmEmail(requestId, autoCode ?? code.Text);
            // NeedsNewEmailCode means the current email was confirmed and a second code, sent to
            // the new address, must be entered under the same requestId.
            if (saved.NeedsNewEmailCode)
            {
                code.ReadOnly = false;
                code.Clear(); autoCode = null;
                status.Text = "Correo actual confirmado. Escribe ahora el código que enviamos a tu correo nuevo.";
                return;
            }
            verified = true;
            password.Clear();
            status.Text = "Tu correo quedó verificado.";
            // The emergency codes dialog is modal and is disposed before this form closes.
            using (var codes = new EmergencyCodesForm(saved.EmergencyCodes))
                codes.ShowDialog(this);
            // busy is cleared before DialogResult is set, so the FormClosing handler does not
            // cancel the close.
            SetBusy(false);
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex) { status.ForeColor = UiTheme.Peligro; status.Text = ex.Message; }
        finally { SetBusy(false); }
    }

    private void SetBusy(bool value)
    {
        busy = value;
        // Verify is enabled only once a request exists; the password box is locked together with
        // the email while a request runs.
        send.Enabled = !value; verify.Enabled = !value && requestId is not null;
        email.Enabled = password.Enabled = !value;
        verify.Text = value ? "Verificando…" : "Verificar correo";
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }
}
