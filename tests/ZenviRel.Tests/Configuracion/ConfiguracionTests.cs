/*
 * Tests configuration end to end: values saved in ConfiguracionForm are read back by a new form
 * and appear on the ticket. It also covers the shared data folder of several registers, set up
 * inside a separate AppDomain, along with terminal heartbeats, reset to the starting point, the
 * typed reads and caching of ConfiguracionService, and the SQLite journal mode for each setup. The
 * form test reaches private fields and the private Guardar through reflection, so renaming them in
 * ConfiguracionForm breaks it only at run time. Tests in the Formularios collection don't run in
 * parallel with each other.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Dapper;
using Xunit;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Enums;
using ZenviRel.Core.Models;
using ZenviRel.Data;
using ZenviRel.Data.Database;
using ZenviRel.Data.Repositories;
using ZenviRel.Printing;
using ZenviRel.Services;
using ZenviRel.Tests.Clientes;
using ZenviRel.UI;
using ZenviRel.UI.Forms;

namespace ZenviRel.Tests.Configuracion
{
    [Collection("Formularios")]
    public class ConfiguracionTests
    {
        /// <summary>The services ConfiguracionForm uses, wired as AppServices.Crear wires them, over the store's database.</summary>
        static AppServices Servicios(Tienda t)
        {
            // AppServices is filled by property name through reflection. Each key must match a
            // public property, or GetProperty returns null and the SetValue call fails.
            var s = new AppServices();
            var f = t.Db.Factory;
            var sesion = new AppSession();
            // The session starts as the fixture's cashier, found by CajeroId.
            sesion.Iniciar(t.Usuarios.Listar().Single(u => u.Id == t.CajeroId), null);
            var valores = new Dictionary<string, object>
            {
                ["Factory"] = f, ["Config"] = t.Config, ["Session"] = sesion, ["Auditoria"] = t.Auditoria, ["Printer"] = new ThermalTicketPrinter(),
                ["Terminal"] = new TerminalService(new TerminalRepository(f)),
                ["Informes"] = new EmailReportService(f, new ReportIdentity(t.Db.Path, t.Db.Folder), new EmailReportClient("http://127.0.0.1:1/"), sesion, "equipo", false),
                ["Nube"] = new CloudBackupService(f, t.Db.Folder, "1.0.0", true, "http://127.0.0.1:1/")
            };
            foreach (var v in valores) typeof(AppServices).GetProperty(v.Key).SetValue(s, v.Value);
            return s;
        }

        /// <summary>
        /// Reads a private instance field of the form by name; a wrong name makes GetField return
        /// null, and the call fails.
        /// </summary>
        static T Campo<T>(ConfiguracionForm form, string nombre)
            => (T)typeof(ConfiguracionForm).GetField(nombre, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);

        [Fact]
        public void LoGuardadoEnConfiguracionSeVuelveALeerYSaleEnElTicketLosTotalesYLosPuntos()
        {
            using (var t = new Tienda())
            {
                var s = Servicios(t);
                string logo = Path.Combine(t.Db.Folder, "logo.png");
                // A 100×40 all-black PNG gives the logo editor a real image file to load.
                using (var b = new Bitmap(100, 40)) { using (var g = Graphics.FromImage(b)) g.Clear(Color.Black); b.Save(logo, System.Drawing.Imaging.ImageFormat.Png); }

                using (var form = new ConfiguracionForm(s))
                {
                    // The theme is chosen by the index of the key "oscuro" in UiTheme.Temas, not
                    // by a fixed position.
                    Campo<ComboBox>(form, "_cboTema").SelectedIndex = Array.FindIndex(UiTheme.Temas, x => x.Clave == "oscuro");
                    Campo<TextBox>(form, "_txtNombre").Text = "Farmacia San Jorge";
                    Campo<TextBox>(form, "_txtMensaje").Text = "Gracias por su visita";
                    // Index 0 of the width combo is read back below as "58 mm".
                    Campo<ComboBox>(form, "_cboAncho").SelectedIndex = 0;
                    Campo<TextBox>(form, "_txtMoneda").Text = "MX$";
                    Campo<CheckBox>(form, "_chkImpActivo").Checked = true;
                    // Tax is on at 8% and added on top, because the included box is cleared.
                    Campo<TextBox>(form, "_txtTasa").Text = "8";
                    Campo<CheckBox>(form, "_chkImpIncluido").Checked = false;
                    Campo<CheckBox>(form, "_chkPuntos").Checked = true;
                    Campo<TextBox>(form, "_txtPuntosPorPeso").Text = "20";
                    Campo<BusinessLogoEditor>(form, "_logo").LoadFile(logo);
                    // Guardar is private and takes a single argument, false here.
                    typeof(ConfiguracionForm).GetMethod("Guardar", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { false });
                }

                // A second form built on the same services must show what the first one saved.
                using (var otra = new ConfiguracionForm(s))
                {
                    Assert.Equal("Azul noche (oscuro)", Campo<ComboBox>(otra, "_cboTema").Text);
                    Assert.Equal("58 mm", Campo<ComboBox>(otra, "_cboAncho").Text);
                    Assert.Equal("8", Campo<TextBox>(otra, "_txtTasa").Text);
                    Assert.False(Campo<CheckBox>(otra, "_chkImpIncluido").Checked);
                    Assert.Equal("20", Campo<TextBox>(otra, "_txtPuntosPorPeso").Text);
                }
                // The theme is stored by its key, while the combo shows its label.
                Assert.Equal("oscuro", t.Config.Get(ConfigKeys.UiTema));

                int cliente = t.Clientes.Crear(new Cliente { Nombre = "Ana" });
                var venta = t.Vender(cliente, MetodoPago.Efectivo, Tienda.Linea(t.Producto("Paracetamol", 100m), 1));
                // 100 plus 8% tax on top gives 108.
                Assert.Equal(108m, venta.Total);
                // At one point per 20 pesos, 108 / 20 = 5.4, and 5 points are kept.
                Assert.Equal(5m, venta.PuntosGenerados);
                var ticket = t.Ventas.ConstruirTicket(venta, "Ana", 108m, 0m);
                Assert.Equal(58, ticket.AnchoMm);
                // The ticket carries the 58 mm logo raster that the form stored under Raster58Key.
                Assert.Equal(t.Config.Get(BusinessLogoEditor.Raster58Key), ticket.LogoRaster);
                string texto = s.Printer.VistaPreviaTexto(ticket);
                Assert.Contains("Farmacia San Jorge", texto);
                Assert.Contains("Gracias por su visita", texto);
                // The MX$ symbol prefixes the total, written with two decimals.
                Assert.Contains("MX$108.00", texto);
                // Exactly one audit row exists for the configuration edit.
                using (var c = t.Db.Factory.CreateOpenConnection())
                    Assert.Equal(1, c.ExecuteScalar<int>("SELECT COUNT(*) FROM auditoria WHERE accion = 'configuracion.editar'"));
            }
        }

        /// <summary>Runs AppPaths in an AppDomain whose base folder is a copy of the program, as a register would after a restart.</summary>
        public sealed class Caja : MarshalByRefObject
        {
            /// <summary>
            /// Runs inside the other domain, where AppPaths has its own static state and the copied
            /// folder as its AppDirectory. It returns only strings, which cross back to the test's
            /// domain by value.
            /// </summary>
            public string[] ConfigurarEstaCaja(string compartida)
            {
                // "Configurar esta caja" saves the folder; the next start takes it over portable.flag.
                AppPaths.GuardarRutaDatos(compartida);
                // Right after saving, the data folder is the shared one, multi-register is on, and
                // the database path lies inside that folder.
                var r = new List<string> { AppPaths.DataDirectory, AppPaths.EsMulticaja + "", AppPaths.DatabasePath };
                // A route file holding only spaces must raise an IOException rather than be read
                // as a path.
                File.WriteAllText(Path.Combine(AppPaths.AppDirectory, AppPaths.ArchivoRutaDatos), "  ");
                try { AppPaths.RutaDatosConfigurada(); r.Add("sin error"); }
                catch (IOException e) { r.Add(e.Message); }
                // After the route is cleared, with portable.flag still present, there is no route
                // and EsPortable is true.
                AppPaths.GuardarRutaDatos("");
                r.Add((AppPaths.RutaDatosConfigurada() ?? "ninguna") + " " + AppPaths.EsPortable);
                // Deleting portable.flag turns portable mode off.
                File.Delete(Path.Combine(AppPaths.AppDirectory, "portable.flag"));
                r.Add((AppPaths.RutaDatosConfigurada() ?? "ninguna") + " " + AppPaths.EsPortable);
                return r.ToArray();
            }
        }

        [Fact]
        public void DosCajasEnLaCarpetaCompartidaVenCadaUnaLasVentasDeLaOtra()
        {
            using (var db = new TempDb(false))
            {
                // app is the copied program folder, and bin is the test's own base directory.
                string app = Path.Combine(db.Folder, "app"), bin = AppDomain.CurrentDomain.BaseDirectory;
                Directory.CreateDirectory(app);
                // Copying the ZenviRel assemblies lets the new domain load Caja and AppPaths from
                // app.
                foreach (var dll in Directory.GetFiles(bin, "ZenviRel.*.dll")) File.Copy(dll, Path.Combine(app, Path.GetFileName(dll)));
                File.WriteAllText(Path.Combine(app, "portable.flag"), "");
                // A new domain gives AppPaths fresh static state and app as its base directory.
                var dominio = AppDomain.CreateDomain("caja", null, new AppDomainSetup { ApplicationBase = app });
                string[] r;
                // Caja is created inside the domain and used through a proxy, and the domain is
                // unloaded even if the call throws.
                try { r = ((Caja)dominio.CreateInstanceAndUnwrap(typeof(Caja).Assembly.FullName, typeof(Caja).FullName)).ConfigurarEstaCaja(db.Folder); }
                finally { AppDomain.Unload(dominio); }

                // The first three results are the data folder, the multi-register flag and the
                // database path; r[1] and r[2] feed the factories below.
                Assert.Equal(new[] { db.Folder, "True", db.Path }, r.Take(3));
                Assert.Contains("datos.ruta está vacío", r[3]);
                Assert.Equal(new[] { "ninguna True", "ninguna False" }, r.Skip(4));

                // Both registers open the shared database as AppServices.Crear does with that folder, and each sells.
                var cajas = new[] { new SqliteConnectionFactory(r[2], bool.Parse(r[1])), new SqliteConnectionFactory(r[2], bool.Parse(r[1])) };
                // Both factories run DbInitializer on the same file, so the second run finds it
                // already set up.
                foreach (var f in cajas) DbInitializer.Inicializar(f);
                int usuario = new AuthService(new UsuarioRepository(cajas[0])).AsegurarUsuarioAdmin().Id;
                int caja = new CajaService(new CajaRepository(cajas[0])).AbrirCaja(usuario, 0m).Id;
                var p = new Producto { Nombre = "Ibuprofeno", PrecioVenta = 48m, Existencia = 10m, Unidad = "pieza", Activo = true };
                p.Id = new ProductoRepository(cajas[0]).Crear(p);
                // Each register gets its own VentaService over its own factory, with a null fourth
                // argument.
                var ventas = cajas.Select(f => new VentaService(new VentaRepository(f), new ProductoRepository(f), new ConfiguracionService(new ConfiguracionRepository(f)), null)).ToArray();
                foreach (var v in ventas)
                    v.RegistrarVenta(new List<VentaLinea> { Tienda.Linea(p, 1) }, new List<PagoInput> { new PagoInput(MetodoPago.Efectivo, 48m) }, 0m, usuario, caja, out _);

                // Folios come from the shared database, so the two sales get V000001 and V000002
                // and each register lists both.
                foreach (var v in ventas)
                    Assert.Equal(new[] { "V000001", "V000002" }, v.ListarTickets(DateTime.Today, DateTime.Today).Select(x => x.Folio).OrderBy(x => x));
            }
        }

        [Fact]
        public void ElLatidoRegistraEstaCajaYLaListaMarcaFueraDeLineaALaQueCalla()
        {
            using (var db = new TempDb())
            {
                // TerminalService registers this machine, and the repository is used directly to
                // add a second register named CAJA2.
                var repo = new TerminalRepository(db.Factory);
                var terminales = new TerminalService(repo);
                terminales.Latido("1.0.0", "Ana");
                repo.Latido("CAJA2", "1.0.0", "Luis");
                // CAJA2's last activity is moved UmbralSegundos + 30 seconds into the past,
                // written in the same text format as the stored values.
                using (var c = db.Factory.CreateOpenConnection())
                    c.Execute("UPDATE terminales SET ultima_actividad = @f WHERE equipo = 'CAJA2'",
                        new { f = DateTime.Now.AddSeconds(-(TerminalService.UmbralSegundos + 30)).ToString("yyyy-MM-dd HH:mm:ss") });

                var lista = terminales.Listar().ToDictionary(x => x.Equipo);
                var esta = lista[Environment.MachineName];
                // This machine is marked both as itself and as online, with the user passed to
                // Latido.
                Assert.True(esta.EsEsteEquipo && esta.EnLinea);
                Assert.Equal("Ana", esta.Usuario);
                Assert.False(lista["CAJA2"].EnLinea || lista["CAJA2"].EsEsteEquipo);

                // Olvidar removes CAJA2, leaving only this machine in the list.
                terminales.Olvidar("CAJA2");
                Assert.Equal(new[] { Environment.MachineName }, terminales.Listar().Select(x => x.Equipo));
            }
        }

        [Fact]
        public void RestablecerAlPuntoInicial_BorraOperacionYCatalogos_YConservaUsuariosYConfiguracion()
        {
            using (var t = new Tienda())
            {
                // The user count is taken before the reset, to check that it survives.
                int cliente = t.Clientes.Crear(new Cliente { Nombre = "Ana" }), usuarios = t.Usuarios.Listar().Count;
                t.Config.Guardar("puntos.activo", "1");
                t.Vender(cliente, MetodoPago.Efectivo, Tienda.Linea(t.Producto("Paracetamol", 35m), 2));
                t.Config.Guardar("negocio.nombre", "Farmacia San Jorge");

                // After the reset, the checks below expect sales, payments, points, register
                // sessions, products, customers and the audit to be empty, while users and
                // settings remain.
                new MantenimientoService(new MantenimientoRepository(t.Db.Factory)).RestablecerAlPuntoInicial();

                using (var c = t.Db.Factory.CreateOpenConnection())
                {
                    foreach (var tabla in new[] { "ventas", "detalle_ventas", "pagos_venta", "cliente_puntos", "caja_sesiones", "productos", "clientes", "auditoria" })
                        Assert.True(c.ExecuteScalar<int>("SELECT COUNT(*) FROM " + tabla) == 0, tabla);
                    Assert.Equal(usuarios, c.ExecuteScalar<int>("SELECT COUNT(*) FROM usuarios"));
                }
                // A new ConfiguracionService reads the stored values fresh, instead of the cached
                // values another instance may hold.
                var config = new ConfiguracionService(new ConfiguracionRepository(t.Db.Factory));
                Assert.Equal("Farmacia San Jorge", config.NegocioNombre);
                // The folio counter is back at 1.
                Assert.Equal(1, config.GetInt(ConfigKeys.FolioConsecutivo));
            }
        }

        [Fact]
        public void ConfiguracionService_LeeTiposConSusValoresPorDefecto_YNoVeLoQueOtraCajaGuardaHastaRecargar()
        {
            using (var db = new TempDb())
            {
                var repo = new ConfiguracionRepository(db.Factory);
                var c = new ConfiguracionService(repo);
                // Values are stored as text, and the typed Get methods parse them when read.
                c.GuardarVarios(new Dictionary<string, string>
                {
                    ["a.bool"] = "TRUE", ["b.bool"] = "si", ["a.int"] = "12x", ["a.dec"] = "0.16", ["b.dec"] = "1,5"
                });
                Assert.Equal("def", c.Get("no.existe", "def"));
                Assert.True(c.GetBool("a.bool"));
                // "si" reads as false even with a true default: a present but unrecognised value
                // gives false, and the default applies only to a missing key.
                Assert.False(c.GetBool("b.bool", true));
                Assert.True(c.GetBool("no.existe", true));
                // "12x" is not an integer, so the default 7 comes back.
                Assert.Equal(7, c.GetInt("a.int", 7));
                Assert.Equal(0.16m, c.GetDecimal("a.dec"));
                // "1,5" reads as 15, not 1.5, because the comma isn't taken as a decimal
                // separator.
                Assert.Equal(15m, c.GetDecimal("b.dec"));
                Assert.Equal(2.5m, c.GetDecimal("no.existe", 2.5m));
                // With nothing stored, the typed properties give their defaults: an 80 mm ticket,
                // drawer opening on, tax included but not active at 0.16, and "$" as the symbol.
                Assert.True(c.TicketAncho == 80 && c.AbrirCajon && c.ImpuestoIncluido && !c.ImpuestoActivo && c.ImpuestoTasa == 0.16m && c.MonedaSimbolo == "$");

                // A second instance, as another register would, saves 58, but c keeps its cached
                // 80 until Recargar.
                new ConfiguracionService(repo).Guardar("ticket.ancho", "58");
                Assert.Equal(80, c.TicketAncho);
                c.Recargar();
                Assert.Equal(58, c.TicketAncho);
            }
        }

        [Theory]
        [InlineData(false, "wal")]
        [InlineData(true, "delete")]
        public void DbInitializer_UnaCajaUsaWal_YVariasCajasElDiarioDeReversion(bool multicaja, string modo)
        {
            using (var db = new TempDb())
            {
                // TempDb started it as a single register; opening it again for several changes the mode.
                var factory = new SqliteConnectionFactory(db.Path, multicaja);
                // Inicializar sets the journal mode from the factory's multi-register flag: WAL
                // for one register and a rollback journal (delete) for several.
                DbInitializer.Inicializar(factory);
                using (var c = factory.CreateOpenConnection())
                    Assert.Equal(modo, c.ExecuteScalar<string>("PRAGMA journal_mode"));
            }
        }
    }
}
