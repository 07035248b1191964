using System;

namespace ZenviRel.Core.Models
{
    /// <summary>Turno de caja de un usuario, de la apertura al corte.</summary>
    public class CajaSesion
    {
        public int Id { get; set; }
        public int UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        public DateTime FechaApertura { get; set; }
        public decimal MontoInicial { get; set; }
        public DateTime? FechaCierre { get; set; }
        /// <summary>'abierta' o 'cerrada'.</summary>
        public string Estado { get; set; }
        public string Equipo { get; set; }
    }

    /// <summary>Entrada o salida de efectivo de una sesión de caja.</summary>
    public class MovimientoCaja
    {
        public int Id { get; set; }
        public int CajaSesionId { get; set; }
        /// <summary>'apertura', 'venta', 'entrada' o 'salida'.</summary>
        public string Tipo { get; set; }
        public decimal Monto { get; set; }
        public string Motivo { get; set; }
        public int UsuarioId { get; set; }
        public DateTime Fecha { get; set; }
    }

    /// <summary>Totales de una sesión abierta, calculados antes del corte.</summary>
    public class ResumenCorte
    {
        public int CajaSesionId { get; set; }
        public string CajeroNombre { get; set; }
        public DateTime FechaApertura { get; set; }
        public decimal MontoInicial { get; set; }
        public int NumeroVentas { get; set; }
        public decimal TotalVentas { get; set; }
        public decimal TotalEfectivo { get; set; }
        public decimal TotalTarjeta { get; set; }
        public decimal TotalTransferencia { get; set; }
        public decimal TotalEntradas { get; set; }
        public decimal TotalSalidas { get; set; }
        /// <summary>Fondo inicial más ventas en efectivo y entradas, menos salidas.</summary>
        public decimal EfectivoEsperado => MontoInicial + TotalEfectivo + TotalEntradas - TotalSalidas;
    }

    /// <summary>Corte de caja guardado al cerrar una sesión.</summary>
    public class CorteCaja
    {
        public int Id { get; set; }
        public int CajaSesionId { get; set; }
        public DateTime Fecha { get; set; }
        public decimal TotalVentas { get; set; }
        public decimal TotalEfectivo { get; set; }
        public decimal TotalTarjeta { get; set; }
        public decimal TotalTransferencia { get; set; }
        public decimal EfectivoEsperado { get; set; }
        public decimal EfectivoReal { get; set; }
        public decimal Diferencia { get; set; }
        public int UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        public decimal MontoInicial { get; set; }
        public DateTime FechaApertura { get; set; }
        public string Equipo { get; set; }
    }
}
