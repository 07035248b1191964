/*
 * Renders the printable copy of a stamped invoice to a PDF file with PDFsharp. The layout runs top
 * to bottom: a header with issuer data and the UUID, a receiver block, a table of concepts,
 * totals, and a QR image with the seal text beside it. Generar keeps one running vertical cursor
 * y, and each helper (Linea, Total, BloqueSello, DibujarFila) draws at y and advances it through a
 * ref parameter. A local closure replaces the page, the graphics context and y when a section will
 * not fit, so every later draw targets the new page. The QR comes from QRCoder as PNG bytes and is
 * decoded into an XImage.
 */
using System;
using System.IO;
using ZenviRel.Core.Dtos;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QRCoder;

namespace ZenviRel.Reports
{
    /// <summary>
    /// Representación impresa de un CFDI (PDF) con UUID, sellos y QR.
    /// </summary>
    public static class CfdiPdf
    {
        /// <summary>
        /// Margin in points on all four sides. It is also where y restarts after each new page and
        /// the bottom limit that Cabe checks against.
        /// </summary>
        private const double Margen = 40;

        public static void Generar(CfdiImpresion d, string negocioNombre, string rutaArchivo)
        {
            PdfFuentes.Asegurar();
            var doc = new PdfDocument();
            doc.Info.Title = "CFDI " + d.Serie + d.Folio;
            doc.Info.Author = negocioNombre ?? "ZenviRel";
            var fTitulo = new XFont("Arial", 15, XFontStyleEx.Bold);
            var fSub = new XFont("Arial", 10, XFontStyleEx.Bold);
            var fTexto = new XFont("Arial", 8, XFontStyleEx.Regular);
            var fTextoB = new XFont("Arial", 8, XFontStyleEx.Bold);
            var fMiniB = new XFont("Arial", 6.5, XFontStyleEx.Regular);

            var page = doc.AddPage();
            var gfx = XGraphics.FromPdfPage(page);
            double ancho = page.Width - 2 * Margen;
            double y = Margen;

            // Reassigns the captured locals page, gfx and y, so every later draw and Cabe check in
            // Generar uses the new page. The old graphics context is disposed before the page is
            // swapped.
            Action nuevaPagina = () =>
            {
                gfx.Dispose();
                page = doc.AddPage();
                gfx = XGraphics.FromPdfPage(page);
                y = Margen;
            };
            // True when a block of height alto starting at y ends at or above the bottom margin.
            // For example, with a page height of 842 and y = 700, Cabe(70) gives 770 <= 802 and
            // fits, while Cabe(150) gives 850 and forces a new page.
            Func<double, bool> Cabe = alto => y + alto <= page.Height - Margen;

            // ---- Encabezado ----
            gfx.DrawString(negocioNombre ?? d.EmisorNombre ?? "ZenviRel", fTitulo, XBrushes.Black,
                new XRect(Margen, y, ancho, 20), XStringFormats.TopLeft);
            // Drawn into the same rectangle as the business name but right-aligned, so both share
            // the first row. The 22-point step that follows clears this 15-point title row.
            gfx.DrawString("Factura (CFDI 4.0)", fSub, XBrushes.Black,
                new XRect(Margen, y, ancho, 20), XStringFormats.TopRight);
            y += 22;
            Linea(gfx, fTexto, Margen, ancho, ref y, "Emisor: " + d.EmisorNombre + "   RFC: " + d.EmisorRfc);
            Linea(gfx, fTexto, Margen, ancho, ref y, "Régimen fiscal: " + d.EmisorRegimen + "   Lugar de expedición: " + d.LugarExpedicion);
            Linea(gfx, fTexto, Margen, ancho, ref y, "Serie-Folio: " + d.Serie + d.Folio + "   Fecha: " + d.Fecha.ToString("dd/MM/yyyy HH:mm:ss"));
            y += 4;
            // The UUID band is drawn only when the document has one. Otherwise the receiver block
            // follows directly.
            if (!string.IsNullOrEmpty(d.Uuid))
            {
                gfx.DrawRectangle(XBrushes.LightGray, Margen, y, ancho, 16);
                gfx.DrawString("Folio Fiscal (UUID): " + d.Uuid, fTextoB, XBrushes.Black,
                    new XRect(Margen + 3, y, ancho - 6, 16), XStringFormats.CenterLeft);
                y += 20;
            }

            // ---- Receptor ----
            gfx.DrawString("Receptor", fSub, XBrushes.Black, new XRect(Margen, y, ancho, 14), XStringFormats.TopLeft);
            y += 15;
            Linea(gfx, fTexto, Margen, ancho, ref y, "Nombre: " + d.ReceptorNombre + "   RFC: " + d.ReceptorRfc);
            Linea(gfx, fTexto, Margen, ancho, ref y, "C.P.: " + d.ReceptorCp + "   Régimen: " + d.ReceptorRegimen + "   Uso CFDI: " + d.UsoCfdi);
            // A null currency is printed as "MXN".
            Linea(gfx, fTexto, Margen, ancho, ref y, "Forma de pago: " + d.FormaPago + "   Método: " + d.MetodoPago + "   Moneda: " + (d.Moneda ?? "MXN"));
            y += 6;

            // ---- Conceptos ----
            double[] cols = { 0.1, 0.4, 0.1, 0.1, 0.15, 0.15 };
            // Header labels pair by index with the column fractions above, which add up to 1.0 of
            // ancho.
            string[] enc = { "Clave", "Descripción", "Cant.", "Unidad", "P. Unit.", "Importe" };
            DibujarFila(gfx, enc, cols, ancho, Margen, ref y, fTextoB, true);
            foreach (var c in d.Conceptos)
            {
                // Checked before each data row, which needs 13 points. On a page break the column
                // header is drawn again at the top of the new page.
                if (!Cabe(14)) { nuevaPagina(); DibujarFila(gfx, enc, cols, ancho, Margen, ref y, fTextoB, true); }
                // Quantity prints up to six decimals with no trailing zeros, so 2.5 shows as "2.5"
                // and 3 shows as "3". Money uses N2 with the current culture's separators.
                string[] fila = { c.ClaveProdServ ?? "", c.Descripcion ?? "",
                    c.Cantidad.ToString("0.######"), c.ClaveUnidad ?? "",
                    "$" + c.ValorUnitario.ToString("N2"), "$" + c.Importe.ToString("N2") };
                DibujarFila(gfx, fila, cols, ancho, Margen, ref y, fTexto, false);
            }
            y += 8;

            // ---- Totales ----
            if (!Cabe(70)) { nuevaPagina(); }
            // The Cabe(70) check above keeps the block together: up to four 15-point rows plus
            // spacing. The discount row appears only when it is positive.
            Total(gfx, fTexto, fTextoB, Margen, ancho, ref y, "Subtotal:", "$" + d.SubTotal.ToString("N2"));
            if (d.Descuento > 0) Total(gfx, fTexto, fTextoB, Margen, ancho, ref y, "Descuento:", "$" + d.Descuento.ToString("N2"));
            Total(gfx, fTexto, fTextoB, Margen, ancho, ref y, "IVA trasladado:", "$" + d.TotalImpuestos.ToString("N2"));
            // The grand total uses the bold 10-point font for both the label and the value.
            Total(gfx, fSub, fSub, Margen, ancho, ref y, "Total:", "$" + d.Total.ToString("N2"));
            y += 10;

            // ---- QR + sellos ----
            if (!Cabe(150)) { nuevaPagina(); }
            double qrTam = 110;
            // Null when CadenaQr is empty or generation fails. In that case no image is drawn, but
            // the text column still starts to the right of the QR space.
            byte[] qr = GenerarQrPng(d.CadenaQr);
            if (qr != null)
            {
                using (var ms = new MemoryStream(qr))
                {
                    XImage img = XImage.FromStream(ms);
                    gfx.DrawImage(img, Margen, y, qrTam, qrTam);
                }
            }

            // The text column starts 12 points right of the QR and takes the remaining width. ty
            // tracks this column on its own, so y stays at the top of the QR block.
            double tx = Margen + qrTam + 12, tw = ancho - qrTam - 12, ty = y;
            gfx.DrawString("Este documento es una representación impresa de un CFDI.", fTextoB, XBrushes.Black,
                new XRect(tx, ty, tw, 12), XStringFormats.TopLeft);
            ty += 12;
            // Each seal is printed as fixed-length character slices, not wrapped at words.
            BloqueSello(gfx, fMiniB, tx, tw, ref ty, "Sello digital del CFDI:", d.SelloCfd);
            BloqueSello(gfx, fMiniB, tx, tw, ref ty, "Sello del SAT:", d.SelloSat);
            gfx.DrawString("No. Certificado SAT: " + d.NoCertificadoSat + "   No. Certificado emisor: " + d.NoCertificadoEmisor,
                fMiniB, XBrushes.Black, new XRect(tx, ty, tw, 10), XStringFormats.TopLeft);
            ty += 10;
            if (d.FechaTimbrado.HasValue)
            {
                gfx.DrawString("Fecha de timbrado: " + d.FechaTimbrado.Value.ToString("dd/MM/yyyy HH:mm:ss"), fMiniB,
                    XBrushes.Black, new XRect(tx, ty, tw, 10), XStringFormats.TopLeft);
                ty += 10;
            }

            gfx.Dispose();
            doc.Save(rutaArchivo);
            doc.Dispose();
        }

