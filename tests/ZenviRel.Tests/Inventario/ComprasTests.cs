/*
 * Exercises purchasing end to end through a Tienda. It covers supplier CRUD, a direct purchase
 * that raises stock, writes lots and may overwrite cost, and the static Gs1Parser on scanned
 * strings. It also covers a receiving session that two Tienda instances over one database fill in
 * together before one of them confirms it into a purchase. The tests read results back through the
 * services instead of trusting the objects they passed in, so the assertions check what was
 * stored.
 */
using System;
using System.Linq;
using Xunit;
using ZenviRel.Core;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Models;

namespace ZenviRel.Tests.Inventario
{
    /// <summary>Suppliers, purchases with lots, GS1 codes and receiving shared by two registers.</summary>
    public class ComprasTests
    {
        /// <summary>
        /// GS1 group separator (ASCII 29), which ends a variable-length field such as the lot when
        /// another field follows it.
        /// </summary>
        const char GS = '\u001d';

        [Fact]
        public void Proveedores_SeCreanEditanYEliminan()
        {
            using (var t = new Tienda())
            {
                var p = new Proveedor { Nombre = "  Farmacéutica Sur ", Telefono = "555" };
                // Crear returns the new id, and Actualizar and Eliminar need that id on the object
                // to find the row.
                p.Id = t.Proveedores.Crear(p);
                p.Contacto = "Ana";
                t.Proveedores.Actualizar(p);
                // The lookup matches the name without its padding, so this also checks that Crear
                // trims Nombre.
                Assert.Equal("Ana", t.Proveedores.Listar().Single(x => x.Nombre == "Farmacéutica Sur").Contacto);
                t.Proveedores.Eliminar(p.Id);
                Assert.Empty(t.Proveedores.Listar());
                // A name made only of whitespace is rejected when the supplier is created.
                Assert.Throws<ArgumentException>(() => t.Proveedores.Crear(new Proveedor { Nombre = " " }));
            }
        }

        [Fact]
        public void Compra_DeDosLotesDeUnProveedorNuevoSubeExistenciaCreaLotesYActualizaCosto()
        {
            using (var t = new Tienda())
            {
                var p = t.Producto("7501000000012", 5m, costo: 10m);
                int proveedor = t.Proveedores.Crear(new Proveedor { Nombre = "Distribuidora Norte" });
                // Traced: the total is 10 × 11 + 4 × 12.5 = 110 + 50 = 160, and stock is 5 + 10 +
                // 4 = 19. With true, the purchase is allowed to overwrite the product's cost, as
                // the next test shows by passing false.
                var compra = t.Compras.RegistrarCompra(proveedor, new[]
                {
                    new CompraLinea { ProductoId = p.Id, Nombre = p.Nombre, Cantidad = 10m, CostoUnitario = 11m, CodigoLote = "A1", FechaCaducidad = DateTime.Today.AddMonths(6) },
                    new CompraLinea { ProductoId = p.Id, Nombre = p.Nombre, Cantidad = 4m, CostoUnitario = 12.5m, CodigoLote = "B2", FechaCaducidad = DateTime.Today.AddMonths(18) },
                }, "Factura 100", true, t.Admin.Id);

                Assert.Equal(160m, t.Compras.ObtenerPorId(compra.Id).Total);
                var actual = t.Productos.ObtenerPorId(p.Id);
                Assert.Equal(19m, actual.Existencia);
                // The cost is replaced by the last line's cost, not averaged.
                Assert.Equal(12.5m, actual.Costo);
                // Each line with a lot code becomes its own lot; the expected order A1, B2 is also
                // the order of their expiry dates.
                Assert.Equal(new[] { "A1", "B2" }, t.Lotes.ListarPorProducto(p.Id).Select(l => l.CodigoLote));
                // The list is filtered by a date range (today to today) and by supplier, and each
                // row carries the supplier's name.
                Assert.Equal("Distribuidora Norte", t.Compras.Listar(DateTime.Today, DateTime.Today, proveedor).Single().ProveedorNombre);
            }
        }

        [Fact]
        public void Compra_SinActualizarCostoConservaElCostoYRechazaCantidadesNoPositivas()
        {
            using (var t = new Tienda())
            {
                var p = t.Producto("7501000000012", 0m, costo: 10m);
                // A null supplier is accepted, and false leaves Costo at 10 although the line
                // costs 9, while stock still rises from 0 to 3.
                t.Compras.RegistrarCompra(null, new[] { new CompraLinea { ProductoId = p.Id, Cantidad = 3m, CostoUnitario = 9m } }, "", false, t.Admin.Id);
                var actual = t.Productos.ObtenerPorId(p.Id);
                Assert.Equal(10m, actual.Costo);
                Assert.Equal(3m, actual.Existencia);
                // Without lot or expiry no lot is written.
                Assert.Empty(t.Lotes.ListarPorProducto(p.Id, false));
                // A zero quantity is refused with ArgumentException.
                Assert.Throws<ArgumentException>(() => t.Compras.RegistrarCompra(null, new[] { new CompraLinea { ProductoId = p.Id, Nombre = "x", Cantidad = 0m } }, "", true, t.Admin.Id));
            }
        }

