/*
 * Writes and reads audit rows in the auditoria table through Dapper, opening a new connection from
 * the base factory on each call. The two Listar overloads share one select and return the newest
 * ids first.
 */
using System;
using System.Collections.Generic;
using Dapper;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;

namespace ZenviRel.Data.Repositories
{
    public class AuditoriaRepository : RepositoryBase, IAuditoriaRepository
    {
        /// <summary>
        /// The left join keeps audit rows whose user no longer matches, with UsuarioNombre null.
        /// The trailing space lets callers append clauses directly.
        /// </summary>
        private const string SelectAud =
            "SELECT a.id, a.usuario_id, a.accion, a.entidad, a.entidad_id, a.detalle, a.fecha, a.equipo, u.nombre AS UsuarioNombre " +
            "FROM auditoria a LEFT JOIN usuarios u ON u.id = a.usuario_id ";

        public AuditoriaRepository(IDbConnectionFactory factory) : base(factory) { }

        public void Registrar(Auditoria a)
        {
            // An unset Fecha (DateTime default) is replaced with the local current time.
            using (var cn = Open())
                cn.Execute(
                    "INSERT INTO auditoria (usuario_id, accion, entidad, entidad_id, detalle, fecha, equipo) VALUES (@UsuarioId, @Accion, @Entidad, @EntidadId, @Detalle, @Fecha, @Equipo)",
                    new { a.UsuarioId, a.Accion, a.Entidad, a.EntidadId, a.Detalle, a.Equipo, Fecha = a.Fecha == default(DateTime) ? DateTime.Now : a.Fecha });
        }

        public List<Auditoria> Listar(int limite)
        {
            using (var cn = Open())
                return cn.Query<Auditoria>(SelectAud + "ORDER BY a.id DESC LIMIT @limite", new { limite }).AsList();
        }

        public List<Auditoria> Listar(DateTime desde, DateTime hasta)
        {
            // BETWEEN includes both desde and hasta.
            using (var cn = Open())
                return cn.Query<Auditoria>(SelectAud + "WHERE a.fecha BETWEEN @desde AND @hasta ORDER BY a.id DESC", new { desde, hasta }).AsList();
        }
    }
}
