using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dalrarel.Access.Backups;
using Xunit;
using ZenviRel.Core.Models;
using ZenviRel.Data.Repositories;
using ZenviRel.Services;

namespace ZenviRel.Tests.Nube
{
    public class AccountServicesTests : IDisposable
    {
        readonly NubeStandIn nube = new NubeStandIn();
        public void Dispose() => nube.Dispose();

        /// <summary>J59: the owner signs in and turns on the cloud backup and transfers for a new business.</summary>
        [Fact]
        public async Task Owner_TurnsOnCloudAndTransfers_AndAWrongPasswordIsRefused()
        {
            using (var db = new TempDb())
            {
                var config = new ConfiguracionService(new ConfiguracionRepository(db.Factory));
                config.Guardar("negocio.nombre", "Farmacia Sol");
                var session = new AppSession();
                session.Iniciar(new Usuario { Id = 1, Nombre = "Dueña" }, new HashSet<string> { "configuracion.editar" });
                var cloud = nube.Cloud(db);
                var audit = new List<string>();
                var service = new AccountServicesService(db.Factory, session, null, config, null, null, cloud, null, (user, detail) => audit.Add(detail));
                CloudReply transfersOwner = null;
                service.ConfigureTransfers((owner, authority) => { transfersOwner = owner; return Task.CompletedTask; });
                int verifiedMask = 0;
                service.AccountVerified = (owner, mask) => verifiedMask = mask;
                var choices = new EmailServicesSetupDraft("duena@farmacia.mx", "Centro", false, true, false, false, false, false, 8, true);

                var preparation = await service.Prepare(choices, "clave-segura-1", true);
                var result = await service.Apply(preparation, null, null);

                Assert.True(result.Complete);
                Assert.Equal("Farmacia Sol", result.BusinessName);
                Assert.Equal(1, verifiedMask);
                Assert.Equal(preparation.Owner.AccountId, transfersOwner.AccountId);
                Assert.True(cloud.IsPrimary);
                Assert.Single(await cloud.Backups(preparation.Owner, cloud.State().Branch));
                Assert.Equal("completado", config.Get(EmailServicesSetupDraft.StateKey));
                Assert.Contains(audit, a => a.Contains("principal de Farmacia Sol / Centro"));

                await Assert.ThrowsAsync<CloudRequestException>(() => service.Prepare(choices, "otra-clave-9", false));
            }
        }

        /// <summary>A new database in an account that has branches asks which one; a branch with its own database is refused.</summary>
        [Fact]
        public async Task NewDatabase_InAnAccountWithBranches_AsksForTheBranch()
        {
            using (var first = new TempDb())
            using (var second = new TempDb())
            {
                var owner = await nube.Cloud(first).SignIn("duena@farmacia.mx", "clave-segura-1", true);
                var centro = await nube.Cloud(first).CreateBranch(owner, null, "Farmacia Sol", "Centro");
                await nube.Cloud(first).Link(owner, centro);

                var config = new ConfiguracionService(new ConfiguracionRepository(second.Factory));
                var session = new AppSession();
                session.Iniciar(new Usuario { Id = 1, Nombre = "Dueña" }, new HashSet<string> { "configuracion.editar" });
                var cloud = nube.Cloud(second);
                var service = new AccountServicesService(second.Factory, session, null, config, null, null, cloud, null, null);
                var choices = new EmailServicesSetupDraft("duena@farmacia.mx", "Norte", false, true, false, false, false, false, 8);
                var preparation = await service.Prepare(choices, "clave-segura-1", false);

                var result = await service.Apply(preparation, null, null);
                Assert.True(result.NeedsBranchSelection);
                Assert.Equal(centro.Id, Assert.Single(result.Branches).Id);

                result = await service.Apply(preparation, null, new CloudBranch { Id = centro.Id });
                Assert.Equal("error", result.Cloud.State);
                result = await service.Apply(preparation, null, new CloudBranch { BusinessId = centro.BusinessId });
                Assert.True(result.Complete);
                Assert.Equal("Norte", cloud.State().Branch.Name);
            }
        }
    }
}
