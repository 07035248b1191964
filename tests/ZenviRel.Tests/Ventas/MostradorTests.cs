/*
 * Runs each sales-counter and cash job once on a fresh Mostrador and checks what it leaves behind:
 * totals and tax, payments net of change, cash movements, stock and lot quantities, folios,
 * prescriptions, pending tickets, a PDF note, equivalent products, the cash cut and notices.
 * Several checks query the tables directly through Valor to see what the services stored.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Models;
using ZenviRel.Reports;
using ZenviRel.Services;
using ZenviRel.UI;

namespace ZenviRel.Tests.Ventas
{
    /// <summary>One short pass through each sales-counter and cash job, on the real services and repositories.</summary>
    public class MostradorTests
    {
        [Fact]
        public void Cobro_DosProductosYUnServicio_EfectivoYTarjeta_EscribeVentaPagosCajaExistenciasYLotes()
        {
            using (var m = new Mostrador())
            {
                int para = m.Producto("PARA", 35m, 40m);
                m.Producto("SHAMP", 89m, 40m, iva: 0.16m);
                int lote = m.Lote(para, "L-1", 30, 40m);
                int caja = m.AbrirCaja(500m);

                // PARA is found by its barcode, SHAMP by its key, and the service line comes from
                // Manual: 2 × 35 + 89 + 30 = 189.
                var lineas = new[] { m.Linea("750PARA", 2m), m.Linea("SHAMP"), Mostrador.Manual("Toma de presión", 30m) };
                var v = m.Vender(caja, lineas, efectivo: 150m, tarjeta: 89m);

                Assert.Equal("V000001", v.Folio);
                Assert.Equal(189m, v.Total);
                // Only SHAMP carries tax, 16 % included in its 89: 89 − 89 / 1.16 ≈ 12.28.
                Assert.Equal(12.28m, v.Impuesto);
                Assert.Equal(189m, m.Valor<decimal>("SELECT monto FROM movimientos_caja WHERE tipo = 'venta'"));
                Assert.Equal(38m, m.Productos.ObtenerPorId(para).Existencia);
                // The 2 pieces leave both the product stock and lot L-1, each going from 40 to 38.
                Assert.Equal(38m, m.Lotes.ObtenerPorId(lote).Cantidad);
                // The manual service line is stored without a product id.
                Assert.Equal(1L, m.Valor<long>("SELECT COUNT(*) FROM detalle_ventas WHERE producto_id IS NULL"));
                // The first sale takes folio V000001 and moves the stored counter to 2.
                Assert.Equal("2", m.Valor<string>("SELECT valor FROM configuracion WHERE clave = 'folio.consecutivo'"));

                // The lookup lists it and reads it back with its lot.
                var resumen = Assert.Single(m.Ventas.ListarTickets(DateTime.Today, DateTime.Today));
                var leida = m.Ventas.ObtenerPorId(resumen.Id);
                Assert.Equal("L-1", Assert.Single(leida.Detalles[0].Lotes).CodigoLote);
                // Cash is stored net of the 50 change.
                Assert.Equal(new[] { "efectivo 100", "tarjeta 89" }, leida.Pagos.Select(p => p.Metodo + " " + p.Monto.ToString("0")).OrderBy(x => x));
            }
        }

        [Fact]
        public void Cobro_SinProductosORecetaFaltante_SeRechazaSinEscribir()
        {
            using (var m = new Mostrador())
            {
                m.Producto("AMOX", 95m, 10m, receta: true);
                int caja = m.AbrirCaja();
                // An empty ticket is refused here, and a prescription product sold without a
                // Receta is refused below; the final count of one sale shows that neither attempt
                // wrote a row.
                Assert.Throws<VentaException>(() => m.Vender(caja, new VentaLinea[0], 0m));
                var rx = new[] { m.Linea("AMOX") };
                Assert.True(m.Ventas.RequiereReceta(rx));
                Assert.Throws<VentaException>(() => m.Vender(caja, rx, 95m));

                var v = m.Vender(caja, rx, 95m, receta: new Receta { Medico = "Dr. Pérez", Cedula = "123" });
                Assert.Equal("Dr. Pérez", m.Valor<string>("SELECT medico FROM recetas WHERE venta_id = @Id", new { v.Id }));
                Assert.Equal(1L, m.Valor<long>("SELECT COUNT(*) FROM ventas"));
            }
        }

        [Fact]
        public void Descuento_PorcentajeDeTodaLaVenta_SeRecalculaSobreElTotal()
        {
            using (var m = new Mostrador())
            {
                m.Producto("IBU", 48m, 10m);
                m.Producto("VITC", 35m, 10m);
                var t = new TicketEnVenta { DescuentoGeneralPorcentaje = 10m };
                t.Lineas.Add(m.Linea("IBU"));
                t.Lineas.Add(m.Linea("VITC", 2m));
                t.RecalcularDescuentos();
                // 10 % of 48 + 2 × 35 = 118 gives 11.80, which leaves a total of 106.20.
                Assert.Equal(11.80m, t.DescuentoGeneral);
                Assert.Equal(106.20m, m.Ventas.CalcularTotales(t.Lineas, t.DescuentoGeneral).Total);
            }
        }

        [Fact]
        public void Pendiente_SeGuardaConSusLineasYSeRecuperaUnaVez()
        {
            using (var m = new Mostrador())
            {
                m.Producto("IBU", 48m, 10m);
                var p = new Pendiente { Numero = 3, UsuarioId = m.Usuario, DescuentoGeneral = 5m, TotalCalculado = 91m };
                p.Lineas.Add(m.Linea("IBU", 2m));
                int id = m.Pendientes.Guardar(p);

                var leido = m.Pendientes.ObtenerPorId(id);
                Assert.Equal(5m, leido.DescuentoGeneral);
                Assert.Equal(2m, Assert.Single(leido.Lineas).Cantidad);
                // After Eliminar the pending ticket is no longer listed, so it can be recovered
                // only once.
                m.Pendientes.Eliminar(id);
                Assert.Empty(m.Pendientes.Listar());
            }
        }

        [Fact]
        public void NotaCarta_DeUnaVenta_SeGuardaComoPdf()
        {
            using (var m = new Mostrador())
            {
                m.Producto("IBU", 48m, 10m);
                var v = m.Vender(m.AbrirCaja(), new[] { m.Linea("IBU") }, 48m);
                var venta = m.Ventas.ObtenerPorId(v.Id);
                var doc = new NotaVentaDocument(m.Ventas.ConstruirTicket(venta, venta.UsuarioNombre, venta.Total, 0m), venta.ClienteNombre, venta.ClienteRfc, venta.Estado);
                string pdf = Path.Combine(m.Db.Folder, "nota.pdf");
                doc.SavePdf(pdf);
                Assert.Equal(1, doc.PageCount);
                // The saved file starts with the PDF signature.
                Assert.Equal("%PDF", new string(File.ReadAllText(pdf).Take(4).ToArray()));
            }
        }

        [Fact]
        public void Verificador_EquivalentesDeLaMismaSustancia_ElMasBaratoPrimero()
        {
            using (var m = new Mostrador())
            {
                int para = m.Producto("PARA", 35m, 10m, sustancia: "Paracetamol");
                m.Producto("TEMPRA", 58m, 10m, sustancia: "paracetamol");
                m.Producto("GENERICO", 20m, 10m, sustancia: "Paracetamol");
                m.Producto("IBU", 48m, 10m, sustancia: "Ibuprofeno");
                // The substance match ignores case, so TEMPRA's lowercase paracetamol counts. The
                // product itself and IBU are left out, and GENERICO at 20 comes before TEMPRA at
                // 58.
                Assert.Equal(new[] { "GENERICO", "TEMPRA" }, m.Productos.Equivalentes(para).Select(p => p.Nombre));
            }
        }

        [Fact]
        public void Caja_AperturaMovimientosCorteYTurnos()
        {
            using (var m = new Mostrador())
            {
                m.Producto("IBU", 48m, 10m);
                int caja = m.AbrirCaja(500m);
                // A user can have only one open register, so a second opening is refused while
                // this one is open.
                Assert.Throws<InvalidOperationException>(() => m.AbrirCaja());
                m.Caja.RegistrarEntrada(caja, 200m, "Cambio", m.Usuario);
                m.Caja.RegistrarSalida(caja, 50m, "Garrafones", m.Usuario);
                // A withdrawal with a blank reason is refused.
                Assert.Throws<ArgumentException>(() => m.Caja.RegistrarSalida(caja, 10m, " ", m.Usuario));
                m.Vender(caja, new[] { m.Linea("IBU", 2m) }, efectivo: 100m);   // 96 in cash, 4 change
                m.Vender(caja, new[] { m.Linea("IBU") }, efectivo: 0m, tarjeta: 48m);

                var r = m.Caja.CalcularResumen(caja);
                Assert.Equal(2, r.NumeroVentas);
                Assert.Equal(96m, r.TotalEfectivo);
                Assert.Equal(48m, r.TotalTarjeta);
                // The 500 fund + 96 in cash sales + 200 entered − 50 withdrawn = 746; card sales
                // do not count toward cash.
                Assert.Equal(500m + 96m + 200m - 50m, r.EfectivoEsperado);

                var corte = m.Caja.CerrarCaja(caja, 740m, m.Usuario);
                // The counted amount minus the expected one: 740 − 746 = −6.
                Assert.Equal(-6m, corte.Diferencia);
                Assert.Null(m.Caja.ObtenerAbiertaDeUsuario(m.Usuario));
                Assert.Equal(746m, Assert.Single(m.Caja.ListarCortes(DateTime.Today, DateTime.Today)).EfectivoEsperado);
            }
        }

        [Fact]
        public void Avisos_LoteCaducadoYCuentaPorCobrar()
        {
            using (var m = new Mostrador())
            {
                int ibu = m.Producto("IBU", 48m, 10m);
                m.Lote(ibu, "VIEJO", -3, 2m);
                int cliente = m.Clientes.Crear(new Cliente { Nombre = "Consultorio" });
                m.Vender(m.AbrirCaja(), new[] { m.Linea("IBU") }, 0m, credito: 48m, cliente: cliente);

                var avisos = new NotificacionService(m.Productos, m.Lotes, m.Credito, m.Caja, new BackupService(m.Db.Path), m.Config).Generar();
                // Here the notice for the expired lot VIEJO comes first, and the credit sale adds
                // a notice for accounts receivable.
                Assert.Equal("caducado", avisos[0].Tipo);
                Assert.Contains(avisos, a => a.Tipo == "cartera" && a.Accion == "cartera");
            }
        }
    }
}
