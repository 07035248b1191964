/*
 * Data types for setting up account services. AccountServicesAuthorization gates setup steps by
 * forwarding a mask to a validation callback, and it adds a flag that must be set before transfers
 * can be configured. AccountServicesPreparation carries internal progress state for each service
 * plus a plan whose fields it exposes. AccountServiceResult and AccountServicesResult report the
 * outcome and work out whether the setup is complete.
 */
using System;
using System.Collections.Generic;
using ZenviRel.Cfdi;
using ZenviRel.Core;
using ZenviRel.Data;
using ZenviRel.Licensing;
using ZenviRel.Reports;

namespace ZenviRel.Services
{
    /// <summary>
    /// Require only forwards the mask to the callback given at construction, so that callback alone
    /// decides whether a mask passes.
    /// </summary>
    public sealed class AccountServicesAuthorization
    {
        readonly Action<int> validate;
        readonly bool transfers;

        internal AccountServicesAuthorization(Action<int> validate, bool transfers = false)
        {
            // Rejecting null here ensures Require never invokes a null delegate.
            if (validate == null) throw new ArgumentNullException("validate");
            this.validate = validate;
            this.transfers = transfers;
        }

        /// <summary>
        /// The transfers flag is checked before the callback runs, so the callback is not called at
        /// all when transfers were not granted; only after that check is mask 1 validated.
        /// </summary>
        internal void RequireTransfers()
        {
            if (!transfers)
                throw new InvalidOperationException("No se autorizó configurar traspasos en esta selección.");
            Require(1);
        }

        internal void Require(int mask)
        {
            validate(mask);
        }
    }

    public sealed class AccountServicesDefaults
    {
        public EmailServicesSetupDraft Choices { get; set; }
        public string Email { get; set; }
        public string Branch { get; set; }
        public string CurrentRecoveryEmail { get; set; }
        public string CurrentReportEmail { get; set; }
        public bool CloudConfigured { get; set; }
        public string BoundAccountId { get; set; }
        public string BoundEmail { get; set; }
        public bool TransfersConfigured { get; set; }
        public string BranchPurpose { get; set; }
        public bool NeedsLocalPassword { get; set; }
        public string Summary { get; set; }
    }

    public sealed class AccountServicesPreparation
    {
        internal object Authorization;
        internal string RecoveryRequestId;
        internal string RecoveryBinding;
        internal string OperationId;
        internal string AccountMode;
        internal Dalrarel.Access.Backups.CloudReply Owner;
        internal long ActivationExpires;
        internal bool RecoveryDone;
        internal bool ReportsDone;
        internal bool CloudDone;
        internal bool TransfersDone;
        internal bool BranchSelectionConfirmed;
        internal string SelectedBusinessId;
        internal string SelectedBusinessName;
        internal List<Dalrarel.Access.Backups.CloudBranch> VerifiedBranches;
        internal string[] EmergencyCodes;
        public Dalrarel.Access.SharedServices.ServicesPlan Plan { get; set; }
        public string PlanHash { get; set; }
        /// <summary>
        /// Email, SetupId and Services read through Plan, returning null, null and 0 while Plan is
        /// unset.
        /// </summary>
        public string Email { get { return Plan == null ? null : Plan.Email; } }
        public string SetupId { get { return Plan == null ? null : Plan.SetupId; } }
        public int Services { get { return Plan == null ? 0 : Plan.Services; } }
    }

    public sealed class AccountServiceResult
    {
        public bool Requested { get; set; }
        public string State { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// A service that was not requested counts as complete. Otherwise State must equal "activo"
        /// or "configurado" exactly (ordinal, case-sensitive), so a requested service with State
        /// null is incomplete.
        /// </summary>
        public bool Complete { get { return !Requested || State == "activo" || State == "configurado"; } }
    }

    public sealed class AccountServicesResult
    {
        public string Email { get; set; }
        public string SetupId { get; set; }
        public AccountServiceResult Recovery { get; set; }
        public AccountServiceResult Reports { get; set; }
        public AccountServiceResult Cloud { get; set; }
        public AccountServiceResult Transfers { get; set; }
        public string BusinessName { get; set; }
        public string BranchName { get; set; }
        public bool BusinessListConfirmed { get; set; }
        public bool Complete
        {
            get
            {
                // Recovery, Reports and Cloud must all be present and complete, and a pending
                // branch selection blocks completion. Transfers is optional: when it is null it
                // does not block the result.
                return Recovery != null && Reports != null && Cloud != null &&
                    Recovery.Complete && Reports.Complete && Cloud.Complete &&
                    !NeedsBranchSelection &&
                    (Transfers == null || Transfers.Complete);
            }
        }
        public bool NeedsBranchSelection { get; set; }
        /// <summary>
        /// Branches and EmergencyCodes start as empty collections, so readers get empty values
        /// rather than null unless a setter assigns null.
        /// </summary>
        public List<Dalrarel.Access.Backups.CloudBranch> Branches { get; set; } = new List<Dalrarel.Access.Backups.CloudBranch>();
        public bool CanRetry { get; set; }
        public string[] EmergencyCodes { get; set; } = new string[0];
    }
}
