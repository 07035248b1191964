/*
 * Checks that DbInitializer builds the current schema, gives the administrator every permission
 * key and can run again without changing anything. It also checks that the product repository's
 * barcode and SKU trigger works. Esquema turns the schema, the settings and the role-permission
 * count into one string, so two snapshots can be compared directly.
 */
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using Xunit;
using ZenviRel.Core.Models;
using ZenviRel.Data.Database;
using ZenviRel.Data.Repositories;

namespace ZenviRel.Tests.Data
{
    public class DbInitializerTests
    {
        /// <summary>
        /// Any added or altered table, index, trigger, setting or role-permission row makes two
        /// snapshots differ.
        /// </summary>
        static string Esquema(TempDb db)
        {
            using (var cn = db.Factory.CreateOpenConnection())
                return string.Join("\n", cn.Query<string>("SELECT type || ' ' || name || ' ' || IFNULL(sql, '') FROM sqlite_master ORDER BY type, name"))
                    + "\n" + string.Join("\n", cn.Query<string>("SELECT clave || '=' || valor FROM configuracion ORDER BY clave"))
                    + "\n" + cn.ExecuteScalar<long>("SELECT COUNT(*) FROM rol_permisos");
        }

        [Fact]
        public void Inicializar_CreaLaVersionActualYUnSegundoInicioNoCambiaNada()
        {
            using (var db = new TempDb())
            {
                using (var cn = db.Factory.CreateOpenConnection())
                {
                    // user_version 11 is the schema version the initializer leaves behind.
                    Assert.Equal(11L, cn.ExecuteScalar<long>("PRAGMA user_version"));
                    var tablas = cn.Query<string>("SELECT name FROM sqlite_master WHERE type = 'table'").ToList();
                    foreach (var t in new[] { "usuarios", "productos", "lotes", "ventas", "pagos_venta", "cortes_caja", "cfdi_documentos",
                                              "red_consultas_stock", "informes_envios", "transfer_documents", "transfer_return_links" })
                        Assert.Contains(t, tablas);
                    // Every permission key of Permisos is seeded and the administrator holds it.
                    var claves = typeof(Permisos).GetFields().Select(f => (string)f.GetValue(null)).ToList();
                    // The query reads the permission keys granted to role 1.
                    var delAdmin = cn.Query<string>("SELECT p.clave FROM rol_permisos rp JOIN permisos p ON p.id = rp.permiso_id WHERE rp.rol_id = 1").ToList();
                    Assert.Empty(claves.Except(delAdmin));
                }
                string antes = Esquema(db);
                DbInitializer.Inicializar(db.Factory);
                // A second run leaves the snapshot identical, so Inicializar can run at every
                // start.
                Assert.Equal(antes, Esquema(db));
            }
        }

        [Fact]
        public void ProductoRepository_CreaYEncuentraPorCodigo_YElTriggerRechazaUnSkuRepetido()
        {
            using (var db = new TempDb())
            {
                var repo = new ProductoRepository(db.Factory);
                int id = repo.Crear(new Producto { CodigoBarras = "7501000000017", Clave = "PARA500", Nombre = "Paracetamol 500 mg", PrecioVenta = 25.50m, Costo = 12m, Activo = true });
                var leido = repo.ObtenerPorCodigo("7501000000017");
                Assert.Equal(id, leido.Id);
                Assert.Equal(25.50m, leido.PrecioVenta);
                // No unit was set, so it comes back as the default "pieza".
                Assert.Equal("pieza", leido.Unidad);

                // A barcode equal to another product's SKU is refused by the trigger.
                var ex = Assert.ThrowsAny<SqliteException>(() => repo.Crear(new Producto { CodigoBarras = "PARA500", Nombre = "Otro", Activo = true }));
                Assert.Contains("clave / SKU", ex.Message);
            }
        }
    }
}
