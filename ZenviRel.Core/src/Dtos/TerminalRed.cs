/*
 * Records one networked workstation's last heartbeat, with idle seconds, an online flag and
 * whether it is this machine.
 */
using System;

namespace ZenviRel.Core.Dtos
{
    /// <summary>Equipo de la red con su último latido.</summary>
    public class TerminalRed
    {
        public string Equipo { get; set; }
        public DateTime UltimaActividad { get; set; }
        public string Version { get; set; }
        public string Usuario { get; set; }
        public double SegundosInactiva { get; set; }
        public bool EnLinea { get; set; }
        public bool EsEsteEquipo { get; set; }
    }
}
