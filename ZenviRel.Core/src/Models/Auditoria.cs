/*
 * Plain data holder for one audit entry: when, which user, which action on which entity, and from
 * which machine.
 */
using System;

namespace ZenviRel.Core.Models
{
    /// <summary>Entrada de la bitácora de auditoría.</summary>
    public class Auditoria
    {
        public int Id { get; set; }
        public DateTime Fecha { get; set; }
        /// <summary>
        /// Nullable, so an entry can be stored without a user id.
        /// </summary>
        public int? UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        public string Accion { get; set; }
        public string Entidad { get; set; }
        public string EntidadId { get; set; }
        public string Detalle { get; set; }
        public string Equipo { get; set; }
    }
}
