using System;
using System.Collections.Generic;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Models;

namespace ZenviRel.Core.Interfaces
{
    public interface IVentaRepository
    {
        Venta Registrar(Venta venta);
        Venta ObtenerPorId(int id);
        void Cancelar(int ventaId, int usuarioId, string motivo, bool reintegrarStock);
        /// <summary>
        /// Unlike Cancelar, this returns a DevolucionResultado and also takes the current
        /// cash-session id, which callers may pass as null.
        /// </summary>
        DevolucionResultado CancelarConDevolucion(int ventaId, int usuarioId, string motivo,
            bool reintegrarStock, int? cajaSesionActualId);
        ReporteVentas GenerarReporte(DateTime desde, DateTime hasta, int topProductos);
        ResumenNegocio GenerarResumenNegocio(DateTime desde, DateTime hasta, DateTime refMes);
        List<VentaResumen> ListarTickets(DateTime desde, DateTime hasta);
        List<VentaResumen> ListarPorCliente(int clienteId);
        List<HistorialProducto> ProductosCliente(int clienteId);
        List<VentaFacturacion> ListarParaFacturacion(DateTime desde, DateTime hasta);
    }

    public interface ITicketPrinter
    {
        /// <summary>Impresión silenciosa. "" = impresora predeterminada del sistema.</summary>
        void Imprimir(TicketData data, string impresora);
        string VistaPreviaTexto(TicketData data);
        IList<string> ListarImpresoras();

        /// <summary>Envía el pulso al cajón de dinero por la impresora.</summary>
        void AbrirCajon(string impresora);
    }

    public interface IUsuarioRepository
    {
        Usuario ObtenerPorId(int id);

        Usuario ObtenerPorNombreUsuario(string nombreUsuario);

        List<Usuario> Listar(bool incluirInactivos);

        int Crear(Usuario usuario);

        void Actualizar(Usuario usuario);

        /// <summary>
        /// Takes an already computed hash and its salt, never the plain password; both must come
        /// from the same hashing step.
        /// </summary>
        void CambiarPassword(int usuarioId, string passwordHash, string salt);

        /// <summary>
        /// Unlike the password, only a hash is passed here, with no separate salt.
        /// </summary>
        void CambiarPin(int usuarioId, string pinHash);

        void CambiarActivo(int usuarioId, bool activo);

        /// <summary>Permisos efectivos del usuario.</summary>
        HashSet<string> ObtenerPermisos(int usuarioId);

        List<Rol> ListarRoles();

        List<Permiso> ListarPermisos();

        /// <summary>
        /// Returns permission keys as strings, while the override map is keyed by numeric permiso
        /// id.
        /// </summary>
        HashSet<string> ObtenerPermisosDeRol(int rolId);

        /// <summary>Overrides del usuario: permiso_id → permitido (true/false).</summary>
        Dictionary<int, bool> ObtenerOverrides(int usuarioId);

        /// <summary>null: quita el override (hereda del rol);
        /// true otorga; false revoca.</summary>
        void EstablecerOverride(int usuarioId, int permisoId, bool? permitido);
    }

    // ===== Puntos por cliente =====

    public interface IPuntosRepository
    {
        /// <summary>Acumula (+) o canjea (-). Devuelve el saldo despues del movimiento.</summary>
        decimal Registrar(MovimientoPuntos m);

        /// <summary>Saldo de puntos del cliente.</summary>
        decimal Saldo(int clienteId);

        /// <summary>Historial de movimientos del cliente.</summary>
        List<MovimientoPuntos> Movimientos(int clienteId);

        /// <summary>Borra los movimientos de dicha venta (cancelación).</summary>
        void EliminarPorVenta(int ventaId);

        /// <summary>Puntos acumulados por esa venta.</summary>
        decimal AcumuladoDeVenta(int ventaId);
    }

    // ===== Recetas médicas =====

    public interface IRecetaRepository
    {
        /// <summary>Guarda la receta. Devuelve el id asignado.</summary>
        int Crear(Receta receta);

        /// <summary>Recetas dentro de un periodo.</summary>
        List<Receta> Listar(DateTime desde, DateTime hasta);

        /// <summary>Busca la receta de una venta.</summary>
        Receta ObtenerPorVenta(int ventaId);
    }

    // ===== Catálogo global de servicios =====

    public interface IServicioCatalogoRepository
    {
        List<ServicioCatalogo> Listar(bool incluirInactivos);
        ServicioCatalogo Obtener(int id);
        /// <summary>
        /// Prices are whole cents held in a long, so 12.50 is passed as 1250.
        /// </summary>
        int Crear(string nombre, string nombreClave, long precioCentavos);
        /// <summary>
        /// The current entity and the new values are passed separately, so fields that stay
        /// unchanged must still be supplied.
        /// </summary>
        void Actualizar(ServicioCatalogo servicio, string nombre, string nombreClave,
            long precioCentavos);
        void CambiarActivo(ServicioCatalogo servicio, bool activo);
    }

    // ===== Mapa de terminales =====

    public interface ITerminalRepository
    {
        /// <summary>Registra o refresca la terminal.</summary>
        void Latido(string equipo, string version, string usuario);

        /// <summary>Todas las terminales.</summary>
        List<TerminalRed> Listar();

        /// <summary>Da de baja una terminal.</summary>
        void Eliminar(string equipo);
    }
}
