using System;

namespace ZenviRel.Core.Models
{
    /// <summary>Cargo (venta a crédito) o abono en la cuenta de un cliente.</summary>
    public class MovimientoCredito
    {
        public int Id { get; set; }
        public int ClienteId { get; set; }
        /// <summary>Solo los cargos tienen venta.</summary>
        public int? VentaId { get; set; }
        public string Folio { get; set; }
        /// <summary>'cargo' o 'abono'.</summary>
        public string Tipo { get; set; }
        public decimal Monto { get; set; }
        public DateTime Fecha { get; set; }
        public int? UsuarioId { get; set; }
        public string Nota { get; set; }
        /// <summary>'efectivo', 'tarjeta' o 'transferencia'; solo en abonos.</summary>
        public string MetodoPago { get; set; }
        public int? CajaSesionId { get; set; }

        /// <summary>Anything that is not a charge reduces the balance, as in the balance SQL.</summary>
        public bool EsCargo => Tipo == "cargo";
    }

    /// <summary>Acumulación o canje de puntos de lealtad.</summary>
    public class MovimientoPuntos
    {
        public int Id { get; set; }
        public int ClienteId { get; set; }
        public int? VentaId { get; set; }
        public string Folio { get; set; }
        public string Tipo { get; set; }
        public decimal Puntos { get; set; }
        public decimal ValorPesos { get; set; }
        public int? UsuarioId { get; set; }
        public DateTime Fecha { get; set; }
    }
}
