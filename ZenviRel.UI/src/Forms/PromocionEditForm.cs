/*
 * Creates or edits a promotion in a fixed-size dialog. The constructor lays the controls out top
 * to bottom with a running y offset. It fills them from the given Promocion, or from a new active
 * one when null is passed. It also links the offer-type combo so the price box is enabled only for
 * the special-price option. Choosing a product opens a product search dialog and writes the chosen
 * Id onto the promotion. Saving copies the controls back into that same object and calls Crear or
 * Actualizar, depending on whether the constructor got null. The dialog closes with OK only when
 * that call does not throw.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Models;
using ZenviRel.Services;
namespace ZenviRel.UI.Forms
{
    public class PromocionEditForm : Form
    {
        /// <summary>
        /// _esNuevo is fixed at construction from whether promo was null, and it picks both the
        /// window title and Crear versus Actualizar in Guardar.
        /// </summary>
        private readonly AppServices _s; private readonly Promocion _p; private readonly bool _esNuevo;
        private TextBox _txtNombre, _txtPrecio; private ComboBox _cboTipo; private Label _lblProducto;
        private CheckBox _chkActiva; private DateTimePicker _dtDesde, _dtHasta;
        public PromocionEditForm(AppServices s, Promocion promo)
        {
            _s = s; _esNuevo = promo == null;
            _p = promo ?? new Promocion { Activa = true };
            Text = _esNuevo ? "Nueva promoción" : "Editar promoción";
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ClientSize = new Size(420, 455);
            BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
            int y = 16;
            _txtNombre = Campo("Nombre de la promoción *", ref y);
            Controls.Add(new Label { Text = "Producto *", Left = 24, Top = y, Width = 372 }); y += 22;
            _lblProducto = new Label { Left = 24, Top = y, Width = 250, Height = 28, BorderStyle = BorderStyle.FixedSingle, TextAlign = ContentAlignment.MiddleLeft, Text = "(ninguno)" };
            var btn = new Button { Left = 282, Top = y, Width = 114, Height = 28, Text = "Elegir..." };
            UiTheme.EstiloBoton(btn, UiTheme.Acento); btn.Height = 28; btn.Click += (a, b) => ElegirProducto();
            Controls.Add(_lblProducto); Controls.Add(btn); y += 40;
            Controls.Add(new Label { Text = "Tipo de oferta *", Left = 24, Top = y, Width = 372 }); y += 22;
            _cboTipo = new ComboBox { Left = 24, Top = y, Width = 372, DropDownStyle = ComboBoxStyle.DropDownList };
            _cboTipo.Items.AddRange(new object[] { "Precio especial", "2x1 del mismo producto" });
            // Any Tipo other than "dos_por_uno", including the null Tipo of a new promotion,
            // selects index 0, the special-price option.
            _cboTipo.SelectedIndex = _p.Tipo == "dos_por_uno" ? 1 : 0;
            Controls.Add(_cboTipo); y += 40;
            _txtPrecio = Campo("Precio especial *", ref y);
            _cboTipo.SelectedIndexChanged += (a, b) => { _txtPrecio.Enabled = _cboTipo.SelectedIndex == 0; };
            // The handler above only fires on a change, so the starting enabled state has to be
            // set here once.
            _txtPrecio.Enabled = _cboTipo.SelectedIndex == 0;
            _chkActiva = new CheckBox { Text = "Promoción activa", Left = 24, Top = y, Width = 250, Checked = _p.Activa }; y += 34;
            Controls.Add(_chkActiva);
            Controls.Add(new Label { Text = "Vigencia (opcional, marca la casilla):", Left = 24, Top = y, Width = 372 }); y += 22;
            _dtDesde = new DateTimePicker { Left = 24, Top = y, Width = 180, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false };
            _dtHasta = new DateTimePicker { Left = 216, Top = y, Width = 180, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false };
            Controls.Add(_dtDesde); Controls.Add(_dtHasta); y += 44;
            // The buttons use a fixed Top instead of y. The layout above leaves y at 364 (16, +62,
            // +62, +62, +34, +22, +44), so 404 sits below the date pickers.
            var ok = new Button { Text = "Guardar", Left = 24, Top = 404, Width = 180, Height = 44 };
            var cancel = new Button { Text = "Cancelar", Left = 216, Top = 404, Width = 180, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(ok); UiTheme.EstiloBoton(cancel, UiTheme.TextoSuave);
            ok.Click += (a, b) => Guardar(); Controls.Add(ok); Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
            _txtNombre.Text = _p.Nombre;
            // A price of zero or less is shown as an empty box rather than "0.00".
            _txtPrecio.Text = _p.PrecioPromo > 0 ? _p.PrecioPromo.ToString("0.00") : "";
            if (_p.ProductoId > 0)
            {
                var prod = _s.Productos.ObtenerPorId(_p.ProductoId);
                // If the stored product id no longer resolves, the label still shows the id so the
                // link is visible.
                _lblProducto.Text = prod != null ? prod.Nombre : "(producto " + _p.ProductoId + ")";
            }
            // The pickers start unchecked, so a promotion with no dates keeps its validity window
            // open. Checking a box restores the stored bound.
            if (_p.Desde.HasValue) { _dtDesde.Checked = true; _dtDesde.Value = _p.Desde.Value; }
            if (_p.Hasta.HasValue) { _dtHasta.Checked = true; _dtHasta.Value = _p.Hasta.Value; }
        }
        private TextBox Campo(string etq, ref int y)
        {
            var lbl = new Label { Text = etq, Left = 24, Top = y, Width = 372 }; y += 22;
            var txt = new TextBox { Left = 24, Top = y, Width = 372, Height = 28 }; y += 40;
            Controls.Add(lbl); Controls.Add(txt); return txt;
        }
        private void ElegirProducto()
        {
            using (var f = new BuscarProductoForm(_s, ""))
                if (f.ShowDialog(this) == DialogResult.OK && f.Seleccionado != null)
                {
                    // The chosen Id goes straight onto _p, before Guardar runs. The label shows
                    // the name, not the id.
                    _p.ProductoId = f.Seleccionado.Id;
                    _lblProducto.Text = f.Seleccionado.Nombre;
                }
        }
        private void Guardar()
        {
            try
            {
                decimal precio; decimal.TryParse(_txtPrecio.Text.Trim(), out precio);
                _p.Nombre = _txtNombre.Text.Trim();
                _p.Tipo = _cboTipo.SelectedIndex == 1 ? "dos_por_uno" : "precio_especial";
                // A 2x1 offer always stores a price of 0, whatever is typed in the disabled price
                // box.
                _p.PrecioPromo = _p.Tipo == "dos_por_uno" ? 0 : precio;
                _p.Activa = _chkActiva.Checked;
                _p.Desde = _dtDesde.Checked ? (DateTime?)_dtDesde.Value.Date : null;
                // The end date is stretched to the last second of the chosen day, so the whole day
                // counts. Picking the 10th stores the 10th at 23:59:59.
                _p.Hasta = _dtHasta.Checked ? (DateTime?)_dtHasta.Value.Date.AddDays(1).AddSeconds(-1) : null;
                if (_esNuevo) _s.Promociones.Crear(_p); else _s.Promociones.Actualizar(_p);
                // OK is set only after Crear or Actualizar returns. An exception skips this line
                // and leaves the dialog open with the message shown.
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "ZenviRel"); }
        }
    }
}
