/*
 * Collects a counted quantity and a reason for either a product's general stock or one of its
 * lots, and passes them to the aplicar callback given by the opener. The combo holds ItemLote
 * entries pairing a lot, or null for general stock, with its display text, and each selection
 * change refills the current-stock label and the count box. Aplicar checks the input, calls the
 * callback and closes with OK only if nothing threw. Any exception, whether from the checks or
 * from the callback, is shown as a warning.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Forms
{
    /// <summary>
    /// Ajuste de inventario: se elige la existencia general o un lote, se captura la cantidad
    /// contada y el motivo. El cálculo de la diferencia y el guardado los hace quien abre el
    /// formulario, a través de aplicar.
    /// </summary>
    public class AjusteInventarioForm : Form
    {
        private readonly Producto _producto;
        /// <summary>
        /// Receives the chosen lot (null for general stock), the counted quantity and the trimmed
        /// reason; an exception it throws is caught by Aplicar.
        /// </summary>
        private readonly Action<Lote, decimal, string> _aplicar;
        private ComboBox _cboLote;
        private Label _lblActual;
        private TextBox _txtCantidad, _txtMotivo;

        public AjusteInventarioForm(Producto producto, List<Lote> lotes, Action<Lote, decimal, string> aplicar)
        {
            _producto = producto;
            _aplicar = aplicar;
            Text = "Ajustar inventario";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(440, 370);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            Controls.Add(new Label { Text = producto.Nombre, Left = 24, Top = 14, Width = 392, Height = 28, Font = UiTheme.FuenteGrande });
            Controls.Add(new Label { Text = "Ajustar", Left = 24, Top = 52, Width = 392 });
            _cboLote = new ComboBox { Left = 24, Top = 74, Width = 392, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Existencia o lote a ajustar" };
            // The first entry (null lot) is the product's general stock.
            _cboLote.Items.Add(new ItemLote(null, "Existencia general (" + producto.Existencia.ToString("0.###") + ")"));
            // A null lot list leaves only the general stock entry.
            foreach (var l in lotes ?? new List<Lote>())
                _cboLote.Items.Add(new ItemLote(l, "Lote " + (string.IsNullOrEmpty(l.CodigoLote) ? "(sin lote)" : l.CodigoLote) +
                    (l.FechaCaducidad.HasValue ? " · cad. " + l.FechaCaducidad.Value.ToString("dd/MM/yyyy") : "") +
                    " (" + l.Cantidad.ToString("0.###") + ")" + (l.Activo ? "" : " · inactivo")));
            _cboLote.SelectedIndexChanged += (a, b) => MostrarActual();
            Controls.Add(_cboLote);

            _lblActual = new Label { Left = 24, Top = 112, Width = 392, ForeColor = UiTheme.TextoSuave };
            Controls.Add(_lblActual);
            Controls.Add(new Label { Text = "Cantidad contada (existencia real) *", Left = 24, Top = 140, Width = 392 });
            _txtCantidad = new TextBox { Left = 24, Top = 162, Width = 392, Height = 28, AccessibleName = "Cantidad contada" };
            Controls.Add(_txtCantidad);
            Controls.Add(new Label { Text = "Motivo *", Left = 24, Top = 202, Width = 392 });
            _txtMotivo = new TextBox { Left = 24, Top = 224, Width = 392, Height = 28, MaxLength = 200, AccessibleName = "Motivo del ajuste" };
            Controls.Add(_txtMotivo);

            var ok = new Button { Text = "Aplicar ajuste", Left = 24, Top = 300, Width = 190, Height = 44 };
            var cancel = new Button { Text = "Cancelar", Left = 226, Top = 300, Width = 190, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(ok); UiTheme.EstiloBoton(cancel, UiTheme.TextoSuave);
            ok.Click += (a, b) => Aplicar();
            Controls.Add(ok); Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;

            // Setting the index raises SelectedIndexChanged, which fills the label and the count
            // box for general stock before the form is shown.
            _cboLote.SelectedIndex = 0;
            Shown += (a, b) => { _txtCantidad.Focus(); _txtCantidad.SelectAll(); };
        }

        /// <summary>
        /// Null means general stock; the cast holds because the combo contains only ItemLote
        /// entries.
        /// </summary>
        private Lote LoteElegido => ((ItemLote)_cboLote.SelectedItem).Lote;

        /// <summary>The count box starts at the current quantity of the chosen place.</summary>
        private void MostrarActual()
        {
            // With the general entry selected the lot is null, so the product's stock is used.
            decimal actual = LoteElegido?.Cantidad ?? _producto.Existencia;
            _lblActual.Text = "Existencia actual: " + actual.ToString("0.###");
            // The 0.### format drops trailing zeros, so 12.500 shows as 12.5 and 3.0 as 3.
            _txtCantidad.Text = actual.ToString("0.###");
        }

        private void Aplicar()
        {
            try
            {
                // Parsing happens inside the try, so a rejected count is reported in the same
                // warning box as any other error.
                decimal cantidad = ProductoInputParser.DecimalNoNegativo(_txtCantidad.Text, "Cantidad contada", obligatorio: true);
                // A blank or whitespace-only reason is refused; a valid one is passed on trimmed.
                if (string.IsNullOrWhiteSpace(_txtMotivo.Text)) throw new ArgumentException("Escribe el motivo del ajuste.");
                _aplicar(LoteElegido, cantidad, _txtMotivo.Text.Trim());
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex)
            {
                // The dialog stays open with what was typed.
                MessageBox.Show(this, ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Combo item whose ToString supplies the shown text while keeping the lot object for
        /// LoteElegido.
        /// </summary>
        private class ItemLote
        {
            public Lote Lote { get; }
            private readonly string _texto;
            public ItemLote(Lote lote, string texto) { Lote = lote; _texto = texto; }
            public override string ToString() { return _texto; }
        }
    }
}
