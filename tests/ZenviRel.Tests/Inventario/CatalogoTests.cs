/*
 * Exercises the product catalogue through a store fixture. It covers creation, baja and
 * reactivation, categories, CSV import with its row errors, and stock adjustment tied to lots. It
 * also covers lot order and expiry, write-offs and supplier exchanges, FEFO consumption, export to
 * xlsx and PDF, and the purchase suggestion. Here the second argument of t.Producto acts as
 * opening stock: the adjustment test reaches 12 from 10 with +2. The last argument of t.Lote is
 * used as days to expiry, where −1 makes an expired lot.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Models;

namespace ZenviRel.Tests.Inventario
{
    /// <summary>Products, categories, CSV import, stock adjustment, lots, expiry, write-offs and export.</summary>
    public class CatalogoTests
    {
        [Fact]
        public void Productos_SeCreanSeDanDeBajaYSeReactivan()
        {
            using (var t = new Tienda())
            {
                var medicina = new Producto { CodigoBarras = "7501000000012", Nombre = "Amoxicilina 500 mg", PrecioVenta = 80m, SustanciaActiva = "Amoxicilina", GrupoControl = "antibiotico", RequiereReceta = true, Unidad = "caja" };
                medicina.Id = t.Productos.Crear(medicina);
                // A bulk product keeps the "granel" unit.
                int granel = t.Productos.Crear(new Producto { Nombre = "Algodón", PrecioVenta = 120m, Unidad = "granel" });
                Assert.Equal("granel", t.Productos.ObtenerPorId(granel).Unidad);

                // Eliminar is a baja, after which the product is found through
                // BuscarInactivoPorCodigo.
                t.Productos.Eliminar(medicina.Id);
                var inactivo = t.Productos.BuscarInactivoPorCodigo("7501000000012");
                Assert.Equal(medicina.Id, inactivo.Id);
                // Reactivar takes the code and the last modification date read from the inactive
                // record, together with the acting user.
                t.Productos.Reactivar(inactivo.Id, inactivo.CodigoBarras, inactivo.FechaModificacion, t.Admin.Id);
                Assert.True(t.Productos.ObtenerPorId(medicina.Id).Activo);
            }
        }

        [Fact]
        public void Categorias_SeCreanRenombranYEliminan()
        {
            using (var t = new Tienda())
            {
                // The name is given with spaces around it, and the rename below replaces it.
                int id = t.Productos.CrearCategoria(" Analgésicos ");
                t.Productos.ActualizarCategoria(new Categoria { Id = id, Nombre = "Dolor", Activo = true });
                Assert.Equal("Dolor", t.Productos.ListarCategorias().Single().Nombre);
                t.Productos.EliminarCategoria(id);
                Assert.Empty(t.Productos.ListarCategorias());
                // A blank name is refused with ArgumentException.
                Assert.Throws<ArgumentException>(() => t.Productos.CrearCategoria(" "));
            }
        }

        [Fact]
        public void ImportarCsv_CreaLasFilasBuenasYRechazaLaDePrecioInvalidoConSuLinea()
        {
            using (var t = new Tienda())
            {
                string csv = Path.Combine(t.Db.Folder, "productos.csv");
                // The header is row 1, so the Ibuprofeno row with price "abc" is Fila 3. The
                // Jeringa row, with an empty codigo, is still created.
                File.WriteAllLines(csv, new[]
                {
                    "codigo,nombre,precio,costo,existencia,categoria,clave,mayoreo,minimo",
                    "7501000000029,Paracetamol 500 mg,\"$35,50\",20,12,Analgésicos,PAR500,,5",
                    "7501000000036,Ibuprofeno 400 mg,abc,20,5,Analgésicos,,,",
                    ",Jeringa 5 ml,8,3,100,Material,JER5,7,10",
                });
                var r = t.Productos.ImportarProductos(csv);

                Assert.Equal(2, r.Creados);
                Assert.Equal(1, r.Errores);
                Assert.StartsWith("Fila 3: Valor de precio inválido", r.Mensajes.Single());
                var paracetamol = t.Productos.BuscarParaVenta("7501000000029");
                // "$35,50" reads as 35.50: the symbol is dropped and the comma is taken as the
                // decimal point.
                Assert.Equal(35.50m, paracetamol.PrecioVenta);
                Assert.Equal(12m, paracetamol.Existencia);
                // The two category names in the file end up as two categories, Analgésicos once
                // although two rows name it.
                Assert.Equal(new[] { "Analgésicos", "Material" }, t.Productos.ListarCategorias().Select(c => c.Nombre));
            }
        }

        [Fact]
        public void ImportarCsv_ActualizaPorCodigoPeroNoCambiaExistenciaNiRevivePorCodigoInactivo()
        {
            using (var t = new Tienda())
            {
                var p = t.Producto("7501000000029", 12m);
                t.Productos.Eliminar(t.Producto("7501000000043", 0m).Id);
                string csv = Path.Combine(t.Db.Folder, "productos.csv");
                // There is no header here, fields are separated by ";", and "4,20" means 4.20.
                File.WriteAllLines(csv, new[]
                {
                    "7501000000029;Paracetamol 500 mg;4,20;2;;;;;",
                    "7501000000029;Paracetamol;5;2;30;;;;",
                    "7501000000043;Otro;5;2;;;;;",
                });
                var r = t.Productos.ImportarProductos(csv);

                // Row 1 updates the existing product. Row 2 gives it a stock of 30 and row 3 names
                // a product given de baja, so both are errors and nothing is created.
                Assert.Equal(1, r.Actualizados);
                Assert.Equal(0, r.Creados);
                Assert.Equal(2, r.Errores);
                Assert.Contains("La existencia de un producto existente no se modifica", r.Mensajes[0]);
                Assert.Contains("producto inactivo", r.Mensajes[1]);
                var actualizado = t.Productos.ObtenerPorId(p.Id);
                Assert.Equal(4.20m, actualizado.PrecioVenta);
                Assert.Equal("Paracetamol 500 mg", actualizado.Nombre);
                // Stock stays at the 12 it was created with; the import doesn't change it.
                Assert.Equal(12m, actualizado.Existencia);
            }
        }

        [Fact]
        public void AjustarInventario_MueveExistenciaYLoteConMotivoYMovimiento()
        {
            using (var t = new Tienda())
            {
                var p = t.Producto("7501000000012", 10m);
                // Lot L1 holds 4 and expires in 200 days.
                var lote = t.Lote(p.Id, "L1", 4m, 200);
                // Counted 6 in the lot: +2 on the lot and on the product.
                decimal total = t.Productos.AjustarInventario(p.Id, 2m, "ajuste", "Conteo físico", t.Admin.Id, null, lote);

                // The product goes from 10 to 12 with +2, and the lot goes from 4 to 6.
                Assert.Equal(12m, total);
                Assert.Equal(6m, t.Lotes.ObtenerPorId(lote.Id).Cantidad);
                // The first history entry is the adjustment just made, with its reason and amount.
                var mov = t.Productos.HistorialInventario(p.Id).First();
                Assert.Equal("Conteo físico", mov.Motivo);
                Assert.Equal(2m, mov.Cantidad);
                // A reason of only spaces is refused with ArgumentException.
                Assert.Throws<ArgumentException>(() => t.Productos.AjustarInventario(p.Id, -1m, "ajuste", " ", t.Admin.Id));
                // The general stock may not fall below what its lots hold.
                Assert.Throws<InvalidOperationException>(() => t.Productos.AjustarInventario(p.Id, -7m, "ajuste", "Conteo", t.Admin.Id, 12m));
                // A lot given de baja no longer counts toward that sum.
                t.Lotes.Eliminar(lote.Id);
                // With the lot given de baja, 12 − 7 = 5 is allowed; before, 5 was below the lot's
                // 6.
                Assert.Equal(5m, t.Productos.AjustarInventario(p.Id, -7m, "ajuste", "Conteo", t.Admin.Id, 12m));
            }
        }

        [Fact]
        public void Lotes_SeListanPorCaducidadYSeDanDeBaja()
        {
            using (var t = new Tienda())
            {
                var p = t.Producto("7501000000012", 20m);
                var tarde = t.Lote(p.Id, "TARDE", 5m, 300);
                var pronto = t.Lote(p.Id, "PRONTO", 3m, 20);
                // Lots come back in order of expiry, with the 20-day lot first.
                Assert.Equal(new[] { "PRONTO", "TARDE" }, t.Lotes.ListarPorProducto(p.Id).Select(l => l.CodigoLote));
                // The active lots add up to 5 + 3 = 8.
                Assert.Equal(8m, t.Lotes.ExistenciaTotal(p.Id));

                t.Lotes.Eliminar(tarde.Id);
                Assert.Equal(new[] { pronto.Id }, t.Lotes.ListarPorProducto(p.Id).Select(l => l.Id));
                // Passing false also lists the lot given de baja.
                Assert.Equal(2, t.Lotes.ListarPorProducto(p.Id, false).Count);
            }
        }

        [Fact]
        public void Caducidades_AvisanYLaMermaOElCanjeDescuentanLoteYProducto()
        {
            using (var t = new Tienda())
            {
                var p = t.Producto("7501000000012", 10m);
                // Expiry offsets of −1, 10 and 400 days give one expired lot, one due within 30
                // days and one far off.
                var caducado = t.Lote(p.Id, "VENCIDO", 4m, -1);
                var proximo = t.Lote(p.Id, "PROXIMO", 5m, 10);
                t.Lote(p.Id, "LEJANO", 1m, 400);
                Assert.Equal(new[] { caducado.Id }, t.Lotes.Caducados().Select(l => l.Id));
                // ProximosACaducar(30) includes the lot already expired as well as the 10-day one.
                Assert.Equal(new[] { caducado.Id, proximo.Id }, t.Lotes.ProximosACaducar(30).Select(l => l.Id));

                // All 4 units of the expired lot are written off as merma.
                t.Mermas.Registrar(caducado.Id, 4m, "Caducado", "merma", null, t.Admin.Id);
                int proveedor = t.Proveedores.Crear(new Proveedor { Nombre = "Distribuidora Norte" });
                // 2 units of the nearly expired lot go back to a supplier, recorded as "canje".
                t.Mermas.Registrar(proximo.Id, 2m, "Canje por caducidad próxima", "canje", proveedor, t.Admin.Id);

                // The product is left with 10 − 4 − 2 = 4.
                Assert.Equal(4m, t.Productos.ObtenerPorId(p.Id).Existencia);
                Assert.Equal(0m, t.Lotes.ObtenerPorId(caducado.Id).Cantidad);
                Assert.Equal(3m, t.Lotes.ObtenerPorId(proximo.Id).Cantidad);
                var mermas = t.Mermas.Listar(DateTime.Today, DateTime.Today);
                // The exchange is listed before the write-off, so mermas[0] carries the supplier's
                // name.
                Assert.Equal(new[] { "canje", "merma" }, mermas.Select(m => m.Tipo));
                Assert.Equal("Distribuidora Norte", mermas[0].ProveedorNombre);
                // The lot now holds 3, so asking for 5 throws.
                Assert.Throws<InvalidOperationException>(() => t.Mermas.Registrar(proximo.Id, 5m, "", "merma", null, t.Admin.Id));
            }
        }

        [Fact]
        public void Fefo_ConsumeLoQueQuedaDespuesDeAjusteYMerma()
        {
            using (var t = new Tienda())
            {
                var p = t.Producto("7501000000012", 20m);
                var primero = t.Lote(p.Id, "A", 5m, 30);
                var segundo = t.Lote(p.Id, "B", 5m, 60);
                // Lot C holds 5 and has no expiry date.
                var sinFecha = t.Lotes.ObtenerPorId(t.Lotes.Guardar(new Lote { ProductoId = p.Id, CodigoLote = "C", Cantidad = 5m }));
                t.Mermas.Registrar(primero.Id, 3m, "Dañado", "merma", null, t.Admin.Id);
                // After the write-off left A at 2, a −4 adjustment on lot B leaves it at 1.
                t.Productos.AjustarInventario(p.Id, -4m, "ajuste", "Conteo", t.Admin.Id, null, segundo);

                // A holds 2 and B holds 1, so 4 takes both and 1 of the lot without expiry.
                Assert.Equal(4m, t.Lotes.DescontarFefo(p.Id, 4m));
                // DescontarFefo returns the 4 it took: A and B are emptied in expiry order, and
                // lot C, with no date, gives up the last unit.
                Assert.Equal(new[] { 0m, 0m, 4m }, new[] { primero, segundo, sinFecha }.Select(l => t.Lotes.ObtenerPorId(l.Id).Cantidad));
            }
        }

        [Fact]
        public void ExportarInventario_EscribeUnXlsxYUnPdf()
        {
            using (var t = new Tienda())
            {
                var p = t.Producto("7501000000012", 3m);
                // The report is built by hand around the one product, with its values passed in
                // rather than computed.
                var reporte = new ReporteInventario { Generado = DateTime.Now, Alcance = "Todas las categorías", Productos = { p }, ValorCosto = 30m, ValorVenta = 75m };
                string xlsx = Path.Combine(t.Db.Folder, "inventario.xlsx"), pdf = Path.Combine(t.Db.Folder, "inventario.pdf");
                t.Reportes.ExportarInventario(reporte, false, xlsx);
                t.Reportes.ExportarInventario(reporte, true, pdf);

                // An xlsx file is a zip archive, and its second worksheet must contain the
                // product's name.
                using (var zip = ZipFile.OpenRead(xlsx))
                using (var hoja = new StreamReader(zip.GetEntry("xl/worksheets/sheet2.xml").Open()))
                    Assert.Contains("Producto 7501000000012", hoja.ReadToEnd());
                // A PDF file begins with "%PDF".
                Assert.StartsWith("%PDF", File.ReadAllText(pdf).Substring(0, 8));
            }
        }

        [Fact]
        public void SugeridoCompra_PideLoQueFaltaParaElMinimo()
        {
            using (var t = new Tienda())
            {
                var p = t.Producto("7501000000012", 2m);
                p.StockMinimo = 10m;
                // The product now has a minimum of 10 with 2 in stock.
                t.Productos.Actualizar(p);
                t.Producto("7501000000029", 50m);
                // Only the product below its minimum is suggested, for 10 − 2 = 8 units.
                var s = t.Productos.SugeridoCompra(30, 15).Single();
                Assert.Equal(p.Id, s.ProductoId);
                Assert.Equal(8m, s.Sugerido);
            }
        }
    }
}
