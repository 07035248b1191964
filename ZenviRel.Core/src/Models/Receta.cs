/*
 * Plain data holder for a medical prescription linked to one sale through VentaId. It holds the
 * doctor, licence number, patient, diagnosis and an image path.
 */
using System;

namespace ZenviRel.Core.Models
{
    /// <summary>Receta médica capturada con una venta.</summary>
    public class Receta
    {
        public int Id { get; set; }
        public int VentaId { get; set; }
        /// <summary>Folio de la venta.</summary>
        public string Folio { get; set; }
        public string Medico { get; set; }
        public string Cedula { get; set; }
        public string Paciente { get; set; }
        public string Diagnostico { get; set; }
        public string ImagenPath { get; set; }
        public DateTime Fecha { get; set; }
    }
}
