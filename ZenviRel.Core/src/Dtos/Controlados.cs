/*
 * Two record shapes for the controlled-medicine log: one row per dispensing, with prescriber and
 * patient, and one balance per product over a period. Both only hold data, and the balance figures
 * are stored as given rather than derived from one another.
 */
using System;

namespace ZenviRel.Core.Dtos
{
    /// <summary>Salida de un medicamento controlado (libro de control).</summary>
    public class MovimientoControlado
    {
        public DateTime Fecha { get; set; }
        public string Folio { get; set; }
        public string Producto { get; set; }
        public string Sustancia { get; set; }
        public string Grupo { get; set; }
        public string RegistroSanitario { get; set; }
        /// <summary>
        /// Decimal, so fractional quantities can be recorded.
        /// </summary>
        public decimal Cantidad { get; set; }
        public string Medico { get; set; }
        public string Cedula { get; set; }
        public string Paciente { get; set; }
    }

    /// <summary>Balance de un medicamento controlado en un periodo.</summary>
    public class BalanceControlado
    {
        public int ProductoId { get; set; }
        public string Producto { get; set; }
        public string Sustancia { get; set; }
        public string Grupo { get; set; }
        public string RegistroSanitario { get; set; }
        /// <summary>
        /// Opening stock, movements and closing stock are separate stored values; nothing here
        /// recalculates them.
        /// </summary>
        public decimal ExistenciaInicial { get; set; }
        public decimal Entradas { get; set; }
        public decimal Salidas { get; set; }
        public decimal ExistenciaFinal { get; set; }
    }
}