        /// <summary>
        /// Encodes cadena as a QR code with medium error correction and returns PNG bytes at 10
        /// pixels per module. It returns null for empty input or on any exception, so a QR failure
        /// never stops the PDF.
        /// </summary>
        private static byte[] GenerarQrPng(string cadena)
        {
            if (string.IsNullOrEmpty(cadena)) return null;
            try
            {
                using (var gen = new QRCodeGenerator())
                {
                    QRCodeData data = gen.CreateQrCode(cadena, QRCodeGenerator.ECCLevel.M);
                    var png = new PngByteQRCode(data);
                    // Colours given as RGBA: PDFsharp cannot read the 1-bit greyscale PNG of the plain overload.
                    return png.GetGraphic(10, new byte[] { 0, 0, 0, 255 }, new byte[] { 255, 255, 255, 255 });
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Draws one left-aligned row 12 points high at y, then advances y by 12. The text is not
        /// wrapped.
        /// </summary>
        private static void Linea(XGraphics gfx, XFont f, double margen, double ancho, ref double y, string texto)
        {
            gfx.DrawString(texto, f, XBrushes.Black, new XRect(margen, y, ancho, 12), XStringFormats.TopLeft);
            y += 12;
        }

        /// <summary>
        /// The label is right-aligned in a rectangle that ends 90 points before the right edge, and
        /// the value is right-aligned to the edge itself. This keeps values in a right-hand column
        /// with their labels just to the left. Each call advances y by 15.
        /// </summary>
        private static void Total(XGraphics gfx, XFont fEtq, XFont fVal, double margen, double ancho, ref double y, string etq, string val)
        {
            gfx.DrawString(etq, fEtq, XBrushes.Black, new XRect(margen, y, ancho - 90, 14), XStringFormats.TopRight);
            gfx.DrawString(val, fVal, XBrushes.Black, new XRect(margen, y, ancho, 14), XStringFormats.TopRight);
            y += 15;
        }

        /// <summary>
        /// Draws a 9-point label row, then the seal in 95-character slices spaced 8 points apart,
        /// then a 3-point gap. A 344-character seal gives slices of 95, 95, 95 and 59, so y
        /// advances 9 + 32 + 3 = 44. A null seal prints only the label.
        /// </summary>
        private static void BloqueSello(XGraphics gfx, XFont f, double x, double w, ref double y, string etiqueta, string sello)
        {
            gfx.DrawString(etiqueta, f, XBrushes.Black, new XRect(x, y, w, 9), XStringFormats.TopLeft);
            y += 9;
            string s = sello ?? "";
            int chars = 95; // ~ancho disponible con fuente 6.5pt
            for (int pos = 0; pos < s.Length; pos += chars)
            {
                int len = Math.Min(chars, s.Length - pos);
                gfx.DrawString(s.Substring(pos, len), f, XBrushes.Black, new XRect(x, y, w, 9), XStringFormats.TopLeft);
                y += 8;
            }
            y += 3;
        }

        /// <summary>
        /// Lays cells out left to right, each column ancho * cols[i] wide, with a 2-point inset on
        /// both sides. Columns 0 and 1 are left-aligned and the rest right-aligned. Cells beyond
        /// the number of fractions are skipped. A header row gets a gray background. Each row
        /// advances y by 13.
        /// </summary>
        private static void DibujarFila(XGraphics gfx, string[] celdas, double[] cols, double ancho,
                                        double margen, ref double y, XFont fuente, bool encabezado)
        {
            double x = margen, alto = 13;
            if (encabezado) gfx.DrawRectangle(XBrushes.LightGray, margen, y, ancho, alto);
            for (int i = 0; i < celdas.Length && i < cols.Length; i++)
            {
                double w = ancho * cols[i];
                XStringFormat fmt = (i == 1 || i == 0) ? XStringFormats.CenterLeft : XStringFormats.CenterRight;
                gfx.DrawString(celdas[i] ?? "", fuente, XBrushes.Black, new XRect(x + 2, y, w - 4, alto), fmt);
                x += w;
            }
            y += alto;
        }
    }
}
