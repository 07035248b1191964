using System;
using System.Collections.Generic;
using ZenviRel.Core.Models;
using ZenviRel.Core.Interfaces;

namespace ZenviRel.Services
{
    /// <summary>
    /// Programa de puntos (monedero del cliente):
    ///   - Cada venta cobrada a un cliente del catálogo genera
    ///     floor(monto / AcumulaPorPeso) puntos.
    ///   - Cada punto canjeado vale ValorPunto pesos, descontado al cobrar.
    /// Los puntos se acumulan y se revierten de forma AUTOMÁTICA con la venta
    /// (no hacen falta botones manuales):
    ///   - Al cobrar: se abona lo ganado y se descuenta lo canjeado (VentaService).
    ///   - Al cancelar la venta: se revierte todo el movimiento (VentaService).
    /// El historial de movimientos queda completo y trazable por cliente.
    /// </summary>
    public class PuntosService
    {
        private readonly IPuntosRepository _repo;
        private readonly ConfiguracionService _config;

        public PuntosService(IPuntosRepository repo, ConfiguracionService config)
        {
            _repo = repo;
            _config = config;
        }

        /// <summary>
        /// When the key is missing, the points program is off.
        /// </summary>
        public bool Activo => _config.GetBool("puntos.activo", false);

        public decimal AcumulaPorPeso
        {
            // Zero or negative settings fall back to 10, so the earning rate is never zero or
            // negative.
            get { var v = _config.GetDecimal("puntos.acumula_por_peso", 10m); return v > 0 ? v : 10m; }
        }

        public decimal ValorPunto
        {
            // Non-positive settings fall back to 1. For example, with 1.5 the screen shows 10
            // points as 15.00 pesos, rounded to 2 decimals.
            get { var v = _config.GetDecimal("puntos.valor_punto", 1m); return v > 0 ? v : 1m; }
        }

        public decimal Saldo(int clienteId) => _repo.Saldo(clienteId);

        public List<MovimientoPuntos> Movimientos(int clienteId) => _repo.Movimientos(clienteId);

        /// <summary>Valor en pesos de una cantidad de puntos (para mostrar en el cobro).</summary>
        public decimal ValorEnPesos(decimal puntos) => Math.Round(puntos * ValorPunto, 2);

        // ----- Operaciones automáticas ligadas a la venta -----

        /// <summary>
        /// No se acumula manualmente: los puntos se abonan al cobrar la venta.
        /// </summary>
        public decimal Acumular(int clienteId, int ventaId, decimal montoVenta, int usuarioId)
        {
            // Always throws, and its arguments are ignored.
            throw new NotSupportedException(
                "Los puntos se acumulan automáticamente al cobrar una venta.");
        }

        /// <summary>No se canjea manualmente: el canje se elige durante el cobro.</summary>
        public decimal Canjear(int clienteId, decimal puntos, int usuarioId)
        {
            // Always throws. Redemption happens only through the sale checkout.
            throw new NotSupportedException(
                "Para canjear puntos, elige al cliente durante el cobro de una venta.");
        }

        /// <summary>No se revierte manualmente: ocurre al cancelar la venta.</summary>
        public void RevertirVenta(int ventaId)
        {
            // Always throws. Reversal happens only when the sale is cancelled.
            throw new NotSupportedException(
                "Los puntos se revierten automáticamente al cancelar la venta.");
        }

        /// <summary>Puntos acumulados por una venta concreta (para el ticket).</summary>
        public decimal AcumuladoDeVenta(int ventaId) => _repo.AcumuladoDeVenta(ventaId);
    }
}
