using System;
using System.Collections.Generic;
using ZenviRel.Core.Models;
using ZenviRel.Core.Interfaces;

namespace ZenviRel.Services
{
    /// <summary>
    /// Trazabilidad de venta de medicamentos controlados (recetas). Se registra
    /// al cobrar una venta y queda consultable para cotejo sanitario.
    /// </summary>
    public class RecetaService
    {
        private readonly IRecetaRepository _recetas;

        public RecetaService(IRecetaRepository recetas)
        {
            _recetas = recetas;
        }

        public int Registrar(Receta r)
        {
            // A null receta raises ArgumentException, not ArgumentNullException.
            if (r == null) throw new ArgumentException("Receta vacía.");
            if (string.IsNullOrWhiteSpace(r.Medico))
                throw new ArgumentException("El nombre del médico es obligatorio.");
            // An unset date becomes the current local time.
            if (r.Fecha == default(DateTime)) r.Fecha = DateTime.Now;
            return _recetas.Crear(r);
        }

        /// <summary>
        /// Both ends are inclusive days. The same date twice covers 00:00:00 through 23:59:59 of
        /// that day.
        /// </summary>
        public List<Receta> Listar(DateTime desde, DateTime hasta) =>
            _recetas.Listar(desde.Date, hasta.Date.AddDays(1).AddSeconds(-1));

        public Receta ObtenerPorVenta(int ventaId) => _recetas.ObtenerPorVenta(ventaId);
    }
}
