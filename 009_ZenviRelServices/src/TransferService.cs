using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dalrarel.Access.Backups;
using Dalrarel.Access.Transfers;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;

namespace ZenviRel.Services
{
    /// <summary>Traspasos entre sucursales: trabajo local (TransferRepository) y sincronización con el servidor.</summary>
    public sealed class TransferService
    {
        public TransferService(IDbConnectionFactory factory, TransferClient client, Func<TransferConnection> connection, bool isPrimary, AppSession session)
        {
        }

        public TransferStatus Estado => throw new NotImplementedException();
        public List<TransferDocument> Listar() { throw new NotImplementedException(); }
        public TransferDocument GetDetalle(string id) { throw new NotImplementedException(); }
        public List<Lote> ListarLotesDisponibles(int productId) { throw new NotImplementedException(); }
        public Task<List<TransferPeer>> ListarSucursalesAsync() { throw new NotImplementedException(); }
        public Task HabilitarAsync(CloudReply owner) { throw new NotImplementedException(); }
        public Task HabilitarDesdeCuentaAsync(CloudReply owner, AccountServicesAuthorization authority) { throw new NotImplementedException(); }
        public Task<List<TransferPeer>> DirectorioSucursalesAsync() { throw new NotImplementedException(); }
        public Task<TransferReply> OpcionesDevolucionAsync(string id) { throw new NotImplementedException(); }
        public Task<TransferDocument> DevolverAsync(string id, List<TransferReturnLine> lines, string reason, string operationId) { throw new NotImplementedException(); }
        public Task<TransferDocument> DespacharAsync(string branch, List<TransferSendItem> lines, string note, string operationId) { throw new NotImplementedException(); }
        public TransferDocument GuardarBorrador(string branch, List<TransferSendItem> lines, string note, string operationId) { throw new NotImplementedException(); }
        public Task DespacharBorradorAsync(string id) { throw new NotImplementedException(); }
        public void CancelarBorrador(string id) { throw new NotImplementedException(); }
        public Task CancelarBorradorAsync(string id) { throw new NotImplementedException(); }
        public Task RecibirAsync(string id, List<TransferReceiveItem> lines, string note, string operationId) { throw new NotImplementedException(); }
        public Task SincronizarAsync() { throw new NotImplementedException(); }
        public Task TickAsync() { throw new NotImplementedException(); }
    }

    /// <summary>Token del equipo y contexto del vínculo con que se habla con el servidor de traspasos.</summary>
    public sealed class TransferConnection
    {
        public string DeviceToken { get; set; }
        public TransferContext Context { get; set; }
    }

    public sealed class TransferClient : IDisposable
    {
        public TransferClient(System.Net.Http.HttpMessageHandler handler, string baseUrl) { }
        public void Dispose() { }
    }
}
