/*
 * Renders a sales report into a PDF file at the given path. GenerarReporteVentas draws a title
 * block and then five tables through the nested Pagina, which holds the current page, its graphics
 * object and the vertical write position Y, and starts a new A4 page whenever content would run
 * into the footer band. Cells are measured and wrapped with the page's own graphics, so a page
 * must exist before anything is drawn. Only after all content is placed does a second pass append
 * "Página i de N" footers to every page, and then the document is saved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZenviRel.Core.Dtos;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace ZenviRel.Reports
{
    /// <summary>
    /// Reporte de ventas en PDF: encabezado del negocio, totales, formas de pago, lista de ventas,
    /// productos más vendidos y ventas por usuario.
    /// </summary>
    public static class PdfReporter
    {
        /// <summary>
        /// Every number, amount and date in the PDF is formatted with this culture, so N2 gives a
        /// comma thousands separator and a dot decimal, e.g. 1234.5 becomes "1,234.50".
        /// </summary>
        private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-MX");
        /// <summary>
        /// Page margin in points (half an inch), used on all four sides and also to place the
        /// footer.
        /// </summary>
        private const double Margen = 36;

        public static void GenerarReporteVentas(ReporteVentas rep, string negocio, string moneda, string rutaArchivo)
        {
            if (rep == null) throw new ArgumentNullException("rep");
            // Must run before new Pagina below, because Pagina's field initializers create the
            // XFont objects and the resolver has to be registered before the first one exists.
            PdfFuentes.Asegurar();
            string simbolo = string.IsNullOrEmpty(moneda) ? "$" : moneda;
            // Prefixes the symbol to an N2 amount in the report culture, e.g. symbol "$" and
            // 1234.5 give "$1,234.50".
            Func<decimal, string> dinero = v => simbolo + v.ToString("N2", Cultura);
            using (var doc = new PdfDocument())
            {
                doc.Info.Title = "Reporte de ventas";
                doc.Info.Author = negocio ?? "ZenviRel";
                // Pagina has no page and a null Gfx until Nueva is called, so the first Nueva must
                // come before any drawing.
                var p = new Pagina(doc);
                try
                {
                    p.Nueva();
                    p.Gfx.DrawString("Reporte de ventas", p.Titulo, p.Azul, new XRect(Margen, p.Y, p.Ancho, 24), XStringFormats.TopLeft);
                    // Each block advances Y by its box height plus a small gap; Y counts points
                    // down from the top of the current page.
                    p.Y += 26;
                    p.Gfx.DrawString(negocio ?? "ZenviRel", p.Subtitulo, XBrushes.Black, new XRect(Margen, p.Y, p.Ancho, 15), XStringFormats.TopLeft);
                    p.Y += 17;
                    p.Gfx.DrawString("Del " + rep.Desde.ToString("dd/MM/yyyy HH:mm", Cultura) + " al " + rep.Hasta.ToString("dd/MM/yyyy HH:mm", Cultura) +
                        "   |   Generado: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm", Cultura) + "   |   Moneda: " + simbolo,
                        p.Normal, XBrushes.Black, new XRect(Margen, p.Y, p.Ancho, 12), XStringFormats.TopLeft);
                    p.Y += 20;

                    // In every Tabla call the third argument gives column widths as fractions of
                    // the usable width (they sum to 1), and the fourth is the first right-aligned
                    // column. Here 1 right-aligns only the Importe column.
                    p.Tabla("Totales", new[] { "Concepto", "Importe" }, new[] { 0.7, 0.3 }, 1, new List<string[]>
                    {
                        new[] { "Número de ventas", rep.NumeroVentas.ToString(Cultura) },
                        new[] { "Total vendido", dinero(rep.TotalVendido) },
                        new[] { "Total descuentos", dinero(rep.TotalDescuentos) },
                        new[] { "Utilidad estimada", dinero(rep.UtilidadEstimada) },
                    });
                    p.Tabla("Totales por forma de pago", new[] { "Forma de pago", "Importe" }, new[] { 0.7, 0.3 }, 1, new List<string[]>
                    {
                        new[] { "Efectivo", dinero(rep.TotalEfectivo) },
                        new[] { "Tarjeta", dinero(rep.TotalTarjeta) },
                        new[] { "Transferencia", dinero(rep.TotalTransferencia) },
                    });
                    // Each row array must hold one cell per header, because Tabla indexes the
                    // cells by header position. Starting right alignment at 4 aligns only
                    // Descuento and Total to the right.
                    p.Tabla("Ventas (" + rep.Ventas.Count + ")", new[] { "Folio", "Fecha", "Cajero", "Conceptos", "Descuento", "Total" },
                        new[] { 0.11, 0.14, 0.14, 0.37, 0.11, 0.13 }, 4,
                        rep.Ventas.Select(v => new[] { v.Folio ?? "", v.Fecha.ToString("dd/MM/yyyy HH:mm", Cultura), v.UsuarioNombre ?? "",
                            v.Conceptos ?? "", dinero(v.Descuento), dinero(v.Total) }).ToList());
                    // The "0.###" format drops trailing zeros, so 3 prints as "3" and 2.5 as
                    // "2.5".
                    p.Tabla("Productos más vendidos", new[] { "Producto o concepto", "Cantidad", "Importe", "Utilidad estimada" },
                        new[] { 0.52, 0.14, 0.17, 0.17 }, 1,
                        rep.MasVendidos.Select(x => new[] { x.Nombre ?? "", x.CantidadVendida.ToString("0.###", Cultura),
                            dinero(x.ImporteTotal), dinero(x.UtilidadEstimada) }).ToList());
                    p.Tabla("Ventas por usuario", new[] { "Cajero", "N° ventas", "Total" }, new[] { 0.6, 0.18, 0.22 }, 1,
                        rep.PorUsuario.Select(u => new[] { u.UsuarioNombre ?? "", u.NumeroVentas.ToString(Cultura), dinero(u.Total) }).ToList());
                }
                finally { if (p.Gfx != null) p.Gfx.Dispose(); }

                // Footers go on once every page exists, so "de N" is known.
                for (int i = 0; i < doc.Pages.Count; i++)
                    using (XGraphics g = XGraphics.FromPdfPage(doc.Pages[i], XGraphicsPdfPageOptions.Append))
                        g.DrawString("Página " + (i + 1) + " de " + doc.Pages.Count, p.Normal, XBrushes.Gray,
                            new XRect(Margen, doc.Pages[i].Height.Point - Margen + 8, p.Ancho, 12), XStringFormats.TopRight);
                // Reached only after the finally block has disposed the last content page's
                // graphics and the footer pass has finished.
                doc.Save(rutaArchivo);
            }
        }

        /// <summary>Página actual y posición de escritura; agrega páginas cuando el contenido no cabe.</summary>
        private sealed class Pagina
        {
            /// <summary>
            /// Document that receives every page this helper adds; the caller owns and disposes it.
            /// </summary>
            private readonly PdfDocument _doc;
            private PdfPage _pagina;
            /// <summary>
            /// Graphics for the current page only; Nueva disposes it before opening the next page's
            /// graphics, and the caller disposes the last one.
            /// </summary>
            public XGraphics Gfx;
            /// <summary>
            /// Y is the next write position in points from the page top; Ancho is the page width
            /// minus both margins, about 523 points on A4.
            /// </summary>
            public double Y, Ancho;
            public readonly XFont Titulo = new XFont("Arial", 17, XFontStyleEx.Bold);
            public readonly XFont Subtitulo = new XFont("Arial", 11, XFontStyleEx.Bold);
            public readonly XFont Normal = new XFont("Arial", 8, XFontStyleEx.Regular);
            public readonly XFont Negrita = new XFont("Arial", 8, XFontStyleEx.Bold);
            /// <summary>
            /// Blue used for the report title, the table titles and the fill behind the header row.
            /// </summary>
            public readonly XSolidBrush Azul = new XSolidBrush(XColor.FromArgb(24, 65, 96));
            /// <summary>
            /// Light fill drawn behind every other body row.
            /// </summary>
            private readonly XSolidBrush _cebra = new XSolidBrush(XColor.FromArgb(240, 246, 250));

            public Pagina(PdfDocument doc) { _doc = doc; }

            /// <summary>
            /// Opens a new A4 page and points Gfx, Ancho and Y at it; the size is set before the
            /// graphics are created so drawing uses A4 dimensions.
            /// </summary>
            public void Nueva()
            {
                if (Gfx != null) Gfx.Dispose();
                _pagina = _doc.AddPage();
                _pagina.Size = PdfSharp.PageSize.A4;
                Gfx = XGraphics.FromPdfPage(_pagina);
                Ancho = _pagina.Width.Point - 2 * Margen;
                Y = Margen;
            }

            /// <summary>Lines of 11 pt that still fit above the bottom margin and the footer band.</summary>
            private int LineasLibres() => (int)((_pagina.Height.Point - Margen - 14 - Y - 8) / 11);

            /// <summary>
            /// Titled table. Columns from <paramref name="derecha"/> on are right-aligned; cells wrap,
            /// and a row that does not fit moves to a new page under a repeated header.
            /// </summary>
            public void Tabla(string titulo, string[] cab, double[] partes, int derecha, List<string[]> filas)
            {
                // The title stays with the header and at least one row.
                if (LineasLibres() < 5) Nueva();
                // Reaching this point guarantees room for the title, the header and at least one
                // row, because the check above starts a new page when fewer than 5 lines are free.
                Gfx.DrawString(titulo, Subtitulo, Azul, new XRect(Margen, Y, Ancho, 15), XStringFormats.TopLeft);
                Y += 18;
                // Turns fractions into points, e.g. 0.7 and 0.3 of about 523 points give about 366
                // and 157.
                double[] anchos = partes.Select(f => f * Ancho).ToArray();
                Encabezado(cab, anchos, derecha);
                // An empty list still produces the title and header, followed by a grey
                // placeholder line instead of rows.
                if (filas.Count == 0)
                {
                    Gfx.DrawString("Sin datos en el periodo.", Normal, XBrushes.Gray, new XRect(Margen + 5, Y + 4, Ancho, 12), XStringFormats.TopLeft);
                    Y += 18;
                }
                for (int n = 0; n < filas.Count; n++)
                {
                    // Each cell is wrapped to its column width minus 10 points (5 points of
                    // padding on each side), and the row height in lines is the tallest cell. Row
                    // text must have one entry per header.
                    var lineas = new List<string>[cab.Length];
                    int alto = 1;
                    for (int i = 0; i < cab.Length; i++)
                    {
                        lineas[i] = Envolver(filas[n][i], anchos[i] - 10);
                        alto = Math.Max(alto, lineas[i].Count);
                    }
                    // A row taller than a whole page is cut to what one page holds.
                    if (LineasLibres() < alto) { Nueva(); Encabezado(cab, anchos, derecha); alto = Math.Min(alto, LineasLibres()); }
                    // Each line is 11 points and a row adds 8 points of padding. LineasLibres
                    // already subtracts those 8, so a row judged to fit stays above the footer
                    // band. A 3-line row is 41 points tall.
                    double altoFila = alto * 11 + 8;
                    // The first body row (n = 0) is shaded. The fill is drawn before the text so
                    // the text sits on top.
                    if (n % 2 == 0) Gfx.DrawRectangle(_cebra, Margen, Y, Ancho, altoFila);
                    double x = Margen;
                    for (int i = 0; i < cab.Length; i++)
                    {
                        // The j < alto bound drops the wrapped lines that lie beyond what a page
                        // holds when the row was shortened after a page break.
                        for (int j = 0; j < alto && j < lineas[i].Count; j++)
                            Gfx.DrawString(lineas[i][j], Normal, XBrushes.Black, new XRect(x + 5, Y + 4 + j * 11, anchos[i] - 10, 11),
                                i >= derecha ? XStringFormats.TopRight : XStringFormats.TopLeft);
                        x += anchos[i];
                    }
                    Y += altoFila;
                }
                // Gap left below each table before the next table's title.
                Y += 14;
            }

            /// <summary>
            /// Draws the 20-point blue bar with bold white titles, aligned like the body columns.
            /// After a page break it is redrawn before the row.
            /// </summary>
            private void Encabezado(string[] cab, double[] anchos, int derecha)
            {
                Gfx.DrawRectangle(Azul, Margen, Y, Ancho, 20);
                double x = Margen;
                for (int i = 0; i < cab.Length; i++)
                {
                    Gfx.DrawString(cab[i], Negrita, XBrushes.White, new XRect(x + 5, Y + 5, anchos[i] - 10, 12),
                        i >= derecha ? XStringFormats.TopRight : XStringFormats.TopLeft);
                    x += anchos[i];
                }
                Y += 20;
            }

            /// <summary>
            /// Splits on line breaks, then cuts each line at the last space that keeps it within
            /// ancho (or mid-word when a single word is wider). Empty text gives one empty line.
            /// </summary>
            private List<string> Envolver(string texto, double ancho)
            {
                // Null text becomes "", and CRs are removed so CRLF and LF both split into the
                // same paragraphs. Every paragraph, including an empty one, adds at least one
                // line.
                var salida = new List<string>();
                foreach (string parrafo in (texto ?? "").Replace("\r", "").Split('\n'))
                {
                    string resto = parrafo;
                    // Only text wider than ancho enters the loop, so resto has at least two
                    // characters here and hi = Length - 1 never falls below lo.
                    while (Gfx.MeasureString(resto, Normal).Width > ancho)
                    {
                        // Binary search for the longest prefix that fits, never below one character.
                        int lo = 1, hi = resto.Length - 1;
                        while (lo < hi)
                        {
                            // Rounds up so that lo = med always moves the range. Example: 10
                            // characters of which 6 fit gives lo=1, hi=9; then med 5 fits (lo=5),
                            // med 7 does not (hi=6), med 6 fits (lo=6), so the cut is 6.
                            int med = (lo + hi + 1) / 2;
                            if (Gfx.MeasureString(resto.Substring(0, med), Normal).Width <= ancho) lo = med; else hi = med - 1;
                        }
                        int corte = lo;
                        // Searches backwards from the last character that fits; a space at index 0
                        // is ignored, since breaking there would emit an empty line.
                        int espacio = resto.LastIndexOf(' ', corte - 1, corte);
                        if (espacio > 0) corte = espacio;
                        salida.Add(resto.Substring(0, corte));
                        // Dropping the leading spaces of the rest keeps the next wrapped line from
                        // starting with the space the cut stopped at.
                        resto = resto.Substring(corte).TrimStart();
                    }
                    salida.Add(resto);
                }
                return salida;
            }
        }
    }
}
