using System;
using System.Collections.Generic;

namespace ZenviRel.Core.Models
{
    public class Venta
    {
        public int Id { get; set; }
        public string Folio { get; set; }
        public DateTime Fecha { get; set; }
        public int UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        public int CajaSesionId { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Descuento { get; set; }
        public decimal Impuesto { get; set; }
        public decimal Total { get; set; }
        /// <summary>'completada' o 'cancelada'.</summary>
        public string Estado { get; set; }
        public string MotivoCancelacion { get; set; }
        public int? UsuarioCancelaId { get; set; }
        public int? ClienteId { get; set; }
        /// <summary>Nombre y RFC del cliente como quedaron en la nota.</summary>
        public string ClienteNombre { get; set; }
        public string ClienteRfc { get; set; }
        public decimal PuntosCanjeados { get; set; }
        public decimal DescuentoPuntos { get; set; }
        public decimal PuntosGenerados { get; set; }
        /// <summary>Parte del total cobrada a crédito del cliente.</summary>
        public decimal CargoCredito { get; set; }
        public bool LotesRegistrados { get; set; }
        /// <summary>null: venta sin receta.</summary>
        public Receta Receta { get; set; }
        public List<DetalleVenta> Detalles { get; set; } = new List<DetalleVenta>();
        public List<PagoVenta> Pagos { get; set; } = new List<PagoVenta>();
    }

    public class DetalleVenta
    {
        public int Id { get; set; }
        public int VentaId { get; set; }
        /// <summary>0 en líneas sin producto del catálogo.</summary>
        public int ProductoId { get; set; }
        public string Descripcion { get; set; }
        public decimal Cantidad { get; set; }
        public decimal PrecioUnitario { get; set; }
        /// <summary>Descuento manual más el de la promoción.</summary>
        public decimal Descuento { get; set; }
        /// <summary>Importe neto de la línea.</summary>
        public decimal Subtotal { get; set; }
        public int? PromocionId { get; set; }
        public string PromocionNombre { get; set; }
        public string PromocionTipo { get; set; }
        public int ParesPromocion { get; set; }
        public decimal AhorroPromocion { get; set; }
        /// <summary>Lotes elegidos en caja; null deja que el descuento de lotes siga FEFO.</summary>
        public List<VentaLote> LotesSeleccionados { get; set; }
        /// <summary>Lotes de los que salió la línea, al leer una venta guardada.</summary>
        public List<VentaLote> Lotes { get; set; } = new List<VentaLote>();
    }

    public class PagoVenta
    {
        public int Id { get; set; }
        public int VentaId { get; set; }
        /// <summary>'efectivo', 'tarjeta', 'transferencia' o 'credito'.</summary>
        public string Metodo { get; set; }
        public decimal Monto { get; set; }
    }

    /// <summary>Cantidad de una línea de venta tomada de un lote.</summary>
    public class VentaLote
    {
        public int? DetalleVentaId { get; set; }
        public int ProductoId { get; set; }
        public int LoteId { get; set; }
        public string CodigoLote { get; set; }
        public DateTime? FechaCaducidad { get; set; }
        public decimal Cantidad { get; set; }
    }
}
