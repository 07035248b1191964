using System;
using System.Threading.Tasks;
using Dalrarel.Access.Backups;
using ZenviRel.Core.Interfaces;

namespace ZenviRel.Services
{
    /// <summary>Pasos de la configuración de servicios en línea con la cuenta del dueño.</summary>
    public interface IAccountServicesFlow
    {
    }

    /// <summary>Activa o desactiva los servicios en línea del negocio con la cuenta del dueño.</summary>
    public sealed class AccountServicesService : IAccountServicesFlow
    {
        public AccountServicesService(IDbConnectionFactory factory, AppSession session, AuthService auth, ConfiguracionService config,
            EmailAccessService access, EmailReportService reports, CloudBackupService cloud, Func<DateTimeOffset> clock,
            Action<int?, string> audit)
        {
            this.factory = factory;
            this.session = session;
            this.auth = auth;
            this.config = config;
            this.access = access;
            this.reports = reports;
            this.cloud = cloud;
            this.clock = clock ?? (() => DateTimeOffset.UtcNow);
            this.audit = audit;
        }

        readonly IDbConnectionFactory factory;
        readonly AppSession session;
        readonly AuthService auth;
        readonly ConfiguracionService config;
        readonly EmailAccessService access;
        readonly EmailReportService reports;
        readonly CloudBackupService cloud;
        readonly Func<DateTimeOffset> clock;
        readonly Action<int?, string> audit;
        Func<CloudReply, AccountServicesAuthorization, Task> enableTransfers;

        public Action<CloudReply, int> AccountVerified { get; set; }

        /// <summary>Transfers are turned on through this hook (the transfer service), set once at startup.</summary>
        public void ConfigureTransfers(Func<CloudReply, AccountServicesAuthorization, Task> enable) { enableTransfers = enable; }
    }
}
