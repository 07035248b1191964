/*
 * Checks each line of a supplier purchase, copies the line into a detail record and adds its
 * subtotal to the purchase total. The finished purchase goes to the repository along with the
 * cost-update flag. Lookup by id and date-range listing go straight through to the same
 * repository.
 */
using System;
using System.Collections.Generic;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;

namespace ZenviRel.Services
{
    // Registro de compras a proveedor (entradas de mercancía).
    public class CompraService
    {
        private readonly ICompraRepository _compras;

        public CompraService(ICompraRepository compras, ILoteRepository lotes = null)
        {
            _compras = compras;
        }

        public Compra RegistrarCompra(int? proveedorId, IList<CompraLinea> lineas, string nota,
                                      bool actualizarCosto, int usuarioId)
        {
            // A null or empty line list is rejected before any purchase object is built, so
            // nothing reaches the repository.
            if (lineas == null || lineas.Count == 0) throw new ArgumentException("La compra no tiene productos.");

            decimal total = 0;
            var compra = new Compra { ProveedorId = proveedorId, UsuarioId = usuarioId, Nota = nota };
            foreach (var l in lineas)
            {
                // Each line is checked as the loop reaches it. The first bad line throws, and the
                // partly built purchase is dropped without being saved.
                if (l.Cantidad <= 0) throw new ArgumentException("La cantidad de '" + l.Nombre + "' debe ser mayor a cero.");
                if (l.CostoUnitario < 0) throw new ArgumentException("El costo de '" + l.Nombre + "' no puede ser negativo.");
                compra.Detalles.Add(new DetalleCompra
                {
                    ProductoId = l.ProductoId,
                    Cantidad = l.Cantidad,
                    CostoUnitario = l.CostoUnitario,
                    Subtotal = l.Subtotal,
                    CodigoLote = l.CodigoLote,
                    FechaCaducidad = l.FechaCaducidad
                });
                // The total sums the subtotals the lines carry and does not recompute quantity
                // times cost here. Subtotals 10.50 and 4.25 give 14.75.
                total += l.Subtotal;
            }
            compra.Total = total;
            return _compras.Registrar(compra, actualizarCosto);
        }

        public Compra ObtenerPorId(int id)
        {
            return _compras.ObtenerPorId(id);
        }

        public List<Compra> Listar(DateTime desde, DateTime hasta, int? proveedorId)
        {
            // The range is widened to whole days. From the 3rd to the 5th means the 3rd at
            // 00:00:00 through the 5th at 23:59:59.
            return _compras.Listar(desde.Date, hasta.Date.AddDays(1).AddSeconds(-1), proveedorId);
        }
    }
}
