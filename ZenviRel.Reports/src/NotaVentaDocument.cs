/*
 * Lays out a letter-size sales note once, at construction, as lists of positioned text lines, one
 * list per page. The same layout then renders to a PDF file, to any GDI+ Graphics, or to a
 * PrintDocument, so all outputs share one pagination. Build walks the sale lines, lots, totals and
 * payments and moves a cursor down the page. NewPage starts a page and records its header-rule
 * position, and Ensure calls it when the bottom limit would be passed. Text wrapping is measured
 * with PDFsharp fonts, so the font resolver must be ready before Build runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using ZenviRel.Core.Dtos;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace ZenviRel.Reports
{
    /// <summary>
    /// Documento comercial tamaño carta portrait generado con PDFsharp.
    /// </summary>
    public sealed class NotaVentaDocument
    {
        /// <summary>
        /// Letter size in points (8.5 × 11 in at 72 pt per inch).
        /// </summary>
        public const double Width = 612, Height = 792;
        private readonly TicketData data; private readonly string customer, rfc, state;
        /// <summary>
        /// One list of laid-out lines per page. headerLines holds one entry per page at the same
        /// index, because NewPage always adds to both.
        /// </summary>
        private readonly List<List<TextItem>> pages = new List<List<TextItem>>();
        private readonly List<double> headerLines = new List<double>();
        /// <summary>
        /// Raw PNG bytes, kept only after they decode to an image with a positive size. Each render
        /// decodes them again.
        /// </summary>
        private readonly byte[] logo;
        /// <summary>
        /// The page being filled and the next free vertical position on it, both moved only during
        /// Build.
        /// </summary>
        private List<TextItem> page; private double y;

        public int PageCount { get { return pages.Count; } }
        public NotaVentaDocument(TicketData ticket, string cliente, string clienteRfc, string estado)
        {
            data = ticket ?? throw new ArgumentNullException("ticket");
            // The customer and RFC lose control characters, while estado is kept as given and
            // compared exactly to "cancelada".
            customer = Clean(cliente ?? "Público en general"); rfc = Clean(clienteRfc); state = estado;
            try
            {
                if (!string.IsNullOrEmpty(data.LogoPng))
                {
                    byte[] bytes = Convert.FromBase64String(data.LogoPng);
                    // A malformed base64 string (FormatException) or data that GDI+ cannot read as
                    // an image (ArgumentException) leaves the logo null, and the note is built
                    // without it.
                    using (MemoryStream m = new MemoryStream(bytes)) using (Image img = Image.FromStream(m))
                    { if (img.Width > 0 && img.Height > 0) logo = bytes; }
                }
            }
            catch (ArgumentException) { logo = null; }
            catch (FormatException) { logo = null; }
            // Build already measures text with XFont, so the font resolver is set first.
            PdfFuentes.Asegurar();
            Build();
        }

        /// <summary>
        /// Turns every control character, including line breaks and tabs, into a space. null
        /// becomes an empty string.
        /// </summary>
        private static string Clean(string s) { return new string((s ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray()); }
        private static IEnumerable<string> Wrap(string text, int max)
        {
            // Maps a layout code to a width in points: 75 → 448, 65 → 478 at 8 pt, 50 → 288, and
            // anything else → 538 at 9 pt.
            double width = max == 75 ? 448d : max == 65 ? 478d : max == 50 ? 288d : 538d;
            return WrapMeasured(text, width, max == 65 ? 8 : 9);
        }
        /// <summary>
        /// Lazily yields the lines of text that fit within width points in Arial at the given size.
        /// Empty text yields nothing, which is why callers supply defaults or simply get no lines.
        /// </summary>
        private static IEnumerable<string> WrapMeasured(string text, double width, double size)
        {
            text = Clean(text);
            // The measuring context stays open until enumeration ends, including an early stop
            // through Take.
            using (XGraphics measure = XGraphics.CreateMeasureContext(new XSize(Width, Height), XGraphicsUnit.Point, XPageDirection.Downwards))
            {
                XFont font = new XFont("Arial", size);
                while (text.Length > 0)
                {
                    int low = 1, high = text.Length, fit = 1;
                    while (low <= high)
                    {
                        int mid = low + (high - low) / 2;
                        if (measure.MeasureString(text.Substring(0, mid), font).Width <= width) { fit = mid; low = mid + 1; }
                        else high = mid - 1;
                    }
                    // Breaks at the last space only when it lies past half the fitted length. If
                    // 40 characters fit, a space at 30 gives a 30-character line, while a space at
                    // 15 means a hard cut at 40.
                    if (fit < text.Length) { int sp = text.LastIndexOf(' ', fit - 1, fit); if (sp > fit / 2) fit = sp; }
                    yield return text.Substring(0, fit); text = text.Substring(fit).TrimStart();
                }
            }
        }
        /// <summary>
        /// Stores a line on the current page. Renderers later give it a box Size + 5 points tall,
        /// aligned left or right within width w.
        /// </summary>
        private void Text(string s, double x, double at, double w, double size = 9, bool bold = false, bool right = false)
        { page.Add(new TextItem { Text = Clean(s), X = x, Y = at, W = w, Size = size, Bold = bold, Right = right }); }
        /// <summary>
        /// Repeats the business block, title, sale details and column headings at the top of every
        /// page. Each wrapped field has a line cap, so the header height stays bounded.
        /// </summary>
        private void NewPage()
        {
            page = new List<TextItem>(); pages.Add(page);
            double top = 30;
            // Text starts at x = 120 so it stays clear of the logo, which is drawn at x = 36 and
            // is at most 70 pt wide.
            foreach (string l in WrapMeasured(data.NegocioNombre, 450, 15).Take(3)) { Text(l, 120, top, 450, 15, true); top += 18; }
            foreach (string l in WrapMeasured(data.Direccion, 450, 8).Take(3)) { Text(l, 120, top, 450, 8); top += 11; }
            foreach (string l in WrapMeasured("Tel. " + data.Telefono + "   RFC: " + data.Rfc, 450, 8).Take(2)) { Text(l, 120, top, 450, 8); top += 11; }
            // At least 93 pt from the top, which is below the logo box (y 30 plus at most 50 pt).
            top = Math.Max(93, top + 10);
            Text("NOTA DE VENTA" + (state == "cancelada" ? " · CANCELADA" : ""), 36, top, 540, 13, true); top += 20;
            foreach (string l in WrapMeasured("Folio: " + data.Folio + "   Fecha: " + data.Fecha.ToString("dd/MM/yyyy HH:mm"), 540, 9).Take(2)) { Text(l, 36, top, 540); top += 14; }
            foreach (string l in WrapMeasured("Sucursal: " + data.Sucursal + "   Atendió: " + data.Cajero, 540, 9).Take(3)) { Text(l, 36, top, 540); top += 14; }
            foreach (string l in WrapMeasured("Cliente: " + customer + (string.IsNullOrWhiteSpace(rfc) ? "" : " · RFC: " + rfc), 540, 9).Take(4)) { Text(l, 36, top, 540); top += 14; }
            top += 11;
            Text("Cant.", 36, top, 50, 9, true); Text("Producto / lote / caducidad", 92, top, 294, 9, true);
            Text("Precio", 386, top, 86, 9, true, true); Text("Importe", 478, top, 98, 9, true, true);
            // The grey rule under the column headings, drawn later by each renderer at this stored
            // position.
            headerLines.Add(top + 14);
            y = top + 21;
        }
        /// <summary>
        /// The 78-pt bottom reserve (content stops at y = 714) keeps text out of the footer band at
        /// Height − 37.
        /// </summary>
        private void Ensure(double h) { if (y + h > Height - 78) NewPage(); }
        /// <summary>
        /// Always es-MX N2, so 1234.5 becomes "$1,234.50" when no symbol is set.
        /// </summary>
        private string Money(decimal value) { return (data.MonedaSimbolo ?? "$") + value.ToString("N2", CultureInfo.GetCultureInfo("es-MX")); }
        /// <summary>
        /// Full-width paragraph, 15 pt per line, with a page check before each line.
        /// </summary>
        private void Full(string text, bool bold = false)
        { foreach (string l in Wrap(text, 100)) { Ensure(15); Text(l, 36, y, 540, 9, bold); y += 15; } }
        /// <summary>
        /// Label and right-aligned amount on one 18-pt row in the right part of the page.
        /// </summary>
        private void Total(string label, decimal value, bool bold = false)
        { Ensure(18); Text(label, 310, y, 170, 10, bold); Text(Money(value), 480, y, 96, 10, bold, true); y += 18; }
        private void Build()
        {
            NewPage();
            foreach (TicketLinea l in data.Lineas)
            {
                // An empty or null name still gets one line, "Concepto".
                List<string> nameLines = Wrap(l.Nombre, 50).DefaultIfEmpty("Concepto").ToList();
                Ensure(18);
                // Quantity, unit price and amount are placed on the first name line. The quantity
                // uses the thread's current culture, while amounts use es-MX.
                Text(l.Cantidad.ToString("0.###"), 36, y, 50, 9); Text(Money(l.PrecioUnitario), 386, y, 86, 9, false, true); Text(Money(l.Importe), 478, y, 98, 9, false, true);
                foreach (string n in nameLines) { Ensure(13); Text(n, 92, y, 290, 9); y += 13; }
                foreach (TicketLote lote in l.Lotes)
                    foreach (string line in Wrap("Lote: " + (lote.CodigoLote ?? "Sin código") + " · Cad.: " + (lote.FechaCaducidad.HasValue ? lote.FechaCaducidad.Value.ToString("dd/MM/yyyy") : "Sin caducidad") + " · Cant.: " + lote.Cantidad.ToString("0.###"), 65)) { Ensure(12); Text(line, 92, y, 480, 8); y += 12; }
                if (l.CantidadSinLote > 0) { Ensure(12); Text("Sin lote registrado · Cant.: " + l.CantidadSinLote.ToString("0.###"), 92, y, 480, 8); y += 12; }
                // 8-pt gap between sale lines.
                y += 8;
            }
            // If less than 118 pt remain, the totals block moves to a new page, so the four 18-pt
            // rows (72 pt) after the 8-pt gap stay together.
            Ensure(118); y += 8;
            Total("Subtotal", data.Subtotal); Total("Descuentos", data.Descuento); Total("Impuesto registrado", data.Impuesto); Total("TOTAL", data.Total, true);
            foreach (TicketPago p in data.Pagos) Full("Forma: " + p.Metodo + " · " + Money(p.Monto));
            if (data.DescuentoPuntos > 0) Full("Incluye descuento por puntos: " + Money(data.DescuentoPuntos));
            if (!string.IsNullOrWhiteSpace(data.Mensaje)) Full(data.Mensaje);
        }
        public void SavePdf(string path)
        {
            PdfFuentes.Asegurar();
            using (PdfDocument doc = new PdfDocument())
            {
                doc.Info.Title = "Nota de venta " + Clean(data.Folio); doc.Info.Author = Clean(data.NegocioNombre);
                // One PDF page per laid-out page, in the same order, so headerLines[i] matches.
                for (int i = 0; i < pages.Count; i++)
                {
                    PdfPage pdfPage = doc.AddPage(); pdfPage.Size = PdfSharp.PageSize.Letter;
                    using (XGraphics gfx = XGraphics.FromPdfPage(pdfPage))
                    {
                        // Scales the logo to fit a 70 × 50 pt box with its aspect ratio kept. A
                        // 200 × 100 pt image gives min(0.35, 0.5) = 0.35, so it is drawn at 70 ×
                        // 35.
                        if (logo != null) using (MemoryStream m = new MemoryStream(logo))
                            using (XImage img = XImage.FromStream(m)) { double ratio = Math.Min(70 / img.PointWidth, 50 / img.PointHeight); gfx.DrawImage(img, 36, 30, img.PointWidth * ratio, img.PointHeight * ratio); }
                        foreach (TextItem t in pages[i]) gfx.DrawString(t.Text, new XFont("Arial", t.Size, t.Bold ? XFontStyleEx.Bold : XFontStyleEx.Regular), XBrushes.Black, new XRect(t.X, t.Y, t.W, t.Size + 5), t.Right ? XStringFormats.TopRight : XStringFormats.TopLeft);
                        gfx.DrawLine(XPens.LightGray, 36, headerLines[i], 576, headerLines[i]);
                        gfx.DrawString("Nota comercial · No es un CFDI", new XFont("Arial", 8), XBrushes.Gray, new XRect(36, Height - 37, 400, 15), XStringFormats.TopLeft);
                        gfx.DrawString("Página " + (i + 1) + " de " + pages.Count, new XFont("Arial", 8), XBrushes.Gray, new XRect(430, Height - 37, 146, 15), XStringFormats.TopRight);
                    }
                }
                // Saves to a temporary file next to the target and then swaps it in, so an
                // existing file is only replaced by a fully written one.
                string full = Path.GetFullPath(path); string temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
                // The finally block removes the temporary file whenever it is left behind by a
                // failure.
                try { doc.Save(temp); if (File.Exists(full)) File.Replace(temp, full, null); else File.Move(temp, full); }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
        }

        /// <summary>
        /// Renders one laid-out page onto a GDI+ surface in points, used for printing and possibly
        /// for previews. The caller's graphics state is restored afterwards.
        /// </summary>
        public void Draw(Graphics graphics, int index)
        {
            if (index < 0 || index >= pages.Count) throw new ArgumentOutOfRangeException("index");
            GraphicsState state = graphics.Save();
            try
            {
                graphics.PageUnit = GraphicsUnit.Point; graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                // Scaled to the same 70 × 50 box, but here the ratio uses the image's pixel size
                // rather than its point size.
                if (logo != null) using (MemoryStream m = new MemoryStream(logo))
                    using (Image img = Image.FromStream(m)) { float ratio = Math.Min(70F / img.Width, 50F / img.Height); graphics.DrawImage(img, 36, 30, img.Width * ratio, img.Height * ratio); }
                // NoWrap because every line was already wrapped during layout.
                foreach (TextItem t in pages[index]) using (Font font = new Font("Arial", (float)t.Size, t.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point))
                    using (StringFormat f = new StringFormat(StringFormat.GenericTypographic) { Alignment = t.Right ? StringAlignment.Far : StringAlignment.Near, LineAlignment = StringAlignment.Near, FormatFlags = StringFormatFlags.NoWrap })
                    graphics.DrawString(t.Text, font, Brushes.Black, new RectangleF((float)t.X, (float)t.Y, (float)t.W, (float)t.Size + 5), f);
                graphics.DrawLine(Pens.LightGray, 36, (float)headerLines[index], 576, (float)headerLines[index]);
                // Same footer as the PDF at y = 755 (Height − 37), with the page number placed
                // from x = 470 instead of right-aligned.
                using (Font small = new Font("Arial", 8))
                { graphics.DrawString("Nota comercial · No es un CFDI", small, Brushes.Gray, 36, 755); graphics.DrawString("Página " + (index + 1) + " de " + pages.Count, small, Brushes.Gray, 470, 755); }
            }
            finally { graphics.Restore(state); }
        }

        public PrintDocument CreatePrintDocument()
        {
            // PaperSize is in hundredths of an inch, so 850 × 1100 is letter size, with zero
            // margins.
            PrintDocument p = new PrintDocument { DocumentName = "Nota " + Clean(data.Folio), DefaultPageSettings = { PaperSize = new PaperSize("Carta", 850, 1100), Margins = new Margins(0, 0, 0, 0), Landscape = false } };
            // Reset on BeginPrint so each print or preview run starts again from the first page.
            int index = 0; p.BeginPrint += (sender, e) => index = 0;
            p.PrintPage += (sender, e) =>
            {
                // Allows ±10 hundredths of an inch around letter size in portrait. Any other paper
                // or a landscape page stops the job with an exception.
                if (e.PageBounds.Width < 840 || e.PageBounds.Width > 860 || e.PageBounds.Height < 1090 || e.PageBounds.Height > 1110 || e.PageSettings.Landscape)
                    throw new InvalidOperationException("Selecciona papel Carta y orientación vertical en la impresora de hojas. Para tickets conserva la impresión térmica habitual.");
                GraphicsState state = e.Graphics.Save();
                // Hard margins are in hundredths of an inch, and 0.72 converts them to points
                // (1/100 in = 0.72 pt). Shifting back by them puts the drawing origin at the
                // paper's edge.
                try { e.Graphics.PageUnit = GraphicsUnit.Point; e.Graphics.TranslateTransform(-e.PageSettings.HardMarginX * 0.72f, -e.PageSettings.HardMarginY * 0.72f); Draw(e.Graphics, index++); }
                finally { e.Graphics.Restore(state); }
                // Printing continues while laid-out pages remain.
                e.HasMorePages = index < pages.Count;
            };
            return p;
        }
        /// <summary>
        /// One pre-wrapped line: position and box width in points, font size, weight, and right
        /// alignment within the box.
        /// </summary>
        private sealed class TextItem { public string Text; public double X, Y, W, Size; public bool Bold, Right; }
    }
}
