/*
 * Writes .xlsx workbooks as a zip of hand-built SpreadsheetML parts. Callers fill Hoja objects
 * with rows of plain values, plus optional column widths, a frozen bold header row and sets of
 * money or quantity rows and columns. Escribir cleans and deduplicates the sheet names, emits one
 * worksheet part per sheet through HojaXml, and then writes the content types, relationships,
 * workbook and a fixed style sheet. The style sheet's cell formats are the indexes HojaXml places
 * on each cell. ExportarReporteVentas builds the three sheets of a sales report and hands them to
 * Escribir.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using ZenviRel.Core.Dtos;

namespace ZenviRel.Reports
{
    /// <summary>
    /// Escribe libros .xlsx (Office Open XML) sin dependencias: cada Hoja es una lista de filas y
    /// los números se guardan como números, para que Excel y LibreOffice puedan sumarlos.
    /// </summary>
    public static class XlsxExporter
    {
        /// <summary>
        /// One worksheet's contents and formatting options. It only gathers data; HojaXml turns it
        /// into XML.
        /// </summary>
        public sealed class Hoja
        {
            public Hoja(string nombre) { Nombre = nombre; }

            public string Nombre { get; }
            /// <summary>
            /// Each object[] is one row from the top; a null element leaves its cell out, and an
            /// empty array produces an empty row.
            /// </summary>
            public List<object[]> Filas { get; } = new List<object[]>();
            /// <summary>Ancho de cada columna, en caracteres; null deja el ancho de Excel.</summary>
            public double[] Anchos { get; set; }
            /// <summary>
            /// When true, every written cell uses the wrapping variant of its style (style index +
            /// 4), the header included.
            /// </summary>
            public bool EnvolverTexto { get; set; }
            /// <summary>Número (desde 1) de la fila de encabezados: va en negritas y queda fija. 0 = ninguna.</summary>
            public int FilaEncabezado { get; set; }
            /// <summary>Filas y columnas (contadas desde 0) con formato de moneda o de cantidad.</summary>
            public int[] FilasMoneda { get; set; }
            /// <summary>
            /// Column indexes are 0-based positions within a row. A money row or column takes
            /// precedence over a quantity column.
            /// </summary>
            public int[] ColumnasMoneda { get; set; }
            public int[] ColumnasCantidad { get; set; }

            /// <summary>
            /// A null params array is stored as an empty row, so row numbering still advances.
            /// </summary>
            public void Fila(params object[] celdas) { Filas.Add(celdas ?? new object[0]); }
        }

        // Style indexes of styles.xml: 0 normal, 1 header, 2 money, 3 quantity (each also with wrapping: +4).
        const int Normal = 0, Encabezado = 1, Moneda = 2, Cantidad = 3, Envuelto = 4;

        /// <summary>
        /// Throws before touching the file when there is no sheet. The names are all settled before
        /// the zip opens, so each one is checked against the names already taken by earlier sheets.
        /// </summary>
        public static void Escribir(string ruta, List<Hoja> hojas)
        {
            if (hojas == null || hojas.Count == 0) throw new ArgumentException("El libro necesita al menos una hoja.");
            var nombres = new List<string>();
            foreach (var h in hojas) nombres.Add(NombreHoja(h.Nombre, nombres));
            // ZipArchiveMode.Create opens the path with FileMode.CreateNew, which fails on an
            // existing file, so any old file is removed first.
            if (File.Exists(ruta)) File.Delete(ruta);
            using (var zip = ZipFile.Open(ruta, ZipArchiveMode.Create))
            {
                var sheets = new StringBuilder();
                var rels = new StringBuilder();
                var types = new StringBuilder();
                for (int i = 0; i < hojas.Count; i++)
                {
                    // Sheet n uses rId n and the part worksheets/sheetn.xml; the workbook entry,
                    // its relationship and its content-type override must all agree on these.
                    int n = i + 1;
                    sheets.Append("<sheet name=\"" + Xml(nombres[i]) + "\" sheetId=\"" + n + "\" r:id=\"rId" + n + "\"/>");
                    rels.Append("<Relationship Id=\"rId" + n + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet" + n + ".xml\"/>");
                    types.Append("<Override PartName=\"/xl/worksheets/sheet" + n + ".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
                    Parte(zip, "xl/worksheets/sheet" + n + ".xml", HojaXml(hojas[i]));
                }
                // The styles relationship takes the next free id after the sheets, e.g. rId4 for
                // three sheets.
                rels.Append("<Relationship Id=\"rId" + (hojas.Count + 1) + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>");
                Parte(zip, "[Content_Types].xml",
                    "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                    "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                    "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                    "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                    "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>" +
                    types + "</Types>");
                Parte(zip, "_rels/.rels",
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                    "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                Parte(zip, "xl/workbook.xml",
                    "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
                    "<sheets>" + sheets + "</sheets></workbook>");
                Parte(zip, "xl/_rels/workbook.xml.rels",
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" + rels + "</Relationships>");
                // The cell style indexes used in HojaXml point into this fixed style sheet.
                Parte(zip, "xl/styles.xml", Estilos);
            }
        }

        /// <summary>El reporte de ventas en tres hojas: resumen, tickets y productos más vendidos.</summary>
        public static void ExportarReporteVentas(ReporteVentas rep, string moneda, string ruta)
        {
            // FilasMoneda counts rows from 0. Row 4 is the sale count and stays a plain number,
            // while rows 5 to 10 (total through utility) get the money format.
            var resumen = new Hoja("Resumen") { Anchos = new[] { 28.0, 22 }, FilasMoneda = new[] { 5, 6, 7, 8, 9, 10 } };
            resumen.Fila("Reporte de ventas", "Moneda: " + (moneda ?? "$"));
            resumen.Fila("Desde", rep.Desde.ToString("dd/MM/yyyy HH:mm"));
            resumen.Fila("Hasta", rep.Hasta.ToString("dd/MM/yyyy HH:mm"));
            // A blank spacer row between the dates and the figures; its row number still counts
            // for FilasMoneda.
            resumen.Fila();
            // Values are passed as numbers, not strings, so the sheet stores them as numeric
            // cells.
            resumen.Fila("Número de ventas", rep.NumeroVentas);
            resumen.Fila("Total vendido", rep.TotalVendido);
            resumen.Fila("Total descuentos", rep.TotalDescuentos);
            resumen.Fila("Efectivo", rep.TotalEfectivo);
            resumen.Fila("Tarjeta", rep.TotalTarjeta);
            resumen.Fila("Transferencia", rep.TotalTransferencia);
            resumen.Fila("Utilidad estimada", rep.UtilidadEstimada);

            // The header on row 1 is frozen and bold; wrapping lets long Conceptos text grow the
            // row height inside the 60-character column.
            var ventas = new Hoja("Ventas")
            {
                FilaEncabezado = 1, EnvolverTexto = true,
                Anchos = new double[] { 14, 18, 22, 60, 14, 14, 14 },
                ColumnasMoneda = new[] { 4, 5 }
            };
            // Seven headers match the seven widths. Descuento and Total, columns 4 and 5, carry
            // the money style.
            ventas.Fila("Folio", "Fecha", "Cajero", "Conceptos", "Descuento", "Total", "Estado");
            foreach (VentaResumen v in rep.Ventas)
                ventas.Fila(v.Folio, v.Fecha.ToString("dd/MM/yyyy HH:mm"), v.UsuarioNombre, v.Conceptos, v.Descuento, v.Total, v.Estado);

            // Quantity column 1 uses the #,##0.### format; Importe and Utilidad, columns 2 and 3,
            // use money.
            var productos = new Hoja("Más vendidos")
            {
                FilaEncabezado = 1,
                Anchos = new double[] { 48, 14, 16, 18 },
                ColumnasMoneda = new[] { 2, 3 },
                ColumnasCantidad = new[] { 1 }
            };
            productos.Fila("Producto", "Cantidad", "Importe", "Utilidad estimada");
            foreach (ProductoVendido p in rep.MasVendidos)
                productos.Fila(p.Nombre, p.CantidadVendida, p.ImporteTotal, p.UtilidadEstimada);

            Escribir(ruta, new List<Hoja> { resumen, ventas, productos });
        }

        /// <summary>
        /// Produces one worksheet part: an optional frozen pane, optional column widths, then one
        /// row element per Filas entry, with 1-based row numbers.
        /// </summary>
        static string HojaXml(Hoja h)
        {
            var sb = new StringBuilder("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">");
            // Freezes everything above FilaEncabezado, e.g. 1 freezes row 1 and scrolling starts
            // at A2.
            if (h.FilaEncabezado > 0)
                sb.Append("<sheetViews><sheetView workbookViewId=\"0\"><pane ySplit=\"" + h.FilaEncabezado + "\" topLeftCell=\"A" + (h.FilaEncabezado + 1) + "\" activePane=\"bottomLeft\" state=\"frozen\"/></sheetView></sheetViews>");
            if (h.Anchos != null && h.Anchos.Length > 0)
            {
                sb.Append("<cols>");
                for (int c = 0; c < h.Anchos.Length; c++)
                    sb.Append("<col min=\"" + (c + 1) + "\" max=\"" + (c + 1) + "\" width=\"" + h.Anchos[c].ToString(CultureInfo.InvariantCulture) + "\" customWidth=\"1\"/>");
                sb.Append("</cols>");
            }
            sb.Append("<sheetData>");
            for (int f = 0; f < h.Filas.Count; f++)
            {
                sb.Append("<row r=\"" + (f + 1) + "\">");
                var fila = h.Filas[f];
                for (int c = 0; c < fila.Length; c++)
                {
                    object v = fila[c];
                    // Null cells are left out entirely, so the cell stays empty in Excel.
                    if (v == null) continue;
                    // The header row wins over money and quantity; money, whether by row or
                    // column, wins over quantity. The results 0 to 3 are the first four cellXfs
                    // entries.
                    int estilo = f + 1 == h.FilaEncabezado ? Encabezado
                        : Contiene(h.FilasMoneda, f) || Contiene(h.ColumnasMoneda, c) ? Moneda
                        : Contiene(h.ColumnasCantidad, c) ? Cantidad : Normal;
                    if (h.EnvolverTexto) estilo += Envuelto;
                    string celda = Columna(c) + (f + 1);
                    // Numeric types become plain value cells so spreadsheets can compute with
                    // them. Anything else is written as an inline string in the current culture,
                    // with control characters removed and XML special characters escaped.
                    string numero = Numero(v);
                    if (numero != null)
                        sb.Append("<c r=\"" + celda + "\" s=\"" + estilo + "\"><v>" + numero + "</v></c>");
                    else
                        sb.Append("<c r=\"" + celda + "\" s=\"" + estilo + "\" t=\"inlineStr\"><is><t xml:space=\"preserve\">" + Xml(Convert.ToString(v, CultureInfo.CurrentCulture)) + "</t></is></c>");
                }
                sb.Append("</row>");
            }
            sb.Append("</sheetData></worksheet>");
            return sb.ToString();
        }

        /// <summary>
        /// Only decimal, int, long and double give a number; every other type returns null and
        /// becomes text. "R" keeps a double's full round-trip precision.
        /// </summary>
        static string Numero(object v)
        {
            switch (v)
            {
                case decimal d: return d.ToString(CultureInfo.InvariantCulture);
                case int i: return i.ToString(CultureInfo.InvariantCulture);
                case long l: return l.ToString(CultureInfo.InvariantCulture);
                case double x: return x.ToString("R", CultureInfo.InvariantCulture);
                default: return null;
            }
        }

        /// <summary>
        /// A null list matches nothing, so unset formatting options apply to no cell.
        /// </summary>
        static bool Contiene(int[] lista, int i) => lista != null && Array.IndexOf(lista, i) >= 0;

        /// <summary>0 → A, 25 → Z, 26 → AA.</summary>
        static string Columna(int indice)
        {
            // Bijective base 26. Example: index 27 gives n=28, which adds 'B' and leaves n=1,
            // which adds 'A', so "AB".
            string s = "";
            for (int n = indice + 1; n > 0; n = (n - 1) / 26) s = (char)('A' + (n - 1) % 26) + s;
            return s;
        }

        /// <summary>Excel limits sheet names to 31 characters without []:*?/\ and unique in the book.</summary>
        static string NombreHoja(string nombre, List<string> usados)
        {
            // Removes the characters Excel rejects, trims, falls back to "Hoja" when nothing is
            // left, and cuts to 31 characters.
            string limpio = new string((nombre ?? "Hoja").Where(ch => "[]:*?/\\".IndexOf(ch) < 0).ToArray()).Trim();
            if (limpio.Length == 0) limpio = "Hoja";
            if (limpio.Length > 31) limpio = limpio.Substring(0, 31);
            string unico = limpio;
            // The comparison ignores case. A repeated name gets " 2", " 3" and so on after at most
            // 28 characters of the base, so "Ventas" twice gives "Ventas 2".
            for (int i = 2; usados.Contains(unico, StringComparer.OrdinalIgnoreCase); i++)
                unico = limpio.Substring(0, Math.Min(limpio.Length, 28)) + " " + i;
            return unico;
        }

        /// <summary>Also drops the control characters XML 1.0 does not allow.</summary>
        static string Xml(string s)
        {
            // Keeps tab, LF and CR and every character from space up, then escapes the markup
            // characters for text and attribute content.
            var limpio = new string((s ?? "").Where(ch => ch == '\t' || ch == '\n' || ch == '\r' || ch >= ' ').ToArray());
            return SecurityElement.Escape(limpio);
        }

        static void Parte(ZipArchive zip, string nombre, string xml)
        {
            // Each part starts with the XML declaration and is written as UTF-8 without a byte
            // order mark.
            var entrada = zip.CreateEntry(nombre, CompressionLevel.Optimal);
            using (var w = new StreamWriter(entrada.Open(), new UTF8Encoding(false)))
            {
                w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n");
                w.Write(xml);
            }
        }

        /// <summary>
        /// Two custom number formats (164 money, 165 quantity), a regular and a bold font, the two
        /// fills Excel expects first, one empty border, and eight cell formats. Entries 0 to 3 are
        /// normal, header, money and quantity; entries 4 to 7 repeat them with wrapping and top
        /// alignment.
        /// </summary>
        const string Estilos =
            "<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">" +
            "<numFmts count=\"2\"><numFmt numFmtId=\"164\" formatCode=\"&quot;$&quot;#,##0.00\"/><numFmt numFmtId=\"165\" formatCode=\"#,##0.###\"/></numFmts>" +
            "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>" +
            "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>" +
            "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>" +
            "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>" +
            "<cellXfs count=\"8\">" +
            "<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>" +
            "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/>" +
            "<xf numFmtId=\"164\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/>" +
            "<xf numFmtId=\"165\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/>" +
            "<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyAlignment=\"1\"><alignment wrapText=\"1\" vertical=\"top\"/></xf>" +
            "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\" applyAlignment=\"1\"><alignment wrapText=\"1\" vertical=\"top\"/></xf>" +
            "<xf numFmtId=\"164\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\" applyAlignment=\"1\"><alignment wrapText=\"1\" vertical=\"top\"/></xf>" +
            "<xf numFmtId=\"165\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\" applyAlignment=\"1\"><alignment wrapText=\"1\" vertical=\"top\"/></xf>" +
            "</cellXfs></styleSheet>";
    }
}
