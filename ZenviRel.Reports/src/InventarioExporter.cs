/*
 * Writes an inventory report to two formats from one ReporteInventario. ExportarExcel builds two
 * sheet descriptions, a key/value summary and one row per product, and passes both to XlsxExporter
 * in a single call. ExportarPdf draws an A4 landscape table and repeats the business header and
 * column band on every page. A product row that does not fit is split across pages line by line.
 * When the page count is final, a second pass stamps a footer and "Página n de N" on each page.
 * Envolver measures text with the current page's graphics to wrap each cell, and Resumir caps the
 * free-text header fields before they are wrapped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace ZenviRel.Reports
{
    /// <summary>
    /// Exportación del inventario a Excel y a PDF con el encabezado del negocio.
    /// </summary>
    public static class InventarioExporter
    {
        /// <summary>
        /// Fixed es-MX culture, so dates and N2 amounts come out the same whatever the machine's
        /// regional settings are.
        /// </summary>
        private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("es-MX");

        /// <summary>Genera un XLSX con resumen y productos del alcance.</summary>
        public static void ExportarExcel(ReporteInventario reporte, string negocio, string moneda, string ruta)
        {
            if (reporte == null) throw new ArgumentNullException("reporte");

            // Counting from zero in the cell order written below, rows 6 and 7 are the two
            // valuation amounts. FilasMoneda must follow that order if rows are added or moved.
            var resumen = new XlsxExporter.Hoja("Resumen")
            {
                Anchos = new[] { 32.0, 100 },
                EnvolverTexto = true,
                FilasMoneda = new[] { 6, 7 },
            };
            // Only a null name or symbol falls back to a default here, so an empty string is
            // written as empty (the PDF also treats an empty symbol as "$").
            resumen.Fila(new object[] { "Inventario", negocio ?? "ZenviRel" });
            resumen.Fila(new object[] { "Generado", reporte.Generado.ToString("dd/MM/yyyy HH:mm:ss", Cultura) });
            resumen.Fila(new object[] { "Alcance", reporte.Alcance });
            resumen.Fila(new object[] { "Moneda (símbolo)", moneda ?? "$" });
            resumen.Fila(new object[] { "Productos", reporte.Productos.Count });
            resumen.Fila(new object[] { "Productos en bajo stock", reporte.BajoStock });
            resumen.Fila(new object[] { "Valor a costo", reporte.ValorCosto });
            resumen.Fila(new object[] { "Valor a precio de venta", reporte.ValorVenta });
            resumen.Fila(new object[] { "Valuación", "Existencia por costo o precio unitario actual. No representa ventas realizadas." });

            // Counting the header cells from zero, columns 7–11 are the five money columns (unit
            // cost through sale-price value) and 5–6 are stock and minimum. Anchos holds one width
            // for each of the 20 columns.
            var hoja = new XlsxExporter.Hoja("Inventario")
            {
                FilaEncabezado = 1,
                EnvolverTexto = true,
                Anchos = new double[] { 22, 18, 48, 26, 14, 16, 16, 18, 18, 18, 20, 22, 32, 26, 28, 22, 18, 18, 28, 14 },
                ColumnasMoneda = new[] { 7, 8, 9, 10, 11 },
                ColumnasCantidad = new[] { 5, 6 },
            };
            // The header row and each product row must keep the same 20 cells in the same order,
            // or the widths and money/quantity column indexes point at the wrong data.
            hoja.Fila(new object[] { "Código de barras", "Clave", "Producto", "Categoría", "Unidad",
                "Existencias", "Stock mínimo", "Costo unitario", "Precio de venta", "Precio de mayoreo",
                "Valor a costo", "Valor a precio de venta",
                "Sustancia activa", "Laboratorio", "Presentación", "Concentración",
                "Grupo de control", "Requiere receta", "Registro sanitario", "Estado" });
            foreach (Producto p in reporte.Productos)
            {
                // The two value cells are computed per product, for example Existencia 3 × Costo
                // 12.50 = 37.50 at cost, using current prices rather than sales.
                hoja.Fila(new object[] {
                    p.CodigoBarras ?? "", p.Clave ?? "", p.Nombre, p.CategoriaNombre ?? "Sin categoría",
                    p.Unidad, p.Existencia, p.StockMinimo, p.Costo, p.PrecioVenta, p.PrecioMayoreo,
                    p.Existencia * p.Costo, p.Existencia * p.PrecioVenta,
                    p.SustanciaActiva, p.Laboratorio, p.Presentacion, p.Concentracion, p.GrupoControl,
                    p.RequiereReceta ? "Sí" : "No", p.RegistroSanitario, p.Activo ? "Activo" : "Inactivo",
                });
            }
            // Both sheets are written in one call, with the summary placed before the product
            // sheet.
            XlsxExporter.Escribir(ruta, new List<XlsxExporter.Hoja> { resumen, hoja });
        }

        /// <summary>Reporte tabular con código de barras y clave en la misma celda, encabezado repetido y medición por fila.</summary>
        public static void ExportarPdf(ReporteInventario reporte, string negocio, string moneda, string ruta)
        {
            if (reporte == null) throw new ArgumentNullException("reporte");
            // Called before any XFont is created below.
            PdfFuentes.Asegurar();
            using (PdfDocument doc = new PdfDocument())
            {
                doc.Info.Title = "Inventario";
                doc.Info.Author = negocio ?? "ZenviRel";
                XFont titulo = new XFont("Arial", 17, XFontStyleEx.Bold);
                XFont subtitulo = new XFont("Arial", 11, XFontStyleEx.Bold);
                XFont normal = new XFont("Arial", 8, XFontStyleEx.Regular);
                XFont negrita = new XFont("Arial", 8, XFontStyleEx.Bold);
                XSolidBrush azul = new XSolidBrush(XColor.FromArgb(24, 65, 96));
                XSolidBrush cebra = new XSolidBrush(XColor.FromArgb(240, 246, 250));
                // Unlike the Excel export, an empty symbol also falls back to "$" here.
                string simbolo = string.IsNullOrEmpty(moneda) ? "$" : moneda;
                // These locals belong to whichever page nuevaPagina created last, and the row loop
                // reads them after every call: the page, its graphics, the usable width, the
                // column widths and the cursor y.
                PdfPage pagina = null;
                XGraphics gfx = null;
                double ancho = 0, y = 0;
                double[] columnas = null;
                // Starts a page and draws the full header on it, so every page, continuation pages
                // included, begins with title, business, scope, totals and the column band. It
                // disposes the previous page's graphics first, which only one open graphics at a
                // time needs.
                Action nuevaPagina = delegate
                {
                    if (gfx != null) gfx.Dispose();
                    pagina = doc.AddPage();
                    pagina.Size = PdfSharp.PageSize.A4;
                    pagina.Orientation = PdfSharp.PageOrientation.Landscape;
                    gfx = XGraphics.FromPdfPage(pagina);
                    // 32-point margins on both sides. An A4 landscape page is about 842 pt wide,
                    // so ancho is about 778.
                    ancho = pagina.Width.Point - 64;
                    // The seven fixed columns add up to 548, so the product column takes the rest
                    // (about 230 pt) and the row fills ancho exactly.
                    columnas = new double[] { 94, ancho - 548, 106, 44, 60, 54, 90, 100 };
                    y = 32;
                    gfx.DrawString("Inventario", titulo, azul, new XRect(32, y, ancho, 24), XStringFormats.TopLeft);
                    y += 26;
                    // The 200- and 400-character caps limit how many wrapped lines the header can
                    // take, which leaves room for rows below it on each page.
                    string negocioGrande = Resumir(negocio ?? "ZenviRel", 200);
                    foreach (string l in Envolver(gfx, negocioGrande, subtitulo, ancho))
                    {
                        gfx.DrawString(l, subtitulo, XBrushes.Black, new XRect(32, y, ancho, 15), XStringFormats.TopLeft);
                        y += 15;
                    }
                    gfx.DrawString("Generado: " + reporte.Generado.ToString("dd/MM/yyyy HH:mm:ss", Cultura) +
                        "   |   Moneda: " + simbolo, normal, XBrushes.Black, new XRect(32, y, ancho, 14), XStringFormats.TopLeft);
                    y += 15;
                    foreach (string l in Envolver(gfx, Resumir(reporte.Alcance, 400), normal, ancho))
                    {
                        gfx.DrawString(l, normal, XBrushes.Black, new XRect(32, y, ancho, 12), XStringFormats.TopLeft);
                        y += 12;
                    }
                    gfx.DrawString("Productos: " + reporte.Productos.Count +
                        "   |   Bajo stock: " + reporte.BajoStock +
                        "   |   Valor a costo: " + simbolo + reporte.ValorCosto.ToString("N2", Cultura) +
                        "   |   Valor a precio de venta: " + simbolo + reporte.ValorVenta.ToString("N2", Cultura),
                        normal, XBrushes.Black, new XRect(32, y + 3, ancho, 15), XStringFormats.TopLeft);
                    // Skips past the totals line, which is drawn 3 pt lower than y, and leaves a
                    // gap above the column band.
                    y += 25;
                    gfx.DrawRectangle(azul, 32, y, ancho, 23);
                    string[] cab = { "Código / clave", "Producto", "Categoría", "Unidad",
                        "Exist.", "Mín.", "Costo unit.", "Precio venta" };
                    double cx = 32;
                    // Columns 4 onward are numeric and are right-aligned. Each label sits inside a
                    // 5-point inner padding.
                    for (int i = 0; i < columnas.Length; i++)
                    {
                        gfx.DrawString(cab[i], negrita, XBrushes.White,
                            new XRect(cx + 5, y + 6, columnas[i] - 10, 12),
                            i >= 4 ? XStringFormats.TopRight : XStringFormats.TopLeft);
                        cx += columnas[i];
                    }
                    y += 23;
                };
                try
                {
                    nuevaPagina();
                    int idx = 0;
                    foreach (Producto p in reporte.Productos)
                    {
                        // Barcode first. The key goes on a second line only when both are
                        // non-empty, and "—" is used when both are null.
                        string codigo = p.CodigoBarras ?? p.Clave ?? "—";
                        if (!string.IsNullOrEmpty(p.CodigoBarras) && !string.IsNullOrEmpty(p.Clave)) codigo += "\n" + p.Clave;
                        // The eight values match the eight entries of columnas and cab by
                        // position.
                        string[] valores =
                        {
                            codigo,
                            p.Nombre + (p.Activo ? "" : "\n[Inactivo]"),
                            p.CategoriaNombre ?? "Sin categoría", p.Unidad ?? "",
                            p.Existencia.ToString("0.###", Cultura), p.StockMinimo.ToString("0.###", Cultura),
                            simbolo + p.Costo.ToString("N2", Cultura), simbolo + p.PrecioVenta.ToString("N2", Cultura),
                        };
                        // Each cell is wrapped to its column width minus the 10 points of padding.
                        // Envolver returns at least one line, so maxLineas starts at 1.
                        var lineas = new List<string>[valores.Length];
                        int maxLineas = 1;
                        for (int i = 0; i < valores.Length; i++)
                        {
                            lineas[i] = Envolver(gfx, valores[i], normal, columnas[i] - 10);
                            maxLineas = Math.Max(maxLineas, lineas[i].Count);
                        }
                        // renglon advances only after a block is drawn, so a new page followed by
                        // continue retries the same lines.
                        for (int renglon = 0; renglon < maxLineas; )
                        {
                            // Space left above the 32-pt bottom margin, the 22-pt footer area and
                            // the row padding, in 11-pt lines. For example, y = 500 on a page 595
                            // pt tall gives (595−32−22−500−10)/11 = 2.
                            int disponibles = (int)((pagina.Height.Point - 32 - 22 - y - 10) / 11);
                            if (disponibles < 1) { nuevaPagina(); continue; }
                            int bloque = Math.Min(disponibles, maxLineas - renglon);
                            // Three lines give a row 3 × 11 + 10 = 43 pt tall.
                            double alturaFila = bloque * 11 + 10;
                            // The shade follows the product index, so every block of a split row
                            // keeps the same stripe.
                            if (idx % 2 == 0) gfx.DrawRectangle(cebra, 32, y, ancho, alturaFila);
                            double tx = 32;
                            for (int i = 0; i < valores.Length; i++)
                            {
                                for (int j = 0; j < bloque && renglon + j < lineas[i].Count; j++)
                                    gfx.DrawString(lineas[i][renglon + j], normal, XBrushes.Black,
                                        new XRect(tx + 5, y + 5 + j * 11, columnas[i] - 10, 11),
                                        i >= 4 ? XStringFormats.TopRight : XStringFormats.TopLeft);
                                tx += columnas[i];
                            }
                            y += alturaFila; renglon += bloque;
                            // The rest of a split row continues at the top of the next page, under
                            // the repeated header.
                            if (renglon < maxLineas) nuevaPagina();
                        }
                        idx++;
                    }
                    // The header still prints, and this note sits under the empty table.
                    if (reporte.Productos.Count == 0)
                        gfx.DrawString("No hay productos en este alcance.", normal, XBrushes.Black,
                            new XRect(32, y + 12, ancho, 16), XStringFormats.TopLeft);
                }
                finally { if (gfx != null) gfx.Dispose(); }
                // The second pass is needed because the total page count is only known once every
                // row has been laid out. Append draws over the content already on each page.
                for (int p = 0; p < doc.Pages.Count; p++)
                {
                    using (XGraphics g = XGraphics.FromPdfPage(doc.Pages[p], XGraphicsPdfPageOptions.Append))
                    {
                        g.DrawString("Existencia por costo/precio actual. La valuación no representa ventas realizadas.",
                            normal, XBrushes.Gray, new XRect(32, doc.Pages[p].Height.Point - 32, ancho - 100, 15),
                            XStringFormats.TopLeft);
                        // Drawn in the same band as the note but right-aligned across the full
                        // width. The note's box ends 100 pt earlier, so the two do not overlap.
                        g.DrawString("Página " + (p + 1) + " de " + doc.Pages.Count, normal, XBrushes.Gray,
                            new XRect(32, doc.Pages[p].Height.Point - 32, ancho, 15),
                            XStringFormats.TopRight);
                    }
                }
                doc.Save(ruta);
            }
        }

        /// <summary>
        /// Flattens line breaks to spaces and cuts longer text to limite characters plus an
        /// ellipsis. texto must not be null.
        /// </summary>
        private static string Resumir(string texto, int limite)
        {
            texto = texto.Replace('\r', ' ').Replace('\n', ' ');
            return texto.Length <= limite ? texto : texto.Substring(0, limite) + "…";
        }

        /// <summary>
        /// Returns the lines of texto that fit within ancho points in the given font. Explicit line
        /// breaks start a new line, and null or empty text yields one empty line, so every table
        /// cell has at least one line.
        /// </summary>
        private static List<string> Envolver(XGraphics gfx, string texto, XFont fuente, double ancho)
        {
            var salida = new List<string>();
            foreach (string parrafo in (texto ?? "").Replace("\r", "").Split('\n'))
            {
                string resto = parrafo;
                while (resto.Length > 0)
                {
                    if (gfx.MeasureString(resto, fuente).Width <= ancho) { salida.Add(resto); break; }
                    // Binary search for the longest prefix that fits. lo starts at 1, so at least
                    // one character is taken even if it is wider than ancho, and the loop always
                    // advances.
                    int lo = 1, hi = resto.Length, mejor = 1;
                    while (lo < hi)
                    {
                        // Rounding the midpoint up keeps lo = med from looping forever when hi =
                        // lo + 1.
                        int med = (lo + hi + 1) / 2;
                        if (gfx.MeasureString(resto.Substring(0, med), fuente).Width <= ancho) lo = med;
                        else hi = med - 1;
                    }
                    mejor = lo;
                    // Searches indices 0…mejor−1 for the last space. If 14 characters of
                    // "Paracetamol 500 mg" fit, the space at 11 gives the line "Paracetamol".
                    int espacio = resto.LastIndexOf(' ', mejor - 1, mejor);
                    // A space at index 0 is ignored so no empty line is produced, and with no
                    // space the word is cut at the width limit.
                    if (espacio > 0) mejor = espacio;
                    salida.Add(resto.Substring(0, mejor));
                    resto = resto.Substring(mejor).TrimStart();
                }
                // Keeps a blank line for an empty paragraph, since the while loop adds nothing for
                // it.
                if (parrafo.Length == 0) salida.Add("");
            }
            return salida;
        }
    }
}
