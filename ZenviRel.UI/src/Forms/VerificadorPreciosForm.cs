/*
 * Looks up a single product for price checking without touching any sale. Pressing Enter in the
 * code box runs Consultar, which resolves the text through the scan interpreter or, failing that,
 * the product search dialog. Mostrar then fills the product card and the equivalents grid.
 * Double-clicking an equivalent runs Mostrar again with that product, so browsing between
 * equivalents and new scans share the same labels, grid and `_equivalentes` list, which every call
 * replaces.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Forms
{
    /// <summary>
    /// Verificador de precios: se escanea o teclea un código y se ven el producto, su precio, la
    /// existencia y los equivalentes (misma sustancia activa). No toca el ticket.
    /// </summary>
    public class VerificadorPreciosForm : Form
    {
        private readonly AppServices _s;
        private TextBox _txt;
        private Label _lblNombre, _lblPrecio, _lblDetalle, _lblPromo;
        private DataGridView _grid;
        /// <summary>
        /// Holds the equivalents of the product currently shown; Mostrar replaces it with a new
        /// list on every call, including the blank call with null.
        /// </summary>
        private List<Producto> _equivalentes = new List<Producto>();

        public VerificadorPreciosForm(AppServices s)
        {
            _s = s;
            Text = "Verificador de precios";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(760, 600);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            var hdr = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = UiTheme.Header };
            hdr.Controls.Add(new Label { Text = "  Verificador de precios", ForeColor = Color.White, Font = UiTheme.FuenteTitulo,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });

            var lbl = new Label { Text = "Escanea o teclea el código y presiona Enter:", Dock = DockStyle.Top, Height = 24, ForeColor = UiTheme.TextoSuave, Padding = new Padding(8, 4, 0, 0) };
            _txt = new TextBox { Dock = DockStyle.Top, Font = new Font("Segoe UI", 17F) };
            // Suppressing the key keeps the Enter from being processed further by the text box
            // after the lookup starts.
            _txt.KeyDown += (a, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Consultar(); } };

            var ficha = new Panel { Dock = DockStyle.Top, Height = 230, Padding = new Padding(12) };
            _lblNombre = new Label { Dock = DockStyle.Top, Height = 40, Font = new Font("Segoe UI", 16F, FontStyle.Bold), ForeColor = UiTheme.Texto, AutoEllipsis = true };
            _lblPrecio = new Label { Dock = DockStyle.Top, Height = 60, Font = UiTheme.FuenteTotal, ForeColor = UiTheme.ExitoOscuro };
            _lblPromo = new Label { Dock = DockStyle.Top, Height = 26, Font = UiTheme.FuenteGrande, ForeColor = UiTheme.Advertencia };
            _lblDetalle = new Label { Dock = DockStyle.Fill, ForeColor = UiTheme.TextoSuave };
            // Docked controls added later are laid out first, so this order stacks name, price and
            // promotion from the top, and the detail label fills the space left below them.
            ficha.Controls.Add(_lblDetalle); ficha.Controls.Add(_lblPromo); ficha.Controls.Add(_lblPrecio); ficha.Controls.Add(_lblNombre);

            var titulo = new Label { Dock = DockStyle.Top, Height = 26, Text = "  Equivalentes (misma sustancia activa)", Font = new Font("Segoe UI", 11, FontStyle.Bold), ForeColor = UiTheme.Primario };
            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.Columns.Add("Nombre", "Producto");
            _grid.Columns.Add("Lab", "Laboratorio");
            _grid.Columns.Add("Precio", "Precio");
            _grid.Columns.Add("Exist", "Exist.");
            _grid.Columns["Nombre"].FillWeight = 250;
            _grid.Columns["Precio"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _grid.Columns["Exist"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            // Double-clicking an equivalent shows its own card.
            _grid.CellDoubleClick += (a, e) => { if (e.RowIndex >= 0 && _grid.Rows[e.RowIndex].Tag is Producto p) Mostrar(p); };

            var pie = new Panel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(10, 8, 10, 8) };
            var cerrar = new Button { Text = "Cerrar", Dock = DockStyle.Right, Width = 140, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(cerrar, UiTheme.TextoSuave);
            pie.Controls.Add(cerrar);
            CancelButton = cerrar;

            // The same docking rule applies here: the header ends at the very top, followed by the
            // prompt, code box and card, with the footer at the bottom. The grid is added first,
            // so it fills whatever space remains.
            Controls.Add(_grid); Controls.Add(titulo); Controls.Add(pie); Controls.Add(ficha);
            Controls.Add(_txt); Controls.Add(lbl); Controls.Add(hdr);
            // Starts with a blank card and an empty grid.
            Mostrar(null);
            // Focus is set once the form is visible, so a scanner's keystrokes land in the code
            // box straight away.
            Shown += (a, b) => _txt.Focus();
        }

        /// <summary>
        /// An exact code (barcode, key or scale label) shows at once; any other text opens the
        /// product search, as in the sale screen.
        /// </summary>
        private void Consultar()
        {
            string texto = _txt.Text.Trim();
            if (texto.Length == 0) return;
            // The box is emptied before the lookup so the next scan starts clean; `texto` keeps
            // the value for the search dialog and the not-found message.
            _txt.Clear();
            var p = _s.Productos.InterpretarEscaneo(texto).Producto;
            if (p == null)
            {
                // The search dialog opens pre-filled with the typed text, and only an OK result
                // yields a product; cancelling leaves `p` null.
                using (var dlg = new BuscarProductoForm(_s, texto))
                    if (dlg.ShowDialog(this) == DialogResult.OK) p = dlg.Seleccionado;
            }
            if (p == null) { _lblNombre.Text = "Producto no encontrado: " + texto; _lblPrecio.Text = ""; _lblPromo.Text = ""; _lblDetalle.Text = ""; _grid.Rows.Clear(); }
            else Mostrar(p);
            // Focus returns to the code box after the search dialog may have taken it.
            _txt.Focus();
        }

        private void Mostrar(Producto p)
        {
            _grid.Rows.Clear();
            _equivalentes = new List<Producto>();
            if (p == null) { _lblNombre.Text = ""; _lblPrecio.Text = ""; _lblPromo.Text = ""; _lblDetalle.Text = ""; return; }

            _lblNombre.Text = p.Nombre;
            _lblPrecio.Text = UiTheme.Money(p.PrecioVenta);
            var promo = _s.Promociones.Vigente(p.Id);
            // A "dos_por_uno" promotion always shows as 2x1. Any other promotion appears only when
            // its price beats the regular one: with PrecioVenta 50 and PrecioPromo 45 the line
            // shows the promotional price, while with PrecioPromo 50 or more it stays empty.
            _lblPromo.Text = promo == null ? ""
                : promo.Tipo == "dos_por_uno" ? "Promoción: " + promo.Nombre + " · 2x1"
                : promo.PrecioPromo < p.PrecioVenta ? "Promoción: " + promo.Nombre + " · " + UiTheme.Money(promo.PrecioPromo) : "";
            var detalle = new List<string>
            {
                "Código: " + (p.CodigoBarras ?? p.Clave ?? "—") + "      Existencia: " + p.Existencia.ToString("0.###") + " " + (p.Unidad ?? ""),
            };
            // A wholesale price is listed only when it is set and greater than zero.
            if (p.PrecioMayoreo.HasValue && p.PrecioMayoreo.Value > 0) detalle.Add("Precio de mayoreo: " + UiTheme.Money(p.PrecioMayoreo.Value));
            if (!string.IsNullOrWhiteSpace(p.SustanciaActiva))
                detalle.Add("Sustancia: " + p.SustanciaActiva + (string.IsNullOrWhiteSpace(p.Laboratorio) ? "" : "      Laboratorio: " + p.Laboratorio));
            if (p.RequiereReceta) detalle.Add("Requiere receta médica");
            _lblDetalle.Text = string.Join(Environment.NewLine, detalle);

            // Each row's Tag holds its product, which the double-click handler reads back to show
            // that product's card.
            _equivalentes = _s.Productos.Equivalentes(p.Id);
            foreach (var e in _equivalentes)
                _grid.Rows[_grid.Rows.Add(e.Nombre, e.Laboratorio, UiTheme.Money(e.PrecioVenta), e.Existencia.ToString("0.###"))].Tag = e;
        }
    }
}
