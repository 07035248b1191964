using System;
using Dalrarel.Access.Backups;
using Dalrarel.Access.Reports;
using ZenviRel.Core.Interfaces;

namespace ZenviRel.Services
{
    /// <summary>Vínculo de este equipo con la cuenta en la nube y copias automáticas a la nube.</summary>
    public sealed class CloudBackupService
    {
        public CloudBackupService(IDbConnectionFactory factory, string dataDirectory, string appVersion, bool isLocalData)
        {
        }

        public Func<string, SignedRequest> ReportProof { get; set; }
        public Action AfterPrimaryReplacement { get; set; }

        public bool IsPrimary => throw new NotImplementedException();
        public string BoundAccount => throw new NotImplementedException();
        public string LastError => throw new NotImplementedException();
        public bool AutomaticEnabled => throw new NotImplementedException();
        public int AutomaticMinutes => throw new NotImplementedException();

        public CloudLinkState State() { throw new NotImplementedException(); }
        public string Summary() { throw new NotImplementedException(); }
        public void Tick(bool force) { throw new NotImplementedException(); }
        public void EnsureReportPrimary() { throw new NotImplementedException(); }
    }

    /// <summary>Estado del vínculo: token y equipo, cuenta y sucursal.</summary>
    public sealed class CloudLinkState
    {
        public string DeviceToken { get; set; }
        public string DeviceId { get; set; }
        public string AccountId { get; set; }
        public CloudBranch Branch { get; set; }
    }
}
