/*
 * Lists suppliers in a grid and lets the user add, edit or delete them. Cargar fetches the list
 * from the supplier service and rebuilds every row, tagging each row with its Proveedor object.
 * Sel reads that tag back for the current row. Nuevo and Editar open ProveedorEditForm and reload
 * only when it returns OK. Eliminar asks for confirmation, deletes, writes an audit entry and
 * reloads.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ZenviRel.Core.Models;
using ZenviRel.Services;
namespace ZenviRel.UI.Forms
{
    public class ProveedoresForm : Form
    {
        private readonly AppServices _s;
        private DataGridView _grid;
        /// <summary>
        /// Holds the last loaded list. The row tags refer to these same objects.
        /// </summary>
        private List<Proveedor> _datos = new List<Proveedor>();
        public ProveedoresForm(AppServices s)
        {
            _s = s;
            Text = "Proveedores";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(720, 500);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            // Auto sizing is turned off so the fixed widths set in Col apply, with only the Nombre
            // column filling the rest.
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Nombre", "Nombre", 220, true));
            _grid.Columns.Add(Col("Contacto", "Contacto", 180));
            _grid.Columns.Add(Col("Telefono", "Teléfono", 150));
            // A double-click on the header row gives RowIndex -1 and is ignored.
            _grid.CellDoubleClick += (sender, e) => { if (e.RowIndex >= 0) Editar(); };
            var pan = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8) };
            pan.Controls.Add(Boton("Nuevo", UiTheme.Primario, (a, b) => Nuevo()));
            pan.Controls.Add(Boton("Editar", UiTheme.Acento, (a, b) => Editar()));
            pan.Controls.Add(Boton("Eliminar", UiTheme.Peligro, (a, b) => Eliminar()));
            Controls.Add(_grid);
            Controls.Add(pan);
            Cargar();
        }
        private Button Boton(string t, System.Drawing.Color c, EventHandler h)
        {
            var b = new Button { Text = t, Width = 150, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c);
            b.Click += h;
            return b;
        }
        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false)
        {
            var col = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) col.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            return col;
        }
        private void Cargar()
        {
            _datos = _s.Proveedores.Listar(true);
            _grid.Rows.Clear();
            // Rows.Add returns the new row's index, which is used to attach the Proveedor as the
            // row's Tag so Sel gets the object and not just cell text.
            foreach (var p in _datos)
                _grid.Rows[_grid.Rows.Add(p.Nombre, p.Contacto, p.Telefono)].Tag = p;
        }
        private Proveedor Sel()
        {
            if (_grid.CurrentRow == null) return null;
            // Returns null when no row is current or the row carries no supplier.
            return _grid.CurrentRow.Tag as Proveedor;
        }
        private void Nuevo()
        {
            using (var f = new ProveedorEditForm(_s, null))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }
        private void Editar()
        {
            var p = Sel();
            if (p == null) return;
            // The listed object itself is passed, so the edit form writes into it. The reload that
            // follows replaces the list anyway.
            using (var f = new ProveedorEditForm(_s, p))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }
        private void Eliminar()
        {
            var p = Sel();
            if (p == null) return;
            if (MessageBox.Show("¿Eliminar el proveedor '" + p.Nombre + "'?", "ZenviRel",
                MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes) return;
            // The audit entry is written only if Eliminar returns. There is no catch here, so an
            // exception from either call leaves the grid without its reload.
            _s.Proveedores.Eliminar(p.Id);
            _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "proveedor.eliminar", "proveedores", p.Id.ToString(), p.Nombre);
            Cargar();
        }
    }
}
