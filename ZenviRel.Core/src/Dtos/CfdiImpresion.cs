/*
 * Property bags that hold what a printed stamped CFDI shows: header amounts and payment data,
 * issuer and receiver, one CfdiImpresionConcepto per line, and the tax stamp fields. No logic runs
 * here, so number formats, rounding and which fields are filled are decided by the code that
 * builds these objects.
 */
using System;
using System.Collections.Generic;

namespace ZenviRel.Core.Dtos
{
    /// <summary>Datos de un CFDI timbrado leídos de su XML, para imprimirlo.</summary>
    public class CfdiImpresion
    {
        public string Serie { get; set; }
        public string Folio { get; set; }
        public DateTime Fecha { get; set; }
        public string FormaPago { get; set; }
        public string MetodoPago { get; set; }
        public string Moneda { get; set; }
        public string LugarExpedicion { get; set; }
        public string NoCertificadoEmisor { get; set; }
        public string SelloCfd { get; set; }
        public decimal SubTotal { get; set; }
        public decimal Descuento { get; set; }
        public decimal TotalImpuestos { get; set; }
        public decimal Total { get; set; }

        public string EmisorRfc { get; set; }
        public string EmisorNombre { get; set; }
        public string EmisorRegimen { get; set; }

        public string ReceptorRfc { get; set; }
        public string ReceptorNombre { get; set; }
        public string ReceptorCp { get; set; }
        public string ReceptorRegimen { get; set; }
        public string UsoCfdi { get; set; }

        /// <summary>
        /// Starts as an empty list rather than null, so a printer can loop over it even when no
        /// concepts were added.
        /// </summary>
        public List<CfdiImpresionConcepto> Conceptos { get; set; } = new List<CfdiImpresionConcepto>();

        // Timbre fiscal digital
        public string Uuid { get; set; }
        /// <summary>
        /// Nullable, unlike Fecha, so an unset stamp date stays null instead of defaulting to
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? FechaTimbrado { get; set; }
        public string SelloSat { get; set; }
        public string NoCertificadoSat { get; set; }
        public string RfcProvCertif { get; set; }
        /// <summary>Texto del código QR de verificación del SAT.</summary>
        public string CadenaQr { get; set; }
    }

    /// <summary>
    /// One concept line of the invoice. Its Descuento belongs to the line and is separate from the
    /// voucher-level Descuento on CfdiImpresion.
    /// </summary>
    public class CfdiImpresionConcepto
    {
        public string ClaveProdServ { get; set; }
        public string NoIdentificacion { get; set; }
        public decimal Cantidad { get; set; }
        public string ClaveUnidad { get; set; }
        public string Descripcion { get; set; }
        public decimal ValorUnitario { get; set; }
        public decimal Importe { get; set; }
        public decimal Descuento { get; set; }
    }
}
