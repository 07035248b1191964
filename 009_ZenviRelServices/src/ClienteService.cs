using System.Collections.Generic;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;

namespace ZenviRel.Services
{
    public class ClienteService
    {
        private readonly IClienteRepository _repo;

        public ClienteService(IClienteRepository repo)
        {
            _repo = repo;
        }

        public List<Cliente> Listar(bool soloActivos) => _repo.Listar(soloActivos);
        public Cliente ObtenerPorId(int id) => _repo.ObtenerPorId(id);
        /// <summary>A new customer is always active, as the table's default says (the demo data sets no flag).</summary>
        public int Crear(Cliente c) { c.Activo = true; return _repo.Crear(c); }
        public void Actualizar(Cliente c) => _repo.Actualizar(c);
        /// <summary>Baja lógica: el cliente deja de listarse, su historial se conserva.</summary>
        public void Eliminar(int id) => _repo.Eliminar(id);
    }
}
