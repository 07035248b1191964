using ZenviRel.Core.Models;

namespace ZenviRel.Services
{
    /// <summary>
    /// Plain result: nothing here ties Ok to Uuid or Documento being set.
    /// </summary>
    public class TimbradoResultado
    {
        public bool Ok { get; set; }
        public string Uuid { get; set; }
        public string Mensaje { get; set; }
        public CfdiDocumento Documento { get; set; }
        public int FoliosRestantes { get; set; }
    }
}
