/*
 * Lists the prescriptions filled within a date range and opens the attached picture of the
 * selected one. Cargar asks the Recetas service for the range set in the two pickers, refills the
 * grid and stores each Receta in its row's Tag. VerFoto reads the current row's Tag and opens an
 * ImagenViewerForm when the picture file still exists. The constructor runs Cargar once for the
 * default range of 30 days ago to today, and the Ver button runs it again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Forms
{
    /// <summary>
    /// Libro de recetas surtidas: médico, cédula, paciente y un clic
    /// para ver la foto/escaneo.
    /// </summary>
    public class RecetasForm : Form
    {
        private readonly AppServices _s;
        private readonly DateTimePicker _dtDesde, _dtHasta;
        private readonly DataGridView _grid;
        private List<Receta> _datos = new List<Receta>();

        public RecetasForm(AppServices s)
        {
            _s = s;
            Text = "Recetas surtidas"; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(820, 540);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  Recetas surtidas (libro de control)", ForeColor = Color.White,
                Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });

            var tools = new Panel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(10, 10, 10, 6) };
            tools.Controls.Add(new Label { Text = "Del:", Left = 10, Top = 14, Width = 32 });
            _dtDesde = new DateTimePicker { Left = 44, Top = 10, Width = 130, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(-30) };
            tools.Controls.Add(new Label { Text = "al:", Left = 184, Top = 14, Width = 24 });
            _dtHasta = new DateTimePicker { Left = 210, Top = 10, Width = 130, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            var btnVer = new Button { Text = "Ver", Left = 352, Top = 8, Width = 100, Height = 30 };
            UiTheme.EstiloBoton(btnVer, UiTheme.Primario); btnVer.Height = 30;
            btnVer.Click += (_, __) => Cargar();
            tools.Controls.Add(_dtDesde); tools.Controls.Add(_dtHasta); tools.Controls.Add(btnVer);

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            // Columns keep their fixed widths except Médico, which Col marks to fill whatever
            // width is left.
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.Columns.Add(Col("Fecha", "Fecha", 140));
            _grid.Columns.Add(Col("Folio", "Folio", 90));
            _grid.Columns.Add(Col("Medico", "Médico", 200, fill: true));
            _grid.Columns.Add(Col("Cedula", "Cédula", 100));
            _grid.Columns.Add(Col("Paciente", "Paciente", 140));
            _grid.Columns.Add(Col("Foto", "Receta", 80));
            // Header double-clicks give RowIndex -1 and are ignored. For cell double-clicks,
            // VerFoto then acts on the grid's current row.
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) VerFoto(); };

            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(8) };
            var btnFoto = new Button { Text = "Ver receta (foto)", Width = 200, Height = 40, Margin = new Padding(4) };
            UiTheme.EstiloBoton(btnFoto, UiTheme.Acento);
            btnFoto.Click += (_, __) => VerFoto();
            bottom.Controls.Add(btnFoto);

            // Docked controls are laid out starting with the one added last. So header takes the
            // top edge first, tools sits below it, bottom takes the lower edge and the grid fills
            // the rest.
            Controls.Add(_grid); Controls.Add(bottom); Controls.Add(tools); Controls.Add(header);

            // Runs only after the grid and pickers exist, since Cargar reads both.
            Cargar();
        }

        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            return c;
        }

        private void Cargar()
        {
            // Both pickers pass only their date part, at midnight. Which receta times fall inside
            // that range is decided by Listar.
            _datos = _s.Recetas.Listar(_dtDesde.Value.Date, _dtHasta.Value.Date);
            // Clearing first stops rows from an earlier load from piling up.
            _grid.Rows.Clear();
            foreach (var r in _datos)
            {
                // Fecha shows day/month/year with 24-hour time, and a null Folio shows a dash. The
                // Receta column says only whether a path is stored, not whether the file still
                // exists.
                int i = _grid.Rows.Add(r.Fecha.ToString("dd/MM/yyyy HH:mm"), r.Folio ?? "—", r.Medico, r.Cedula, r.Paciente,
                    string.IsNullOrEmpty(r.ImagenPath) ? "—" : "Sí (foto)");
                _grid.Rows[i].Tag = r;
            }
        }

        private void VerFoto()
        {
            // With no current row, as after an empty load, nothing happens.
            if (_grid.CurrentRow == null) return;
            // Each grid row carries its Receta in Tag, so sorting the grid does not change which
            // receta is opened.
            if (!(_grid.CurrentRow.Tag is Receta r)) return;
            // A stored path whose file is gone gets the same message as a receta with no picture.
            if (string.IsNullOrEmpty(r.ImagenPath) || !File.Exists(r.ImagenPath))
            {
                MessageBox.Show("Esta receta no tiene foto/escaneo adjunto.", "Receta", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The title joins the folio and doctor, and a null Folio adds nothing to it. The
            // viewer is disposed once its modal window closes.
            using (var v = new ImagenViewerForm("Receta — " + r.Folio + "  " + r.Medico, r.ImagenPath))
            {
                v.ShowDialog(this);
            }
        }
    }
}
