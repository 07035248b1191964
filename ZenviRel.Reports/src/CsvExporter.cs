/*
 * Builds CSV text in memory and writes it in one call through Escribir as UTF-8 with a byte-order
 * mark. ExportarReporteVentas writes a fixed layout: date range, summary amounts, one row per
 * sale, then the best-selling products. ExportarTabla writes an optional title, a header row and
 * any rows it is given, and other exporters reuse it. Text fields pass through Campo for quoting,
 * while numbers are formatted directly.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using ZenviRel.Core.Dtos;

namespace ZenviRel.Reports
{
    /// <summary>Exporta reportes a CSV (UTF-8 con BOM) para abrir en Excel u otro programa.</summary>
    public static class CsvExporter
    {
        /// <summary>
        /// Blank lines separate the sections. Amounts are formatted with "0.00" and added without
        /// quoting.
        /// </summary>
        public static void ExportarReporteVentas(ReporteVentas rep, string rutaArchivo)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Reporte de ventas");
            sb.AppendLine("Desde," + Campo(rep.Desde.ToString("dd/MM/yyyy HH:mm")));
            sb.AppendLine("Hasta," + Campo(rep.Hasta.ToString("dd/MM/yyyy HH:mm")));
            sb.AppendLine();
            sb.AppendLine("Número de ventas," + rep.NumeroVentas);
            sb.AppendLine("Total vendido," + rep.TotalVendido.ToString("0.00"));
            sb.AppendLine("Total descuentos," + rep.TotalDescuentos.ToString("0.00"));
            sb.AppendLine("Efectivo," + rep.TotalEfectivo.ToString("0.00"));
            sb.AppendLine("Tarjeta," + rep.TotalTarjeta.ToString("0.00"));
            sb.AppendLine("Transferencia," + rep.TotalTransferencia.ToString("0.00"));
            sb.AppendLine("Utilidad estimada," + rep.UtilidadEstimada.ToString("0.00"));
            sb.AppendLine();
            // Written unquoted because none of the header names contains a comma or a quote.
            sb.AppendLine("Folio,Fecha,Cajero,Conceptos (cantidad x descripción; precio unitario = importe de línea),Descuento,Total,Estado");
            foreach (VentaResumen v in rep.Ventas)
            {
                sb.AppendLine(string.Join(",",
                    Campo(v.Folio), Campo(v.Fecha.ToString("dd/MM/yyyy HH:mm")),
                    Campo(v.UsuarioNombre), Campo(v.Conceptos), v.Descuento.ToString("0.00"),
                    v.Total.ToString("0.00"), Campo(v.Estado)));
            }
            sb.AppendLine();
            sb.AppendLine("Productos más vendidos");
            sb.AppendLine("Producto,Cantidad,Importe,Utilidad estimada");
            foreach (ProductoVendido p in rep.MasVendidos)
            {
                sb.AppendLine(string.Join(",",
                    Campo(p.Nombre), p.CantidadVendida.ToString("0.###"),
                    p.ImporteTotal.ToString("0.00"), p.UtilidadEstimada.ToString("0.00")));
            }
            Escribir(rutaArchivo, sb.ToString());
        }

        /// <summary>
        /// Volcado genérico de una tabla para abrir en Excel. Mismo formato que el reporte
        /// completo: UTF-8 con BOM.
        /// </summary>
        public static void ExportarTabla(string titulo, IList<string> encabezados,
            IEnumerable<IList<string>> filas, string rutaArchivo)
        {
            // A null or empty title omits both the title line and the blank line after it. Each
            // row is written with as many fields as it holds, so rows of different lengths are
            // kept as given.
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(titulo))
            {
                sb.AppendLine(Campo(titulo));
                sb.AppendLine();
            }
            var enc = new List<string>();
            foreach (string e in encabezados) enc.Add(Campo(e));
            sb.AppendLine(string.Join(",", enc.ToArray()));
            foreach (IList<string> fila in filas)
            {
                var campos = new List<string>();
                foreach (string c in fila) campos.Add(Campo(c));
                sb.AppendLine(string.Join(",", campos.ToArray()));
            }
            Escribir(rutaArchivo, sb.ToString());
        }

        /// <summary>
        /// File.WriteAllText creates the file or overwrites an existing one with the whole content.
        /// </summary>
        private static void Escribir(string ruta, string contenido)
        {
            File.WriteAllText(ruta, contenido, new UTF8Encoding(true)); // BOM para que Excel respete los acentos
        }

        /// <summary>
        /// Null becomes an empty field. A value containing a comma, a quote, CR or LF is wrapped in
        /// quotes with its inner quotes doubled, so Dijo "hola", ok becomes "Dijo ""hola"", ok".
        /// Any other value is returned unchanged.
        /// </summary>
        private static string Campo(string valor)
        {
            if (valor == null) return "";
            if (valor.Contains(",") || valor.Contains("\"") || valor.Contains("\n") || valor.Contains("\r"))
                return "\"" + valor.Replace("\"", "\"\"") + "\"";
            return valor;
        }
    }
}
