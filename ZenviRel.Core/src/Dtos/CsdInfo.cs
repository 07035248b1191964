using System;

namespace ZenviRel.Core.Dtos
{
    /// <summary>Datos de un certificado de sello digital (CSD) ya cargado.</summary>
    public class CsdInfo
    {
        public string Rfc { get; set; }
        public string NumeroCertificado { get; set; }
        public DateTime VigenciaInicio { get; set; }
        public DateTime VigenciaFin { get; set; }
        public bool Vigente { get; set; }
    }
}
