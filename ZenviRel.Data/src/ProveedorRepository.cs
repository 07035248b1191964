/*
 * Stores and reads supplier rows in the proveedores table with Dapper, opening a connection
 * through the base class for each call and disposing it when the call returns. Listing can be
 * limited to active rows, creation returns the new row id, and deletion only clears the active
 * flag, so deleted rows can still be read by id.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;

namespace ZenviRel.Data.Repositories
{
    public class ProveedorRepository : RepositoryBase, IProveedorRepository
    {
        public ProveedorRepository(IDbConnectionFactory factory) : base(factory) { }

        public List<Proveedor> Listar(bool soloActivos)
        {
            // When soloActivos is true the clause filters to active rows; its trailing space keeps
            // it apart from ORDER BY. When it is false the clause is empty and every row is listed
            // by name.
            string where = soloActivos ? "WHERE activo = 1 " : "";
            using (IDbConnection c = Open())
                return c.Query<Proveedor>(
                    "SELECT id, nombre, contacto, telefono, direccion, notas, activo " +
                    "FROM proveedores " + where + "ORDER BY nombre").ToList();
        }

        /// <summary>
        /// When no row has this id, the method returns the default value of Proveedor rather than
        /// throwing.
        /// </summary>
        public Proveedor ObtenerPorId(int id)
        {
            using (IDbConnection c = Open())
                return c.QueryFirstOrDefault<Proveedor>(
                    "SELECT id, nombre, contacto, telefono, direccion, notas, activo " +
                    "FROM proveedores WHERE id = @id", new { id });
        }

        /// <summary>
        /// The INSERT and the SQLite last_insert_rowid() call run as one command on the same
        /// connection, so the scalar returned is the id of this new row. Any value in p.Id is
        /// ignored.
        /// </summary>
        public int Crear(Proveedor p)
        {
            using (IDbConnection c = Open())
                return c.ExecuteScalar<int>(
                    "INSERT INTO proveedores (nombre, contacto, telefono, direccion, notas, activo) " +
                    "VALUES (@Nombre, @Contacto, @Telefono, @Direccion, @Notas, @Activo); " +
                    "SELECT last_insert_rowid();",
                    new
                    {
                        p.Nombre,
                        p.Contacto,
                        p.Telefono,
                        p.Direccion,
                        p.Notas,
                        Activo = p.Activo ? 1 : 0
                    });
        }

        /// <summary>
        /// Every column is overwritten from p. When no row has p.Id, nothing changes and no error
        /// is raised.
        /// </summary>
        public void Actualizar(Proveedor p)
        {
            using (IDbConnection c = Open())
                c.Execute(
                    "UPDATE proveedores SET nombre = @Nombre, contacto = @Contacto, " +
                    "telefono = @Telefono, direccion = @Direccion, notas = @Notas, " +
                    "activo = @Activo WHERE id = @Id",
                    new
                    {
                        p.Nombre,
                        p.Contacto,
                        p.Telefono,
                        p.Direccion,
                        p.Notas,
                        Activo = p.Activo ? 1 : 0,
                        p.Id
                    });
        }

        /// <summary>
        /// Because the row is kept, ObtenerPorId and Listar(false) still return it.
        /// </summary>
        public void Eliminar(int id)
        {
            // baja lógica
            using (IDbConnection c = Open())
                c.Execute("UPDATE proveedores SET activo = 0 WHERE id = @id", new { id });
        }
    }
}
