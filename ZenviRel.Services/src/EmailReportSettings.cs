/*
 * Holds the settings and send history for emailed reports, plus two drafts of first-run choices
 * that live in configuration keys until authorization is completed. EmailReportSetupDraft keeps an
 * email and a branch name, rebuilds itself from its keys, and feeds Summary. When no client id
 * exists yet, Summary describes the draft; otherwise it describes the saved settings.
 * EmailServicesSetupDraft checks the chosen services, email, branch, send hour and branch purpose
 * in its constructor. Its Read rebuilds it from the inicio.servicios.* keys that FirstRunService
 * writes, and returns null whenever the stored values fail those checks.
 */
using System.Globalization;
using Dalrarel.Access;
using ZenviRel.Core.Interfaces;
using ZenviRel.Reports;

namespace ZenviRel.Services
{
    /// <summary>
    /// A new instance has cut, daily and alert reports on, weekly off, and Enabled false until it
    /// is set.
    /// </summary>
    public sealed class EmailReportSettings
    {
        public bool Enabled { get; set; }
        public string ClientId { get; set; }
        public string BranchId { get; set; }
        public string DatabaseId { get; set; }
        public string Business { get; set; }
        public string Branch { get; set; }
        public string Email { get; set; }
        public string PrimaryMachine { get; set; }
        public bool Cuts { get; set; } = true;
        public bool Daily { get; set; } = true;
        public bool Weekly { get; set; }
        public bool Alerts { get; set; } = true;
        /// <summary>
        /// 8 matches the fallback hour that EmailServicesSetupDraft.Read and
        /// FirstRunService.SaveServicesDraft use when no hour is stored.
        /// </summary>
        public int Hour { get; set; } = 8;
        public string LastDay { get; set; }
        public int LastCut { get; set; }
        public string LastWeek { get; set; }
    }

    public sealed class EmailReportHistory
    {
        public string Id { get; set; }
        public string Kind { get; set; }
        public string Period { get; set; }
        public string State { get; set; }
        public int Attempts { get; set; }
        public string LastError { get; set; }
    }

    /// <summary>
    /// Borrador local de los informes por correo: correo y sucursal guardados
    /// hasta completar la autorización.
    /// </summary>
    public sealed class EmailReportSetupDraft
    {
        /// <summary>
        /// FirstRunService writes EmailKey and BranchKey only when a draft is given, and stores
        /// "configurar" or "omitido" under the same key as ChoiceKey.
        /// </summary>
        public const string EmailKey = "inicio.informes.correo-borrador";
        public const string BranchKey = "inicio.informes.sucursal-borrador";
        public const string ChoiceKey = "inicio.informes.eleccion";

        public string Email { get; }
        public string Branch { get; }

        /// <summary>
        /// A null branch becomes empty and is trimmed, so "  Centro  " is stored as "Centro". An
        /// empty result, more than 100 characters or any control character throws
        /// ArgumentException.
        /// </summary>
        public EmailReportSetupDraft(string email, string branch)
        {
            Email = EmailAccessService.NormalizeEmail(email);
            Branch = (branch ?? "").Trim();
            if (Branch.Length == 0 || Branch.Length > 100
                || System.Linq.Enumerable.Any(Branch, char.IsControl))
                throw new System.ArgumentException(
                    "Escribe el nombre de la sucursal (máximo 100 caracteres), por ejemplo Centro.");
        }

        /// <summary>
        /// A blank stored email means there is no draft. A stored draft that fails the
        /// constructor's checks also reads as null, because only ArgumentException is caught.
        /// </summary>
        public static EmailReportSetupDraft Read(ConfiguracionService config)
        {
            if (string.IsNullOrWhiteSpace(config.Get(EmailKey, ""))) return null;
            try
            {
                return new EmailReportSetupDraft(config.Get(EmailKey, ""), config.Get(BranchKey, ""));
            }
            catch (System.ArgumentException) { return null; }
        }

        /// <summary>
        /// settings must not be null. A missing ClientId decides between the unconfigured and
        /// pending texts, and the draft is only consulted in that case.
        /// </summary>
        public static string Summary(EmailReportSettings settings, EmailReportSetupDraft draft)
        {
            if (string.IsNullOrEmpty(settings.ClientId))
                return draft == null
                    ? "Sin configurar. Puedes añadir tu correo cuando lo necesites."
                    : "Pendiente de verificar: " + draft.Email + " · Sucursal: "
                      + draft.Branch + ". Abre Informes por correo para completar la autorización.";
            return "Correo verificado: " + settings.Email + " · Sucursal: " + settings.Branch + "\n"
                 + (settings.Enabled ? "Envíos automáticos activados; los coordina la principal autorizada."
                    : "Envíos automáticos desactivados. Puedes cambiar tus preferencias.");
        }
    }

