/*
 * Records cash put into or taken out of the open cash session and lists that session's movements.
 * The header and every call use the session's current cash record, so the form expects one to be
 * open when it is created. Registrar validates amount and reason, checks the extra permission for
 * outflows, and records the movement and an audit entry. It then clears the inputs and reloads the
 * list through Cargar.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ZenviRel.UI.Forms
{
    /// <summary>
    /// Caja abierta: entradas y salidas de efectivo con motivo, y los movimientos de la sesión.
    /// </summary>
    public class MovimientoCajaForm : Form
    {
        private readonly AppServices _s;
        private RadioButton _rbEntrada, _rbSalida;
        private TextBox _txtMonto, _txtMotivo;
        private DataGridView _grid;

        public MovimientoCajaForm(AppServices s)
        {
            _s = s;
            Text = "Caja";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(760, 520);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            Icon = UiTheme.AppIcon;

            // Read at once for the header, so the form must be created while a cash session is
            // open.
            var caja = _s.Session.CajaActual;
            var hdr = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            hdr.Controls.Add(new Label { Text = "  Caja abierta desde " + caja.FechaApertura.ToString("dd/MM/yyyy HH:mm") +
                "  ·  Fondo " + UiTheme.Money(caja.MontoInicial), ForeColor = Color.White, Font = UiTheme.FuenteGrande,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });

            var captura = new Panel { Dock = DockStyle.Top, Height = 150, Padding = new Padding(12) };
            _rbEntrada = new RadioButton { Text = "Entrada de efectivo", Left = 16, Top = 12, Width = 200, Checked = true };
            _rbSalida = new RadioButton { Text = "Salida de efectivo", Left = 230, Top = 12, Width = 200 };
            captura.Controls.Add(_rbEntrada); captura.Controls.Add(_rbSalida);
            captura.Controls.Add(new Label { Text = "Monto:", Left = 16, Top = 48, Width = 180 });
            _txtMonto = new TextBox { Left = 16, Top = 72, Width = 180, Height = 30, Font = UiTheme.FuenteGrande };
            captura.Controls.Add(_txtMonto);
            captura.Controls.Add(new Label { Text = "Motivo:", Left = 212, Top = 48, Width = 520 });
            _txtMotivo = new TextBox { Left = 212, Top = 74, Width = 520, Height = 28 };
            captura.Controls.Add(_txtMotivo);
            var registrar = new Button { Text = "Registrar", Left = 16, Top = 110, Width = 180, Height = 34 };
            UiTheme.EstiloBoton(registrar, UiTheme.Exito); registrar.Height = 34;
            registrar.Click += (a, b) => Registrar();
            captura.Controls.Add(registrar);

            var titulo = new Label { Dock = DockStyle.Top, Height = 26, Text = "  Movimientos de la sesión", Font = new Font("Segoe UI", 11, FontStyle.Bold), ForeColor = UiTheme.Primario };
            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            // The first column is titled Hora and shows only the time, as the list covers a single
            // session.
            _grid.Columns.Add("Fecha", "Hora");
            _grid.Columns.Add("Tipo", "Tipo");
            _grid.Columns.Add("Monto", "Monto");
            _grid.Columns.Add("Motivo", "Motivo");
            _grid.Columns["Monto"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            // When the grid fills its width, Motivo's weight of 250 against the default 100 gives
            // it about two and a half times the share of each other column.
            _grid.Columns["Motivo"].FillWeight = 250;

            var pie = new Panel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(10, 8, 10, 8) };
            var cerrar = new Button { Text = "Cerrar", Dock = DockStyle.Right, Width = 140, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(cerrar, UiTheme.TextoSuave);
            pie.Controls.Add(cerrar);
            // Enter registers the movement and Escape closes the form.
            AcceptButton = registrar; CancelButton = cerrar;

            // Controls are added from the filling grid up to the header, so each docked panel
            // takes its edge before the grid takes the rest.
            Controls.Add(_grid); Controls.Add(titulo); Controls.Add(pie); Controls.Add(captura); Controls.Add(hdr);
            Cargar();
            // Focus goes to the amount once the form is visible, ready for typing.
            Shown += (a, b) => _txtMonto.Focus();
        }

        private void Cargar()
        {
            // Rebuilt from scratch on each call, so running it after every movement shows no
            // duplicates.
            _grid.Rows.Clear();
            // Lists only the movements of the current cash record.
            foreach (var m in _s.Caja.ListarMovimientos(_s.Session.CajaActual.Id))
            {
                // Outflows are shown negative so the column reads as cash in and out of the drawer.
                _grid.Rows.Add(m.Fecha.ToString("HH:mm"), m.Tipo,
                    UiTheme.Money(m.Tipo == "salida" ? -m.Monto : m.Monto), m.Motivo);
            }
        }

        private void Registrar()
        {
            // The amount is read in the current culture after dropping dollar signs and outer
            // spaces, so with comma grouping $1,250.50 becomes 1250.50; text that will not parse,
            // zero and negatives are all refused.
            if (!decimal.TryParse((_txtMonto.Text ?? "").Replace("$", "").Trim(), NumberStyles.Number,
                CultureInfo.CurrentCulture, out var monto) || monto <= 0)
            {
                MessageBox.Show("Escribe un monto mayor a cero.", "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // A reason made only of spaces counts as empty.
            if (string.IsNullOrWhiteSpace(_txtMotivo.Text))
            {
                MessageBox.Show("Escribe el motivo del movimiento.", "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            bool salida = _rbSalida.Checked;
            // Taking cash out needs its own permission; putting cash in does not.
            if (salida && !PermisoHelper.Asegurar(_s, this, "caja.salida", "Salida de efectivo")) return;
            // Both ids are taken from the session here and used for the movement and its audit
            // entry.
            int usuario = _s.Session.UsuarioActual.Id, caja = _s.Session.CajaActual.Id;
            try
            {
                // The movement and its audit entry share one try, so a failure in either shows the
                // message and skips the reset below, keeping the inputs.
                if (salida) _s.Caja.RegistrarSalida(caja, monto, _txtMotivo.Text, usuario);
                else _s.Caja.RegistrarEntrada(caja, monto, _txtMotivo.Text, usuario);
                // The audit entry names the action by direction and the cash record id, with the
                // amount as money and the trimmed reason.
                _s.Auditoria.Registrar(usuario, salida ? "caja.salida" : "caja.entrada", "movimientos_caja", caja.ToString(),
                    UiTheme.Money(monto) + " · " + _txtMotivo.Text.Trim());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // After success the form goes back to an inflow with empty fields, reloads the list
            // and puts the cursor back on the amount.
            _txtMonto.Clear(); _txtMotivo.Clear(); _rbEntrada.Checked = true;
            Cargar();
            _txtMonto.Focus();
        }
    }
}
