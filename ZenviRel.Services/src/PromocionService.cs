/*
 * Validates promotions before saving them and reads the promotion in force for a product. Only the
 * special-price type becomes a price override.
 */
using System;
using System.Collections.Generic;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;

namespace ZenviRel.Services
{
    public class PromocionService
    {
        private readonly IPromocionRepository _repo;
        public PromocionService(IPromocionRepository repo) { _repo = repo; }

        public List<Promocion> Listar(bool soloActivas = false) { return _repo.Listar(soloActivas); }

        // Precio promocional vigente de un producto, o null si no tiene promo que
        // aplique. El 2x1 no modifica el precio unitario.
        public decimal? PrecioVigente(int productoId)
        {
            var p = _repo.ObtenerVigentePorProducto(productoId);
            // A 2x1 promotion or no promotion yields null, so only a precio_especial promotion
            // gives a price.
            if (p == null || p.Tipo == "dos_por_uno") return null;
            return p.PrecioPromo;
        }

        // Promoción vigente completa (incluye tipo) para mostrar la leyenda en venta.
        public Promocion Vigente(int productoId) { return _repo.ObtenerVigentePorProducto(productoId); }

        public List<PromocionResultado> Reporte(DateTime desde, DateTime hasta)
        {
            // Widens the range to whole days: desde moves to midnight and hasta to 23:59:59 of its
            // own day, so a one-day range covers that full day.
            return _repo.Reporte(desde.Date, hasta.Date.AddDays(1).AddSeconds(-1));
        }

        public int Crear(Promocion x) { Validar(x); return _repo.Crear(x); }
        public void Actualizar(Promocion x) { Validar(x); _repo.Actualizar(x); }
        public void Eliminar(int id) { _repo.Eliminar(id); }

        private static void Validar(Promocion x)
        {
            if (x == null) throw new ArgumentNullException(nameof(x));
            if (string.IsNullOrWhiteSpace(x.Nombre)) throw new ArgumentException("El nombre de la promoción es obligatorio.");
            if (x.ProductoId <= 0) throw new ArgumentException("Debe seleccionar un producto.");
            if (x.Tipo != "dos_por_uno" && x.Tipo != "precio_especial") throw new ArgumentException("Tipo de promoción no válido.");
            // PrecioPromo is checked only for precio_especial; a 2x1 may carry any price.
            if (x.Tipo == "precio_especial" && x.PrecioPromo <= 0) throw new ArgumentException("El precio de promoción debe ser mayor a cero.");
            // Dates are compared only when both are set, and equal dates pass.
            if (x.Hasta.HasValue && x.Desde.HasValue && x.Hasta.Value < x.Desde.Value)
                throw new ArgumentException("La fecha final debe ser posterior a la inicial.");
        }
    }
}
