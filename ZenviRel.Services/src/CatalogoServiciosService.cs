/*
 * Manages the services catalog behind a permission check and records each create, edit and
 * activation change through AuditoriaService. Guardar cleans the name and checks both name and
 * price. It then derives an uppercase key and a price in cents, and creates an entry when anterior
 * is null or updates anterior otherwise. The audit entry uses the resulting id. Reading active
 * entries needs no permission; listing inactive ones does.
 */
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZenviRel.Services
{
    /// <summary>Administra el catálogo de servicios y registra cada cambio en la auditoría.</summary>
    public sealed class CatalogoServiciosService
    {
        public const int LimiteNombre = 120;
        private readonly IServicioCatalogoRepository _servicios;
        private readonly AppSession _sesion;
        private readonly AuditoriaService _auditoria;

        public CatalogoServiciosService(IServicioCatalogoRepository servicios, AppSession sesion, AuditoriaService auditoria)
        {
            _servicios = servicios;
            _sesion = sesion;
            _auditoria = auditoria;
        }

        public bool PuedeAdministrar
        {
            // Requires a signed-in session that holds configuracion.editar.
            get { return _sesion.Autenticado && _sesion.TienePermiso("configuracion.editar"); }
        }

        public List<ServicioCatalogo> Listar(bool incluirInactivos = false)
        {
            if (incluirInactivos) ExigirAdministrador();
            return _servicios.Listar(incluirInactivos);
        }

        public ServicioCatalogo ObtenerActivo(int id)
        {
            ServicioCatalogo servicio = _servicios.Obtener(id);
            // Missing and inactive services both return null.
            return servicio?.Activo == true ? servicio : null;
        }

        public int Guardar(ServicioCatalogo anterior, string nombre, decimal precio)
        {
            ExigirAdministrador();
            // Runs of whitespace collapse to single spaces and the ends are trimmed, e.g. "  Corte
            // de  pelo " becomes "Corte de pelo". The result is normalized to composed form before
            // the length check.
            nombre = string.Join(" ", (nombre ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Normalize(System.Text.NormalizationForm.FormC);
            if (nombre.Length == 0 || nombre.Length > LimiteNombre || nombre.Any(char.IsControl))
                throw new ArgumentException("Escribe un nombre de 1 a " + LimiteNombre + " caracteres.");
            // The upper bound keeps precio*100 within long for the cast below. More than two
            // decimals is rejected, e.g. 10.005 fails while 10.50 passes.
            if (precio <= 0 || precio > 92233720368547758.07m || decimal.Round(precio, 2) != precio)
                throw new ArgumentException("Escribe un precio mayor a cero con hasta dos decimales.");
            // The uppercase form of the cleaned name is passed to the repository alongside the
            // name itself.
            string clave = nombre.ToUpperInvariant().Normalize(System.Text.NormalizationForm.FormC);
            // Exact after the checks above, e.g. 45.50 becomes 4550.
            long centavos = (long)(precio * 100m);
            int id = anterior == null ? _servicios.Crear(nombre, clave, centavos) : anterior.Id;
            if (anterior != null) _servicios.Actualizar(anterior, nombre, clave, centavos);
            // The audit detail joins the name with the price formatted as currency in the current
            // culture.
            _auditoria.Registrar(_sesion.UsuarioActual.Id, anterior == null ? "servicio.crear" : "servicio.editar",
                "servicios_catalogo", id.ToString(CultureInfo.InvariantCulture), nombre + " · " + precio.ToString("C2", CultureInfo.CurrentCulture));
            return id;
        }

        public void CambiarActivo(ServicioCatalogo servicio, bool activo)
        {
            ExigirAdministrador();
            _servicios.CambiarActivo(servicio, activo);
            _auditoria.Registrar(_sesion.UsuarioActual.Id, activo ? "servicio.activar" : "servicio.desactivar",
                "servicios_catalogo", servicio.Id.ToString(CultureInfo.InvariantCulture), servicio.Nombre);
        }

        private void ExigirAdministrador()
        {
            if (!PuedeAdministrar)
                throw new InvalidOperationException("El catálogo de servicios requiere permiso para editar configuración.");
        }
    }
}
