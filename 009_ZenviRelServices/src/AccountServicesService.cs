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
        }

        public Action<CloudReply, int> AccountVerified { get; set; }

        public void ConfigureTransfers(Func<CloudReply, AccountServicesAuthorization, Task> enable) { throw new NotImplementedException(); }
    }
}
