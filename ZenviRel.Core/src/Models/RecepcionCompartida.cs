using System.Collections.Generic;

namespace ZenviRel.Core.Models
{
    /// <summary>Recepción de una factura de proveedor capturada desde varias cajas.</summary>
    public class RecepcionCompartida
    {
        public int Id { get; set; }
        public int ProveedorId { get; set; }
        public string Proveedor { get; set; }
        public string Folio { get; set; }
        public int Revision { get; set; }
        /// <summary>Se asigna al confirmar; entonces la recepción queda cerrada.</summary>
        public int? CompraId { get; set; }
        public List<LineaRecepcion> Lineas { get; set; } = new List<LineaRecepcion>();
    }

    public class LineaRecepcion
    {
        public int Id { get; set; }
        public int ProductoId { get; set; }
        public string Nombre { get; set; }
        public string Unidad { get; set; }
        public bool Activo { get; set; }
        public string CodigoLote { get; set; }
        /// <summary>Texto 'yyyy-MM-dd', o vacío sin caducidad.</summary>
        public string Caducidad { get; set; }
        public decimal Cantidad { get; set; }
        public decimal CostoUnitario { get; set; }

        public decimal Subtotal => System.Math.Round(Cantidad * CostoUnitario, 2);
    }

    /// <summary>
    /// Clave de una operación hecha desde un equipo de la red: repetirla devuelve el resultado ya
    /// registrado en lugar de aplicarla dos veces.
    /// </summary>
    public class OperacionRed
    {
        public string Id { get; set; }
        public string Equipo { get; set; }
        public string Accion { get; set; }
        public string Contenido { get; set; }
        public int UsuarioId { get; set; }
    }
}
