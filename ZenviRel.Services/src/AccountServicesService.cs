/*
 * Runs the setup of the owner's online services (recovery e-mail, e-mailed reports, cloud backup
 * and branch transfers) in steps that a form calls in order. Defaults fills the form from the
 * current state, and Prepare saves the choices as a draft in configuration. When the cloud is
 * chosen, Prepare signs the owner in and captures an authorization tied to the current session.
 * Apply and Confirm read the choices again from that saved draft and carry progress in the
 * AccountServicesPreparation object the caller passes back each time, so a repeated call skips
 * services already marked done. Each service's failure becomes a message in the result instead of
 * an exception, and actions are reported through the audit callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Dalrarel.Access.Backups;
using Dalrarel.Access.SharedServices;
using ZenviRel.Core.Interfaces;

namespace ZenviRel.Services
{
    /// <summary>Pasos de la configuración de servicios en línea con la cuenta del dueño.</summary>
    public interface IAccountServicesFlow
    {
        /// <summary>What is set up now, to fill the form.</summary>
        AccountServicesDefaults Defaults();

        /// <summary>
        /// Saves the choices as the services draft and, when the cloud is chosen, verifies the
        /// owner's account (creating it with createAccount) and reads its branches.
        /// </summary>
        Task<AccountServicesPreparation> Prepare(EmailServicesSetupDraft choices, string ownerPassword, bool createAccount);

        /// <summary>
        /// Applies every chosen service not done yet. The branch comes from the database's own
        /// link, from selection (an account branch; a new one in selection.BusinessId; a new
        /// business when both ids are empty) or, when none fits, the result asks for one. The
        /// e-mail services then wait for their codes.
        /// </summary>
        Task<AccountServicesResult> Apply(AccountServicesPreparation preparation, string localPassword, CloudBranch selection);

        /// <summary>The codes e-mailed for the recovery address and for the reports; an empty code is skipped.</summary>
        Task<AccountServicesResult> Confirm(AccountServicesPreparation preparation, string recoveryCode, string reportsCode);
    }

    /// <summary>Activa o desactiva los servicios en línea del negocio con la cuenta del dueño.</summary>
    public sealed class AccountServicesService : IAccountServicesFlow
    {
        /// <summary>Bits of ServicesPlan.Services.</summary>
        public const int Recovery = 1, Reports = 2, Cloud = 4, Transfers = 8;

        /// <summary>
        /// The clock defaults to UTC now and drives the expiry check on the owner's sign-in. The
        /// audit callback may be null.
        /// </summary>
        public AccountServicesService(IDbConnectionFactory factory, AppSession session, AuthService auth, ConfiguracionService config,
            EmailAccessService access, EmailReportService reports, CloudBackupService cloud, Func<DateTimeOffset> clock,
            Action<int?, string> audit)
        {
            this.session = session;
            this.config = config;
            this.access = access;
            this.reports = reports;
            this.cloud = cloud;
            this.clock = clock ?? (() => DateTimeOffset.UtcNow);
            this.audit = audit;
        }

        readonly AppSession session;
        readonly ConfiguracionService config;
        readonly EmailAccessService access;
        readonly EmailReportService reports;
        readonly CloudBackupService cloud;
        readonly Func<DateTimeOffset> clock;
        readonly Action<int?, string> audit;
        /// <summary>
        /// Null until ConfigureTransfers runs; while null, choosing transfers ends in an error
        /// message for that service.
        /// </summary>
        Func<CloudReply, AccountServicesAuthorization, Task> enableTransfers;

        /// <summary>
        /// Invoked with the verified owner reply and 1, after the check that this database is not
        /// bound to another account.
        /// </summary>
        public Action<CloudReply, int> AccountVerified { get; set; }

        /// <summary>Transfers are turned on through this hook (the transfer service), set once at startup.</summary>
        public void ConfigureTransfers(Func<CloudReply, AccountServicesAuthorization, Task> enable) { enableTransfers = enable; }

        /// <summary>
        /// Collects the current state for the form without changing anything.
        /// </summary>
        public AccountServicesDefaults Defaults()
        {
            var link = cloud.State();
            var choices = EmailServicesSetupDraft.Read(config);
            var recovery = session.Autenticado ? access.Profile(session.UsuarioActual.Id, false)?.Email : null;
            var report = reports.Settings();
            // The report address is offered only when the reports service has a client id, i.e. is
            // registered.
            string reportEmail = string.IsNullOrEmpty(report.ClientId) ? null : report.Email;
            // The address prefers the cloud link, then reports, then recovery, then the draft. A
            // local password is requested only when there is no recovery address, because Apply
            // passes it to BeginEmail.
            return new AccountServicesDefaults
            {
                Choices = choices,
                Email = link.Email ?? reportEmail ?? recovery ?? choices?.Email,
                Branch = link.Branch?.Name ?? choices?.Branch ?? "Principal",
                CurrentRecoveryEmail = recovery,
                CurrentReportEmail = reportEmail,
                CloudConfigured = link.Branch != null && cloud.AutomaticEnabled,
                BoundAccountId = cloud.BoundAccount,
                BoundEmail = link.Email,
                TransfersConfigured = link.Branch != null && config.GetBool(EmailServicesSetupDraft.TransfersKey, false),
                BranchPurpose = choices?.BranchPurpose,
                NeedsLocalPassword = string.IsNullOrEmpty(recovery),
                Summary = cloud.Summary()
            };
        }

        public async Task<AccountServicesPreparation> Prepare(EmailServicesSetupDraft choices, string ownerPassword, bool createAccount)
        {
            // A null choice set means no service was chosen.
            if (choices == null) throw new ArgumentException("Elige al menos un servicio o selecciona Omitir y empezar.");
            if (!session.Autenticado || !session.TienePermiso("configuracion.editar"))
                throw new InvalidOperationException("Inicia sesión con un usuario que pueda cambiar la configuración.");
            // The draft is saved before any sign-in, so it persists even if the sign-in fails;
            // Apply and Confirm act on this saved draft, not on the argument.
            SaveDraft(choices);
            // SetupId is a fresh 32-hex-digit GUID per preparation. The mask sets one bit per
            // chosen service, e.g. recovery plus cloud gives 1 | 4 = 5.
            var preparation = new AccountServicesPreparation
            {
                Plan = new ServicesPlan { Email = choices.Email, SetupId = Guid.NewGuid().ToString("N"), Services = Mask(choices) },
                AccountMode = createAccount ? "nueva" : "existente"
            };
            // Without the cloud there is no owner, no branch list and no authorization; the e-mail
            // services in Apply do not need them.
            if (!choices.Cloud) return preparation;
            var owner = await cloud.SignIn(choices.Email, ownerPassword, createAccount).ConfigureAwait(false);
            string bound = cloud.BoundAccount;
            // A database already bound to an owner account accepts only that account.
            if (bound != null && bound != owner.AccountId)
                throw new InvalidOperationException("Esta base pertenece a otra cuenta de dueño. Inicia sesión con la cuenta con la que se vinculó.");
            AccountVerified?.Invoke(owner, 1);
            preparation.Owner = owner;
            preparation.ActivationExpires = owner.Expires;
            preparation.VerifiedBranches = await cloud.Branches(owner).ConfigureAwait(false);
            // The session revision is captured here so the authorization below can detect a
            // sign-out or a change of user later.
            long revision = session.Revision;
            // The owner's authority lasts while the same local session holds and the sign-in is valid.
            preparation.Authorization = new AccountServicesAuthorization(mask =>
            {
                // Checked on every Require, so a Require made after logging out or switching users
                // fails.
                if (!session.Autenticado || session.Revision != revision)
                    throw new InvalidOperationException("La sesión cambió. Vuelve a verificar la cuenta del dueño.");
                // Expires is compared in Unix seconds with the injected clock.
                if (owner.Expires <= clock().ToUnixTimeSeconds())
                    throw new InvalidOperationException("La verificación de la cuenta del dueño venció. Vuelve a iniciar sesión.");
                // Only bit 1 may be requested: Require(1) passes, while Require(4) fails because 4
                // & 1 = 0.
                if ((mask & 1) != mask) throw new InvalidOperationException("La cuenta del dueño no autorizó esta operación.");
            }, choices.Transfers);
            Audit("Verificó la cuenta del dueño " + owner.Email + " para los servicios en línea");
            return preparation;
        }

        /// <summary>
        /// Every service runs in its own try block, so one failure is stored as that service's
        /// message and the rest still run. Only a missing branch choice ends the call early.
        /// </summary>
        public async Task<AccountServicesResult> Apply(AccountServicesPreparation preparation, string localPassword, CloudBranch selection)
        {
            var choices = Choices();
            var messages = new Dictionary<int, string>();
            bool reportsCode = false;
            if (choices.Cloud && !preparation.CloudDone)
            {
                // Require(1) throws here when the session changed or the sign-in expired; the
                // catch turns that into the cloud message, and the call can be repeated after a
                // new Prepare.
                try
                {
                    ((AccountServicesAuthorization)preparation.Authorization).Require(1);
                    var branch = cloud.State().Branch;
                    // A computer that is already the branch's primary keeps its link.
                    if (!cloud.IsPrimary)
                    {
                        // A null branch means the owner must pick one. The result lists the
                        // verified branches and skips transfers and the e-mail services until
                        // Apply is called again with a selection.
                        branch = await ChooseBranch(preparation, choices, selection).ConfigureAwait(false);
                        if (branch == null) return Result(preparation, choices, messages, true, false);
                        await cloud.Link(preparation.Owner, branch).ConfigureAwait(false);
                        Audit("Vinculó esta computadora como principal de " + branch.Business + " / " + branch.Name);
                    }
                    // Turns on automatic backup and keeps the current interval.
                    cloud.SetAutomatic(true, cloud.AutomaticMinutes);
                    // Marked done before the upload, so an upload failure does not redo the link
                    // on the next Apply.
                    preparation.CloudDone = true;
                    preparation.SelectedBusinessId = branch.BusinessId;
                    preparation.SelectedBusinessName = branch.Business;
                    Audit("Activó el respaldo en la nube");
                    // A copy goes up now; a failure is shown and retried by the heartbeat.
                    await Task.Run(() => cloud.Tick(true)).ConfigureAwait(false);
                    // The cloud stays "activo" but keeps this message, because Result copies the
                    // cloud message even when the cloud is done.
                    if (cloud.LastError != null) messages[Cloud] = "Vinculada. La copia no se pudo subir: " + cloud.LastError;
                }
                catch (Exception ex) { messages[Cloud] = ex.Message; }
            }
            else if (!choices.Cloud && cloud.State().Branch != null && cloud.AutomaticEnabled)
            {
                // Not choosing the cloud only pauses automatic backup; the branch link stays.
                cloud.SetAutomatic(false, cloud.AutomaticMinutes);
                Audit("Pausó el respaldo automático en la nube");
            }
            // Transfers wait for the cloud step; while the cloud is not done they get no message
            // and show as pending.
            if (choices.Transfers && !preparation.TransfersDone && preparation.CloudDone)
            {
                try
                {
                    if (enableTransfers == null) throw new InvalidOperationException("Los traspasos no están disponibles en este equipo.");
                    await enableTransfers(preparation.Owner, (AccountServicesAuthorization)preparation.Authorization).ConfigureAwait(false);
                    preparation.TransfersDone = true;
                    Audit("Activó los traspasos entre sucursales");
                }
                catch (Exception ex) { messages[Transfers] = ex.Message; }
            }
            // The e-mail services need the branch when the cloud is chosen, so they wait for it.
            if (choices.Recovery && !preparation.RecoveryDone && (!choices.Cloud || preparation.CloudDone))
            {
                try
                {
                    // An address already verified for this user, compared without case, counts as
                    // done without sending any code.
                    string current = access.Profile(session.UsuarioActual.Id, false)?.Email;
                    if (string.Equals(current, choices.Email, StringComparison.OrdinalIgnoreCase))
                        preparation.RecoveryDone = true;
                    else
                    {
                        // Starts the e-mail change with the local password. Confirm needs the
                        // request id stored here.
                        preparation.RecoveryRequestId = (await access.BeginEmail(choices.Email, localPassword).ConfigureAwait(false)).RequestId;
                        // Changing an address: the current one gets the first code, the new one the second.
                        preparation.RecoveryBinding = current ?? choices.Email;
                    }
                }
                catch (Exception ex) { messages[Recovery] = ex.Message; }
            }
            // A registered reports client with the same address (exact match) is enabled directly;
            // otherwise a code is requested and the result shows it as pending.
            if (choices.Reports && !preparation.ReportsDone && (!choices.Cloud || preparation.CloudDone))
            {
                try
                {
                    var settings = reports.Settings();
                    if (!string.IsNullOrEmpty(settings.ClientId) && settings.Email == choices.Email) SaveReports(preparation, choices);
                    else
                    {
                        await reports.BeginReports(choices.Email, choices.Branch).ConfigureAwait(false);
                        reportsCode = true;
                    }
                }
                catch (Exception ex) { messages[Reports] = ex.Message; }
            }
            else if (!choices.Reports)
            {
                try
                {
                    var settings = reports.Settings();
                    if (settings.Enabled)
                    {
                        // Only the enabled flag is turned off; the cut, daily, weekly, alert and
                        // hour settings are kept.
                        reports.SaveSettings(false, settings.Cuts, settings.Daily, settings.Weekly, settings.Alerts, settings.Hour);
                        Audit("Desactivó los informes por correo");
                    }
                }
                catch (Exception ex) { messages[Reports] = ex.Message; }
            }
            return Result(preparation, choices, messages, false, reportsCode);
        }

        /// <summary>
        /// Codes left empty or only whitespace are skipped, so one code can be sent without the
        /// other.
        /// </summary>
        public async Task<AccountServicesResult> Confirm(AccountServicesPreparation preparation, string recoveryCode, string reportsCode)
        {
            var choices = Choices();
            var messages = new Dictionary<int, string>();
            if (choices.Recovery && !preparation.RecoveryDone && preparation.RecoveryRequestId != null && !string.IsNullOrWhiteSpace(recoveryCode))
            {
                try
                {
                    // The recovery code is trimmed before it is sent; the request id comes from
                    // Apply.
                    var saved = await access.ConfirmEmail(preparation.RecoveryRequestId, recoveryCode.Trim()).ConfigureAwait(false);
                    // The current address is confirmed; the new one gets its code under the same request.
                    if (saved.NeedsNewEmailCode) preparation.RecoveryBinding = choices.Email;
                    else
                    {
                        // The emergency codes are kept in the preparation so each later result
                        // still shows them.
                        preparation.RecoveryDone = true;
                        preparation.EmergencyCodes = saved.EmergencyCodes;
                        Audit("Verificó su correo de recuperación " + choices.Email);
                    }
                }
                catch (Exception ex) { messages[Recovery] = ex.Message; }
            }
            if (choices.Reports && !preparation.ReportsDone && !string.IsNullOrWhiteSpace(reportsCode))
            {
                try
                {
                    // Success enables the reports with the chosen schedule and marks them done; a
                    // wrong code only adds a message.
                    await reports.ConfirmReports(reportsCode).ConfigureAwait(false);
                    SaveReports(preparation, choices);
                }
                catch (Exception ex) { messages[Reports] = ex.Message; }
            }
            // A wrong code leaves the one sent still waiting.
            return Result(preparation, choices, messages, false, choices.Reports && !preparation.ReportsDone);
        }

        /// <summary>
        /// Enables reports with the draft's cut, daily, weekly, alert and hour choices and marks
        /// them done.
        /// </summary>
        void SaveReports(AccountServicesPreparation preparation, EmailServicesSetupDraft choices)
        {
            reports.SaveSettings(true, choices.Cuts, choices.Daily, choices.Weekly, choices.Alerts, choices.Hour);
            preparation.ReportsDone = true;
            Audit("Activó los informes por correo a " + choices.Email);
        }

        /// <summary>
        /// The database's own branch when it has one; else the selection; else a new business
        /// when the account has no branches or that is the purpose chosen. Null asks for a choice.
        /// </summary>
        async Task<CloudBranch> ChooseBranch(AccountServicesPreparation preparation, EmailServicesSetupDraft choices, CloudBranch selection)
        {
            // A null verified list is replaced by a local empty list, which counts as having no
            // branches.
            var branches = preparation.VerifiedBranches ?? new List<CloudBranch>();
            string bound = cloud.BoundBranch;
            // A database bound to a branch always gets that branch back, and fails when the branch
            // is no longer in the owner's account.
            if (bound != null)
                return branches.FirstOrDefault(b => b.Id == bound)
                    ?? throw new InvalidOperationException("La sucursal de esta base ya no está en la cuenta del dueño.");
            // An empty selection with purpose "new-business", or an account with no branches,
            // becomes an empty selection, which later creates a new business.
            if (selection == null && (choices.BranchPurpose == "new-business" || branches.Count == 0))
                selection = new CloudBranch();
            // With purpose "new-branch" the business is picked automatically only when every
            // branch belongs to one business, e.g. two branches of business A give a new branch in
            // A, while branches in A and B give null.
            if (selection == null && choices.BranchPurpose == "new-branch" && branches.Select(b => b.BusinessId).Distinct().Count() == 1)
                selection = new CloudBranch { BusinessId = branches[0].BusinessId };
            if (selection == null) return null;
            // Recorded whenever a branch comes from a selection or from the automatic defaults,
            // and reported as BusinessListConfirmed.
            preparation.BranchSelectionConfirmed = true;
            if (!string.IsNullOrEmpty(selection.Id))
                return branches.FirstOrDefault(b => b.Id == selection.Id) ?? throw new InvalidOperationException("Elige una sucursal de la cuenta.");
            // An empty BusinessId creates the branch under a new business. Its business name comes
            // from "negocio.nombre", falling back to the draft's branch name.
            var created = await cloud.CreateBranch(preparation.Owner, selection.BusinessId, config.Get("negocio.nombre", choices.Branch), choices.Branch).ConfigureAwait(false);
            // Added to the list in hand, which is the preparation's own list when it had one.
            branches.Add(created);
            return created;
        }

        /// <summary>
        /// Builds the same kind of answer for Apply and Confirm, combining the preparation's flags,
        /// this call's messages and the current cloud link.
        /// </summary>
        AccountServicesResult Result(AccountServicesPreparation preparation, EmailServicesSetupDraft choices, Dictionary<int, string> messages, bool needsBranch, bool reportsCode)
        {
            string Message(int service) { string text; return messages.TryGetValue(service, out text) ? text : null; }
            // Done gives "activo". A message with no pending text gives "error". Everything else
            // is "pendiente", showing the error message when there is one and the pending text
            // otherwise; for example, a wrong recovery code gives a pending state with the error
            // text.
            AccountServiceResult Service(int service, bool requested, bool done, string pending)
            {
                string message = Message(service);
                return new AccountServiceResult
                {
                    Requested = requested,
                    State = done ? "activo" : message != null && pending == null ? "error" : "pendiente",
                    Message = message ?? (done ? null : pending)
                };
            }
            // Business and branch names come from the live link, not from the preparation.
            var link = cloud.State();
            var result = new AccountServicesResult
            {
                Email = preparation.Email,
                SetupId = preparation.SetupId,
                Recovery = Service(Recovery, choices.Recovery, preparation.RecoveryDone,
                    preparation.RecoveryRequestId != null ? "Escribe el código de recuperación que enviamos a " + (preparation.RecoveryBinding ?? choices.Email) + "." : null),
                Reports = Service(Reports, choices.Reports, preparation.ReportsDone,
                    reportsCode ? "Escribe el código de informes que enviamos a " + choices.Email + "." : null),
                Cloud = Service(Cloud, choices.Cloud, preparation.CloudDone, null),
                Transfers = Service(Transfers, choices.Transfers, preparation.TransfersDone, null),
                BusinessName = link.Branch?.Business,
                BranchName = link.Branch?.Name,
                BusinessListConfirmed = preparation.BranchSelectionConfirmed,
                NeedsBranchSelection = needsBranch,
                Branches = needsBranch ? preparation.VerifiedBranches.ToList() : new List<CloudBranch>(),
                EmergencyCodes = preparation.EmergencyCodes ?? new string[0]
            };
            // Cloud keeps a message after a completed link when only the first upload failed.
            if (preparation.CloudDone) result.Cloud.Message = Message(Cloud);
            // A retry is offered when any service reported a message in this call.
            result.CanRetry = messages.Count > 0;
            // A complete result marks the saved setup state "completado" in configuration.
            if (result.Complete) config.Guardar(EmailServicesSetupDraft.StateKey, "completado");
            return result;
        }

        /// <summary>
        /// Combines the chosen services into the bit mask defined by the constants above.
        /// </summary>
        static int Mask(EmailServicesSetupDraft choices) =>
            (choices.Recovery ? Recovery : 0) | (choices.Reports ? Reports : 0) | (choices.Cloud ? Cloud : 0) | (choices.Transfers ? Transfers : 0);

        /// <summary>
        /// Apply and Confirm depend on the draft saved by Prepare and fail when it cannot be read.
        /// </summary>
        EmailServicesSetupDraft Choices() =>
            EmailServicesSetupDraft.Read(config) ?? throw new InvalidOperationException("Vuelve a elegir los servicios.");

        /// <summary>Same keys FirstRunService writes for the first-run choices.</summary>
        void SaveDraft(EmailServicesSetupDraft choices)
        {
            // Flags are stored as "1" or "0" and the hour in the invariant culture; the setup
            // state is reset to "pendiente" on each save.
            config.GuardarVarios(new Dictionary<string, string>
            {
                { EmailServicesSetupDraft.ChoiceKey, "configurar" }, { EmailServicesSetupDraft.StateKey, "pendiente" },
                { EmailServicesSetupDraft.EmailKey, choices.Email }, { EmailServicesSetupDraft.BranchKey, choices.Branch },
                { EmailServicesSetupDraft.RecoveryKey, choices.Recovery ? "1" : "0" }, { EmailServicesSetupDraft.TransfersKey, choices.Transfers ? "1" : "0" },
                { EmailServicesSetupDraft.BranchPurposeKey, choices.BranchPurpose ?? "" }, { EmailServicesSetupDraft.CloudKey, choices.Cloud ? "1" : "0" },
                { EmailServicesSetupDraft.CutsKey, choices.Cuts ? "1" : "0" }, { EmailServicesSetupDraft.DailyKey, choices.Daily ? "1" : "0" },
                { EmailServicesSetupDraft.WeeklyKey, choices.Weekly ? "1" : "0" }, { EmailServicesSetupDraft.AlertsKey, choices.Alerts ? "1" : "0" },
                { EmailServicesSetupDraft.HourKey, choices.Hour.ToString(CultureInfo.InvariantCulture) }
            });
        }

        /// <summary>
        /// The user id is null when no one is signed in.
        /// </summary>
        void Audit(string detail) => audit?.Invoke(session.UsuarioActual?.Id, detail);
    }
}
