using System;
using System.Collections.Generic;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;

namespace ZenviRel.Services
{
    /// <summary>
    /// Mermas: descontar un lote por caducidad o daño con su motivo.
    /// </summary>
    public class MermaService
    {
        private readonly IMermaRepository _mermas;

        public MermaService(IMermaRepository mermas, ILoteRepository lotes,
            IInventarioRepository inventario)
        {
            // lotes e inventario se conservan en la firma aunque el
            // repositorio es quien mueve el stock.
            _mermas = mermas;
        }

        /// <summary>
        /// Registra la merma de un lote mediante el repositorio.
        /// </summary>
        public Merma Registrar(int loteId, decimal cantidad, string motivo, string tipo,
            int? proveedorId, int usuarioId)
        {
            // Passed straight through. Quantity, motive and type are not checked here.
            return _mermas.Registrar(loteId, cantidad, motivo, tipo, proveedorId, usuarioId);
        }

        /// <summary>Lista las mermas del rango de fechas indicado.</summary>
        public List<Merma> Listar(DateTime desde, DateTime hasta)
        {
            // Both days are whole: desde's time is dropped and hasta is extended to 23:59:59. A
            // single-day range therefore covers 00:00:00 through 23:59:59.
            return _mermas.Listar(desde.Date, hasta.Date.AddDays(1).AddSeconds(-1));
        }
    }
}
