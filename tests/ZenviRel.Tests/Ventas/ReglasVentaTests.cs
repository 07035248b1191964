/*
 * Checks the rules the sales services apply, on a fresh Mostrador per test: how a general discount
 * is spread and taxed, when promotions apply, how lots are chosen and drawn down, how points are
 * earned and redeemed, how the credit limit holds, and what cancelling with a return does to
 * stock, lots and cash. CalcularTotales changes the lines it is given, so their price and pair
 * fields are read after calling it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Models;
using ZenviRel.Services;

namespace ZenviRel.Tests.Ventas
{
    /// <summary>The rules the sales jobs rest on: totals, promotions, lots, points, credit and returns.</summary>
    public class ReglasVentaTests
    {
        [Fact]
        public void Totales_ElDescuentoGeneralSeRepartePorLineaParaElIvaIncluido_YSinTasasRigeLaConfiguracion()
        {
            using (var m = new Mostrador())
            {
                m.Producto("SHAMP", 116m, 10m, iva: 0.16m);
                m.Producto("PARA", 100m, 10m);
                // 21.60 is 10 % of 216 and is spread by each line's share, so SHAMP's 116 carries
                // 11.60 and PARA's 100 carries 10.
                var t = m.Ventas.CalcularTotales(new[] { m.Linea("SHAMP"), m.Linea("PARA") }, 21.60m);
                Assert.Equal(216m, t.Subtotal);
                Assert.Equal(21.60m, t.Descuento);
                Assert.Equal(14.40m, t.Impuesto);       // (116 - 11.60) - (116 - 11.60) / 1.16
                Assert.Equal(194.40m, t.Total);

                // With no line rate the configured tax applies: 16 % added on top when not included.
                m.Config.Guardar("impuesto.activo", "1");
                m.Config.Guardar("impuesto.incluido", "0");
                // PARA has no rate of its own, so the configured 16 % is added to its 100: tax 16,
                // total 116.
                t = m.Ventas.CalcularTotales(new[] { m.Linea("PARA") }, 0m);
                Assert.Equal(16m, t.Impuesto);
                Assert.Equal(116m, t.Total);
            }
        }

        [Fact]
        public void Promociones_PrecioEspecialY2x1_NoSeAplicanAMayoreoNiConDescuentoManual()
        {
            using (var m = new Mostrador())
            {
                int vitc = m.Producto("VITC", 42m, 10m);
                int suero = m.Producto("SUERO", 28m, 10m, mayoreo: 25m);
                m.Promociones.Crear(new Promocion { Nombre = "Oferta", ProductoId = vitc, PrecioPromo = 35m, Activa = true });
                m.Promociones.Crear(new Promocion { Nombre = "2x1", ProductoId = suero, Tipo = "dos_por_uno", Activa = true });

                var especial = m.Linea("VITC", 2m);
                var dosPorUno = m.Linea("SUERO", 3m);
                // VITC sells at its special price, 2 × 35 = 70. Three SUERO make one pair, so one
                // unit is free: 84 − 28 = 56, for 126 in all.
                var t = m.Ventas.CalcularTotales(new[] { especial, dosPorUno }, 0m);
                Assert.Equal(35m, especial.PrecioUnitario);
                Assert.Equal(1, dosPorUno.ParesPromocion);
                Assert.Equal(70m + 84m - 28m, t.Total);

                // A manual discount on a line puts its special price back to 42, and wholesale on
                // the 2x1 line clears its pairs and sets the wholesale price of 25.
                especial.Descuento = 1m;
                dosPorUno.AplicarMayoreo(true);
                m.Ventas.CalcularTotales(new[] { especial, dosPorUno }, 0m);
                Assert.Equal(42m, especial.PrecioUnitario);
                Assert.Equal(0, dosPorUno.ParesPromocion);
                Assert.Equal(25m, dosPorUno.PrecioUnitario);
            }
        }

        [Fact]
        public void Lotes_ElegidoOFefo_SaltaLoCaducado_TomaLaCaducidadMasProxima_YElRestoSaleDeLaExistenciaSinLote()
        {
            using (var m = new Mostrador())
            {
                // A stock of 20 against lots of 5 + 6 + 4 = 15 leaves 5 units outside any lot; CAD
                // has already expired, and PRONTO expires before TARDE.
                int para = m.Producto("PARA", 10m, 20m);
                int caducado = m.Lote(para, "CAD", -1, 5m);
                int tarde = m.Lote(para, "TARDE", 200, 6m);
                int pronto = m.Lote(para, "PRONTO", 20, 4m);
                int caja = m.AbrirCaja();

                var elegida = m.Linea("PARA");
                // A lot chosen by hand is used as given even though another expires sooner: TARDE
                // goes from 6 to 5.
                elegida.LotesSeleccionados = new List<VentaLote> { new VentaLote { LoteId = tarde, Cantidad = 1m } };
                m.Vender(caja, new[] { elegida }, 10m);
                Assert.Equal(5m, m.Lotes.ObtenerPorId(tarde).Cantidad);

                // With no lot chosen, 11 units are drawn by nearest expiry, skipping CAD: 4 from
                // PRONTO, 5 from TARDE and 2 from the units outside any lot.
                var v = m.Vender(caja, new[] { m.Linea("PARA", 11m) }, 110m);
                Assert.Equal(5m, m.Lotes.ObtenerPorId(caducado).Cantidad);
                Assert.Equal(0m, m.Lotes.ObtenerPorId(pronto).Cantidad);
                Assert.Equal(0m, m.Lotes.ObtenerPorId(tarde).Cantidad);
                // 9 from lots; the other 2 come from the 5 units no lot accounts for.
                Assert.Equal(new[] { "PRONTO 4", "TARDE 5" }, m.Ventas.ObtenerPorId(v.Id).Detalles[0].Lotes.Select(l => l.CodigoLote + " " + l.Cantidad.ToString("0")));
                // Stock is now 20 − 1 − 11 = 8, of which 5 sit in the expired CAD, so only 3 can
                // be sold and a sale of 4 is refused.
                Assert.Throws<InvalidOperationException>(() => m.Vender(caja, new[] { m.Linea("PARA", 4m) }, 40m));
            }
        }

        [Fact]
        public void Puntos_SeGananPorCadaDiezPesosYSeCanjeanComoDescuento()
        {
            using (var m = new Mostrador())
            {
                m.Config.Guardar("puntos.activo", "1");
                m.Config.Guardar("puntos.valor_punto", "0.5");
                m.Producto("PARA", 30m, 10m);
                int cliente = m.Clientes.Crear(new Cliente { Nombre = "Ana" });
                int caja = m.AbrirCaja();

                // 3 × 30 = 90 earns one point per 10, which gives 9 points.
                Assert.Equal(9m, m.Vender(caja, new[] { m.Linea("PARA", 3m) }, 90m, cliente: cliente).PuntosGenerados);
                // Redeeming 10 points against a balance of 9 is refused.
                Assert.Throws<VentaException>(() => m.Vender(caja, new[] { m.Linea("PARA") }, 30m, cliente: cliente, puntos: 10m));

                var v = m.Vender(caja, new[] { m.Linea("PARA") }, 25.50m, cliente: cliente, puntos: 9m);
                // 9 points at 0.5 each take 4.50 off the 30.
                Assert.Equal(4.50m, v.DescuentoPuntos);
                Assert.Equal(25.50m, v.Total);
                Assert.Equal(2m, m.Puntos.Saldo(cliente));   // 9 - 9 + floor(25.50 / 10)
            }
        }

        [Fact]
        public void Credito_RequiereClienteYRespetaElLimite()
        {
            using (var m = new Mostrador())
            {
                m.Producto("PARA", 40m, 10m);
                int cliente = m.Clientes.Crear(new Cliente { Nombre = "Ana", LimiteCredito = 100m });
                int caja = m.AbrirCaja();

                // Credit without a customer is refused.
                Assert.Throws<VentaException>(() => m.Vender(caja, new[] { m.Linea("PARA") }, 0m, credito: 40m));
                m.Vender(caja, new[] { m.Linea("PARA", 2m) }, 0m, credito: 80m, cliente: cliente);
                // The 80 already owed plus 30 more would make 110 against a limit of 100, so the
                // sale is refused and the balance stays at 80.
                var ex = Assert.Throws<VentaException>(() => m.Vender(caja, new[] { m.Linea("PARA") }, 10m, credito: 30m, cliente: cliente));
                Assert.Contains("límite", ex.Message);
                Assert.Equal(80m, m.Credito.Saldo(cliente));
            }
        }

        [Fact]
        public void Devolucion_RegresaExistenciasYLotes_ElEfectivoSaleSoloDeOtraCaja()
        {
            using (var m = new Mostrador())
            {
                int para = m.Producto("PARA", 10m, 10m);
                int lote = m.Lote(para, "L-1", 30, 10m);
                int caja1 = m.AbrirCaja(100m);
                var misma = m.Vender(caja1, new[] { m.Linea("PARA", 3m) }, 30m);
                var otra = m.Vender(caja1, new[] { m.Linea("PARA", 2m) }, 20m);

                // The boolean asks for stock to be put back; the sale belongs to the register that
                // is still open, so no cash withdrawal is recorded.
                var r = m.Ventas.CancelarConDevolucion(misma.Id, m.Usuario, "Devolución", true, m.Caja.ObtenerAbiertaDeUsuario(m.Usuario));
                Assert.False(r.SalidaCajaRegistrada);
                // After both sales 10 − 3 − 2 = 5 remain; the 3 returned units bring stock and lot
                // L-1 back to 8.
                Assert.Equal(8m, m.Productos.ObtenerPorId(para).Existencia);
                Assert.Equal(8m, m.Lotes.ObtenerPorId(lote).Cantidad);
                Assert.Equal(120m, m.Caja.CalcularResumen(caja1).EfectivoEsperado);   // the returned sale no longer counts

                // The expected cash is the 100 fund plus the 20 sale still standing, 120, and the
                // register is closed at exactly that amount.
                m.Caja.CerrarCaja(caja1, 120m, m.Usuario);
                int caja2 = m.AbrirCaja();
                // This sale belongs to the closed register, so its 20 leave the newly opened one
                // as a withdrawal.
                r = m.Ventas.CancelarConDevolucion(otra.Id, m.Usuario, "Devolución", true, m.Caja.ObtenerAbiertaDeUsuario(m.Usuario));
                Assert.True(r.SalidaCajaRegistrada);
                Assert.Equal(20m, m.Caja.CalcularResumen(caja2).TotalSalidas);
                // A sale that has already been cancelled cannot be cancelled again.
                Assert.Throws<InvalidOperationException>(() => m.Ventas.CancelarConDevolucion(otra.Id, m.Usuario, "Otra vez", true, null));
            }
        }

        [Fact]
        public void Devolucion_TicketAntiguoSinLotes_SoloSeCancelaSinReintegrar()
        {
            using (var m = new Mostrador())
            {
                int para = m.Producto("PARA", 10m, 10m);
                m.Lote(para, "L-1", 30, 10m);
                int caja = m.AbrirCaja();
                var v = m.Vender(caja, new[] { m.Linea("PARA", 3m) }, 30m);
                // Clears the sale's lot record so that it reads as a ticket with no lots.
                m.Ejecutar("UPDATE ventas SET lotes_registrados = 0; DELETE FROM venta_lotes");
                var actual = m.Caja.ObtenerAbiertaDeUsuario(m.Usuario);

                // For such a ticket, asking to put stock back is refused. Cancelling without
                // restock succeeds and leaves stock at 10 − 3 = 7.
                Assert.Throws<InvalidOperationException>(() => m.Ventas.CancelarConDevolucion(v.Id, m.Usuario, "Devolución", true, actual));
                m.Ventas.CancelarConDevolucion(v.Id, m.Usuario, "Devolución", false, actual);
                Assert.Equal("cancelada", m.Ventas.ObtenerPorId(v.Id).Estado);
                Assert.Equal(7m, m.Productos.ObtenerPorId(para).Existencia);
            }
        }
    }
}
