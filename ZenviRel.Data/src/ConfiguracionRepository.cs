/*
 * Key-value settings store over the configuracion table. Writes use SQLite upsert on clave, so
 * saving an existing key replaces its value. GuardarVarios applies a whole batch in one
 * transaction.
 */
using System.Collections.Generic;
using Dapper;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;

namespace ZenviRel.Data.Repositories
{
    public class ConfiguracionRepository : RepositoryBase, IConfiguracionRepository
    {
        public ConfiguracionRepository(IDbConnectionFactory factory) : base(factory) { }

        public string Obtener(string clave)
        {
            // Returns null when the key has no row.
            using (var connection = Open())
                return connection.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave = @clave", new { clave });
        }

        public Dictionary<string, string> ObtenerTodos()
        {
            var resultado = new Dictionary<string, string>();
            using (var connection = Open())
            {
                // Assigning through the indexer means a repeated clave overwrites the earlier
                // value instead of throwing.
                foreach (ConfiguracionItem item in connection.Query<ConfiguracionItem>("SELECT clave, valor FROM configuracion"))
                    resultado[item.Clave] = item.Valor;
            }
            return resultado;
        }

        public void Guardar(string clave, string valor)
        {
            using (var connection = Open())
                connection.Execute(@"INSERT INTO configuracion (clave, valor) VALUES (@clave, @valor) ON CONFLICT(clave) DO UPDATE SET valor = excluded.valor", new { clave, valor });
        }

        public void GuardarVarios(IDictionary<string, string> valores)
        {
            using (var connection = Open())
            using (var tx = connection.BeginTransaction())
            {
                foreach (var par in valores)
                    connection.Execute(@"INSERT INTO configuracion (clave, valor) VALUES (@clave, @valor) ON CONFLICT(clave) DO UPDATE SET valor = excluded.valor", new { clave = par.Key, valor = par.Value }, tx);
                // Changes become visible only at Commit, so a failure on any pair leaves none of
                // the batch saved.
                tx.Commit();
            }
        }
    }
}
