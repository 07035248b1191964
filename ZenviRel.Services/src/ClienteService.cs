using System;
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

        /// <summary>
        /// New customers always start active, as suppliers do: the demo data and the edit form
        /// create them without setting Activo, and only active ones are listed.
        /// </summary>
        public int Crear(Cliente c)
        {
            Validar(c);
            c.Nombre = c.Nombre.Trim();
            c.Activo = true;
            return _repo.Crear(c);
        }

        public void Actualizar(Cliente c)
        {
            Validar(c);
            c.Nombre = c.Nombre.Trim();
            _repo.Actualizar(c);
        }

        /// <summary>Baja lógica: el cliente deja de listarse, su historial se conserva.</summary>
        public void Eliminar(int id) => _repo.Eliminar(id);

        /// <summary>The edit form marks the name as required and passes it untrimmed.</summary>
        private static void Validar(Cliente c)
        {
            if (c == null) throw new ArgumentNullException(nameof(c));
            if (string.IsNullOrWhiteSpace(c.Nombre))
                throw new ArgumentException("El nombre del cliente es obligatorio.");
        }
    }
}
