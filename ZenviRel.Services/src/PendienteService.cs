/*
 * Passes each pending-record call straight to the repository with no checks of its own, so every
 * result and exception comes from the repository.
 */
using System.Collections.Generic;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;

namespace ZenviRel.Services
{
    public class PendienteService
    {
        private readonly IPendienteRepository _repo;
        public PendienteService(IPendienteRepository repo) { _repo = repo; }

        public int Guardar(Pendiente pendiente) { return _repo.Guardar(pendiente); }
        public List<Pendiente> Listar() { return _repo.Listar(); }
        public Pendiente ObtenerPorId(int id) { return _repo.ObtenerPorId(id); }
        public void Eliminar(int id) { _repo.Eliminar(id); }
    }
}
