using ZenviRel.Core.Interfaces;

namespace ZenviRel.Services
{
    /// <summary>
    /// Mantenimiento del sistema: restablece la base de datos a su punto inicial.
    /// Operación destructiva.
    /// </summary>
    public class MantenimientoService
    {
        private readonly IMantenimientoRepository _repo;

        public MantenimientoService(IMantenimientoRepository repo)
        {
            _repo = repo;
        }

        /// <summary>Restablece la base de datos al punto inicial mediante el repositorio.</summary>
        public void RestablecerAlPuntoInicial()
        {
            _repo.RestablecerAlPuntoInicial();
        }
    }
}
