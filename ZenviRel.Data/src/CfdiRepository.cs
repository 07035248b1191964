/*
 * Stores invoice documents linked to sales in cfdi_documentos. Writes turn Total into an
 * invariant-culture string and Fecha into "yyyy-MM-dd HH:mm:ss" text. Every read goes through
 * Cols, which casts total back to a number and aliases snake_case columns to the model's property
 * names.
 */
using Dapper;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;
using System.Collections.Generic; using System.Globalization;
namespace ZenviRel.Data.Repositories
{
    public class CfdiRepository : RepositoryBase, ICfdiRepository
    {
        /// <summary>
        /// Total is cast to REAL so it reads back as a number, even though Guardar and Actualizar
        /// bind it as invariant text.
        /// </summary>
        private const string Cols = @"id, venta_id AS VentaId, tipo, serie, folio, uuid, rfc_receptor AS RfcReceptor, nombre_receptor AS NombreReceptor, CAST(total AS REAL) AS Total, fecha, estado, xml, mensaje";
        public CfdiRepository(IDbConnectionFactory factory) : base(factory) { }
        public int Guardar(CfdiDocumento d)
        {
            // A null Fecha is stored as null rather than as text, so that row never matches the
            // BETWEEN in Listar.
            using (var c = Open()) return c.ExecuteScalar<int>(@"INSERT INTO cfdi_documentos (venta_id, tipo, serie, folio, uuid, rfc_receptor, nombre_receptor, total, fecha, estado, xml, mensaje) VALUES (@VentaId, @Tipo, @Serie, @Folio, @Uuid, @RfcReceptor, @NombreReceptor, @Total, @Fecha, @Estado, @Xml, @Mensaje); SELECT last_insert_rowid();", new { d.VentaId, d.Tipo, d.Serie, d.Folio, d.Uuid, d.RfcReceptor, d.NombreReceptor, Total = d.Total.ToString(CultureInfo.InvariantCulture), Fecha = d.Fecha?.ToString("yyyy-MM-dd HH:mm:ss"), d.Estado, d.Xml, d.Mensaje });
        }
        public void Actualizar(CfdiDocumento d)
        {
            // venta_id is not in the SET list, so this method cannot move a document to another
            // sale.
            using (var c = Open()) c.Execute(@"UPDATE cfdi_documentos SET tipo = @Tipo, serie = @Serie, folio = @Folio, uuid = @Uuid, rfc_receptor = @RfcReceptor, nombre_receptor = @NombreReceptor, total = @Total, fecha = @Fecha, estado = @Estado, xml = @Xml, mensaje = @Mensaje WHERE id = @Id", new { d.Tipo, d.Serie, d.Folio, d.Uuid, d.RfcReceptor, d.NombreReceptor, Total = d.Total.ToString(CultureInfo.InvariantCulture), Fecha = d.Fecha?.ToString("yyyy-MM-dd HH:mm:ss"), d.Estado, d.Xml, d.Mensaje, d.Id });
        }
        /// <summary>
        /// A sale may have several documents. Ordering by id descending with LIMIT 1 returns the
        /// most recently inserted one, or null when none exist.
        /// </summary>
        public CfdiDocumento ObtenerPorVenta(int ventaId) { using (var c = Open()) return c.QueryFirstOrDefault<CfdiDocumento>($"SELECT {Cols} FROM cfdi_documentos WHERE venta_id = @ventaId ORDER BY id DESC LIMIT 1", new { ventaId }); }
        public CfdiDocumento ObtenerPorId(int id) { using (var c = Open()) return c.QueryFirstOrDefault<CfdiDocumento>($"SELECT {Cols} FROM cfdi_documentos WHERE id = @id", new { id }); }
        /// <summary>
        /// The bounds use the same text format as the stored fecha, so BETWEEN compares strings in
        /// date order. Both ends are inclusive.
        /// </summary>
        public List<CfdiDocumento> Listar(System.DateTime desde, System.DateTime hasta) { using (var c = Open()) return c.Query<CfdiDocumento>($"SELECT {Cols} FROM cfdi_documentos WHERE fecha BETWEEN @desde AND @hasta ORDER BY id DESC", new { desde = desde.ToString("yyyy-MM-dd HH:mm:ss"), hasta = hasta.ToString("yyyy-MM-dd HH:mm:ss") }).AsList(); }
        /// <summary>
        /// Only rows that match both the uuid and estado 'global' are removed. Other documents with
        /// that uuid remain.
        /// </summary>
        public void EliminarMarcadoresGlobal(string uuid) { using (var c = Open()) c.Execute("DELETE FROM cfdi_documentos WHERE uuid = @uuid AND estado = 'global'", new { uuid }); }
    }
}
