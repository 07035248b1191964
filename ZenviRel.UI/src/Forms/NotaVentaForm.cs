using System;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Reports;

namespace ZenviRel.UI.Forms
{
    /// <summary>
    /// Nota de venta tamaño carta de un ticket: vista previa, guardar como PDF e imprimir en una
    /// impresora de hojas.
    /// </summary>
    public class NotaVentaForm : Form
    {
        private readonly NotaVentaDocument _doc;
        private readonly string _folio;
        private PictureBox _pagina;
        private Label _lblPagina;
        private int _indice;

        /// <summary>
        /// The note is built from the stored sale, so a cancelled ticket is marked as such and the
        /// customer is the one recorded on the sale.
        /// </summary>
        public static void Abrir(AppServices s, int ventaId, IWin32Window owner)
        {
            NotaVentaDocument doc;
            string folio;
            try
            {
                var venta = s.Ventas.ObtenerPorId(ventaId);
                if (venta == null) { MessageBox.Show(owner, "No se encontró la venta.", "ZenviRel"); return; }
                var ticket = s.Ventas.ConstruirTicket(venta, venta.UsuarioNombre, venta.Total, 0m);
                doc = new NotaVentaDocument(ticket, venta.ClienteNombre, venta.ClienteRfc, venta.Estado);
                folio = venta.Folio;
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "No se pudo preparar la nota:\n" + ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            using (var f = new NotaVentaForm(doc, folio)) f.ShowDialog(owner);
        }

        private NotaVentaForm(NotaVentaDocument doc, string folio)
        {
            _doc = doc;
            _folio = folio;
            Text = "Nota de venta " + folio;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(660, 760);
            BackColor = UiTheme.Fondo;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;
            UiTheme.AjustarAlMonitor(this);

            _pagina = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = UiTheme.Fondo };

            var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8), FlowDirection = FlowDirection.RightToLeft, BackColor = UiTheme.Panel };
            var cerrar = Boton("Cerrar", UiTheme.TextoSuave, () => Close());
            pie.Controls.Add(cerrar);
            pie.Controls.Add(Boton("Imprimir", UiTheme.Acento, Imprimir));
            pie.Controls.Add(Boton("Guardar PDF", UiTheme.Primario, GuardarPdf));
            // Page buttons only matter for notes longer than one page.
            if (_doc.PageCount > 1)
            {
                var sig = Boton("▶", UiTheme.Primario, () => IrA(_indice + 1)); sig.Width = 50;
                _lblPagina = new Label { Width = 110, Height = 42, TextAlign = ContentAlignment.MiddleCenter };
                var ant = Boton("◀", UiTheme.Primario, () => IrA(_indice - 1)); ant.Width = 50;
                pie.Controls.Add(sig); pie.Controls.Add(_lblPagina); pie.Controls.Add(ant);
            }
            CancelButton = cerrar;

            Controls.Add(_pagina); Controls.Add(pie);
            FormClosed += (a, b) => _pagina.Image?.Dispose();
            IrA(0);
        }

        private Button Boton(string t, Color c, Action a)
        {
            var b = new Button { Text = t, Width = 150, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c);
            b.Click += (s, e) => a();
            return b;
        }

        /// <summary>
        /// Draws the page on a 72 dpi bitmap, where one point of the layout is one pixel, scaled
        /// twice so the zoomed preview stays sharp. (A higher bitmap resolution instead of the
        /// scale puts text in the wrong place under Mono's libgdiplus.)
        /// </summary>
        private void IrA(int indice)
        {
            if (indice < 0 || indice >= _doc.PageCount) return;
            _indice = indice;
            var bmp = new Bitmap((int)NotaVentaDocument.Width * 2, (int)NotaVentaDocument.Height * 2);
            bmp.SetResolution(72, 72);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.ScaleTransform(2, 2);
                _doc.Draw(g, indice);
            }
            var anterior = _pagina.Image;
            _pagina.Image = bmp;
            anterior?.Dispose();
            if (_lblPagina != null) _lblPagina.Text = "Página " + (indice + 1) + " de " + _doc.PageCount;
        }

        private void GuardarPdf()
        {
            try
            {
                using (var sfd = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = "Nota_" + _folio + ".pdf" })
                {
                    if (sfd.ShowDialog(this) != DialogResult.OK) return;
                    _doc.SavePdf(sfd.FileName);
                    if (MessageBox.Show(this, "PDF guardado:\n" + sfd.FileName + "\n\n¿Abrirlo ahora?", "ZenviRel",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                        System.Diagnostics.Process.Start(sfd.FileName);
                }
            }
            catch (Exception ex) { MessageBox.Show(this, "No se pudo guardar el PDF:\n" + ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>The document itself refuses paper other than Letter portrait.</summary>
        private void Imprimir()
        {
            try
            {
                using (var pd = _doc.CreatePrintDocument())
                using (var dlg = new PrintDialog { Document = pd, UseEXDialog = true })
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    pd.Print();
                }
            }
            catch (Exception ex) { MessageBox.Show(this, "No se pudo imprimir la nota:\n" + ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
