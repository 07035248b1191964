/*
 * Layer over ICajaRepository for cash register sessions. Opening a register and recording
 * movements are validated here first. Everything else, including balances and the cut, passes
 * straight to the repository.
 */
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;
using System;
using System.Collections.Generic;

namespace ZenviRel.Services
{
    /// <summary>Apertura, movimientos, corte y cálculo de saldos de caja, con reglas de negocio.</summary>
    public class CajaService
    {
        private readonly ICajaRepository _caja;

        public CajaService(ICajaRepository caja)
        {
            _caja = caja;
        }

        public CajaSesion ObtenerAbierta() { return _caja.ObtenerAbierta(); }
        public CajaSesion ObtenerAbiertaDeUsuario(int usuarioId) { return _caja.ObtenerAbiertaPorUsuario(usuarioId); }
        public List<CajaSesion> ListarAbiertas() { return _caja.ListarAbiertas(); }

        public CajaSesion AbrirCaja(int usuarioId, decimal montoInicial)
        {
            if (montoInicial < 0) throw new ArgumentException("El monto inicial no puede ser negativo.");
            // The session is tagged with this machine's name, and the stored row is read back by
            // its new id.
            int id = _caja.AbrirCaja(usuarioId, montoInicial, Environment.MachineName); return _caja.ObtenerPorId(id);
        }

        public void RegistrarEntrada(int cajaSesionId, decimal monto, string motivo, int usuarioId)
        {
            RegistrarMovimiento(cajaSesionId, "entrada", monto, motivo, usuarioId);
        }

        public void RegistrarSalida(int cajaSesionId, decimal monto, string motivo, int usuarioId)
        {
            RegistrarMovimiento(cajaSesionId, "salida", monto, motivo, usuarioId);
        }

        /// <summary>
        /// Entries and withdrawals both take positive amounts, since direction is carried by Tipo,
        /// so zero or negative amounts are rejected. The reason is stored trimmed, with the local
        /// clock's time.
        /// </summary>
        private void RegistrarMovimiento(int cajaSesionId, string tipo, decimal monto, string motivo, int usuarioId)
        {
            if (monto <= 0) throw new ArgumentException("El monto debe ser mayor a cero.");
            if (string.IsNullOrWhiteSpace(motivo)) throw new ArgumentException("El motivo es obligatorio.");
            _caja.RegistrarMovimiento(new MovimientoCaja
            {
                CajaSesionId = cajaSesionId,
                Tipo = tipo,
                Monto = monto,
                Motivo = motivo.Trim(),
                UsuarioId = usuarioId,
                Fecha = DateTime.Now
            });
        }

        public List<MovimientoCaja> ListarMovimientos(int cajaSesionId) { return _caja.ListarMovimientos(cajaSesionId); }
        public ResumenCorte CalcularResumen(int cajaSesionId) { return _caja.CalcularResumen(cajaSesionId); }
        public CorteCaja CerrarCaja(int cajaSesionId, decimal efectivoReal, int usuarioId) { return _caja.CerrarCaja(cajaSesionId, efectivoReal, usuarioId); }
        /// <summary>
        /// Covers whole days, from desde at 00:00:00 through hasta at 23:59:59, so the same day for
        /// both bounds spans that full day.
        /// </summary>
        public List<CorteCaja> ListarCortes(DateTime desde, DateTime hasta) { return _caja.ListarCortes(desde.Date, hasta.Date.AddDays(1).AddSeconds(-1)); }
    }
}
