using System;
using System.Threading.Tasks;
using Dalrarel.Access.Backups;
using Dapper;
using ZenviRel.Data.Repositories;
using ZenviRel.Services;
using ZenviRel.Tests.Nube;

namespace ZenviRel.Tests.Traspasos
{
    /// <summary>One branch's installation: a database with its administrator signed in, linked to the stand-in as the branch's primary.</summary>
    public sealed class Sucursal : IDisposable
    {
        public TempDb Db { get; } = new TempDb();
        public AppSession Session { get; } = new AppSession();
        public CloudBackupService Cloud { get; private set; }
        public TransferService Traspasos { get; private set; }
        /// <summary>
        /// Reads the link state on each access, so it works only after Vinculada has linked the
        /// branch.
        /// </summary>
        public string Id => Cloud.State().Branch.Id;

        /// <summary>
        /// Steps run in order: setup, login, session, link, transfer service, enable. Enabling
        /// needs the link, because the connection callback gives null until a branch is linked.
        /// </summary>
        public static async Task<Sucursal> Vinculada(NubeStandIn nube, CloudReply owner, CloudBranch branch)
        {
            var s = new Sucursal();
            new FirstRunService(s.Db.Factory).Completar("Ana", "ana", "clave-segura1", "Farmacia Sol", "", "", (EmailServicesSetupDraft)null, "4826");
            var auth = new AuthService(new UsuarioRepository(s.Db.Factory));
            var ana = auth.Login("ana", "clave-segura1");
            s.Session.Iniciar(ana, auth.ObtenerPermisos(ana.Id));
            s.Cloud = nube.Cloud(s.Db);
            await s.Cloud.Link(owner, branch);
            // The connection as AppServices builds it from the link state.
            s.Traspasos = new TransferService(s.Db.Factory, new TransferClient(null, nube.Server.BaseUrl + "farmacia-local-traspasos/api/v1/"), () =>
            {
                // Returns null while no branch is linked; otherwise it copies the account,
                // business, branch, database, device and generation from the link state.
                var estado = s.Cloud.State();
                return estado?.Branch == null ? null : new TransferConnection
                {
                    DeviceToken = estado.DeviceToken,
                    Context = new Dalrarel.Access.Transfers.TransferContext
                    {
                        AccountId = estado.AccountId, BusinessId = estado.Branch.BusinessId, BusinessName = estado.Branch.Business, BranchId = estado.Branch.Id,
                        BranchName = estado.Branch.Name, DatabaseId = estado.Branch.DatabaseId, DeviceId = estado.DeviceId, Generation = estado.Branch.Generation
                    }
                };
            }, true, s.Session);
            // Enables transfers with the owner's sign-in reply.
            await s.Traspasos.HabilitarAsync(owner);
            return s;
        }

        /// <summary>A product (medicine data: paracetamol by default) with one lot per (code, expiry, quantity).</summary>
        public int Producto(string nombre, string codigo, string sustancia, params (string Lote, string Caducidad, decimal Cantidad)[] lotes)
        {
            using (var c = Db.Factory.CreateOpenConnection())
            {
                // The product's stock is the sum of its lots; for example, lots of 3 and 2 give an
                // existencia of 5.
                decimal total = 0;
                foreach (var l in lotes) total += l.Cantidad;
                int id = c.ExecuteScalar<int>("INSERT INTO productos(nombre,codigo_barras,sustancia_activa,laboratorio,existencia) VALUES(@nombre,@codigo,@sustancia,'Lab MX',@total);SELECT last_insert_rowid();",
                    new { nombre, codigo, sustancia, total = total.ToString(System.Globalization.CultureInfo.InvariantCulture) });
                foreach (var l in lotes)
                    c.Execute("INSERT INTO lotes(producto_id,codigo_lote,fecha_caducidad,cantidad,costo,activo) VALUES(@id,@Lote,@Caducidad,@cantidad,'12.5',1)",
                        new { id, l.Lote, l.Caducidad, cantidad = l.Cantidad.ToString(System.Globalization.CultureInfo.InvariantCulture) });
                return id;
            }
        }

        /// <summary>
        /// Looks up a lot's id by product and lot code.
        /// </summary>
        public int Lote(int producto, string codigo) { using (var c = Db.Factory.CreateOpenConnection()) return c.ExecuteScalar<int>("SELECT id FROM lotes WHERE producto_id=@producto AND codigo_lote=@codigo", new { producto, codigo }); }

        public decimal Existencia(int producto) { using (var c = Db.Factory.CreateOpenConnection()) return c.ExecuteScalar<decimal>("SELECT existencia FROM productos WHERE id=@producto", new { producto }); }

        /// <summary>Quantity of each of the product's lots, as "code:quantity" in id order.</summary>
        public string Lotes(int producto) { using (var c = Db.Factory.CreateOpenConnection()) return string.Join(" ", c.Query<string>("SELECT codigo_lote||':'||cantidad FROM lotes WHERE producto_id=@producto ORDER BY id", new { producto })); }

        public void Dispose() => Db.Dispose();
    }
}
