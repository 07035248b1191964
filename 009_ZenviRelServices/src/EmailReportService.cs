using System;
using Dalrarel.Access.Reports;
using ZenviRel.Core.Interfaces;

namespace ZenviRel.Services
{
    /// <summary>Informes por correo (corte, diario, semanal, alertas) enviados en segundo plano.</summary>
    public sealed class EmailReportService
    {
        public EmailReportService(IDbConnectionFactory factory, IReportIdentity identity, EmailReportClient client, AppSession session,
            string machine, bool dataNotLocal)
        {
        }

        public Action EnsureCloudPrimary { get; set; }
        public Action AfterVerified { get; set; }
        public Action RetireIdentity { get; set; }

        public void Tick(DateTime now) { throw new NotImplementedException(); }
        public EmailReportSettings Settings() { throw new NotImplementedException(); }
        public SignedRequest CloudProof(string operation) { throw new NotImplementedException(); }
        public void RetireForCloudTransfer() { throw new NotImplementedException(); }
        public System.Threading.Tasks.Task BeginReports(string email, string branch) { throw new NotImplementedException(); }
        public System.Threading.Tasks.Task ConfirmReports(string code) { throw new NotImplementedException(); }
        public void SaveSettings(bool enabled, bool cuts, bool daily, bool weekly, bool alerts, int hour) { throw new NotImplementedException(); }
        public System.Collections.Generic.List<EmailReportHistory> History(int max = 50) { throw new NotImplementedException(); }
    }

    public sealed class EmailReportClient : IDisposable
    {
        public EmailReportClient(string baseUrl) { }
        public void Dispose() { }
    }

    public static class EmailReportLocation
    {
        public static bool IsLocalData(string dataDirectory) { throw new NotImplementedException(); }
    }
}