        [Fact]
        public void Gs1_LeeGtinCaducidadLoteYCantidadConSeparadoresYPrefijo()
        {
            // Traced: the "]d2" symbology prefix is skipped. AI 01 takes a fixed 14-digit GTIN,
            // and AI 17 takes YYMMDD, where day 00 is expected to mean the month's last day. AI 10
            // takes the lot up to GS, and AI 30 takes the quantity 12 to the end of the string.
            Assert.True(Gs1Parser.TryParse("]d2010750100000001217281200" + "10LOTE-7" + GS + "3012", out var d));
            // The GTIN keeps all 14 digits, including the leading zero that the 13-digit EAN used
            // elsewhere lacks.
            Assert.Equal("07501000000012", d.Gtin);
            Assert.Equal(new DateTime(2028, 12, 31), d.Caducidad);
            Assert.Equal("LOTE-7", d.Lote);
            Assert.Equal(12m, d.Cantidad);

            // Human-readable form, and a variable field last needs no separator.
            Assert.True(Gs1Parser.TryParse("(01)07501000000029(17)270315(10)AB12", out d));
            Assert.Equal(new DateTime(2027, 3, 15), d.Caducidad);
            Assert.Equal("AB12", d.Lote);
            // Without AI 30 the quantity stays null rather than 0.
            Assert.Null(d.Cantidad);

            Assert.False(Gs1Parser.TryParse("0107501000000013", out _));           // bad check digit
            Assert.False(Gs1Parser.TryParse("010750100000001217281332", out _));   // month 13
            Assert.False(Gs1Parser.TryParse("7501000000012", out _));              // a plain EAN is not GS1
            Assert.True(Gs1Parser.TryParse("10LOTE9", out d));                      // well formed, without GTIN
            // A string with only a lot still parses, so callers must cope with a null Gtin.
            Assert.Null(d.Gtin);
        }

        [Fact]
        public void RecepcionCompartida_DosCajasCapturanLaMismaFacturaYUnaLaConfirma()
        {
            // caja2 is built on caja1's database, so both registers use one file while each has
            // its own services and session.
            using (var caja1 = new Tienda())
            using (var caja2 = new Tienda(caja1))
            {
                var medicina = caja1.Producto("7501000000012", 2m, costo: 10m);
                var granel = caja1.Producto("7501000000029", 0m, costo: 50m, unidad: "granel");
                int proveedor = caja1.Proveedores.Crear(new Proveedor { Nombre = "Distribuidora Norte" });

                // Opening by supplier and invoice returns the already open session. The second
                // folio differs in case and has a trailing space, yet it still matches.
                var r1 = caja1.Recepciones.Abrir(proveedor, "FA-12");
                var r2 = caja2.Recepciones.Abrir(proveedor, "fa-12 ");
                Assert.Equal(r1.Id, r2.Id);

                string gs1 = "01075010000000121728120010L-9" + GS + "306";
                // This GS1 string carries quantity 6. Scanning it again from the other register
                // returns the same line id and adds to that line, giving 6 + 6 = 12.
                int partida = caja1.Recepciones.Escanear(r1.Id, gs1);
                Assert.Equal(partida, caja2.Recepciones.Escanear(r1.Id, gs1));
                // A plain EAN of the granel product adds a line at quantity 0, as asserted below.
                int kilos = caja2.Recepciones.Escanear(r1.Id, "7501000000029");
                var leida = caja1.Recepciones.Obtener(r1.Id);
                Assert.Equal(12m, leida.Lineas.Single(l => l.Id == partida).Cantidad);
                Assert.Equal(0m, leida.Lineas.Single(l => l.Id == kilos).Cantidad);

                // caja1 edits with what it read; caja2, still on an older revision, is refused.
                caja1.Recepciones.CambiarPartida(r1.Id, leida.Revision, kilos, 2.5m, 48m, false);
                // caja1's change raised the session's Revision. caja2 still passes the revision it
                // read before, so it gets InvalidOperationException instead of overwriting the
                // line.
                Assert.Throws<InvalidOperationException>(() => caja2.Recepciones.CambiarPartida(r1.Id, leida.Revision, partida, 1m, 1m, false));
                // A code that matches no product is refused with ArgumentException, a different
                // exception from the revision conflict.
                Assert.Throws<ArgumentException>(() => caja2.Recepciones.Escanear(r1.Id, "9999999999994"));

                int revision = caja2.Recepciones.Obtener(r1.Id).Revision;
                // Confirming turns the lines into a purchase; true lets the granel line's cost 48
                // replace the product's 50.
                int compraId = caja2.Recepciones.Confirmar(r1.Id, revision, true);
                // A second confirm with the same revision returns the same purchase id rather than
                // creating another purchase.
                Assert.Equal(compraId, caja1.Recepciones.Confirmar(r1.Id, revision, true));
                Assert.Throws<InvalidOperationException>(() => caja1.Recepciones.Escanear(r1.Id, gs1));

                // Stock is 2 + 12 = 14 from the GS1 line.
                Assert.Equal(14m, caja1.Productos.ObtenerPorId(medicina.Id).Existencia);
                Assert.Equal(48m, caja1.Productos.ObtenerPorId(granel.Id).Costo);
                // Only the GS1 line had a lot and an expiry, so exactly one lot exists, built from
                // AIs 10 and 17.
                var lote = caja1.Lotes.ListarPorProducto(medicina.Id).Single();
                Assert.Equal("L-9", lote.CodigoLote);
                Assert.Equal(new DateTime(2028, 12, 31), lote.FechaCaducidad);
                // The purchase note is built from the folio as first opened, with "Factura" in
                // front.
                Assert.Equal("Factura FA-12", caja1.Compras.ObtenerPorId(compraId).Nota);
                // A confirmed session no longer counts as pending.
                Assert.Empty(caja1.Recepciones.Pendientes());
            }
        }
    }
}
