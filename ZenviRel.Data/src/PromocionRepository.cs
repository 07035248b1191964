/*
 * Reads and writes promotion rows with Dapper, and builds a per-promotion sales report from saved
 * sale lines. Each method opens its own connection through Open() inside a using block, so no
 * connection or transaction is shared between calls. Listing and the current-promotion lookup
 * return promotions joined to their product's name. Reporte works only from detalle_ventas and
 * ventas, so it never reads the promociones table. Activa is written as 1 or 0, and the insert
 * returns the new id through SQLite's last_insert_rowid().
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;

namespace ZenviRel.Data.Repositories
{
    public class PromocionRepository : RepositoryBase, IPromocionRepository
    {
        /// <summary>
        /// Ends with a space so WHERE and ORDER BY text can be appended directly; the inner JOIN
        /// leaves out promotions whose product row does not exist, and the ProductoNombre alias
        /// fills the property of that name.
        /// </summary>
        private const string SelectBase =
            "SELECT pr.id, pr.nombre, pr.producto_id, pr.precio_promo, pr.tipo, " +
            "pr.activa, pr.desde, pr.hasta, p.nombre AS ProductoNombre " +
            "FROM promociones pr JOIN productos p ON p.id = pr.producto_id ";

        public PromocionRepository(IDbConnectionFactory factory) : base(factory) { }

        public List<Promocion> Listar(bool soloActivas)
        {
            // When false the filter is empty and every promotion is listed; only fixed literals
            // are concatenated into the SQL.
            string where = soloActivas ? "WHERE pr.activa = 1 " : "";
            using (IDbConnection cn = Open())
            {
                return cn.Query<Promocion>(SelectBase + where + "ORDER BY pr.nombre").AsList();
            }
        }

        public Promocion ObtenerVigentePorProducto(int productoId)
        {
            // A NULL desde or hasta counts as an open bound; if several promotions match, ORDER BY
            // id DESC LIMIT 1 returns the newest one, and the method returns null when none match.
            DateTime ahora = DateTime.Now;
            using (IDbConnection cn = Open())
            {
                return cn.QueryFirstOrDefault<Promocion>(
                    "SELECT pr.id, pr.nombre, pr.producto_id, pr.precio_promo, pr.tipo, " +
                    "pr.activa, pr.desde, pr.hasta, p.nombre AS ProductoNombre " +
                    "FROM promociones pr JOIN productos p ON p.id = pr.producto_id " +
                    "WHERE pr.producto_id = @productoId AND pr.activa = 1 " +
                    "AND (pr.desde IS NULL OR pr.desde <= @ahora) " +
                    "AND (pr.hasta IS NULL OR pr.hasta >= @ahora) " +
                    "ORDER BY pr.id DESC LIMIT 1",
                    new { productoId = productoId, ahora = ahora });
            }
        }

        public List<PromocionResultado> Reporte(DateTime desde, DateTime hasta)
        {
            // Lee las líneas con promoción del detalle guardado y las agrupa por
            // promoción. El descuento global de la venta (no asignado a líneas) se
            // reparte de forma proporcional a la base de cada línea.
            Dictionary<int, PromocionResultado> filas = new Dictionary<int, PromocionResultado>();
            // Holds the distinct sale ids per promotion, so a sale with two lines under the same
            // promotion counts once in Ventas.
            Dictionary<int, HashSet<int>> ventasMap = new Dictionary<int, HashSet<int>>();

            using (IDbConnection cn = Open())
            {
                // The correlated subqueries repeat, on every line, the sums of line discounts and
                // line subtotals for that line's sale; both date bounds are inclusive.
                IEnumerable<dynamic> lineas = cn.Query(
                    "SELECT d.promocion_id AS PromocionId, d.promocion_nombre AS Nombre, " +
                    "d.promocion_tipo AS Tipo, d.pares_promocion AS Pares, d.cantidad AS Unidades, " +
                    "d.subtotal AS Importe, d.ahorro_promocion AS Ahorro, d.venta_id AS VentaId, " +
                    "v.descuento AS DescuentoVenta, " +
                    "(SELECT COALESCE(SUM(CAST(x.descuento AS REAL)),0) FROM detalle_ventas x WHERE x.venta_id=v.id) AS DescuentoLineas, " +
                    "(SELECT COALESCE(SUM(CAST(x.subtotal AS REAL)),0) FROM detalle_ventas x WHERE x.venta_id=v.id) AS BaseLineas " +
                    "FROM detalle_ventas d JOIN ventas v ON v.id=d.venta_id " +
                    "WHERE v.estado='completada' AND v.fecha>=@desde AND v.fecha<=@hasta " +
                    "AND d.promocion_id IS NOT NULL",
                    new { desde = desde, hasta = hasta });

                foreach (dynamic linea in lineas)
                {
                    int id = Convert.ToInt32(linea.PromocionId);
                    // The first line seen for a promotion creates its row and supplies its name
                    // and type.
                    if (!filas.ContainsKey(id))
                    {
                        filas[id] = new PromocionResultado
                        {
                            PromocionId = id, Nombre = Convert.ToString(linea.Nombre), Tipo = Convert.ToString(linea.Tipo)
                        };
                        ventasMap[id] = new HashSet<int>();
                    }
                    ventasMap[id].Add(Convert.ToInt32(linea.VentaId));

                    PromocionResultado fila = filas[id];
                    fila.Pares += Convert.ToInt32(linea.Pares);
                    fila.Unidades += Convert.ToDecimal(linea.Unidades);
                    fila.Ahorro += Convert.ToDecimal(linea.Ahorro);

                    // Reparto proporcional del descuento global sobre la base de la venta.
                    decimal importeLinea = Convert.ToDecimal(linea.Importe);
                    decimal baseLineas = Convert.ToDecimal(linea.BaseLineas);
                    // Example: sale discount 30 and line discounts 10 give a global discount of
                    // 20; a line of 50 in a sale whose lines total 200 takes 20*50/200 = 5, so
                    // Ingreso grows by 45. Math.Max turns a negative difference into 0, and a zero
                    // base gives no share, which avoids dividing by zero.
                    decimal descuentoGlobal = Math.Max(0m, Convert.ToDecimal(linea.DescuentoVenta)
                        - Convert.ToDecimal(linea.DescuentoLineas));
                    decimal proporcion = baseLineas > 0 ? descuentoGlobal * importeLinea / baseLineas
                        : 0m;
                    fila.Ingreso += importeLinea - proporcion;
                }
            }

            foreach (PromocionResultado fila in filas.Values)
            {
                // Ingreso is rounded once on the accumulated total, not on each line.
                fila.Ventas = ventasMap[fila.PromocionId].Count;
                fila.Ingreso = Math.Round(fila.Ingreso, 2);
            }

            List<PromocionResultado> resultado = new List<PromocionResultado>(filas.Values);
            // Orders by number of sales, highest first, and breaks ties by higher income.
            resultado.Sort(delegate (PromocionResultado a, PromocionResultado b)
            {
                int porVentas = b.Ventas.CompareTo(a.Ventas);
                return porVentas == 0 ? b.Ingreso.CompareTo(a.Ingreso) : porVentas;
            });
            return resultado;
        }

        public int Crear(Promocion x)
        {
            using (IDbConnection cn = Open())
            {
                // The INSERT and last_insert_rowid() run in one command on the same connection, so
                // the scalar read is the id of this row.
                return cn.ExecuteScalar<int>(
                    "INSERT INTO promociones (nombre, producto_id, precio_promo, tipo, activa, desde, hasta) " +
                    "VALUES (@Nombre, @ProductoId, @PrecioPromo, @Tipo, @Activa, @Desde, @Hasta); " +
                    "SELECT last_insert_rowid();",
                    new
                    {
                        x.Nombre, x.ProductoId, x.PrecioPromo, x.Tipo,
                        Activa = x.Activa ? 1 : 0, x.Desde, x.Hasta
                    });
            }
        }

        public void Actualizar(Promocion x)
        {
            using (IDbConnection cn = Open())
            {
                // Overwrites every column from x; if no row has x.Id nothing changes, and the
                // affected-row count is discarded.
                cn.Execute(
                    "UPDATE promociones SET nombre = @Nombre, producto_id = @ProductoId, " +
                    "precio_promo = @PrecioPromo, tipo = @Tipo, activa = @Activa, " +
                    "desde = @Desde, hasta = @Hasta WHERE id = @Id",
                    new
                    {
                        x.Nombre, x.ProductoId, x.PrecioPromo, x.Tipo,
                        Activa = x.Activa ? 1 : 0, x.Desde, x.Hasta, x.Id
                    });
            }
        }

        public void Eliminar(int id)
        {
            using (IDbConnection cn = Open())
            {
                // Past report rows for this promotion remain, because Reporte reads the name and
                // type stored on the sale lines.
                cn.Execute("DELETE FROM promociones WHERE id = @id", new { id = id });
            }
        }
    }
}
