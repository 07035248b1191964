/*
 * Manages product categories through the Productos service and reports which category the user is
 * on through CategoriaSeleccionada and the SeleccionCambiada event, so an opener can follow the
 * choice while the window stays open. Cargar rebuilds the grid from the service after every
 * change, keeping each row's category in Tag, and can select and report a given id. Picks are
 * reported on clicks, on navigation keys and on the reload after a create or rename. Create and
 * rename go through PromptForm, delete asks for confirmation, and any service error is shown
 * without closing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Forms
{
    /// <summary>Categorías de productos: alta, cambio de nombre y baja.</summary>
    public class CategoriasForm : Form
    {
        private readonly AppServices _s;
        private DataGridView _grid;
        /// <summary>Row i of the grid shows _datos[i].</summary>
        private List<Categoria> _datos = new List<Categoria>();

        /// <summary>Categoría elegida en la lista; null si no hay ninguna.</summary>
        public Categoria CategoriaSeleccionada { get; private set; }
        /// <summary>Se lanza cada vez que se elige otra categoría mientras la ventana está abierta.</summary>
        public event EventHandler SeleccionCambiada;

        public CategoriasForm(AppServices s)
        {
            _s = s;
            Text = "Categorías";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(520, 480);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var titulo = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            titulo.Controls.Add(new Label { Text = "  Categorías", ForeColor = Color.White, Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Nombre", HeaderText = "Categoría" });
            // Only the user's own picks are reported: the grid also moves its selection by itself
            // when it is filled or gets the focus.
            _grid.CellClick += (a, e) => { if (e.RowIndex >= 0) Elegida(); };
            // KeyUp rather than KeyDown, so the current row has already moved when Elegida reads
            // it.
            _grid.KeyUp += (a, e) => { if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down || e.KeyCode == Keys.PageUp || e.KeyCode == Keys.PageDown || e.KeyCode == Keys.Home || e.KeyCode == Keys.End) Elegida(); };
            // Double-click renames the row under the cursor, which the first click of the pair has
            // made current.
            _grid.CellDoubleClick += (a, e) => { if (e.RowIndex >= 0) Renombrar(); };

            var barra = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8) };
            barra.Controls.Add(Boton("Nueva", UiTheme.Primario, () => Nueva()));
            barra.Controls.Add(Boton("Renombrar", UiTheme.Acento, () => Renombrar()));
            barra.Controls.Add(Boton("Eliminar", UiTheme.Peligro, () => Eliminar()));

            Controls.Add(_grid);
            Controls.Add(barra);
            Controls.Add(titulo);
            // With null nothing is selected, so opening the window reports no pick.
            Cargar(null);
        }

        private Button Boton(string t, Color c, Action a)
        {
            var b = new Button { Text = t, Width = 150, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c);
            b.Click += (s, e) => a();
            return b;
        }

        /// <summary>Rebuilds the list and, when given, selects that category and reports it.</summary>
        private void Cargar(int? seleccionar)
        {
            _datos = _s.Productos.ListarCategorias(true);
            _grid.Rows.Clear();
            // Rows.Add returns the new row's index, used to attach the category to that row's Tag.
            foreach (var c in _datos) _grid.Rows[_grid.Rows.Add(c.Nombre)].Tag = c;
            // Cleared so no row appears chosen until the user or a given id picks one.
            _grid.ClearSelection();
            // An id missing from the reloaded list gives -1, the same as null, and leaves the grid
            // unselected.
            int i = seleccionar.HasValue ? _datos.FindIndex(c => c.Id == seleccionar.Value) : -1;
            if (i < 0) return;
            _grid.CurrentCell = _grid.Rows[i].Cells[0];
            _grid.Rows[i].Selected = true;
            // Reports the created or renamed category as the current pick.
            Elegida();
        }

        private Categoria Sel()
        {
            if (_grid.CurrentRow == null) return null;
            return _grid.CurrentRow.Tag as Categoria;
        }

        private void Elegida()
        {
            var c = Sel();
            if (c == null) return;
            CategoriaSeleccionada = c;
            SeleccionCambiada?.Invoke(this, EventArgs.Empty);
        }

        private void Nueva()
        {
            var nombre = PromptForm.Texto(this, "Nueva categoría", "Nombre de la categoría:");
            // A cancelled or blank name creates nothing; the value CrearCategoria returns is the
            // id Cargar selects.
            if (string.IsNullOrWhiteSpace(nombre)) return;
            try { Cargar(_s.Productos.CrearCategoria(nombre)); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void Renombrar()
        {
            var c = Sel();
            if (c == null) { MessageBox.Show(this, "Selecciona una categoría.", "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            var nombre = PromptForm.Texto(this, "Renombrar categoría", "Nuevo nombre de la categoría:", c.Nombre);
            if (string.IsNullOrWhiteSpace(nombre)) return;
            try
            {
                // A new Categoria carries the id, the trimmed name and the unchanged active flag,
                // so the row's own object is left as it was.
                _s.Productos.ActualizarCategoria(new Categoria { Id = c.Id, Nombre = nombre.Trim(), Activo = c.Activo });
                Cargar(c.Id);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// The category is deactivated; its products keep it until they are edited.
        /// </summary>
        private void Eliminar()
        {
            var c = Sel();
            if (c == null) { MessageBox.Show(this, "Selecciona una categoría.", "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (MessageBox.Show(this, "¿Eliminar la categoría '" + c.Nombre + "'?", "ZenviRel",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try
            {
                _s.Productos.EliminarCategoria(c.Id);
                // Clears the public pick when it pointed at the removed category;
                // SeleccionCambiada is not raised for this.
                if (CategoriaSeleccionada != null && CategoriaSeleccionada.Id == c.Id) CategoriaSeleccionada = null;
                Cargar(null);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
