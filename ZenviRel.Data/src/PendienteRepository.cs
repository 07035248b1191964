/*
 * Stores sales put aside to finish later in a SQL database through Dapper, as one header row in
 * pendientes plus one pendientes_detalle row per line. Guardar writes both and returns the new
 * header id. ObtenerPorId uses that id to rebuild the Pendiente with its lines, Listar gives
 * summaries with computed totals, and Eliminar removes both parts. Each line's selected lots are
 * kept as a JSON string, written by Codificar and read back by Decodificar.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;

namespace ZenviRel.Data.Repositories
{
    /// <summary>Pendientes (cuentas guardadas por vender después).</summary>
    public class PendienteRepository : RepositoryBase, IPendienteRepository
    {
        public PendienteRepository(IDbConnectionFactory factory) : base(factory) { }

        public int Guardar(Pendiente p)
        {
            using (var cn = Open())
            using (var tx = cn.BeginTransaction())
            {
                // The header goes in first, and last_insert_rowid() in the same command returns
                // its id, which each detail row needs as pendiente_id. fecha is taken from the
                // clock at save time, not from the Pendiente.
                int id = cn.ExecuteScalar<int>(
                    "INSERT INTO pendientes (numero, usuario_id, fecha, etiqueta, descuento_general, descuento_general_porcentaje, total_calculado) "
                  + "VALUES (@Numero, @UsuarioId, @fecha, @Etiqueta, @DescuentoGeneral, @DescuentoGeneralPorcentaje, @TotalCalculado); SELECT last_insert_rowid();",
                    new { p.Numero, p.UsuarioId, fecha = DateTime.Now, p.Etiqueta, p.DescuentoGeneral, p.DescuentoGeneralPorcentaje, p.TotalCalculado }, tx);

                foreach (var l in p.Lineas)
                {
                    // A ProductoId of zero or less is stored as NULL, the reverse of
                    // ObtenerPorId's COALESCE to 0. Mayoreo is stored as 1 or 0.
                    cn.Execute(
                        "INSERT INTO pendientes_detalle (pendiente_id, producto_id, codigo_barras, descripcion, cantidad, precio_unitario, precio_normal, precio_mayoreo, mayoreo, descuento, unidad, imagen_path, lotes_json, descuento_porcentaje, iva_tasa) "
                      + "VALUES (@id, @ProductoId, @CodigoBarras, @Nombre, @Cantidad, @PrecioUnitario, @PrecioNormal, @PrecioMayoreo, @Mayoreo, @Descuento, @Unidad, @ImagenPath, @LotesJson, @DescuentoPorcentaje, @IvaTasa)",
                        new
                        {
                            id,
                            ProductoId = l.ProductoId > 0 ? (object)l.ProductoId : null,
                            l.CodigoBarras,
                            l.Nombre,
                            l.Cantidad,
                            l.PrecioUnitario,
                            l.PrecioNormal,
                            l.PrecioMayoreo,
                            Mayoreo = l.Mayoreo ? 1 : 0,
                            l.Descuento,
                            l.Unidad,
                            l.ImagenPath,
                            LotesJson = Codificar(l.LotesSeleccionados),
                            l.DescuentoPorcentaje,
                            l.IvaTasa
                        }, tx);
                }

                // The header and all its lines are committed together, only after every insert has
                // run.
                tx.Commit();
                return id;
            }
        }

        public List<Pendiente> Listar()
        {
            using (var cn = Open())
            {
                return new List<Pendiente> (cn.Query<Pendiente>(
                    "SELECT p.id, p.numero, p.usuario_id, p.fecha, p.etiqueta, u.nombre AS UsuarioNombre, "
                  + "(SELECT COUNT(*) FROM pendientes_detalle d WHERE d.pendiente_id = p.id) AS Partidas, "
                  + "COALESCE(CAST(p.total_calculado AS REAL), (SELECT COALESCE(SUM((CAST(d.precio_unitario AS REAL)*CAST(d.cantidad AS REAL))-CAST(d.descuento AS REAL)),0) "
                  + "   FROM pendientes_detalle d WHERE d.pendiente_id = p.id)) AS Total "
                  + "FROM pendientes p JOIN usuarios u ON u.id = p.usuario_id ORDER BY p.id DESC"));
            }
        }

        public Pendiente ObtenerPorId(int id)
        {
            using (var cn = Open())
            {
                var p = cn.QueryFirstOrDefault<Pendiente>(
                    "SELECT p.id, p.numero, p.usuario_id, p.fecha, p.etiqueta, u.nombre AS UsuarioNombre, p.descuento_general, p.descuento_general_porcentaje, p.total_calculado FROM pendientes p JOIN usuarios u ON u.id = p.usuario_id WHERE p.id = @id",
                    new { id });
                // An unknown id returns null before any line is queried.
                if (p == null) return null;
                // splitOn maps the columns before LotesJson onto the VentaLinea and passes
                // LotesJson as the string argument, which is decoded into LotesSeleccionados. Here
                // the alias p means productos, so IvaTasa falls back from the line to the product,
                // then to '0'. Ordering by d.id returns the lines in the order they were saved.
                p.Lineas = new List<VentaLinea> (cn.Query<VentaLinea, string, VentaLinea>(
                    "SELECT COALESCE(d.producto_id,0) AS ProductoId, d.codigo_barras AS CodigoBarras, d.descripcion AS Nombre, d.unidad AS Unidad, d.precio_unitario, d.precio_normal, d.precio_mayoreo, d.mayoreo, d.descuento, d.descuento_porcentaje, d.cantidad, d.imagen_path, "
                  + "COALESCE(d.iva_tasa, p.iva_tasa, '0') AS IvaTasa, COALESCE(p.requiere_receta,0) AS RequiereReceta, COALESCE(p.existencia,'0') AS ExistenciaDisponible, d.lotes_json AS LotesJson FROM pendientes_detalle d LEFT JOIN productos p ON p.id = d.producto_id WHERE d.pendiente_id = @id ORDER BY d.id",
                    (linea, lotes) => { linea.LotesSeleccionados = Decodificar(lotes); return linea; }, new { id }, splitOn: "LotesJson"));
                return p;
            }
        }

        private static string Codificar(List<VentaLote> value)
        {
            // A null lot list is stored as NULL, not as an empty JSON array.
            if (value == null) return null;
            using (var stream = new System.IO.MemoryStream())
            {
                new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(List<VentaLote>))
                    .WriteObject(stream, value);
                return System.Text.Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static List<VentaLote> Decodificar(string value)
        {
            // A NULL column gives a null list, matching Codificar.
            if (value == null) return null;
            using (var stream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(value)))
                return (List<VentaLote>)new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(List<VentaLote>)).ReadObject(stream);
        }

        public void Eliminar(int id)
        {
            using (var cn = Open())
            using (var tx = cn.BeginTransaction())
            {
                // The detail rows are deleted first so none is left pointing at a removed header,
                // and both deletes commit together.
                cn.Execute("DELETE FROM pendientes_detalle WHERE pendiente_id = @id", new { id }, tx);
                cn.Execute("DELETE FROM pendientes WHERE id = @id", new { id }, tx);
                tx.Commit();
            }
        }
    }
}