    /// <summary>
    /// Borrador de los servicios elegidos en el primer arranque. Se guarda en
    /// las claves inicio.servicios.*.
    /// </summary>
    public sealed class EmailServicesSetupDraft
    {
        /// <summary>
        /// FirstRunService.SaveServicesDraft writes every one of these keys, with "1"/"0" for flags
        /// and an invariant-culture number for the hour.
        /// </summary>
        public const string ChoiceKey = "inicio.servicios.eleccion";
        public const string StateKey = "inicio.servicios.estado";
        public const string EmailKey = "inicio.servicios.correo-borrador";
        public const string BranchKey = "inicio.servicios.sucursal-borrador";
        public const string RecoveryKey = "inicio.servicios.recuperacion";
        public const string CloudKey = "inicio.servicios.nube";
        public const string CutsKey = "inicio.servicios.cortes";
        public const string DailyKey = "inicio.servicios.diario";
        public const string WeeklyKey = "inicio.servicios.semanal";
        public const string AlertsKey = "inicio.servicios.alertas";
        public const string TransfersKey = "inicio.servicios.traspasos";
        public const string BranchPurposeKey = "inicio.servicios.tipo-sucursal";
        public const string HourKey = "inicio.servicios.hora";

        public string Email { get; }
        public string Branch { get; }
        public bool Recovery { get; }
        public bool Cloud { get; }
        public bool Cuts { get; }
        public bool Daily { get; }
        public bool Weekly { get; }
        public bool Alerts { get; }
        public int Hour { get; }
        /// <summary>
        /// True when at least one of cuts, daily or weekly is chosen. The constructor uses it to
        /// decide whether alerts can stay on.
        /// </summary>
        public bool Reports => Cuts || Daily || Weekly;
        public bool Transfers { get; }
        public string BranchPurpose { get; }
        public bool IsVerified => false;

        public EmailServicesSetupDraft(string email, string branch, bool recovery, bool cloud,
            bool cuts, bool daily, bool weekly, bool alerts, int hour,
            bool transfers = false, string branchPurpose = null)
        {
            // Transfers imply cloud. With transfers true and cloud false, cloud becomes true, so
            // the at-least-one check passes and a branch name becomes required.
            cloud |= transfers;
            // Alerts alone do not count as a service: choosing only alerts throws.
            if (!recovery && !cloud && !cuts && !daily && !weekly)
                throw new System.ArgumentException("Elige al menos un servicio o selecciona Omitir y empezar.");
            // The email is trimmed and lowercased before validation, so the comparison with
            // mail.Address below is made on the normalized text.
            Email = (email ?? "").Trim().ToLowerInvariant();
            try
            {
                var mail = new System.Net.Mail.MailAddress(Email);
                if (mail.Address != Email || Email.Length > 254
                    || Email.IndexOf('@') <= 0
                    || System.Linq.Enumerable.Any(Email, char.IsControl)
                    || Email.IndexOfAny(new[] { ' ', '\t', '\r', '\n' }) >= 0)
                    throw new System.FormatException();
            }
            catch (System.Exception ex) when (ex is System.FormatException || ex is System.ArgumentException)
            {
                throw new System.ArgumentException("Escribe un correo válido al que tengas acceso.");
            }

            Branch = (branch ?? "").Trim();
            // The branch may stay empty only when recovery is the sole choice. Cloud or any report
            // requires a name, which is capped at 100 characters.
            if (Branch.Length > 100 || System.Linq.Enumerable.Any(Branch, char.IsControl)
                || (cloud || cuts || daily || weekly) && Branch.Length == 0)
                throw new System.ArgumentException("Escribe el nombre de esta sucursal (máximo 100 caracteres), por ejemplo Centro.");
            if (hour < 0 || hour > 23) throw new System.ArgumentException("Elige una hora de envío de 0 a 23.");
            // branchPurpose is either null or one of three fixed strings. Read turns a stored
            // empty string into null.
            if (branchPurpose != null && branchPurpose != "existing"
                && branchPurpose != "new-business" && branchPurpose != "new-branch")
                throw new System.ArgumentException("Elige cómo conectar esta sucursal.");
            Transfers = transfers;
            BranchPurpose = branchPurpose;
            Recovery = recovery;
            Cloud = cloud;
            Cuts = cuts;
            Daily = daily;
            Weekly = weekly;
            // Alerts survive only alongside a report: alerts true with cuts, daily and weekly all
            // false yields Alerts false.
            Alerts = Reports && alerts;
            Hour = hour;
        }

        /// <summary>
        /// Returns null unless the stored choice is exactly "configurar". A missing hour defaults
        /// to "8", while a non-numeric hour or any failed validation also gives null.
        /// </summary>
        public static EmailServicesSetupDraft Read(ConfiguracionService config)
        {
            if (config.Get(ChoiceKey, "") != "configurar") return null;
            int hour;
            if (!int.TryParse(config.Get(HourKey, "8"),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out hour)) return null;
            try
            {
                return new EmailServicesSetupDraft(
                    config.Get(EmailKey, ""), config.Get(BranchKey, ""),
                    config.GetBool(RecoveryKey, false), config.GetBool(CloudKey, false),
                    config.GetBool(CutsKey, false), config.GetBool(DailyKey, false),
                    config.GetBool(WeeklyKey, false), config.GetBool(AlertsKey, false), hour,
                    config.GetBool(TransfersKey, false),
                    string.IsNullOrEmpty(config.Get(BranchPurposeKey, ""))
                        ? null : config.Get(BranchPurposeKey, ""));
            }
            catch (System.ArgumentException) { return null; }
        }
    }
}
