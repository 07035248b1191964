/*
 * Prints shelf labels for one product. The form collects the paper type and copy count, builds
 * that many identical Etiqueta entries and hands them to EtiquetaDocumento, which accepts any list
 * of Etiqueta, including ones with lot and expiry data. Crear sets up a PrintDocument whose page
 * size and grid come from the paper mode, and its PrintPage fills cells in row order until the
 * list runs out. Dibujar lays out the name, the price, an optional lot line, a Code 128 barcode
 * and the code text inside each cell. Mostrar wraps the document in a preview or print dialog and
 * turns failures into a message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using ZenviRel.Core.Models;
using ZenviRel.Printing;

namespace ZenviRel.UI.Forms
{
    /// <summary>Etiquetas de anaquel de un producto: nombre, precio y código de barras.</summary>
    public class EtiquetasForm : Form
    {
        private readonly Producto _producto;
        private ComboBox _cboPapel;
        private NumericUpDown _numCopias;

        public EtiquetasForm(Producto producto)
        {
            _producto = producto;
            Text = "Etiquetas · " + producto.Nombre;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(460, 300);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            Controls.Add(new Label { Text = producto.Nombre, Left = 20, Top = 16, Width = 420, Height = 28, Font = UiTheme.FuenteGrande, ForeColor = UiTheme.Primario });
            Controls.Add(new Label
            {
                Text = "Precio: " + UiTheme.Money(producto.PrecioVenta) + "    Código: " + EtiquetaDocumento.Codigo(producto),
                Left = 20, Top = 48, Width = 420, ForeColor = UiTheme.TextoSuave
            });

            Controls.Add(new Label { Text = "Papel", Left = 20, Top = 86, Width = 200 });
            _cboPapel = EtiquetaDocumento.ComboPapel(20, 108);
            Controls.Add(_cboPapel);

            Controls.Add(new Label { Text = "Copias", Left = 20, Top = 148, Width = 200 });
            // The copy count runs from 1 to 500, so Imprimir always builds at least one label from
            // this form.
            _numCopias = new NumericUpDown { Left = 20, Top = 170, Width = 100, Minimum = 1, Maximum = 500, Value = 1 };
            Controls.Add(_numCopias);

            var btnVista = new Button { Text = "Vista previa", Left = 20, Top = 232, Width = 140 };
            UiTheme.EstiloBoton(btnVista, UiTheme.Acento);
            btnVista.Click += (_, _) => Imprimir(true);
            var btnImprimir = new Button { Text = "Imprimir", Left = 170, Top = 232, Width = 140 };
            UiTheme.EstiloBoton(btnImprimir);
            btnImprimir.Click += (_, _) => Imprimir(false);
            var btnCerrar = new Button { Text = "Cerrar", Left = 320, Top = 232, Width = 120, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnCerrar, UiTheme.TextoSuave);
            Controls.Add(btnVista); Controls.Add(btnImprimir); Controls.Add(btnCerrar);
            CancelButton = btnCerrar;
        }

        private void Imprimir(bool vistaPrevia)
        {
            var etiquetas = new List<Etiqueta>();
            // One Etiqueta is made per copy. For example, 5 copies on a Letter sheet fill the
            // first row's 3 cells and the first 2 cells of the second row.
            for (int i = 0; i < (int)_numCopias.Value; i++)
                etiquetas.Add(new Etiqueta { Nombre = _producto.Nombre, Precio = _producto.PrecioVenta, Codigo = EtiquetaDocumento.Codigo(_producto) });
            EtiquetaDocumento.Mostrar(this, etiquetas, EtiquetaDocumento.Papel(_cboPapel), vistaPrevia);
        }
    }

    /// <summary>Lo que lleva una etiqueta; Lote y Caducidad sólo en las de lote.</summary>
    internal class Etiqueta
    {
        public string Nombre;
        public decimal Precio;
        public string Codigo;
        public string Lote;
        public DateTime? Caducidad;
    }

    /// <summary>
    /// Acomoda las etiquetas en el papel elegido (LabelPaperMode) y las manda a imprimir con
    /// PrintDocument. Medidas en centésimas de pulgada, la unidad de la impresión; al imprimir se
    /// dibujan en puntos (Pt por centésima), porque Mono toma ahí GraphicsUnit.Display como puntos.
    /// </summary>
    internal static class EtiquetaDocumento
    {
        /// <summary>
        /// Points per hundredth of an inch: 72 points per inch divided by 100.
        /// </summary>
        private const float Pt = 0.72f;

        /// <summary>
        /// The order matters: ComboPapel adds the names in this order, and Papel maps the selected
        /// index back into this array.
        /// </summary>
        private static readonly (LabelPaperMode Modo, string Nombre)[] Papeles =
        {
            (LabelPaperMode.Individual, "Etiqueta individual (50 × 25 mm)"),
            (LabelPaperMode.Ticket58, "Rollo de 58 mm"),
            (LabelPaperMode.Ticket80, "Rollo de 80 mm"),
            (LabelPaperMode.Letter, "Hoja carta (3 × 10 etiquetas)"),
            (LabelPaperMode.A4, "Hoja A4 (3 × 11 etiquetas)")
        };

        internal static ComboBox ComboPapel(int left, int top)
        {
            var cbo = new ComboBox { Left = left, Top = top, Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (var p in Papeles) cbo.Items.Add(p.Nombre);
            cbo.SelectedIndex = 0;
            return cbo;
        }

        /// <summary>
        /// A combo with no selection (index -1) falls back to the first entry, the individual
        /// label.
        /// </summary>
        internal static LabelPaperMode Papel(ComboBox cbo) => Papeles[Math.Max(0, cbo.SelectedIndex)].Modo;

        /// <summary>El código de barras del producto o, si no tiene, su clave interna.</summary>
        internal static string Codigo(Producto p) =>
            !string.IsNullOrWhiteSpace(p.CodigoBarras) ? p.CodigoBarras.Trim() : (p.Clave ?? "").Trim();

        internal static void Mostrar(IWin32Window owner, List<Etiqueta> etiquetas, LabelPaperMode modo, bool vistaPrevia)
        {
            // An empty list stops here with a notice, before any document or dialog is created.
            if (etiquetas.Count == 0)
            {
                MessageBox.Show(owner, "No hay etiquetas que imprimir.", "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // The document is disposed when this method leaves, after the preview or print
                // dialog has closed.
                using var doc = Crear(etiquetas, modo);
                if (vistaPrevia)
                {
                    using var dlg = new PrintPreviewDialog { Document = doc, Width = 900, Height = 700 };
                    dlg.ShowDialog(owner);
                    return;
                }
                using var pd = new PrintDialog { Document = doc, UseEXDialog = true };
                // Printing happens only if the user confirms the print dialog.
                if (pd.ShowDialog(owner) == DialogResult.OK) doc.Print();
            }
            catch (Exception ex)
            {
                // Any failure while building, previewing or printing becomes a warning message
                // instead of an exception.
                MessageBox.Show(owner, "No se pudieron imprimir las etiquetas:\n" + ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        internal static PrintDocument Crear(List<Etiqueta> etiquetas, LabelPaperMode modo)
        {
            // Rolls and single labels take one label per page; sheets take a grid of 3 columns.
            Size etiqueta; PaperSize papel; int columnas = 1, filas = 1, margenX = 0, margenY = 0;
            switch (modo)
            {
                // Roll sizes are in hundredths of an inch, and 228 × 118 is about 58 × 30 mm. On
                // rolls the label equals the page.
                case LabelPaperMode.Ticket58: etiqueta = new Size(228, 118); papel = new PaperSize("Rollo 58 x 30 mm", 228, 118); break;
                case LabelPaperMode.Ticket80: etiqueta = new Size(315, 138); papel = new PaperSize("Rollo 80 x 35 mm", 315, 138); break;
                case LabelPaperMode.Letter:
                    papel = new PaperSize("Letter", 850, 1100) { RawKind = (int)PaperKind.Letter };
                    columnas = 3; filas = 10; margenX = 19; margenY = 50;
                    // Sheets split the page, minus its margins, evenly. Letter gives (850 − 38) /
                    // 3 = 270 wide and (1100 − 100) / 10 = 100 high per label, and integer
                    // division drops any remainder.
                    etiqueta = new Size((850 - 2 * margenX) / columnas, (1100 - 2 * margenY) / filas);
                    break;
                case LabelPaperMode.A4:
                    papel = new PaperSize("A4", 827, 1169) { RawKind = (int)PaperKind.A4 };
                    columnas = 3; filas = 11; margenX = 19; margenY = 40;
                    // For A4 this gives (827 − 38) / 3 = 263 wide and (1169 − 80) / 11 = 99 high.
                    etiqueta = new Size((827 - 2 * margenX) / columnas, (1169 - 2 * margenY) / filas);
                    break;
                // Any other mode, including Individual, uses a 197 × 98 page, about 50 × 25 mm.
                default: etiqueta = new Size(197, 98); papel = new PaperSize("Etiqueta 50 x 25 mm", 197, 98); break;
            }

            var doc = new PrintDocument { DocumentName = "Etiquetas ZenviRel" };
            doc.DefaultPageSettings.PaperSize = papel;
            doc.DefaultPageSettings.Landscape = false;
            // Margins are zeroed so that margenX and margenY alone set the grid's offsets.
            // OriginAtMargins false keeps drawing relative to the Graphics origin, not the margin
            // bounds.
            doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            doc.OriginAtMargins = false;
            // Index of the next label to draw, shared across PrintPage calls, so each page
            // continues where the previous one stopped.
            int siguiente = 0;
            // Preview and print each run the document from the start.
            doc.BeginPrint += (_, _) => siguiente = 0;
            doc.PrintPage += (_, e) =>
            {
                // The preview stays in hundredths: Mono's screen Graphics places no text in points.
                float k = doc.PrintController?.IsPreview == true ? 1f : Pt;
                // k is 1 in preview, with Display units in hundredths of an inch, and 0.72 when
                // printing in points. Every rectangle and font below is scaled by k, so a
                // 100-hundredth cell becomes 72 points.
                e.Graphics.PageUnit = k == 1f ? GraphicsUnit.Display : GraphicsUnit.Point;
                // Cells are filled row by row, left to right, stopping mid-page when labels run
                // out. For example, a Letter cell at row 2, column 1 starts at (19 + 270, 50 +
                // 200) = (289, 250) hundredths.
                for (int fila = 0; fila < filas && siguiente < etiquetas.Count; fila++)
                    for (int col = 0; col < columnas && siguiente < etiquetas.Count; col++)
                        Dibujar(e.Graphics, etiquetas[siguiente++],
                            new RectangleF((margenX + col * etiqueta.Width) * k, (margenY + fila * etiqueta.Height) * k, etiqueta.Width * k, etiqueta.Height * k), k);
                // Another page is requested while labels remain, so 35 labels on Letter (30 per
                // sheet) take two pages.
                e.HasMorePages = siguiente < etiquetas.Count;
            };
            return doc;
        }

        /// <summary>k: unidades de la página por centésima de pulgada.</summary>
        private static void Dibujar(Graphics g, Etiqueta et, RectangleF r, float k)
        {
            // Negative inflation shrinks the cell by 6 hundredths on each side horizontally and 5
            // vertically, scaled by k, as an inner margin.
            r.Inflate(-6 * k, -5 * k);
            using var fNombre = Letra(7.5f, FontStyle.Bold, k);
            // The price is 15 pt when the inner area is at least 100 hundredths tall, and 12 pt
            // otherwise. An individual label (98 − 10 = 88) gets 12 pt, and a 58 mm roll (118 − 10
            // = 108) gets 15 pt.
            using var fPrecio = Letra(r.Height >= 100 * k ? 15f : 12f, FontStyle.Bold, k);
            using var fChica = Letra(6f, FontStyle.Regular, k);
            // EllipsisWord cuts overflowing text at a word boundary and adds an ellipsis.
            var corte = new StringFormat { Trimming = StringTrimming.EllipsisWord };

            // Nombre (dos renglones como máximo) y precio.
            float y = r.Top;
            // The name box is two line-heights tall, so a long name wraps to two lines at most. y
            // still advances by that full height even for a short name.
            g.DrawString(et.Nombre ?? "", fNombre, Brushes.Black, new RectangleF(r.Left, y, r.Width, Alto(fNombre) * 2), corte);
            y += Alto(fNombre) * 2;
            g.DrawString(UiTheme.Money(et.Precio), fPrecio, Brushes.Black, r.Left, y);
            y += Alto(fPrecio);

            // The lot line appears only when a lot or an expiry exists, and each missing half
            // shows its fallback text. A lot of only spaces still adds the line and shows "Sin
            // código".
            if (!string.IsNullOrEmpty(et.Lote) || et.Caducidad.HasValue)
            {
                string lote = "Lote: " + (string.IsNullOrWhiteSpace(et.Lote) ? "Sin código" : et.Lote)
                    + "   Cad.: " + (et.Caducidad.HasValue ? et.Caducidad.Value.ToString("dd/MM/yyyy") : "Sin caducidad");
                g.DrawString(lote, fChica, Brushes.Black, new RectangleF(r.Left, y, r.Width, Alto(fChica)), corte);
                y += Alto(fChica);
            }

            // Código de barras (Code 128) en lo que resta, con el código en texto debajo.
            if (string.IsNullOrEmpty(et.Codigo)) return;
            float alturaTexto = Alto(fChica);
            // The bar height is whatever remains below y after reserving the text line and a 2k
            // gap. Bars are drawn only if at least 8 hundredths (scaled) remain; otherwise only
            // the code text is drawn.
            float alturaBarras = r.Bottom - y - alturaTexto - 2 * k;
            if (alturaBarras >= 8 * k)
            {
                try
                {
                    // Only row 0 of the returned matrix is read. Each of its columns is stretched
                    // to one module of the label width.
                    var barras = new ZXing.OneD.Code128Writer().encode(et.Codigo, ZXing.BarcodeFormat.CODE_128, 0, 0);
                    // Module width is the label width divided by the column count; for example, a
                    // 252-wide area and 126 columns give 2 units per column.
                    float modulo = r.Width / barras.Width;
                    for (int x = 0; x < barras.Width; x++)
                        if (barras[x, 0]) g.FillRectangle(Brushes.Black, r.Left + x * modulo, y + k, modulo, alturaBarras);
                }
                catch (ArgumentException) { }   // caracteres que Code 128 no admite: sólo el texto
                // y advances even when encoding failed, so the code text always sits below the
                // space reserved for the bars.
                y += alturaBarras + 2 * k;
            }
            var centro = new StringFormat { Alignment = StringAlignment.Center };
            // The code text is centred across the label's width in the last line.
            g.DrawString(et.Codigo, fChica, Brushes.Black, new RectangleF(r.Left, y, r.Width, alturaTexto), centro);
        }

        /// <summary>
        /// Letra en unidades de la página, con el alto de renglón de las medidas de la fuente: Mono
        /// dibuja la letra en puntos a 96/72 de su tamaño al imprimir y mide otro alto.
        /// </summary>
        private static Font Letra(float puntos, FontStyle estilo, float k) => new Font("Arial", puntos * k / Pt, estilo, GraphicsUnit.World);

        /// <summary>
        /// Line height from the font family's metrics: size × line spacing ÷ em height. Since Letra
        /// builds fonts in World units, the result is in page units.
        /// </summary>
        private static float Alto(Font f) => f.Size * f.FontFamily.GetLineSpacing(f.Style) / f.FontFamily.GetEmHeight(f.Style);
    }
}
