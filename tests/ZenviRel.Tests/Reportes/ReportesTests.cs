/*
 * Uses the Tienda helper to sell products and then checks promotions, sales reports and exports,
 * and the audit log. Each test builds its own Tienda and disposes it at the end. Most assertions
 * compare several figures at once by packing them into object arrays in a fixed order.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Dapper;
using Xunit;
using ZenviRel.Core.Enums;
using ZenviRel.Core.Models;
using ZenviRel.Tests.Clientes;

namespace ZenviRel.Tests.Reportes
{
    public class ReportesTests
    {
        [Fact]
        public void Promocion2x1_SeAplicaEnLaVenta_YSeReporta()
        {
            using (var t = new Tienda())
            {
                var p = t.Producto("Complejo B", 40m);
                t.Promociones.Crear(new Promocion { Nombre = "2x1 Complejo B", ProductoId = p.Id, Tipo = "dos_por_uno", Activa = true });
                var venta = t.Vender(null, MetodoPago.Efectivo, Tienda.Linea(p, 5));
                // Five units at 40 under a 2x1 promotion make 2 free pairs, so 3 units are paid: 3
                // × 40 = 120.
                Assert.Equal(120m, venta.Total);

                var r = t.Promociones.Reporte(DateTime.Today, DateTime.Today).Single();
                // Order: name, 1 sale, 2 pairs, 5 units, 120 revenue, and 80 savings (the 2 free
                // units × 40).
                Assert.Equal(new object[] { "2x1 Complejo B", 1, 2, 5m, 120m, 80m }, new object[] { r.Nombre, r.Ventas, r.Pares, r.Unidades, r.Ingreso, r.Ahorro });
            }
        }

        [Fact]
        public void ReporteDelRango_SeExportaEnPdfExcelYCsv_YParaElContador()
        {
            using (var t = new Tienda())
            {
                var p = t.Producto("Paracetamol", 35m, costo: 15m);
                int cli = t.Clientes.Crear(new Cliente { Nombre = "Ana", Rfc = "TOEA800101AB1" });
                t.Vender(cli, MetodoPago.Tarjeta, Tienda.Linea(p, 2));
                var rep = t.Reportes.VentasRango(DateTime.Today.AddDays(-7), DateTime.Today);
                // Two units at 35 give 70, all paid by card; the estimated profit is (35 − 15) × 2
                // = 40.
                Assert.Equal(new object[] { 1, 70m, 70m, 40m }, new object[] { rep.NumeroVentas, rep.TotalVendido, rep.TotalTarjeta, rep.UtilidadEstimada });

                string pdf = Path.Combine(t.Db.Folder, "r.pdf"), xlsx = Path.Combine(t.Db.Folder, "r.xlsx"), csv = Path.Combine(t.Db.Folder, "r.csv");
                t.Reportes.ExportarPdf(rep, pdf);
                t.Reportes.ExportarExcel(rep, xlsx);
                t.Reportes.ExportarCsv(rep, csv);
                // A PDF file begins with the "%PDF" header, so only the first characters are read.
                Assert.StartsWith("%PDF", File.ReadAllText(pdf).Substring(0, 8));
                // An xlsx file is a zip archive; the product row is expected in the third
                // worksheet part.
                using (var zip = ZipFile.OpenRead(xlsx))
                    Assert.Contains("Paracetamol", new StreamReader(zip.GetEntry("xl/worksheets/sheet3.xml").Open()).ReadToEnd());
                // The CSV line for the card total carries the amount with a dot and two decimals.
                Assert.Contains("Tarjeta,70.00", File.ReadAllText(csv));

                var fact = t.Reportes.Facturacion(DateTime.Today, DateTime.Today);
                Assert.Equal("TOEA800101AB1", fact.Single().ClienteRfc);
                string contador = Path.Combine(t.Db.Folder, "f.csv");
                t.Reportes.ExportarFacturacionCsv(fact, DateTime.Today, DateTime.Today, contador);
                // The accountant's file lists the RFC, customer name and product in that order.
                Assert.Contains("TOEA800101AB1,Ana,Paracetamol", File.ReadAllText(contador));
            }
        }

        [Fact]
        public void ReporteTotalizaPorDia_PorUsuario_YPorFormaDePago()
        {
            using (var t = new Tienda())
            {
                var p = t.Producto("Gasas", 10m);
                int otro = t.Usuarios.Crear(new Usuario { Nombre = "Beto", NombreUsuario = "beto", RolId = 3 }, "secreta", "");
                var ayer = t.Vender(null, MetodoPago.Efectivo, Tienda.Linea(p, 1));
                t.Vender(null, MetodoPago.Efectivo, Tienda.Linea(p, 2));
                var hoy = t.Vender(null, MetodoPago.Transferencia, Tienda.Linea(p, 4));
                using (var c = t.Db.Factory.CreateOpenConnection())
                {
                    // The first sale moves to yesterday noon, and the transfer sale moves to Beto.
                    // That leaves yesterday with 10, and today with 2 sales: 20 cash plus 40
                    // transfer, making 60.
                    c.Execute("UPDATE ventas SET fecha = @f WHERE id = @id", new { f = DateTime.Today.AddDays(-1).AddHours(12), id = ayer.Id });
                    c.Execute("UPDATE ventas SET usuario_id = @otro WHERE id = @id", new { otro, id = hoy.Id });
                }

                Assert.Equal(10m, t.Reportes.VentasDelDia(DateTime.Today.AddDays(-1)).TotalVendido);
                var rep = t.Reportes.VentasDelDia(DateTime.Today);
                Assert.Equal(new object[] { 2, 60m, 20m, 40m, 0m }, new object[] { rep.NumeroVentas, rep.TotalVendido, rep.TotalEfectivo, rep.TotalTransferencia, rep.TotalTarjeta });
                // The per-user breakdown must list Beto with 40 before the Tienda's default
                // cashier with 20.
                Assert.Equal(new[] { "Beto:40", "Cajera Uno:20" }, rep.PorUsuario.Select(u => u.UsuarioNombre + ":" + u.Total.ToString("0")));
            }
        }

        [Fact]
        public void BitacoraListaLoRegistradoEnElPeriodo()
        {
            using (var t = new Tienda())
            {
                t.Auditoria.Registrar(t.CajeroId, "credito.abono", "clientes", "1", "Abono $50.00 · Tarjeta");
                var a = t.Auditoria.Listar(DateTime.Today, DateTime.Today).Single(x => x.Accion == "credito.abono");
                Assert.Equal(new[] { "Cajera Uno", "Abono $50.00 · Tarjeta" }, new[] { a.UsuarioNombre, a.Detalle });
                // A range from three days ago to yesterday excludes today's entry, so the list is
                // empty.
                Assert.Empty(t.Auditoria.Listar(DateTime.Today.AddDays(-3), DateTime.Today.AddDays(-1)));
            }
        }
    }
}
