using System;

namespace ZenviRel.Core.Models
{
    /// <summary>Movimiento del kardex: Cantidad es positiva en entradas y negativa en salidas.</summary>
    public class InventarioMovimiento
    {
        public int Id { get; set; }
        public int ProductoId { get; set; }
        public string ProductoNombre { get; set; }
        public string Tipo { get; set; }
        public decimal Cantidad { get; set; }
        public decimal ExistenciaResultante { get; set; }
        public string Motivo { get; set; }
        public string Referencia { get; set; }
        public int UsuarioId { get; set; }
        public DateTime Fecha { get; set; }
    }
}
