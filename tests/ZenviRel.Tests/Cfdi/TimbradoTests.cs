/*
 * Runs invoicing end to end against a local PacServer. A disposable Farmacia builds a temporary
 * database, the services, an admin user, an open cash register, two products, a client and the
 * CFDI settings. It then routes the process-wide default web proxy and certificate check to that
 * server. Each test sells through Vender and drives TimbradoService to stamp, cancel, bill
 * globally or check the CSD, reading the stored documents and folio balance back through
 * CfdiService. Dispose puts the global proxy and certificate callback back before stopping the
 * server and dropping the database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using PacFinkok;
using Xunit;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Enums;
using ZenviRel.Core.Models;
using ZenviRel.Data.Repositories;
using ZenviRel.Services;

namespace ZenviRel.Tests.Cfdi
{
    /// <summary>
    /// A pharmacy with CFDI set up (issuer data, test CSD, PAC account, 10 folios) whose TimbradoService reaches the
    /// PAC stand-in through the default web proxy, as the program reaches it through http_proxy.
    /// </summary>
    public sealed class Farmacia : IDisposable
    {
        /// <summary>
        /// Builds the path of the test certificate or key under the Cfdi/csd folder beside the test
        /// binaries, from a fixed file stem plus the given extension.
        /// </summary>
        public static string Csd(string ext) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cfdi", "csd", "EKU9003173C9" + ext);

        readonly TempDb db = new TempDb();
        readonly PacServer pac;
        readonly IWebProxy proxyAnterior = WebRequest.DefaultWebProxy;
        public ConfiguracionService Config { get; }
        public VentaService Ventas { get; }
        public CfdiService Cfdi { get; }
        public TimbradoService Timbrado { get; }
        /// <summary>
        /// Ids filled by the constructor; Vender needs the user, register and both product ids to
        /// record a sale.
        /// </summary>
        readonly int usuarioId, cajaId, conIva, sinIva, clienteId;

        public Farmacia()
        {
            var productos = new ProductoRepository(db.Factory);
            Config = new ConfiguracionService(new ConfiguracionRepository(db.Factory));
            var prod = new ProductoService(productos, new CategoriaRepository(db.Factory), new InventarioRepository(db.Factory), Config);
            var clientes = new ClienteService(new ClienteRepository(db.Factory));
            Ventas = new VentaService(new VentaRepository(db.Factory), productos, Config, null, new LoteRepository(db.Factory));
            Cfdi = new CfdiService(new CfdiRepository(db.Factory), Config);
            Timbrado = new TimbradoService(Ventas, prod, clientes, Cfdi, Config);

            usuarioId = new UsuarioService(new UsuarioRepository(db.Factory)).Crear(new Usuario { Nombre = "Admin", NombreUsuario = "admin", RolId = 1, Activo = true }, "Secreta123", "2580");
            // Opens a register with an opening amount of zero, since RegistrarVenta needs an open
            // register id.
            cajaId = new CajaService(new CajaRepository(db.Factory)).AbrirCaja(usuarioId, 0m).Id;
            conIva = prod.Crear(new Producto { Nombre = "Crema corporal", PrecioVenta = 116m, Existencia = 50, IvaTasa = 0.16m, ClaveProdServ = "53131600" });
            sinIva = prod.Crear(new Producto { Nombre = "Paracetamol 500 mg", PrecioVenta = 35.50m, Existencia = 50, ClaveProdServ = "51142100" });
            clienteId = clientes.Crear(new Cliente { Nombre = "Laura Méndez", Rfc = "MEGL800101AB1", Cp = "06000", RegimenFiscal = "612", UsoCfdi = "G03", Activo = true });

            // Starts the folio balance at 10, which the tests count down from: one stamp leaves 9,
            // a later global leaves 8, and a recharge of 5 gives 15.
            Config.GuardarVarios(new Dictionary<string, string>
            {
                ["cfdi.activo"] = "1", ["negocio.rfc"] = "EKU9003173C9", ["negocio.razon_social"] = "ESCUELA KEMPER URGATE",
                ["negocio.regimen_fiscal"] = "601", ["negocio.cp"] = "42501", ["cfdi.serie"] = "F",
                ["cfdi.csd_cer_path"] = Csd(".cer"), ["cfdi.csd_key_path"] = Csd(".key"), ["cfdi.csd_password"] = "12345678a",
                ["cfdi.pac_usuario"] = "demo@farmacia.mx", ["cfdi.pac_token"] = "token", ["cfdi.folios_saldo"] = "10"
            });

            // Binding to port 0 lets the OS pick a free loopback port; the listener is stopped at
            // once so PacServer can bind that same port.
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            pac = new PacServer(puerto) { Log = TextWriter.Null };
            pac.Start();
            // FinkokClient leaves HttpWebRequest.Proxy alone, so the default proxy carries its fixed sandbox URL here;
            // the stand-in's certificate is trusted for this test only.
            WebRequest.DefaultWebProxy = new WebProxy(pac.ProxyUrl, true);
            // Accepts a server certificate only when its hash string equals that of the server's
            // own certificate.
            ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, errors) => cert.GetCertHashString() == pac.Certificate.GetCertHashString();
        }

        /// <summary>Sells one cream (16 % IVA, 116.00) and two boxes of paracetamol (exempt, 35.50) in cash.</summary>
        public int Vender(int? cliente = null)
        {
            var lineas = new List<VentaLinea>
            {
                new VentaLinea { ProductoId = conIva, Nombre = "Crema corporal", Cantidad = 1, PrecioUnitario = 116m, PrecioNormal = 116m, IvaTasa = 0.16m },
                new VentaLinea { ProductoId = sinIva, Nombre = "Paracetamol 500 mg", Cantidad = 2, PrecioUnitario = 35.50m, PrecioNormal = 35.50m }
            };
            // Pays 200 in cash, enough for the 116 + 2 × 35.50 = 187.00 total; the out value is
            // discarded.
            return Ventas.RegistrarVenta(lineas, new List<PagoInput> { new PagoInput(MetodoPago.Efectivo, 200m) }, 0m, usuarioId, cajaId, out _, cliente).Id;
        }

        public int ClienteId => clienteId;

        public void Dispose()
        {
            // Both settings are static and process-wide, so they are restored here or later tests
            // in the process would keep going through this proxy.
            WebRequest.DefaultWebProxy = proxyAnterior;
            ServicePointManager.ServerCertificateValidationCallback = null;
            pac.Dispose();
            db.Dispose();
        }
    }

    public class TimbradoTests
    {
        [Fact]
        public void FacturarUnTicket_TimbraConElPacGuardaElXmlGastaUnTimbreYDaElPdf()
        {
            using (var f = new Farmacia())
            {
                int venta = f.Vender(f.ClienteId);
                // Stamps the sale for the same client that was attached to it at sale time.
                var r = f.Timbrado.TimbrarVenta(venta, f.ClienteId);

                Assert.True(r.Ok, r.Mensaje);
                // One stamp takes the balance from 10 to 9.
                Assert.Equal(9, r.FoliosRestantes);
                var doc = f.Cfdi.ObtenerPorVenta(venta);
                Assert.Equal("timbrado", doc.Estado);
                Assert.Equal(r.Uuid, doc.Uuid);
                Assert.Equal("MEGL800101AB1", doc.RfcReceptor);
                // 116 + 2 × 35.50 = 187.00, so the stored total adds no IVA on top of the listed
                // prices.
                Assert.Equal(187.00m, doc.Total);
                Assert.Contains("TimbreFiscalDigital", doc.Xml);

                string pdf = Path.Combine(Path.GetTempPath(), "cfdi-" + Guid.NewGuid().ToString("N") + ".pdf");
                try
                {
                    f.Timbrado.GenerarPdf(doc, pdf);
                    // Checks only that the file starts with the four PDF signature bytes.
                    Assert.Equal("%PDF", new string(File.ReadAllBytes(pdf).Take(4).Select(b => (char)b).ToArray()));
                }
                finally { File.Delete(pdf); }

                // A second click returns the same invoice without spending a folio.
                Assert.Equal(r.Uuid, f.Timbrado.TimbrarVenta(venta, f.ClienteId).Uuid);
                // The balance is still 9 after the repeated call.
                Assert.Equal(9, f.Cfdi.FoliosSaldo);
            }
        }

        [Fact]
        public void ListaCancelaYFacturaGlobalDeLasVentasSinFacturarDelDia()
        {
            using (var f = new Farmacia())
            {
                // Two identical sales; only the first is stamped.
                int conFactura = f.Vender(), sinFacturar = f.Vender();
                var facturada = f.Timbrado.TimbrarVenta(conFactura, null);

                // Cancels with reason code "02", the same code every cancellation in these tests
                // uses.
                var cancelada = f.Timbrado.CancelarCfdi(facturada.Documento.Id, "02");
                Assert.True(cancelada.Ok, cancelada.Mensaje);
                Assert.Equal("cancelado", f.Cfdi.ObtenerPorId(facturada.Documento.Id).Estado);

                // A sale whose invoice was cancelled goes back to the unbilled ones.
                Assert.Equal(new[] { sinFacturar, conFactura }, f.Timbrado.VentasParaGlobal(DateTime.Today, DateTime.Today).Select(v => v.Id));
                // Passes periodicity "01" plus the current month as two digits and the current
                // year, which the XML is then checked to carry.
                var global = f.Timbrado.TimbrarGlobal(DateTime.Today, DateTime.Today, "01", DateTime.Today.ToString("MM"), DateTime.Today.Year.ToString());
                Assert.True(global.Ok, global.Mensaje);
                Assert.Contains("InformacionGlobal Periodicidad=\"01\"", global.Documento.Xml);
                Assert.Equal("global", f.Cfdi.ObtenerPorVenta(sinFacturar).Estado);
                Assert.Empty(f.Timbrado.VentasParaGlobal(DateTime.Today, DateTime.Today));
                // One folio went to the single-sale invoice and one to the global; the
                // cancellation gave none back, so 10 − 2 = 8.
                Assert.Equal(8, f.Cfdi.FoliosSaldo);

                // The list of the day (picked as a date) holds the cancelled invoice, the global and its two sale markers.
                Assert.Equal(4, f.Cfdi.Listar(DateTime.Today, DateTime.Today).Count);

                // Cancelling the global gives its sales back to the unbilled ones.
                Assert.True(f.Timbrado.CancelarCfdi(f.Cfdi.Listar(DateTime.Today, DateTime.Today).Single(d => d.VentaId == null && d.Uuid == global.Uuid).Id, "02").Ok);
                Assert.Equal(2, f.Timbrado.VentasParaGlobal(DateTime.Today, DateTime.Today).Count);
            }
        }

        [Fact]
        public void ProbarCsdYRecargarTimbres()
        {
            using (var f = new Farmacia())
            {
                // Reads the certificate and key with the right password and reports the RFC,
                // certificate number and whether it is in force.
                var info = f.Timbrado.ProbarCsd(Farmacia.Csd(".cer"), Farmacia.Csd(".key"), "12345678a");
                Assert.Equal("EKU9003173C9", info.Rfc);
                Assert.Equal("30001000000500003416", info.NumeroCertificado);
                Assert.True(info.Vigente);
                // A wrong password raises TimbradoException whose message mentions the password.
                Assert.Contains("contraseña", Assert.Throws<TimbradoException>(() => f.Timbrado.ProbarCsd(Farmacia.Csd(".cer"), Farmacia.Csd(".key"), "otra")).Message);

                // Adds 5 to the starting 10 and returns the new balance.
                Assert.Equal(15, f.Cfdi.RecargarFolios(5));
            }
        }

        [Fact]
        public void SinCsdOSinTimbresNoSeFactura_YElPacRechazaLaCancelacionDeUnUuidQueNoTimbro()
        {
            using (var f = new Farmacia())
            {
                int venta = f.Vender();
                // An empty certificate path counts as no CSD, so stamping fails before any folio
                // check.
                f.Config.Guardar("cfdi.csd_cer_path", "");
                Assert.Contains("No está configurado el CSD", Assert.Throws<TimbradoException>(() => f.Timbrado.TimbrarVenta(venta, null)).Message);
                f.Config.Guardar("cfdi.csd_cer_path", Farmacia.Csd(".cer"));
                // With the CSD restored, a zero balance is the next thing to block stamping.
                f.Config.Guardar("cfdi.folios_saldo", "0");
                Assert.Contains("No hay timbres", Assert.Throws<TimbradoException>(() => f.Timbrado.TimbrarVenta(venta, null)).Message);

                f.Config.Guardar("cfdi.folios_saldo", "1");
                var doc = f.Timbrado.TimbrarVenta(venta, null).Documento;
                // A sale with no client is stamped to this fixed receptor RFC.
                Assert.Equal("XAXX010101000", doc.RfcReceptor);
                // Replaces the stored UUID with a random uppercase one the PAC never issued, so
                // the cancellation request names an unknown UUID.
                doc.Uuid = Guid.NewGuid().ToString().ToUpperInvariant();
                f.Cfdi.Actualizar(doc);
                var r = f.Timbrado.CancelarCfdi(doc.Id, "02");
                Assert.False(r.Ok);
                // The PAC's error code and text are passed on in the result message.
                Assert.StartsWith("205: UUID no encontrado", r.Mensaje);
                // A refused cancellation leaves the document stamped.
                Assert.Equal("timbrado", f.Cfdi.ObtenerPorId(doc.Id).Estado);
            }
        }
    }
}
