/*
 * Thin service over a batch repository. It validates batches before saving and reads the expiry
 * alert window from configuration. Stock totals, FEFO deduction, returns and expiry queries are
 * delegated unchanged to the repository.
 */
using System;
using System.Collections.Generic;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;

namespace ZenviRel.Services
{
    /// <summary>Gestión de lotes: caducidades y stock vencido.</summary>
    public class LoteService
    {
        private readonly ILoteRepository _lotes;
        private readonly ConfiguracionService _config;

        public LoteService(ILoteRepository lotes, ConfiguracionService config)
        {
            _lotes = lotes;
            _config = config;
        }

        /// <summary>
        /// The configured value is read again on every access; 60 days is used when the key is
        /// absent.
        /// </summary>
        public int DiasAlerta { get { return _config.GetInt("farmacia.dias_alerta_caducidad", 60); } }

        public List<Lote> ListarPorProducto(int productoId, bool soloActivos = true)
        {
            return _lotes.ListarPorProducto(productoId, soloActivos);
        }

        public Lote ObtenerPorId(int id)
        {
            return _lotes.ObtenerPorId(id);
        }

        /// <summary>
        /// Rejects a non-positive product id or a negative quantity. An Id above zero updates the
        /// batch and returns that same Id; otherwise the batch is marked active before creation and
        /// the repository's new id is returned.
        /// </summary>
        public int Guardar(Lote l)
        {
            if (l.ProductoId <= 0) throw new ArgumentException("Lote sin producto.");
            if (l.Cantidad < 0) throw new ArgumentException("La cantidad no puede ser negativa.");
            if (l.Id > 0) { _lotes.Actualizar(l); return l.Id; }
            l.Activo = true;
            return _lotes.Crear(l);
        }

        public void Eliminar(int id)
        {
            _lotes.Eliminar(id);
        }

        public decimal ExistenciaTotal(int productoId)
        {
            return _lotes.ExistenciaTotal(productoId);
        }

        /// <summary>Descuenta unidades priorizando los que caducan primero (FEFO).</summary>
        public decimal DescontarFefo(int productoId, decimal cantidad)
        {
            return _lotes.DescontarFefo(productoId, cantidad);
        }

        /// <summary>Reingresa unidades de una devolución al lote más próximo a vencer.</summary>
        public void Reingresar(int productoId, decimal cantidad)
        {
            _lotes.Reingresar(productoId, cantidad);
        }

        /// <summary>
        /// Uses the configured window from DiasAlerta. The overload below takes the number of days
        /// explicitly.
        /// </summary>
        public List<Lote> ProximosACaducar()
        {
            return _lotes.ProximosACaducar(DiasAlerta);
        }

        public List<Lote> ProximosACaducar(int dias)
        {
            return _lotes.ProximosACaducar(dias);
        }

        public List<Lote> Caducados()
        {
            return _lotes.Caducados();
        }

        /// <summary>Conteo de alertas de caducidad (ventana DiasAlerta), tolerante a errores.</summary>
        public int ConteoAlertas()
        {
            // Any repository exception yields 0, so an alert count shows zero instead of
            // propagating the error.
            try { return _lotes.ProximosACaducar(DiasAlerta).Count; }
            catch { return 0; }
        }
    }
}
