using System;

namespace ZenviRel.Core.Models
{
    /// <summary>
    /// Comprobante CFDI guardado. Estado: 'timbrado', 'cancelado', 'error' o 'global' (marca de
    /// una venta incluida en una factura global).
    /// </summary>
    public class CfdiDocumento
    {
        public int Id { get; set; }
        /// <summary>null en la factura global.</summary>
        public int? VentaId { get; set; }
        public string Tipo { get; set; }
        public string Serie { get; set; }
        public string Folio { get; set; }
        public string Uuid { get; set; }
        public string RfcReceptor { get; set; }
        public string NombreReceptor { get; set; }
        public decimal Total { get; set; }
        public DateTime? Fecha { get; set; }
        public string Estado { get; set; }
        public string Xml { get; set; }
        public string Mensaje { get; set; }

        /// <summary>
        /// Only a stamped document that is still in force counts. A cancelled one, a failed attempt
        /// and the global marker do not.
        /// </summary>
        public bool Timbrado => string.Equals(Estado, "timbrado", StringComparison.OrdinalIgnoreCase);
    }
}
