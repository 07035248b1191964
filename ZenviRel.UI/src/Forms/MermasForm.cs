/*
 * Lists recorded losses and supplier exchanges between two dates, with their value at cost. The
 * range starts as the last 30 days up to today and is loaded once on opening; the Filtrar button
 * reloads it with the picked dates. Cargar rebuilds the grid from the losses service and writes
 * the count and total value in the bottom label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Forms
{
    /// <summary>Consulta de mermas y canjes a proveedor por rango de fechas.</summary>
    public class MermasForm : Form
    {
        private readonly AppServices _s;
        private DateTimePicker _dtDesde, _dtHasta;
        private DataGridView _grid;
        private Label _lblResumen;

        public MermasForm(AppServices s)
        {
            _s = s;
            Text = "Mermas y canjes";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(920, 540);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var top = new Panel { Dock = DockStyle.Top, Height = 54, Padding = new Padding(8) };
            top.Controls.Add(new Label { Text = "Del:", Left = 8, Top = 18, Width = 32 });
            // Default range: 30 days before today through today.
            _dtDesde = new DateTimePicker { Left = 44, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(-30) };
            top.Controls.Add(new Label { Text = "Al:", Left = 174, Top = 18, Width = 26 });
            _dtHasta = new DateTimePicker { Left = 202, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            var btnFiltrar = new Button { Text = "Filtrar", Left = 336, Top = 12, Width = 90, Height = 32 };
            UiTheme.EstiloBoton(btnFiltrar, UiTheme.Acento); btnFiltrar.Height = 32;
            btnFiltrar.Click += (a, b) => Cargar();
            top.Controls.Add(_dtDesde); top.Controls.Add(_dtHasta); top.Controls.Add(btnFiltrar);

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            // Turning off grid-wide autosizing lets the widths given in Col apply, with only the
            // Producto column stretching to fill.
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Fecha", "Fecha", 125));
            _grid.Columns.Add(Col("Producto", "Producto", 200, true));
            _grid.Columns.Add(Col("Lote", "Lote", 90));
            _grid.Columns.Add(Col("Cantidad", "Cantidad", 75, right: true));
            _grid.Columns.Add(Col("Valor", "Valor a costo", 105, right: true));
            _grid.Columns.Add(Col("Tipo", "Tipo", 65));
            _grid.Columns.Add(Col("Proveedor", "Proveedor", 130));
            _grid.Columns.Add(Col("Motivo", "Motivo", 150));

            _lblResumen = new Label { Dock = DockStyle.Bottom, Height = 38, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0), Font = UiTheme.FuenteGrande };

            Controls.Add(_grid); Controls.Add(_lblResumen); Controls.Add(top);
            Cargar();
        }

        /// <summary>
        /// Builds a text column of the given width; fill makes it take the spare width, and right
        /// aligns its cells to the right for numbers.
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
            // The picker values are passed as they are; the grid is cleared and rebuilt each time,
            // so repeated filtering does not stack rows.
            List<Merma> datos = _s.Mermas.Listar(_dtDesde.Value, _dtHasta.Value);
            _grid.Rows.Clear();
            decimal valor = 0;
            foreach (var m in datos)
            {
                // Valued at the lot's unit cost kept with the write-off.
                decimal importe = m.Cantidad * m.Costo;
                // A missing lot code shows (sin lote), a missing supplier a dash, and any Tipo
                // other than canje is shown as Merma.
                _grid.Rows.Add(m.Fecha.ToString("dd/MM/yyyy HH:mm"), m.ProductoNombre,
                    string.IsNullOrEmpty(m.CodigoLote) ? "(sin lote)" : m.CodigoLote, m.Cantidad.ToString("0.###"),
                    UiTheme.Money(importe), m.Tipo == "canje" ? "Canje" : "Merma", m.ProveedorNombre ?? "—", m.Motivo);
                // Running total of the shown rows: 2.5 units at cost 40 and 1 unit at cost 12 give
                // 100 plus 12, so 112.
                valor += importe;
            }
            // With no records the label reads 0 registro(s) and a zero value.
            _lblResumen.Text = datos.Count + " registro(s) · valor a costo " + UiTheme.Money(valor);
        }
    }
}
