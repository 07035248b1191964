namespace ZenviRel.Printing
{
    /// <summary>Secuencias ESC/POS de las impresoras térmicas de tickets.</summary>
    public static class EscPos
    {
        /// <summary>ESC @: reinicia la impresora.</summary>
        public static byte[] Init() => new byte[] { 0x1B, 0x40 };

        /// <summary>ESC t 19: página de códigos 858 (Latin-1 con €), la que usa TicketBuilder.</summary>
        public static byte[] CodePage858() => new byte[] { 0x1B, 0x74, 19 };

        /// <summary>ESC a n: 0 izquierda, 1 centro, 2 derecha.</summary>
        public static byte[] Align(int alineacion) => new byte[] { 0x1B, 0x61, (byte)alineacion };

        /// <summary>ESC E n: negritas.</summary>
        public static byte[] Bold(bool activar) => new byte[] { 0x1B, 0x45, (byte)(activar ? 1 : 0) };

        /// <summary>GS ! n: tamaño de carácter (0x00 normal, 0x11 doble ancho y alto).</summary>
        public static byte[] Size(int tamano) => new byte[] { 0x1D, 0x21, (byte)tamano };

        /// <summary>ESC d n: avanza n líneas.</summary>
        public static byte[] Feed(int lineas) => new byte[] { 0x1B, 0x64, (byte)lineas };

        /// <summary>GS V 1: corte parcial del papel.</summary>
        public static byte[] Cut() => new byte[] { 0x1D, 0x56, 0x01 };

        /// <summary>ESC p 0 t1 t2: pulso al cajón conectado al pin 2 (25 ms encendido, 250 ms apagado).</summary>
        public static byte[] AbrirCajon() => new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA };
    }
}
