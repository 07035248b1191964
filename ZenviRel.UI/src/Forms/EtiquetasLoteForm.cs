/*
 * Builds label print jobs for the lots of one chosen product. The user picks a product through
 * BuscarProductoForm, which fills the grid with one row per lot, each ticked for printing with one
 * copy, and puts the lot object in the row's Tag. Preview and Print both run Imprimir. It reads
 * the ticks and copy counts back and expands them into one Etiqueta per copy, carrying the
 * product's name, price and code plus the lot's code and expiry. It then hands the list to
 * EtiquetaDocumento with the paper chosen in the combo. Printing before a product is chosen only
 * shows a notice.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Forms
{
    /// <summary>Etiquetas de los lotes de un producto: nombre, precio, código, lote y caducidad.</summary>
    public class EtiquetasLoteForm : Form
    {
        private readonly AppServices _s;
        /// <summary>
        /// Null until a product is chosen; Imprimir checks it before anything else.
        /// </summary>
        private Producto _producto;
        /// <summary>
        /// Lots of the current product, replaced on each choice; its count bounds the row loop in
        /// Imprimir.
        /// </summary>
        private List<Lote> _lotes = new List<Lote>();
        private Label _lblProducto;
        private DataGridView _grid;
        private ComboBox _cboPapel;

        public EtiquetasLoteForm(AppServices s)
        {
            _s = s;
            Text = "Etiquetas por lote";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(640, 480);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
            UiTheme.AjustarAlMonitor(this);

            var top = new Panel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(8) };
            var btnProducto = new Button { Text = "Elegir producto…", Dock = DockStyle.Left, Width = 180 };
            UiTheme.EstiloBoton(btnProducto, UiTheme.Acento);
            btnProducto.Click += (_, _) => ElegirProducto();
            _lblProducto = new Label { Text = "Elige el producto cuyos lotes quieres etiquetar.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0), ForeColor = UiTheme.TextoSuave };
            top.Controls.Add(_lblProducto); top.Controls.Add(btnProducto);

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            // Only the Imprimir tick and the Copias cell stay editable, because the other columns
            // are set read-only one by one.
            _grid.ReadOnly = false;
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Imprimir", HeaderText = "Imprimir", Width = 80 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Lote", HeaderText = "Lote", ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Caducidad", HeaderText = "Caducidad", ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Existencia", HeaderText = "Existencia", ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Copias", HeaderText = "Copias" });

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8) };
            _cboPapel = EtiquetaDocumento.ComboPapel(8, 16);
            var btnVista = new Button { Text = "Vista previa", Left = 320, Top = 8, Width = 140 };
            UiTheme.EstiloBoton(btnVista, UiTheme.Acento);
            btnVista.Click += (_, _) => Imprimir(true);
            var btnImprimir = new Button { Text = "Imprimir", Left = 470, Top = 8, Width = 140 };
            UiTheme.EstiloBoton(btnImprimir);
            btnImprimir.Click += (_, _) => Imprimir(false);
            bottom.Controls.Add(_cboPapel); bottom.Controls.Add(btnVista); bottom.Controls.Add(btnImprimir);

            // The Fill grid goes in first, so the docked bottom and top panels take their edges
            // and the grid gets the space left.
            Controls.Add(_grid); Controls.Add(bottom); Controls.Add(top);
        }

        private void ElegirProducto()
        {
            using (var dlg = new BuscarProductoForm(_s, ""))
            {
                // Cancelling the search, or closing it with no product, leaves the current
                // product, label and grid as they were.
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Seleccionado == null) return;
                _producto = dlg.Seleccionado;
            }
            _lblProducto.Text = _producto.Nombre + " · " + UiTheme.Money(_producto.PrecioVenta);
            _lblProducto.ForeColor = UiTheme.Texto;
            _lotes = _s.Lotes.ListarPorProducto(_producto.Id);
            _grid.Rows.Clear();
            // Each row starts ticked with one copy, so printing straight away gives one label per
            // lot; a lot with no expiry shows a text instead of a date.
            foreach (var l in _lotes)
                _grid.Rows[_grid.Rows.Add(true, l.CodigoLote, l.FechaCaducidad.HasValue ? l.FechaCaducidad.Value.ToString("dd/MM/yyyy") : "Sin caducidad",
                    l.Cantidad.ToString("0.###"), "1")].Tag = l;
            if (_lotes.Count == 0)
                MessageBox.Show(this, "Este producto no tiene lotes activos.", "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void Imprimir(bool vistaPrevia)
        {
            if (_producto == null) { MessageBox.Show(this, "Elige primero un producto.", "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Commits a cell still being edited, so a copy count typed or a tick clicked just
            // before pressing the button is read.
            _grid.EndEdit();
            var etiquetas = new List<Etiqueta>();
            // Each row keeps its lot in Tag, so sorting the grid keeps the match.
            for (int i = 0; i < _lotes.Count; i++)
            {
                var fila = _grid.Rows[i];
                var lote = (Lote)fila.Tag;
                // Rows not ticked are skipped; the pattern also drops a cell whose value is not a
                // bool.
                if (!(fila.Cells["Imprimir"].Value is bool marcado) || !marcado) continue;
                // A blank or non-numeric count leaves copias at 0, so that row gives no labels; a
                // negative count likewise gives none.
                int.TryParse(Convert.ToString(fila.Cells["Copias"].Value), out int copias);
                // Copies per row are capped at 500: typing 800 gives 500 labels, typing 3 gives 3.
                for (int c = 0; c < Math.Min(copias, 500); c++)
                    etiquetas.Add(new Etiqueta
                    {
                        Nombre = _producto.Nombre, Precio = _producto.PrecioVenta, Codigo = EtiquetaDocumento.Codigo(_producto),
                        Lote = lote.CodigoLote, Caducidad = lote.FechaCaducidad
                    });
            }
            // The list is passed on even when it is empty, for example when every row is unticked.
            EtiquetaDocumento.Mostrar(this, etiquetas, EtiquetaDocumento.Papel(_cboPapel), vistaPrevia);
        }
    }
}
