/*
 * Declares the data-access contracts the rest of the program is written against, grouped by area:
 * audit log, cash sessions, catalogs, inventory with lots and purchases, customer credit, held
 * items, CFDI documents and maintenance. The interfaces hold no state. Each names operations on
 * model types from ZenviRel.Core.Models and result types from ZenviRel.Core.Dtos, and implementing
 * classes decide how they are stored. Every Crear and AbrirCaja returns an int, and update, delete
 * and most write members return nothing. CfdiService forwards its document calls straight to
 * ICfdiRepository.
 */
using System;
using System.Collections.Generic;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Models;

namespace ZenviRel.Core.Interfaces
{
    /// <summary>
    /// Audit log store with one write and two reads: a count-limited list and a date-range list.
    /// </summary>
    public interface IAuditoriaRepository
    {
        void Registrar(Auditoria a);
        /// <summary>Las entradas más recientes.</summary>
        List<Auditoria> Listar(int limite);
        List<Auditoria> Listar(DateTime desde, DateTime hasta);
    }

    // ===== Caja =====

    public interface ICajaRepository
    {
        /// <summary>
        /// ListarAbiertas returns a list, so the contract allows more than one open session; these
        /// two lookups each return a single session, the second filtered by user.
        /// </summary>
        CajaSesion ObtenerAbierta();
        CajaSesion ObtenerAbiertaPorUsuario(int usuarioId);
        List<CajaSesion> ListarAbiertas();
        CajaSesion ObtenerPorId(int id);
        /// <summary>
        /// Returns an int; the movement, summary and close members below each take a session id.
        /// </summary>
        int AbrirCaja(int usuarioId, decimal montoInicial, string equipo);
        void RegistrarMovimiento(MovimientoCaja movimiento);
        List<MovimientoCaja> ListarMovimientos(int cajaSesionId);
        ResumenCorte CalcularResumen(int cajaSesionId);
        /// <summary>
        /// Takes the counted cash and the closing user and returns a CorteCaja; ListarCortes later
        /// finds cuts by date range.
        /// </summary>
        CorteCaja CerrarCaja(int cajaSesionId, decimal efectivoReal, int usuarioId);
        List<CorteCaja> ListarCortes(DateTime desde, DateTime hasta);
    }

    // ===== Catálogos =====

    public interface ICategoriaRepository
    {
        /// <summary>
        /// The catalog interfaces share one shape: list with an active-only flag, get by id, create
        /// returning an int, update and delete by id.
        /// </summary>
        List<Categoria> Listar(bool soloActivas);
        Categoria ObtenerPorId(int id);
        int Crear(Categoria categoria);
        void Actualizar(Categoria categoria);
        void Eliminar(int id);
    }

    public interface IClienteRepository
    {
        List<Cliente> Listar(bool soloActivos);
        Cliente ObtenerPorId(int id);
        int Crear(Cliente x);
        void Actualizar(Cliente x);
        void Eliminar(int id);
    }

    public interface IProveedorRepository
    {
        List<Proveedor> Listar(bool soloActivos);
        Proveedor ObtenerPorId(int id);
        int Crear(Proveedor p);
        void Actualizar(Proveedor p);
        void Eliminar(int id);
    }

    /// <summary>
    /// Products can be looked up by id, barcode, GTIN, clave or search term, and
    /// ObtenerInactivoPorCodigo looks up by barcode among inactive products.
    /// </summary>
    public interface IProductoRepository
    {
        Producto ObtenerPorId(int id);
        Producto ObtenerPorCodigo(string codigoBarras);
        /// <summary>Busca por GTIN-14, GTIN-13 o GTIN-12, con o sin ceros a la izquierda.</summary>
        Producto ObtenerPorGtin(string gtin);
        Producto ObtenerInactivoPorCodigo(string codigoBarras);
        Producto ObtenerPorClave(string clave);
        List<Producto> Buscar(string termino, int limite);
        List<Producto> Listar(bool soloActivos);
        /// <summary>Productos activos con la misma sustancia activa.</summary>
        List<Producto> Equivalentes(int productoId);
        List<Producto> ListarBajoStock();
        List<SugerenciaCompra> DatosSugerido(DateTime desde);
        /// <summary>
        /// The idExcluir id is left out of the check, as needed when a product being edited keeps
        /// its own barcode.
        /// </summary>
        bool ExisteCodigo(string codigoBarras, int idExcluir);
        int Crear(Producto p);
        void Actualizar(Producto p);
        void Eliminar(int id);
        /// <summary>
        /// Besides the id, the caller passes the barcode and modification date it expects plus the
        /// acting user, so an implementation can compare them with stored values before
        /// reactivating.
        /// </summary>
        void Reactivar(int id, string codigoEsperado, DateTime fechaModificacionEsperada, int usuarioId);
    }

