using System;

namespace ZenviRel.Printing
{
    /// <summary>Envía bytes sin procesar (ESC/POS) a una impresora del sistema.</summary>
    public static class RawPrinterHelper
    {
        public static void EnviarBytes(string impresora, byte[] datos) { throw new NotImplementedException(); }
    }
}
