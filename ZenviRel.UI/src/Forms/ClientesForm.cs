/*
 * Lists customers from the Clientes service, with each one's balance from the credit service, and
 * opens dialogs to add, edit, delete or work with the selected customer. Cargar rebuilds the grid
 * and stores each customer in its row's Tag. Selection and the red balance style both read that
 * Tag. Every dialog that can change data is followed by a reload, except the history dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Models;
using ZenviRel.Services;

namespace ZenviRel.UI.Forms
{
    public class ClientesForm : Form
    {
        private readonly AppServices _s;
        private DataGridView _grid;
        /// <summary>
        /// Entries line up index for index with grid rows as Cargar adds them. Each row also keeps
        /// its customer in Tag, which Sel and CellFormatting read so sorting does not matter.
        /// </summary>
        private List<Cliente> _datos = new List<Cliente>();

        public ClientesForm(AppServices s)
        {
            _s = s;
            Text = "Clientes";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(820, 500);
            UiTheme.AjustarAlMonitor(this);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            header.Controls.Add(new Label
            {
                Text = "  Clientes", ForeColor = Color.White, Font = UiTheme.FuenteTitulo,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft
            });

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Nombre", "Nombre", 220, true));
            _grid.Columns.Add(Col("Telefono", "Teléfono", 140));
            _grid.Columns.Add(Col("Correo", "Correo", 180));
            _grid.Columns.Add(Col("Saldo", "Saldo (debe)", 120));
            // Double-clicks on the header row (RowIndex -1) are ignored.
            _grid.CellDoubleClick += (a, e) => { if (e.RowIndex >= 0) Editar(); };
            _grid.CellFormatting += (a, e) =>
            {
                // Column 3 is Saldo by position. The customer comes from the row's Tag, which is
                // empty for rows asked for while the grid is refilled. Only a positive balance is
                // painted red.
                if (e.ColumnIndex == 3 && e.RowIndex >= 0
                    && (_grid.Rows[e.RowIndex].Tag as Cliente)?.Saldo > 0)
                    _grid.Rows[e.RowIndex].Cells[3].Style.ForeColor = UiTheme.Peligro;
            };

            var panelBtns = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8) };
            panelBtns.Controls.Add(Boton("Nuevo", UiTheme.Primario, () => Nuevo()));
            panelBtns.Controls.Add(Boton("Editar", UiTheme.Acento, () => Editar()));
            panelBtns.Controls.Add(Boton("Cuenta", UiTheme.Exito, () => AbrirCredito()));
            panelBtns.Controls.Add(Boton("Historial", UiTheme.Primario, () => AbrirHistorial()));
            panelBtns.Controls.Add(Boton("Cartera", UiTheme.Primario, () => Cartera()));
            panelBtns.Controls.Add(Boton("Eliminar", UiTheme.Peligro, () => Eliminar()));

            // Docking is laid out from the last-added control first, so the header takes the top,
            // the buttons take the bottom and the grid fills the rest.
            Controls.Add(_grid);
            Controls.Add(panelBtns);
            Controls.Add(header);
            Cargar();
        }

        private Button Boton(string t, Color c, Action a)
        {
            var b = new Button { Text = t, Width = 124, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c);
            b.Click += (s, e) => a();
            return b;
        }
        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            return c;
        }

        /// <summary>
        /// Replaces _datos and refills the grid from it, asking the credit service once per
        /// customer.
        /// </summary>
        private void Cargar()
        {
            _datos = _s.Clientes.Listar(true);
            _grid.Rows.Clear();
            foreach (var c in _datos)
            {
                // The balance is stored on the customer so CellFormatting can read it back from
                // the row's Tag.
                c.Saldo = _s.Credito.Saldo(c.Id);
                // A balance of zero or less shows as "—"; a positive one, such as 250, goes
                // through UiTheme.Money.
                int r = _grid.Rows.Add(c.Nombre, c.Telefono, c.Correo,
                    c.Saldo > 0 ? UiTheme.Money(c.Saldo) : "—");
                _grid.Rows[r].Tag = c;
            }
        }

        private void AbrirCredito()
        {
            var sel = Sel();
            if (sel == null) return;
            using (var f = new CreditoClienteForm(_s, sel))
                f.ShowDialog(this);
            // Reloads so the Saldo column shows the balance as it stands after the dialog closes.
            Cargar();
        }

        private void AbrirHistorial()
        {
            var sel = Sel();
            if (sel == null) return;
            // No reload follows this dialog, so the grid keeps the balances it already had.
            using (var f = new HistorialClienteForm(_s, sel))
                f.ShowDialog(this);
        }

        private void Cartera()
        {
            using (var f = new CarteraForm(_s))
                f.ShowDialog(this);
            Cargar();
        }

        private Cliente Sel()
        {
            if (_grid.CurrentRow == null) return null;
            // Returns null when no row is current or the row holds no customer.
            return _grid.CurrentRow.Tag as Cliente;
        }

        private void Nuevo()
        {
            using (var f = new ClienteEditForm(_s, null))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void Editar()
        {
            var sel = Sel();
            if (sel == null) return;
            using (var f = new ClienteEditForm(_s, sel))
                if (f.ShowDialog(this) == DialogResult.OK) Cargar();
        }

        private void Eliminar()
        {
            var sel = Sel();
            if (sel == null) return;
            if (MessageBox.Show($"¿Eliminar al cliente '{sel.Nombre}'?", "ZenviRel",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // Deletion is by id and is followed by a full reload, so the removed row disappears
            // from the grid.
            _s.Clientes.Eliminar(sel.Id);
            Cargar();
        }
    }
}
