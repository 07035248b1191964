/*
 * Plain data holder for a suspended ticket: its header values plus its sale lines. The lines are
 * VentaLinea objects from the Dtos namespace, kept in a list that starts empty.
 */
using System;
using System.Collections.Generic;
using ZenviRel.Core.Dtos;

namespace ZenviRel.Core.Models
{
    /// <summary>Ticket suspendido para cobrarse después.</summary>
    public class Pendiente
    {
        public int Id { get; set; }
        public int Numero { get; set; }
        public int UsuarioId { get; set; }
        public string UsuarioNombre { get; set; }
        public DateTime Fecha { get; set; }
        public string Etiqueta { get; set; }
        public decimal DescuentoGeneral { get; set; }
        /// <summary>
        /// Nullable, unlike DescuentoGeneral, so a missing percentage can be told apart from zero.
        /// </summary>
        public decimal? DescuentoGeneralPorcentaje { get; set; }
        public decimal? TotalCalculado { get; set; }
        public int Partidas { get; set; }
        public decimal Total { get; set; }
        public List<VentaLinea> Lineas { get; set; } = new List<VentaLinea>();
    }
}
