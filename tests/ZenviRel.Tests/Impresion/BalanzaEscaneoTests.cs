/*
 * Checks how ProductoService.InterpretarEscaneo reads scale labels under the balanza settings,
 * with 20 and 21 as the only prefixes.
 */
using Xunit;
using ZenviRel.Core.Models;
using ZenviRel.Data.Repositories;
using ZenviRel.Services;

namespace ZenviRel.Tests.Impresion
{
    public class BalanzaEscaneoTests
    {
        // Labels are 2 + SKU (5) + value (5) + check digit; the product sells at $80 per kg.
        [Theory]
        [InlineData("peso", "1000", "2001234012508", true, 1.25)]
        [InlineData("precio", "100", "2001234100007", true, 1.25)]
        [InlineData("peso", "1000", "3001234012507", false, 0)]
        public void InterpretarEscaneo_LeeLaEtiquetaDeBasculaSegunSuTipoYPrefijo(string tipo, string divisor, string codigo, bool esBalanza, double cantidad)
        {
            using (var db = new TempDb())
            {
                var config = new ConfiguracionService(new ConfiguracionRepository(db.Factory));
                config.Guardar("balanza.activa", "1");
                config.Guardar("balanza.prefijos", "20,21");
                config.Guardar("balanza.tipo", tipo);
                config.Guardar("balanza.divisor", divisor);
                var productos = new ProductoService(new ProductoRepository(db.Factory), new CategoriaRepository(db.Factory),
                    new InventarioRepository(db.Factory), config);
                int id = productos.Crear(new Producto { Clave = "01234", Nombre = "Queso fresco", PrecioVenta = 80m, Unidad = "granel" });

                // In the first case, prefix 20 and SKU 01234 find the product, and value 01250 /
                // 1000 gives 1.25 kg. In the second, value 10000 / 100 is 100 pesos, which at 80
                // per kg is 1.25 kg. In the third, prefix 30 isn't listed, so there is no product
                // and the quantity is 0.
                var r = productos.InterpretarEscaneo(codigo);

                Assert.Equal(esBalanza, r.EsBalanza);
                Assert.Equal((decimal)cantidad, r.Cantidad);
                Assert.Equal(esBalanza ? id : (int?)null, r.Producto?.Id);
            }
        }
    }
}
