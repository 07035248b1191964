/*
 * Shows two read-only grids of controlled-medicine data, a dispensing log and a stock balance,
 * both filled from _s.Controlados for the date range chosen in the toolbar. The constructor builds
 * the header, toolbar and tabs, then calls Cargar once so the grids open with the last 30 days.
 * "Ver" re-queries both grids with the picked dates. "Exportar CSV" writes whichever grid's tab is
 * selected, so the file holds what is on screen rather than a fresh query.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ZenviRel.UI.Forms
{
    /// <summary>
    /// Consulta del libro de mov. de controlados e inventario de controlados (COFEPRIS).
    /// </summary>
    public class ControladosForm : Form
    {
        /// <summary>
        /// Shared application services; only _s.Controlados is used here, and only from Cargar.
        /// </summary>
        private readonly AppServices _s;
        private DateTimePicker _dtDesde, _dtHasta;
        private TabControl _tabs;
        private DataGridView _gLibro, _gBalance;

        public ControladosForm(AppServices s)
        {
            _s = s;
            Text = "Medicamentos controlados";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1000, 620);
            UiTheme.AjustarAlMonitor(this);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var cab = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = UiTheme.Header };
            cab.Controls.Add(new Label { Text = "  Medicamentos controlados y antibióticos", ForeColor = Color.White, Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });

            var barra = new Panel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(8) };
            barra.Controls.Add(new Label { Text = "Del:", Left = 8, Top = 16, Width = 34 });
            // The default range starts 30 days before today and ends today, matching what the
            // constructor's first Cargar call loads.
            _dtDesde = new DateTimePicker { Left = 46, Top = 12, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(-30) };
            barra.Controls.Add(new Label { Text = "Al:", Left = 176, Top = 16, Width = 26 });
            _dtHasta = new DateTimePicker { Left = 204, Top = 12, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            barra.Controls.Add(_dtDesde);
            barra.Controls.Add(_dtHasta);
            var btnVer = new Button { Text = "Ver", Left = 336, Top = 10, Width = 90, Height = 32 };
            UiTheme.EstiloBoton(btnVer, UiTheme.Primario);
            btnVer.Height = 32;
            btnVer.Click += (a, b) => Cargar();
            var btnCsv = new Button { Text = "Exportar CSV", Left = 434, Top = 10, Width = 140, Height = 32 };
            UiTheme.EstiloBoton(btnCsv, UiTheme.Acento);
            btnCsv.Height = 32;
            btnCsv.Click += (a, b) => ExportarCsv();
            barra.Controls.Add(btnVer);
            barra.Controls.Add(btnCsv);

            _tabs = new TabControl { Dock = DockStyle.Fill };
            _gLibro = NuevaGrid();
            // Columns are filled by position in Cargar's Rows.Add calls, so their order here must
            // match that argument order exactly.
            _gLibro.Columns.Add(Col("Fecha", "Fecha", 120));
            _gLibro.Columns.Add(Col("Folio", "Folio", 80));
            _gLibro.Columns.Add(Col("Producto", "Producto", 180, fill: true));
            _gLibro.Columns.Add(Col("Sustancia", "Sustancia", 130));
            _gLibro.Columns.Add(Col("Grupo", "Grupo", 90));
            _gLibro.Columns.Add(Col("Cant", "Cant.", 55, right: true));
            _gLibro.Columns.Add(Col("Medico", "Médico", 135));
            _gLibro.Columns.Add(Col("Cedula", "Cédula", 85));
            _gLibro.Columns.Add(Col("Paciente", "Paciente", 115));

            _gBalance = NuevaGrid();
            _gBalance.Columns.Add(Col("Grupo", "Grupo", 110));
            _gBalance.Columns.Add(Col("Producto", "Producto", 220, fill: true));
            _gBalance.Columns.Add(Col("Sustancia", "Sustancia", 160));
            _gBalance.Columns.Add(Col("Registro", "Registro", 120));
            _gBalance.Columns.Add(Col("Inicial", "Inicial", 80, right: true));
            _gBalance.Columns.Add(Col("Entradas", "Entradas", 90, right: true));
            _gBalance.Columns.Add(Col("Salidas", "Salidas", 90, right: true));
            _gBalance.Columns.Add(Col("Final", "Final", 80, right: true));

            _tabs.TabPages.Add(Pestana("Libro de dispensación (recetas)", _gLibro));
            _tabs.TabPages.Add(Pestana("Balance de existencias", _gBalance));

            // Docking follows reverse add order: cab, added last, sits at the very top, barra sits
            // below it, and _tabs fills the remaining space.
            Controls.Add(_tabs);
            Controls.Add(barra);
            Controls.Add(cab);

            Cargar();
        }

        private DataGridView NuevaGrid()
        {
            var g = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(g);
            // With grid-level autosizing off, the widths passed to Col hold, and only columns
            // created with fill: true stretch.
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            return g;
        }

        private TabPage Pestana(string titulo, DataGridView grid)
        {
            var tp = new TabPage(titulo) { BackColor = UiTheme.Panel };
            tp.Controls.Add(grid);
            return tp;
        }

        /// <summary>
        /// The name is the column key. The header is shown on screen and also becomes the CSV
        /// header. Right alignment is used for numeric columns.
        /// </summary>
        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false, bool right = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            c.DefaultCellStyle.Alignment = right ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft;
            return c;
        }

        /// <summary>
        /// Both grids are cleared and reloaded from the same date range, so switching tabs never
        /// needs a reload.
        /// </summary>
        private void Cargar()
        {
            _gLibro.Rows.Clear();
            // Quantities use "0.###": at most three decimals with trailing zeros dropped, so 2.500
            // shows as "2.5" and 3 as "3". Group codes are turned into text by GrupoTexto.
            foreach (var m in _s.Controlados.Libro(_dtDesde.Value, _dtHasta.Value))
                _gLibro.Rows.Add(m.Fecha.ToString("dd/MM/yyyy HH:mm"), m.Folio, m.Producto, m.Sustancia,
                    Services.ControladosService.GrupoTexto(m.Grupo), m.Cantidad.ToString("0.###"), m.Medico, m.Cedula, m.Paciente);

            _gBalance.Rows.Clear();
            foreach (var b in _s.Controlados.Balance(_dtDesde.Value, _dtHasta.Value))
                _gBalance.Rows.Add(Services.ControladosService.GrupoTexto(b.Grupo), b.Producto, b.Sustancia,
                    b.RegistroSanitario, b.ExistenciaInicial.ToString("0.###"), b.Entradas.ToString("0.###"),
                    b.Salidas.ToString("0.###"), b.ExistenciaFinal.ToString("0.###"));
        }

        private void ExportarCsv()
        {
            // Index 1 is the balance tab, the second one added. Any other index exports the
            // dispensing log.
            var grid = _tabs.SelectedIndex == 1 ? _gBalance : _gLibro;
            // The suggested name joins a prefix for the selected grid with the current time as
            // yyyyMMdd_HHmm.
            var nombre = (_tabs.SelectedIndex == 1 ? "balance_controlados_" : "libro_controlados_")
                         + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".csv";
            using (var sfd = new SaveFileDialog { Filter = "CSV|*.csv", FileName = nombre })
            {
                // Cancelling the dialog returns without writing anything.
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    var sb = new StringBuilder();
                    var enc = new System.Collections.Generic.List<string>();
                    // The header row uses display headers such as "Cant.", not the column names.
                    foreach (DataGridViewColumn c in grid.Columns) enc.Add(c.HeaderText);
                    sb.AppendLine(string.Join(",", enc.ToArray()));
                    foreach (DataGridViewRow row in grid.Rows)
                    {
                        // Skips the grid's placeholder row for new entries, which has no data.
                        if (row.IsNewRow) continue;
                        var celdas = new System.Collections.Generic.List<string>();
                        foreach (DataGridViewCell cell in row.Cells)
                        {
                            // A null cell becomes an empty field.
                            var original = (cell.Value ?? "").ToString();
                            var v = original.Replace("\"", "\"\"");
                            // A field is quoted only if it has a comma, a quote, CR or LF, with
                            // inner quotes doubled. For example, A,"B" is written as "A,""B""".
                            // Other fields are written raw.
                            celdas.Add(original.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + v + "\"" : v);
                        }
                        sb.AppendLine(string.Join(",", celdas.ToArray()));
                    }
                    // The UTF-8 encoder is created with a byte-order mark so spreadsheet programs
                    // detect the encoding and show accented text correctly.
                    File.WriteAllText(sfd.FileName, sb.ToString(), new UTF8Encoding(true));
                    MessageBox.Show("Exportado:\n" + sfd.FileName, "Controlados", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    // Any failure while building or writing shows a warning, and the form stays
                    // open.
                    MessageBox.Show("No se pudo exportar:\n" + ex.Message, "Controlados", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }
    }
}
