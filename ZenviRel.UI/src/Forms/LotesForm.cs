/*
 * Lists every lot of one product in a grid and lets the user add, edit or delete lots through a
 * modal LoteEditForm. Cargar rebuilds the grid from the lot service and stores each Lote in its
 * row's Tag, which Sel, Editar, Eliminar and the Resaltar colouring all read back. The status text
 * and the row colour follow one rule: an expired lot comes first, then a lot within the service's
 * alert-day threshold, and anything else counts as current. A confirmed add, edit or delete ends
 * with Cargar, so the grid and the total are reread from the service.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Forms
{
    /// <summary>Gestión de lotes y caducidades de un producto. Resalta los vencidos y próximos a caducar.</summary>
    public class LotesForm : Form
    {
        private readonly AppServices _s;
        private readonly Producto _producto;
        private DataGridView _grid;
        private Label _lblTotal;
        /// <summary>
        /// Holds the last list returned by the service, while each grid row keeps its own reference
        /// to its lot in Tag.
        /// </summary>
        private List<Lote> _datos = new List<Lote>();

        public LotesForm(AppServices s, Producto producto)
        {
            _s = s; _producto = producto;
            Text = "Lotes y caducidades";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(720, 500);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  Lotes — " + _producto.Nombre, ForeColor = Color.White, Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });

            _grid = new DataGridView { Dock = DockStyle.Fill }; UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            // Only the lot code column fills the spare width; the other columns keep fixed widths
            // because automatic sizing is turned off above.
            _grid.Columns.Add(Col("Lote", "Lote", 160, fill: true));
            _grid.Columns.Add(Col("Caducidad", "Caducidad", 130));
            _grid.Columns.Add(Col("Dias", "Días", 90));
            _grid.Columns.Add(Col("Cantidad", "Cantidad", 110, right: true));
            _grid.Columns.Add(Col("Estado", "Estado", 140));
            // Double-clicks on the header report RowIndex -1 and are ignored.
            _grid.CellDoubleClick += (a, e) => { if (e.RowIndex >= 0) Editar(); };
            _grid.CellFormatting += Resaltar;

            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8) };
            bar.Controls.Add(Boton("Nuevo lote", UiTheme.Primario, () => Nuevo()));
            bar.Controls.Add(Boton("Editar", UiTheme.Acento, () => Editar()));
            bar.Controls.Add(Boton("Eliminar", UiTheme.Peligro, () => Eliminar()));
            _lblTotal = new Label { Text = "", AutoSize = true, Margin = new Padding(16, 18, 0, 0), Font = UiTheme.FuenteGrande };
            bar.Controls.Add(_lblTotal);

            // Docking is laid out from the last added control backwards, so the header and the
            // button bar claim their edges first and the grid, added first, fills what remains.
            Controls.Add(_grid); Controls.Add(bar); Controls.Add(header);
            Cargar();
        }

        private Button Boton(string t, Color c, Action a)
        {
            var b = new Button { Text = t, Width = 140, Height = 42, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c);
            b.Click += (s, e) => a();
            return b;
        }

        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false, bool right = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        private void Cargar()
        {
            // Passing soloActivos: false lists the product's lots without limiting them to active
            // ones.
            _datos = _s.Lotes.ListarPorProducto(_producto.Id, soloActivos: false);
            int alerta = _s.Lotes.DiasAlerta;
            _grid.Rows.Clear();
            foreach (var l in _datos)
            {
                string cad = l.FechaCaducidad.HasValue ? l.FechaCaducidad.Value.ToString("dd/MM/yyyy") : "—";
                string dias = l.DiasParaCaducar.HasValue ? l.DiasParaCaducar.Value.ToString() : "—";
                // Expired wins over everything; otherwise a known day count at or under the alert
                // threshold is flagged. With DiasAlerta 30, 12 days gives "Por caducar", 30 days
                // does too, 45 gives "Vigente", and a lot with no expiry date is "Vigente".
                string estado = l.Caducado ? "CADUCADO" : (l.DiasParaCaducar.HasValue && l.DiasParaCaducar.Value <= alerta ? "Por caducar" : "Vigente");
                // Rows.Add returns the new row's index, which attaches the Lote to that row's Tag
                // for later selection and colouring; an empty code shows a placeholder.
                _grid.Rows[_grid.Rows.Add(string.IsNullOrEmpty(l.CodigoLote) ? "(sin lote)" : l.CodigoLote, cad, dias, l.Cantidad.ToString("0.###"), estado)].Tag = l;
            }
            // The total comes from the service for the whole product and is not summed from the
            // grid rows.
            _lblTotal.Text = "Existencia por lotes: " + _s.Lotes.ExistenciaTotal(_producto.Id).ToString("0.###");
        }

        private void Resaltar(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // CellFormatting also fires for header cells (index -1) and while rows are being
            // rebuilt, so rows without a lot in Tag are skipped.
            if (e.RowIndex < 0 || !(_grid.Rows[e.RowIndex].Tag is Lote l)) return;
            int alerta = _s.Lotes.DiasAlerta;
            // These are the same thresholds as the Estado text in Cargar, so the colour matches
            // the status column; rows that meet neither condition keep the grid's default colour.
            if (l.Caducado) _grid.Rows[e.RowIndex].DefaultCellStyle.ForeColor = UiTheme.Peligro;
            else if (l.DiasParaCaducar.HasValue && l.DiasParaCaducar.Value <= alerta) _grid.Rows[e.RowIndex].DefaultCellStyle.ForeColor = UiTheme.Advertencia;
        }

        /// <summary>
        /// Returns the lot behind the current row, or null when there is no current row or its Tag
        /// holds no Lote.
        /// </summary>
        private Lote Sel()
        {
            if (_grid.CurrentRow == null) return null;
            return _grid.CurrentRow.Tag as Lote;
        }

        /// <summary>
        /// A null lot puts LoteEditForm in create mode, and the grid reloads only when the dialog
        /// ends with OK.
        /// </summary>
        private void Nuevo() { using (var f = new LoteEditForm(_s, _producto, null)) { if (f.ShowDialog(this) == DialogResult.OK) Cargar(); } }

        private void Editar()
        {
            var l = Sel(); if (l == null) return;
            using (var f = new LoteEditForm(_s, _producto, l)) { if (f.ShowDialog(this) == DialogResult.OK) Cargar(); }
        }

        private void Eliminar()
        {
            var l = Sel(); if (l == null) return;
            // Nothing is deleted unless the user answers Yes.
            if (MessageBox.Show("¿Eliminar el lote '" + (l.CodigoLote ?? "(sin lote)") + "'?", "ZenviRel", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            _s.Lotes.Eliminar(l.Id);
            Cargar();
        }
    }

    /// <summary>Alta/edición de un lote: código, caducidad y cantidad.</summary>
    public class LoteEditForm : Form
    {
        private readonly AppServices _s;
        private readonly Producto _producto;
        /// <summary>
        /// Holds the lot being edited, or a new one built in the constructor; Guardar writes the
        /// form's values straight into it.
        /// </summary>
        private readonly Lote _lote;
        private readonly bool _esNuevo;
        private TextBox _txtLote, _txtCantidad, _txtCosto;
        private DateTimePicker _dtCaducidad;

        public LoteEditForm(AppServices s, Producto producto, Lote lote)
        {
            // A null lot means create mode, and the new lot is bound to this product and starts
            // active.
            _s = s; _producto = producto; _esNuevo = lote == null;
            _lote = lote ?? new Lote { ProductoId = producto.Id, Activo = true };
            Text = _esNuevo ? "Nuevo lote" : "Editar lote";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(400, 320);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            int y = 16;
            _txtLote = Campo("Código de lote (opcional)", ref y);
            Controls.Add(new Label { Text = "Fecha de caducidad", Left = 24, Top = y, Width = 352 }); y += 22;
            // The picker's checkbox decides whether the lot has an expiry date at all; if it is
            // unchecked, Guardar stores null.
            _dtCaducidad = new DateTimePicker { Left = 24, Top = y, Width = 352, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = true };
            Controls.Add(_dtCaducidad); y += 44;
            _txtCantidad = Campo("Cantidad (piezas)", ref y);
            _txtCosto = Campo("Costo unitario (opcional)", ref y);

            var btnOk = new Button { Text = "Guardar", Left = 24, Top = 262, Width = 170, Height = 44 };
            var btnCancel = new Button { Text = "Cancelar", Left = 206, Top = 262, Width = 170, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnOk); UiTheme.EstiloBoton(btnCancel, UiTheme.TextoSuave);
            btnOk.Click += (s, e) => Guardar();
            Controls.Add(btnOk); Controls.Add(btnCancel);
            AcceptButton = btnOk; CancelButton = btnCancel;

            _txtLote.Text = _lote.CodigoLote;
            // An existing date is shown checked, and a new lot without a date defaults to twelve
            // months from today, still checked. An existing lot with no date starts unchecked, so
            // saving keeps it without one.
            if (_lote.FechaCaducidad.HasValue) { _dtCaducidad.Checked = true; _dtCaducidad.Value = _lote.FechaCaducidad.Value; }
            else if (_esNuevo) _dtCaducidad.Value = DateTime.Today.AddMonths(12);
            else _dtCaducidad.Checked = false;
            // A zero or negative quantity shows blank for a new lot and "0" when editing. Positive
            // values are formatted in the current culture, so Guardar parses them back with the
            // same culture.
            _txtCantidad.Text = _lote.Cantidad > 0 ? _lote.Cantidad.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) : (_esNuevo ? "" : "0");
            _txtCosto.Text = _lote.Costo > 0 ? _lote.Costo.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) : "";
        }

        /// <summary>
        /// Each call places a label and a text box, then moves y down by 62 px. Starting from 16,
        /// the code box lands at 38, the date picker at 100, the quantity box at 166 and the cost
        /// box at 228, which leaves room for the buttons at 262.
        /// </summary>
        private TextBox Campo(string etq, ref int y)
        {
            Controls.Add(new Label { Text = etq, Left = 24, Top = y, Width = 352 }); y += 22;
            var t = new TextBox { Left = 24, Top = y, Width = 352, Height = 28 }; y += 40;
            Controls.Add(t); return t;
        }

        private void Guardar()
        {
            try
            {
                // TryParse leaves the value at 0 when the text does not parse, and empty text
                // counts as unparsable, so such input is saved as 0 instead of being rejected.
                decimal.TryParse(_txtCantidad.Text.Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out decimal cant);
                decimal.TryParse(_txtCosto.Text.Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out decimal costo);
                _lote.CodigoLote = _txtLote.Text.Trim();
                // Only the date part of the picker's value is stored.
                _lote.FechaCaducidad = _dtCaducidad.Checked ? (DateTime?)_dtCaducidad.Value.Date : null;
                _lote.Cantidad = cant; _lote.Costo = costo;
                _s.Lotes.Guardar(_lote);
                // The OK result is what makes LotesForm reload. If the service throws, its message
                // is shown and the dialog stays open for correction.
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "ZenviRel"); }
        }
    }
}
