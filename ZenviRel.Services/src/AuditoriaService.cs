/*
 * Writes audit entries stamped with local time and the machine name, and reads them back either as
 * the latest N entries or by whole days.
 */
using System;
using System.Collections.Generic;
using ZenviRel.Core.Interfaces;
using ZenviRel.Core.Models;

namespace ZenviRel.Services
{
    /// <summary>Registro y consulta del log de auditoría.</summary>
    public class AuditoriaService
    {
        private readonly IAuditoriaRepository _repo;

        public AuditoriaService(IAuditoriaRepository repo) { _repo = repo; }

        public void Registrar(int? usuarioId, string accion, string entidad = null, string entidadId = null, string detalle = null)
        {
            // Any failure from the repository is swallowed, so the caller carries on and the entry
            // is simply lost.
            try
            {
                _repo.Registrar(new Auditoria
                {
                    UsuarioId = usuarioId,
                    Accion = accion,
                    Entidad = entidad,
                    EntidadId = entidadId,
                    Detalle = detalle,
                    Fecha = DateTime.Now,
                    Equipo = Environment.MachineName
                });
            }
            catch { /* la auditoría nunca debe romper la operación del negocio */ }
        }

        public List<Auditoria> Listar(int limite = 200) { return _repo.Listar(limite); }
        /// <summary>
        /// The range is widened to whole days, from midnight of desde to 23:59:59 of hasta, so
        /// passing the same date for both covers that full day.
        /// </summary>
        public List<Auditoria> Listar(DateTime desde, DateTime hasta) { return _repo.Listar(desde.Date, hasta.Date.AddDays(1).AddSeconds(-1)); }
    }
}
