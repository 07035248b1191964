/*
 * Drives AccountServicesService against NubeStandIn and temporary databases. The assertions show
 * it checking the owner's cloud credentials, linking the database to a branch, uploading a backup
 * and starting transfers. Two tests call Prepare and then Apply directly and inspect the result,
 * the configuration and the callbacks. The third shows AccountServicesForm, clicks its buttons and
 * reads its labels. The form's async handlers post continuations to the current
 * SynchronizationContext, and the test thread runs no message loop, so that test installs Pump and
 * drains it after each click.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalrarel.Access.Backups;
using Xunit;
using ZenviRel.Core.Models;
using ZenviRel.Data.Repositories;
using ZenviRel.Services;
using ZenviRel.Tests.Acceso;
using ZenviRel.UI.Forms;

namespace ZenviRel.Tests.Nube
{
    /// <summary>
    /// Tests in the Formularios collection run one at a time, not in parallel with each other.
    /// </summary>
    [Collection("Formularios")]
    public class AccountServicesTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own NubeStandIn, which
        /// Dispose releases afterwards.
        /// </summary>
        readonly NubeStandIn nube = new NubeStandIn();
        public void Dispose() => nube.Dispose();

        /// <summary>The owner signs in and turns on the cloud backup and transfers for a new business.</summary>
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
                // Only the factory, session, configuration, cloud client and audit callback are
                // given. The callback collects each detail string so the test can search them
                // later.
                var service = new AccountServicesService(db.Factory, session, null, config, null, null, cloud, null, (user, detail) => audit.Add(detail));
                CloudReply transfersOwner = null;
                // The transfers callback records the owner it was started with, and it returns a
                // completed task so Apply has nothing to wait on.
                service.ConfigureTransfers((owner, authority) => { transfersOwner = owner; return Task.CompletedTask; });
                int verifiedMask = 0;
                service.AccountVerified = (owner, mask) => verifiedMask = mask;
                var choices = new EmailServicesSetupDraft("duena@farmacia.mx", "Centro", false, true, false, false, false, false, 8, true);

                // Prepare checks the credentials with the cloud before anything changes, and Apply
                // then works from its result, so the two calls must come in this order.
                var preparation = await service.Prepare(choices, "clave-segura-1", true);
                var result = await service.Apply(preparation, null, null);

                Assert.True(result.Complete);
                Assert.Equal("Farmacia Sol", result.BusinessName);
                Assert.Equal(1, verifiedMask);
                Assert.Equal(preparation.Owner.AccountId, transfersOwner.AccountId);
                // The first database linked to the new business becomes the primary one, and Apply
                // has already uploaded one backup to its branch.
                Assert.True(cloud.IsPrimary);
                Assert.Single(await cloud.Backups(preparation.Owner, cloud.State().Branch));
                // Finishing writes "completado" under the draft's state key in the local
                // configuration.
                Assert.Equal("completado", config.Get(EmailServicesSetupDraft.StateKey));
                Assert.Contains(audit, a => a.Contains("principal de Farmacia Sol / Centro"));

                // The account now exists, so Prepare with a different password is refused by the
                // cloud with CloudRequestException.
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
                // The first database creates the account and a branch and links itself to that
                // branch, so the branch already has its own database.
                var owner = await nube.Cloud(first).SignIn("duena@farmacia.mx", "clave-segura-1", true);
                var centro = await nube.Cloud(first).CreateBranch(owner, null, "Farmacia Sol", "Centro");
                await nube.Cloud(first).Link(owner, centro);

                var config = new ConfiguracionService(new ConfiguracionRepository(second.Factory));
                var session = new AppSession();
                session.Iniciar(new Usuario { Id = 1, Nombre = "Dueña" }, new HashSet<string> { "configuracion.editar" });
                var cloud = nube.Cloud(second);
                var service = new AccountServicesService(second.Factory, session, null, config, null, null, cloud, null, null);
                var choices = new EmailServicesSetupDraft("duena@farmacia.mx", "Norte", false, true, false, false, false, false, 8);
                // The second database uses the same account and password, so Prepare succeeds
                // against the existing account.
                var preparation = await service.Prepare(choices, "clave-segura-1", false);

                // The account has branches and none was chosen, so Apply does not finish; it
                // returns the branches to pick from.
                var result = await service.Apply(preparation, null, null);
                Assert.True(result.NeedsBranchSelection);
                Assert.Equal(centro.Id, Assert.Single(result.Branches).Id);

                // Choosing the branch already linked to the first database ends in the "error"
                // cloud state.
                result = await service.Apply(preparation, null, new CloudBranch { Id = centro.Id });
                Assert.Equal("error", result.Cloud.State);
                // Passing only the business id, with no branch id, completes by creating a branch
                // named after the draft's branch name.
                result = await service.Apply(preparation, null, new CloudBranch { BusinessId = centro.BusinessId });
                Assert.True(result.Complete);
                Assert.Equal("Norte", cloud.State().Branch.Name);
            }
        }

        /// <summary>
        /// Cuenta y nube: a user with a recovery e-mail types a new address, is asked for the local password,
        /// corrects a wrong one and retries, and the stand-in gets the request.
        /// </summary>
        [Fact]
        public void RegisteredUser_ChangesTheRecoveryAddress_WithTheLocalPassword()
        {
            // The context is saved here and restored in finally, because form.Show and
            // SetSynchronizationContext replace it for this thread.
            var previous = SynchronizationContext.Current;
            var pump = new Pump();
            try
            {
                using (var n = new NubeLocal())
                {
                    // Registers the current recovery address with the code NubeLocal exposes, so
                    // the form starts with a user who already has one.
                    var start = n.Correo.BeginEmail("duena@farmacia.mx", "admin123").GetAwaiter().GetResult();
                    n.Correo.ConfirmEmail(start.RequestId, n.Code).GetAwaiter().GetResult();
                    // Clears AccessSent before the form runs; AccessMail is measured from a
                    // baseline further down instead.
                    n.Nube.Store.AccessSent.Clear();
                    var config = new ConfiguracionService(new ConfiguracionRepository(n.Db.Factory));
                    var service = new AccountServicesService(n.Db.Factory, n.Session, n.Auth, config, n.Correo, n.Reports(), nube.Cloud(n.Db), null, null);
                    using (var form = new AccountServicesForm(null, () => service, service.Defaults(), null, null))
                    {
                        form.Show();
                        // Set after Show, which installs the Windows Forms context.
                        SynchronizationContext.SetSynchronizationContext(pump);
                        // Finds a control by name anywhere in the form's tree; Single fails the
                        // test if the name is missing or appears twice.
                        T Find<T>(string name) where T : Control => (T)form.Controls.Find(name, true).Single();
                        void Click(string name)
                        {
                            Find<Button>(name).PerformClick();
                            // PerformClick starts the async handler, and running Pump until IsBusy
                            // is false lets its continuations finish before the test reads the
                            // controls.
                            pump.Until(() => !form.IsBusy);
                        }
                        var password = Find<TextBox>("PasswordLocal");
                        // The local password box stays hidden until the account address is edited.
                        Assert.False(password.Visible);
                        Find<TextBox>("CorreoCuenta").Text = "nueva@farmacia.mx";
                        Assert.True(password.Visible);

                        password.Text = "equivocada";
                        Click("ActivarServicios");
                        Assert.Contains("La contraseña actual no es correcta.", Find<Label>("EstadoServicios").Text);
                        // After the refusal the password box is enabled again so the password can
                        // be corrected.
                        Assert.True(password.Enabled);

                        // Baseline count, so the next assertion sees only the mails sent by the
                        // retry.
                        int mails = n.Nube.Store.AccessMail.Count;
                        password.Text = "admin123";
                        Click("ReintentarServicios");
                        Assert.True(Find<TextBox>("CodigoRecuperacion").Visible);
                        // The current address confirms the change first, then the new one gets its code.
                        Assert.Equal("duena@farmacia.mx", n.Nube.Store.AccessMail.Skip(mails).Single().Item1);
                        Assert.Contains("enviamos a duena@farmacia.mx", Find<Label>("EstadoServicios").Text);
                        // NubeLocal's code confirms the current address, and only then does the
                        // new address get its own code mail.
                        Find<TextBox>("CodigoRecuperacion").Text = n.Code;
                        Click("ConfirmarCodigos");
                        Assert.Equal("nueva@farmacia.mx", n.Nube.Store.AccessMail.Last().Item1);
                        Assert.Contains("enviamos a nueva@farmacia.mx", Find<Label>("EstadoServicios").Text);
                    }
                }
            }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }

        /// <summary>Runs the form's continuations on the test's thread, which pumps no window messages.</summary>
        internal sealed class Pump : SynchronizationContext
        {
            /// <summary>
            /// Queue of posted continuations; any thread can add to it, and only Until drains it,
            /// on the test thread.
            /// </summary>
            readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
            public override void Post(SendOrPostCallback d, object state) => work.Add(() => d(state));
            /// <summary>
            /// Runs posted work in order until done is true, or until 30 seconds pass with nothing
            /// posted. A handler that never finishes therefore cannot hold the test forever, and
            /// the assertions that follow see the unfinished state.
            /// </summary>
            public void Until(Func<bool> done) { while (!done() && work.TryTake(out var next, 30000)) next(); }
        }
    }
}
