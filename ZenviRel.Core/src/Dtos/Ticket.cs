/*
 * Holds what a ticket or sales note prints: business header, sale lines with optional lot detail,
 * payments, totals, and print options such as paper width and opening the cash drawer. Lines,
 * payments and lots start as empty lists, so a renderer can loop without null checks. Nothing here
 * computes Total, Cambio, Importe or the points values; each is stored as given.
 */
using System;
using System.Collections.Generic;

namespace ZenviRel.Core.Dtos
{
    /// <summary>Datos del ticket impreso o de la nota de venta.</summary>
    public class TicketData
    {
        public string NegocioNombre { get; set; }
        public string Sucursal { get; set; }
        public string Direccion { get; set; }
        public string Telefono { get; set; }
        public string Rfc { get; set; }
        public string LogoPng { get; set; }
        public string LogoRaster { get; set; }
        public string Mensaje { get; set; }
        public string Folio { get; set; }
        public DateTime Fecha { get; set; }
        public string Cajero { get; set; }
        public List<TicketLinea> Lineas { get; set; } = new List<TicketLinea>();
        public List<TicketPago> Pagos { get; set; } = new List<TicketPago>();
        public decimal Subtotal { get; set; }
        public decimal Descuento { get; set; }
        public decimal DescuentoPuntos { get; set; }
        /// <summary>
        /// Points redeemed and earned are decimals, so fractional points can be carried.
        /// </summary>
        public decimal PuntosCanjeados { get; set; }
        public decimal PuntosGenerados { get; set; }
        public decimal Impuesto { get; set; }
        public decimal Total { get; set; }
        public decimal Recibido { get; set; }
        public decimal Cambio { get; set; }
        public string MonedaSimbolo { get; set; }
        /// <summary>Ancho del papel: 58 u 80 mm.</summary>
        public int AnchoMm { get; set; }
        public bool MostrarLotesCaducidad { get; set; }
        public bool AbrirCajon { get; set; }
    }

    public class TicketLinea
    {
        public string Nombre { get; set; }
        public decimal Cantidad { get; set; }
        public decimal PrecioUnitario { get; set; }
        public decimal Importe { get; set; }
        /// <summary>
        /// One entry per lot the line drew from, each with its own quantity. Units that came from
        /// no lot go in CantidadSinLote instead.
        /// </summary>
        public List<TicketLote> Lotes { get; set; } = new List<TicketLote>();
        /// <summary>Unidades vendidas que no salieron de un lote.</summary>
        public decimal CantidadSinLote { get; set; }
    }

    public class TicketLote
    {
        public string CodigoLote { get; set; }
        /// <summary>
        /// Null when the lot has no known expiry date.
        /// </summary>
        public DateTime? FechaCaducidad { get; set; }
        public decimal Cantidad { get; set; }
    }

    public class TicketPago
    {
        /// <summary>
        /// Plain text rather than the MetodoPago enum, so the ticket prints whatever label it
        /// receives.
        /// </summary>
        public string Metodo { get; set; }
        public decimal Monto { get; set; }
    }
}
