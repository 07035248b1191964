using Dapper;
using ZenviRel.Core.Interfaces;

namespace ZenviRel.Data.Repositories
{
    /// <summary>
    /// Acciones administrativas de mantenimiento sobre la base de datos.
    /// </summary>
    public class MantenimientoRepository : RepositoryBase, IMantenimientoRepository
    {
        public MantenimientoRepository(IDbConnectionFactory factory) : base(factory) { }

        /// <summary>
        /// Borra los datos operativos (ventas, inventario, productos, clientes, proveedores,
        /// categorías, servicios, compras y auditoría) conservando la configuración. Reinicia
        /// el folio para que vuelva a empezar en 1.
        /// </summary>
        public void RestablecerAlPuntoInicial()
        {
            // Settings survive because configuracion is not listed. A new table must come before
            // every table it refers to.
            var tablas = new[]
            {
                // Detalle y dependientes primero.
                "cliente_creditos", "cliente_puntos", "mermas", "cfdi_documentos", "recetas",
                "venta_lotes", "detalle_ventas", "pagos_venta", "ventas",
                "inventario_movimientos", "movimientos_caja", "cortes_caja", "caja_sesiones",
                "recepciones_partidas", "recepciones_compartidas",
                "red_operaciones", "red_consultas_stock",
                "detalle_compras", "compras", "pendientes_detalle", "pendientes",
                "promociones", "servicios_catalogo",
                // Catálogos.
                "lotes", "productos", "categorias", "clientes", "proveedores", "auditoria"
            };

            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                // Any failing DELETE aborts the loop before Commit, and disposing the transaction
                // rolls back every table.
                foreach (var t in tablas)
                    c.Execute($"DELETE FROM {t}", transaction: tx);
                // Folios vuelven a empezar en 1.
                c.Execute("UPDATE configuracion SET valor = '1' WHERE clave = 'folio.consecutivo'", transaction: tx);
                tx.Commit();
            }

            // VACUUM no puede correr dentro de una transacción, por eso después.
            using (var c = Open())
                c.Execute("VACUUM");
        }
    }
}