    public interface IPromocionRepository
    {
        List<Promocion> Listar(bool soloActivas);
        Promocion ObtenerVigentePorProducto(int productoId);
        List<PromocionResultado> Reporte(DateTime desde, DateTime hasta);
        int Crear(Promocion x);
        void Actualizar(Promocion x);
        void Eliminar(int id);
    }

    /// <summary>
    /// Values are plain strings; CfdiService writes its numeric counters as invariant-culture text
    /// through ConfiguracionService.
    /// </summary>
    public interface IConfiguracionRepository
    {
        string Obtener(string clave);
        Dictionary<string, string> ObtenerTodos();
        void Guardar(string clave, string valor);
        void GuardarVarios(IDictionary<string, string> valores);
    }

    // ===== Inventario, lotes y compras =====

    public interface IInventarioRepository
    {
        /// <summary>Aplica el movimiento y devuelve la existencia resultante.</summary>
        decimal AplicarMovimiento(InventarioMovimiento m, decimal? existenciaEsperada = null, Lote loteEsperado = null);
        List<InventarioMovimiento> ListarPorProducto(int productoId, int limite);
    }

    /// <summary>
    /// ExistenciaTotal, DescontarFefo and Reingresar work by product id, while the other members
    /// act on single lots or on expiry windows.
    /// </summary>
    public interface ILoteRepository
    {
        List<Lote> ListarPorProducto(int productoId, bool soloActivos);
        Lote ObtenerPorId(int id);
        int Crear(Lote l);
        void Actualizar(Lote l);
        void Eliminar(int id);
        decimal ExistenciaTotal(int productoId);
        /// <summary>Descuenta de los lotes que caducan primero; devuelve lo descontado.</summary>
        decimal DescontarFefo(int productoId, decimal cantidad);
        void Reingresar(int productoId, decimal cantidad);
        /// <summary>
        /// dias sets how many days ahead the expiry window reaches.
        /// </summary>
        List<Lote> ProximosACaducar(int dias);
        List<Lote> Caducados();
    }

    public interface IMermaRepository
    {
        /// <summary>
        /// Registrar builds a Merma from a lot, quantity, reason, type, optional supplier and user
        /// and returns it, while Crear stores an already built Merma and returns an int.
        /// </summary>
        Merma Registrar(int loteId, decimal cantidad, string motivo, string tipo,
                        int? proveedorId, int usuarioId);
        int Crear(Merma m);
        List<Merma> Listar(DateTime desde, DateTime hasta);
    }

    public interface ICompraRepository
    {
        Compra Registrar(Compra compra, bool actualizarCosto);
        Compra ObtenerPorId(int id);
        List<Compra> Listar(DateTime desde, DateTime hasta, int? proveedorId);
    }

    public interface IControladosRepository
    {
        List<MovimientoControlado> Libro(DateTime desde, DateTime hasta);
        List<BalanceControlado> Balance(DateTime desde, DateTime hasta);
    }

    // ===== Crédito, pendientes y CFDI =====

    public interface ICreditoRepository
    {
        /// <summary>Devuelve el saldo del cliente después del movimiento.</summary>
        decimal Registrar(MovimientoCredito m);
        decimal Saldo(int clienteId);
        List<MovimientoCredito> Movimientos(int clienteId);
        /// <summary>Clientes con saldo pendiente.</summary>
        List<Cliente> Cartera();
        void EliminarPorVenta(int ventaId);
        decimal CargoDeVenta(int ventaId);
    }

    /// <summary>
    /// Guardar returns an int that ObtenerPorId and Eliminar take back.
    /// </summary>
    public interface IPendienteRepository
    {
        int Guardar(Pendiente p);
        List<Pendiente> Listar();
        Pendiente ObtenerPorId(int id);
        void Eliminar(int id);
    }

    /// <summary>
    /// CfdiService wraps each member one to one; its Listar widens the dates to whole days before
    /// calling here.
    /// </summary>
    public interface ICfdiRepository
    {
        int Guardar(CfdiDocumento d);
        void Actualizar(CfdiDocumento d);
        CfdiDocumento ObtenerPorVenta(int ventaId);
        CfdiDocumento ObtenerPorId(int id);
        List<CfdiDocumento> Listar(DateTime desde, DateTime hasta);
        void EliminarMarcadoresGlobal(string uuid);
    }

    // ===== Mantenimiento =====

    public interface IMantenimientoRepository
    {
        void RestablecerAlPuntoInicial();
    }
}
