/*
 * Validates and normalizes suppliers before passing them to the repository, which does all
 * reading, storing and deleting. Creating and updating both run Validar first and then trim the
 * name.
 */
using System;
using System.Collections.Generic;
using ZenviRel.Core.Models;
using ZenviRel.Core.Interfaces;

namespace ZenviRel.Services
{
    public class ProveedorService
    {
        private readonly IProveedorRepository _repo;

        public ProveedorService(IProveedorRepository repo)
        {
            _repo = repo;
        }

        public List<Proveedor> Listar(bool soloActivos = true)
        {
            return _repo.Listar(soloActivos);
        }

        public Proveedor ObtenerPorId(int id)
        {
            return _repo.ObtenerPorId(id);
        }

        public int Crear(Proveedor p)
        {
            Validar(p);
            // Validar has already rejected a null or blank name, so Trim cannot fail here. For
            // example, "  Acme " is stored as "Acme".
            p.Nombre = p.Nombre.Trim();
            // New suppliers always start active, whatever the caller sent. Actualizar keeps the
            // caller's Activo value.
            p.Activo = true;
            return _repo.Crear(p);
        }

        public void Actualizar(Proveedor p)
        {
            Validar(p);
            p.Nombre = p.Nombre.Trim();
            _repo.Actualizar(p);
        }

        public void Eliminar(int id)
        {
            _repo.Eliminar(id);
        }

        private static void Validar(Proveedor p)
        {
            if (p == null) throw new ArgumentNullException(nameof(p));
            if (string.IsNullOrWhiteSpace(p.Nombre))
                throw new ArgumentException("El nombre del proveedor es obligatorio.");
        }
    }
}
