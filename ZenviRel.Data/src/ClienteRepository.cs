/*
 * Reads and writes customers, including their tax fields and credit limit, in the clientes table.
 * All reads share Cols, which aliases snake_case columns to the model's property names. Writes
 * convert Activo to 1 or 0, and Eliminar is a soft delete that leaves the row in place.
 */
using System.Collections.Generic;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;
using Dapper;

namespace ZenviRel.Data.Repositories
{
    public class ClienteRepository : RepositoryBase, IClienteRepository
    {
        /// <summary>
        /// The aliases map underscored columns onto the property names. Single-word columns such as
        /// nombre map directly.
        /// </summary>
        private const string Cols = "id, nombre, telefono, correo, notas, rfc, cp, regimen_fiscal AS RegimenFiscal, uso_cfdi AS UsoCfdi, limite_credito AS LimiteCredito, activo";

        public ClienteRepository(IDbConnectionFactory factory) : base(factory) { }

        public List<Cliente> Listar(bool soloActivos)
        {
            // The empty string for false leaves no WHERE, so inactive customers are listed too.
            // The trailing space keeps ORDER BY separated from the filter.
            string where = soloActivos ? "WHERE activo = 1 " : "";
            using (var connection = Open())
                return connection.Query<Cliente>($"SELECT {Cols} FROM clientes {where}ORDER BY nombre").AsList();
        }

        public Cliente ObtenerPorId(int id)
        {
            using (var connection = Open())
                return connection.QueryFirstOrDefault<Cliente>($"SELECT {Cols} FROM clientes WHERE id = @id", new { id });
        }

        public int Crear(Cliente x)
        {
            using (var connection = Open())
            {
                // The new id comes from last_insert_rowid() in the same command, on the connection
                // that did the insert.
                return connection.ExecuteScalar<int>(@"INSERT INTO clientes (nombre, telefono, correo, notas, rfc, cp, regimen_fiscal, uso_cfdi, limite_credito, activo) VALUES (@Nombre, @Telefono, @Correo, @Notas, @Rfc, @Cp, @RegimenFiscal, @UsoCfdi, @LimiteCredito, @Activo); SELECT last_insert_rowid();",
                    new { x.Nombre, x.Telefono, x.Correo, x.Notas, x.Rfc, x.Cp, x.RegimenFiscal, x.UsoCfdi, x.LimiteCredito, Activo = x.Activo ? 1 : 0 });
            }
        }

        public void Actualizar(Cliente x)
        {
            using (var connection = Open())
                connection.Execute(@"UPDATE clientes SET nombre = @Nombre, telefono = @Telefono, correo = @Correo, notas = @Notas, rfc = @Rfc, cp = @Cp, regimen_fiscal = @RegimenFiscal, uso_cfdi = @UsoCfdi, limite_credito = @LimiteCredito, activo = @Activo WHERE id = @Id",
                    new { x.Nombre, x.Telefono, x.Correo, x.Notas, x.Rfc, x.Cp, x.RegimenFiscal, x.UsoCfdi, x.LimiteCredito, Activo = x.Activo ? 1 : 0, x.Id });
        }

        /// <summary>
        /// Sets activo to 0 instead of deleting, so ObtenerPorId still finds the customer
        /// afterwards.
        /// </summary>
        public void Eliminar(int id)
        {
            using (var connection = Open())
                connection.Execute("UPDATE clientes SET activo = 0 WHERE id = @id", new { id });
        }
    }
}
