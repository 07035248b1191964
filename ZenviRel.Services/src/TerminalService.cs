using ZenviRel.Core.Dtos;
using ZenviRel.Core.Interfaces;
using System;
using System.Collections.Generic;

namespace ZenviRel.Services
{
    public class TerminalService
    {
        private readonly ITerminalRepository _repo;

        // Más de este tiempo sin latido = se considera fuera de línea. La app
        // manda latido cada minuto, así que dos se cumplen sin perder a nadie.
        public const int UmbralSegundos = 120;

        public TerminalService(ITerminalRepository repo)
        {
            _repo = repo;
        }

        /// <summary>Nombre de windows de este equipo, con el que se registra.</summary>
        public string EsteEquipo => Environment.MachineName;

        public void Latido(string version, string usuario)
        {
            // Null version or user is stored as empty. Every error is swallowed.
            try { _repo.Latido(EsteEquipo, version ?? "", usuario ?? ""); }
            catch { /* el latido no debe estorbar a quien trabaja en caja */ }
        }

        public List<TerminalRed> Listar()
        {
            List<TerminalRed> lista;
            // A failure returns an empty list, which looks the same as having no terminals.
            try { lista = _repo.Listar(); }
            catch { return new List<TerminalRed>(); } // ej. servidor en red anterior (sin tabla)

            // Local time, so UltimaActividad must be local too for the difference to hold.
            var ahora = DateTime.Now;
            foreach (var t in lista)
            {
                t.SegundosInactiva = (ahora - t.UltimaActividad).TotalSeconds;
                // A terminal silent for exactly 120 seconds still counts as online; at 121 seconds
                // it does not.
                t.EnLinea = t.SegundosInactiva <= UmbralSegundos;
                // Machine names are compared ignoring case.
                t.EsEsteEquipo = string.Equals(t.Equipo, EsteEquipo,
                                               StringComparison.OrdinalIgnoreCase);
            }
            return lista;
        }

        public void Olvidar(string equipo)
        {
            // Errors are ignored. A missing terminal raises nothing.
            try { _repo.Eliminar(equipo); } catch { }
        }
    }
}
