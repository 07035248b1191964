/*
 * Sends a byte buffer to a Windows print queue through the winspool API. EnviarBytes falls back to
 * the default printer when no name is given. It then opens the printer, starts a RAW document and
 * a page, and writes the bytes. Afterwards it closes the page, the document and the handle in
 * reverse order. Each failed step throws a Win32Exception built by Error.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace ZenviRel.Printing
{
    /// <summary>Envía bytes sin procesar (ESC/POS) a una impresora del sistema.</summary>
    public static class RawPrinterHelper
    {
        /// <summary>
        /// The sequential Unicode layout matches the DOC_INFO_1 structure that StartDocPrinterW
        /// expects at level 1, so the field order must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DocInfo
        {
            public string pDocName;
            public string pOutputFile;
            public string pDataType;
        }

        /// <summary>
        /// SetLastError lets Error read the failure code through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool OpenPrinter(string nombre, out IntPtr hPrinter, IntPtr predeterminados);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int StartDocPrinter(IntPtr hPrinter, int nivel, [In] DocInfo info);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, byte[] datos, int cantidad, out int escritos);

        [DllImport("winspool.drv", EntryPoint = "GetDefaultPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetDefaultPrinter(StringBuilder nombre, ref int tamano);

        /// <summary>
        /// Manda los bytes como un documento RAW. Sin nombre de impresora se usa la predeterminada
        /// del sistema. Lanza Win32Exception si el administrador de impresión rechaza algún paso.
        /// </summary>
        public static void EnviarBytes(string impresora, byte[] datos)
        {
            if (datos == null) throw new ArgumentNullException(nameof(datos));
            if (string.IsNullOrEmpty(impresora)) impresora = Predeterminada();

            if (!OpenPrinter(impresora, out IntPtr h, IntPtr.Zero))
                throw Error("No se pudo abrir la impresora \"" + impresora + "\"");
            try
            {
                // Level 1 matches the DocInfo layout. The "RAW" data type passes the bytes to the
                // printer unchanged. A return of zero means the job was refused.
                if (StartDocPrinter(h, 1, new DocInfo { pDocName = "Ticket ZenviRel", pDataType = "RAW" }) == 0)
                    throw Error("La impresora \"" + impresora + "\" no aceptó el documento");
                try
                {
                    if (!StartPagePrinter(h)) throw Error("No se pudo iniciar la página");
                    bool ok = WritePrinter(h, datos, datos.Length, out int escritos);
                    // The outcome is captured before EndPagePrinter runs. That way the page is
                    // closed even after a short write, and the error code is read before the next
                    // call can overwrite it.
                    var error = ok && escritos == datos.Length ? null : Error("No se enviaron todos los datos a la impresora");
                    EndPagePrinter(h);
                    if (error != null) throw error;
                }
                finally { EndDocPrinter(h); }
            }
            finally { ClosePrinter(h); }
        }

        private static string Predeterminada()
        {
            int tamano = 0;
            // A null buffer makes the call fail and report the needed length in tamano, which
            // stays zero when there is no default printer.
            GetDefaultPrinter(null, ref tamano);
            if (tamano <= 0) throw Error("No hay una impresora predeterminada");
            var nombre = new StringBuilder(tamano);
            if (!GetDefaultPrinter(nombre, ref tamano)) throw Error("No hay una impresora predeterminada");
            return nombre.ToString();
        }

        private static Win32Exception Error(string mensaje)
        {
            // Must run right after the failing call, before any other API call replaces the last
            // error code.
            int codigo = Marshal.GetLastWin32Error();
            return new Win32Exception(codigo, mensaje + " (error " + codigo + ").");
        }
    }
}
