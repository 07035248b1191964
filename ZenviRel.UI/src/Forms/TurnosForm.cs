/*
 * Shows cash-register shifts in a grid: open sessions first, then the cuts for the chosen date
 * range, with a summary line of count, sales and accumulated difference. The constructor builds
 * the controls and fills the grid at once, and the Hoy and Generar buttons refill it. Each run of
 * Generar clears and rebuilds every row, reading the range straight from the two pickers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Forms
{
    public class TurnosForm : Form
    {
        private readonly AppServices _s;
        private DateTimePicker _dtDesde, _dtHasta;
        private DataGridView _grid;
        private Label _lblResumen;

        public TurnosForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            // Filling here shows the last 30 days on open, since ConstruirUi sets the From picker
            // to today minus 30 and the To picker to today.
            Generar();
        }

        private void ConstruirUi()
        {
            Text = "Turnos (cortes de caja)";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(980, 600);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            var cab = new Panel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(8) };
            cab.Controls.Add(new Label { Text = "Del:", Left = 8, Top = 18, Width = 36 });
            _dtDesde = new DateTimePicker { Left = 48, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(-30) };
            cab.Controls.Add(new Label { Text = "Al:", Left = 178, Top = 18, Width = 28 });
            _dtHasta = new DateTimePicker { Left = 210, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            cab.Controls.Add(_dtDesde); cab.Controls.Add(_dtHasta);
            var btnRango = new Button { Text = "Hoy", Left = 344, Top = 12, Width = 80, Height = 34 };
            // Height is set again after EstiloBoton, so the button is 34 high whatever the style
            // call sets. The Generar button below does the same.
            UiTheme.EstiloBoton(btnRango, UiTheme.TextoSuave); btnRango.Height = 34;
            // Hoy narrows both ends of the range to today's date and regenerates at once, without
            // waiting for Generar.
            btnRango.Click += (a, b) => { _dtDesde.Value = DateTime.Today; _dtHasta.Value = DateTime.Today; Generar(); };
            var btn = new Button { Text = "Generar", Left = 432, Top = 12, Width = 100, Height = 34 };
            UiTheme.EstiloBoton(btn, UiTheme.Acento); btn.Height = 34;
            btn.Click += (a, b) => Generar();
            cab.Controls.Add(btnRango); cab.Controls.Add(btn);

            _lblResumen = new Label { Dock = DockStyle.Top, Height = 30, Padding = new Padding(12, 6, 12, 6), BackColor = UiTheme.Fondo };

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            // Autosize is off so the widths passed to Col hold, and only Cajero takes the leftover
            // width.
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Caja", "Caja", 130));
            _grid.Columns.Add(Col("Cajero", "Cajero", 150, fill: true));
            _grid.Columns.Add(Col("Apertura", "Apertura", 130));
            _grid.Columns.Add(Col("Cierre", "Cierre", 130));
            _grid.Columns.Add(Col("Fondo", "Fondo", 90, right: true));
            _grid.Columns.Add(Col("Ventas", "Ventas", 100, right: true));
            _grid.Columns.Add(Col("Efectivo", "Efectivo", 100, right: true));
            _grid.Columns.Add(Col("Esperado", "Esperado", 100, right: true));
            _grid.Columns.Add(Col("Contado", "Contado", 100, right: true));
            _grid.Columns.Add(Col("Diferencia", "Diferencia", 100, right: true));
            _grid.Columns.Add(Col("Estado", "Estado", 90));

            // Docking runs from the last added control back. The header panel takes the top edge
            // first, the summary label sits below it and the grid fills what remains, so changing
            // this add order changes the layout.
            Controls.Add(_grid);
            Controls.Add(_lblResumen);
            Controls.Add(cab);
        }

        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false, bool right = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        private void Generar()
        {
            // Any failure while loading shows its message as a warning and leaves whatever rows
            // were already added.
            try
            {
                _grid.Rows.Clear();
                int n = 0;
                decimal totalV = 0, totalDif = 0;

                // Open sessions are listed whatever the date range and are not counted in n or the
                // totals. Fields without a value yet show a dash.
                foreach (CajaSesion s in _s.Caja.ListarAbiertas())
                {
                    int idx = _grid.Rows.Add(string.IsNullOrEmpty(s.Equipo) ? "—" : s.Equipo, s.UsuarioNombre, s.FechaApertura.ToString("dd/MM/yyyy HH:mm"), "—",
                        UiTheme.Money(s.MontoInicial), "—", "—", "—", "—", "—", "ABIERTO");
                    _grid.Rows[idx].DefaultCellStyle.ForeColor = UiTheme.Primario;
                }

                // The picker values are passed as they stand, time of day included.
                foreach (CorteCaja c in _s.Caja.ListarCortes(_dtDesde.Value, _dtHasta.Value))
                {
                    // A cut whose FechaApertura is the DateTime default shows a dash instead of
                    // that default date.
                    int idx = _grid.Rows.Add(string.IsNullOrEmpty(c.Equipo) ? "—" : c.Equipo, c.UsuarioNombre,
                        c.FechaApertura == default(DateTime) ? "—" : c.FechaApertura.ToString("dd/MM/yyyy HH:mm"),
                        c.Fecha.ToString("dd/MM/yyyy HH:mm"),
                        UiTheme.Money(c.MontoInicial), UiTheme.Money(c.TotalVentas), UiTheme.Money(c.TotalEfectivo),
                        UiTheme.Money(c.EfectivoEsperado), UiTheme.Money(c.EfectivoReal), UiTheme.Money(c.Diferencia), "Cerrado");
                    // Only the Diferencia cell is coloured: below zero gets Peligro, above zero
                    // ExitoOscuro, and zero keeps the grid default.
                    if (c.Diferencia != 0)
                        _grid.Rows[idx].Cells["Diferencia"].Style.ForeColor = c.Diferencia < 0 ? UiTheme.Peligro : UiTheme.ExitoOscuro;
                    // Totals add raw decimals, not formatted text. For example, cuts with
                    // differences -20 and 5 give an accumulated -15.
                    n++; totalV += c.TotalVentas; totalDif += c.Diferencia;
                }

                _lblResumen.Text = "Turnos cerrados: " + n + "    Ventas: " + UiTheme.Money(totalV) + "    Diferencia acumulada: " + UiTheme.Money(totalDif);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
