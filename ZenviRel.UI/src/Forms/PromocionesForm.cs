// ZenviRel.UI/Forms/PromocionesForm.cs
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Models;
using ZenviRel.Services;

namespace ZenviRel.UI.Forms
{
    /// <summary>Catálogo de promociones (precio especial y 2x1).</summary>
    public class PromocionesForm : Form
    {
        /// <summary>
        /// Service bundle passed in by the caller; promotions are both read and deleted through its
        /// Promociones member.
        /// </summary>
        private readonly AppServices _s;
        private DataGridView _grid;
        /// <summary>
        /// Starts as an empty list and is replaced with a fresh list on every reload.
        /// </summary>
        private List<Promocion> _datos = new List<Promocion>();

        public PromocionesForm(AppServices s)
        {
            _s = s;
            Text = "Promociones";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(860, 500);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var titulo = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            titulo.Controls.Add(new Label { Text = "  Promociones", ForeColor = Color.White, Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            // Turns off automatic column sizing so the widths given to Col apply, while the Nombre
            // column still takes the leftover width because it is created with fill set.
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Nombre", "Promoción", 200, true));
            _grid.Columns.Add(Col("Producto", "Producto", 200));
            _grid.Columns.Add(Col("Tipo", "Tipo", 130));
            _grid.Columns.Add(Col("Precio", "Precio promo", 120, false, true));
            _grid.Columns.Add(Col("Activa", "Activa", 80));
            _grid.Columns.Add(Col("Vigencia", "Vigencia", 130));
            // RowIndex is -1 for the header row, so double-clicking a header does not open the
            // editor.
            _grid.CellDoubleClick += (a, e) => { if (e.RowIndex >= 0) Editar(); };

            var barra = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8) };
            barra.Controls.Add(Boton("Nueva", UiTheme.Primario, () => Nuevo()));
            barra.Controls.Add(Boton("Editar", UiTheme.Acento, () => Editar()));
            barra.Controls.Add(Boton("Eliminar", UiTheme.Peligro, () => Eliminar()));

            // Docking is laid out starting from the last control added, so the title and button
            // bar claim their edges first and the grid fills what remains.
            Controls.Add(_grid);
            Controls.Add(barra);
            Controls.Add(titulo);
            Cargar();
        }

        /// <summary>
        /// Builds a themed button that runs the given action on click.
        /// </summary>
        private Button Boton(string t, Color c, Action a)
        {
            var b = new Button { Text = t, Width = 150, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c);
            b.Click += (s, e) => a();
            return b;
        }
        /// <summary>
        /// With fill set the column takes the remaining width instead of w; with right set its
        /// cells are right-aligned, as used for prices.
        /// </summary>
        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false, bool right = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        private void Cargar()
        {
            // Reloads everything, so the grid always mirrors the service's current list rather
            // than being patched row by row.
            _datos = _s.Promociones.Listar(false);
            _grid.Rows.Clear();
            foreach (var p in _datos)
            {
                // A missing date shows as a dash, e.g. Desde on 5 March with no Hasta gives "05/03
                // a —".
                string vig = (p.Desde.HasValue ? p.Desde.Value.ToString("dd/MM") : "—") + " a " +
                             (p.Hasta.HasValue ? p.Hasta.Value.ToString("dd/MM") : "—");
                // Rows.Add returns the new row's index, which is used to attach the promotion; any
                // Tipo other than "dos_por_uno" is shown as a special price with its amount.
                _grid.Rows[_grid.Rows.Add(p.Nombre, p.ProductoNombre,
                    p.Tipo == "dos_por_uno" ? "2x1" : "Precio especial",
                    p.Tipo == "dos_por_uno" ? "2 por 1" : UiTheme.Money(p.PrecioPromo),
                    (p.Activa ? "Sí" : "No"), vig)].Tag = p;
            }
        }

        /// <summary>
        /// Each grid row keeps its promotion in Tag, so sorting the grid keeps the match. No
        /// current row returns null.
        /// </summary>
        private Promocion Sel()
        {
            return _grid.CurrentRow?.Tag as Promocion;
        }

        private void Nuevo()
        { using (var f = new PromocionEditForm(_s, null)) { if (f.ShowDialog(this) == DialogResult.OK) Cargar(); } }
        private void Editar()
        {
            var p = Sel(); if (p == null) return;
            using (var f = new PromocionEditForm(_s, p)) { if (f.ShowDialog(this) == DialogResult.OK) Cargar(); }
        }
        private void Eliminar()
        {
            var p = Sel(); if (p == null) return;
            // Any answer other than Yes, including closing the box, cancels the deletion.
            if (MessageBox.Show("¿Eliminar la promoción '" + p.Nombre + "'?", "ZenviRel",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // Deletes by Id, then reloads so the removed row disappears from the grid.
            _s.Promociones.Eliminar(p.Id);
            Cargar();
        }
    }
}
