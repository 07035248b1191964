/*
 * Stores and looks up the result of operations keyed by equipo and operation id, so a repeated
 * operation can get back its earlier result. Buscar and Registrar are static and take the caller's
 * connection and transaction, so another repository can check and record inside its own
 * transaction. The public Buscar opens its own connection.
 */
using System;
using System.Data;
using Dapper;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;

namespace ZenviRel.Data.Repositories
{
    public sealed class OperacionesRedRepository : RepositoryBase
    {
        public OperacionesRedRepository(IDbConnectionFactory factory) : base(factory) { }

        public decimal? Buscar(OperacionRed operacion)
        {
            using (var c = Open())
                return Buscar(c, null, operacion);
        }

        /// <summary>
        /// Returns null when no row matches and the stored resultado when user, action and content
        /// all match. Throws when the same key was stored with different data.
        /// </summary>
        internal static decimal? Buscar(IDbConnection c, IDbTransaction tx, OperacionRed operacion)
        {
            var registro = c.QuerySingleOrDefault<Recibo>(
                "SELECT accion, contenido, usuario_id AS UsuarioId, resultado FROM red_operaciones WHERE equipo=@Equipo AND operacion=@Id",
                operacion, tx);
            if (registro == null)
                return null;
            if (registro.UsuarioId != operacion.UsuarioId || registro.Accion != operacion.Accion || registro.Contenido != operacion.Contenido)
                throw new InvalidOperationException("La operación ya fue registrada con otros datos.");
            return registro.Resultado;
        }

        internal static void Registrar(IDbConnection c, IDbTransaction tx, OperacionRed operacion, decimal resultado, string accion, string entidad, int entidadId, string detalle)
        {
            // A null operation records nothing, not even the audit row.
            if (operacion == null) return;
            c.Execute(@"INSERT INTO red_operaciones (equipo, operacion, accion, contenido, usuario_id, resultado)
                        VALUES (@Equipo, @Id, @Accion, @Contenido, @UsuarioId, @resultado)",
                new { operacion.Equipo, operacion.Id, operacion.Accion, operacion.Contenido, operacion.UsuarioId, resultado }, tx);
            c.Execute(@"INSERT INTO auditoria (usuario_id, accion, entidad, entidad_id, detalle, fecha)
                        VALUES (@UsuarioId, @accion, @entidad, @entidadId, @detalle, @fecha)",
                new { operacion.UsuarioId, accion, entidad, entidadId, detalle, fecha = DateTime.Now }, tx);
        }

        /// <summary>
        /// Holds the columns Buscar compares against the incoming operation.
        /// </summary>
        private sealed class Recibo
        {
            public string Accion { get; set; }
            public string Contenido { get; set; }
            public int UsuarioId { get; set; }
            public decimal Resultado { get; set; }
        }
    }
}
