/*
 * Collects a lot code and an optional expiry date for one received item in a small modal dialog.
 * The caller checks for DialogResult.OK and then reads CodigoLote and Caducidad, since the form
 * performs no validation of its own.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenviRel.UI.Forms
{
    /// <summary>Captura minimalista de lote y caducidad al recibir mercancía.</summary>
    internal sealed class LoteRecepcionForm : Form
    {
        private readonly TextBox codigo = new TextBox { MaxLength = 80, Width = 195, AccessibleName = "Código del lote" };
        /// <summary>
        /// Starts unchecked, so Caducidad stays null unless the user ticks the box.
        /// </summary>
        private readonly DateTimePicker caducidad = new DateTimePicker { ShowCheckBox = true, Checked = false, Format = DateTimePickerFormat.Short };

        internal LoteRecepcionForm()
        {
            Text = "Lote y caducidad";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(405, 157);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;
            // After 20 px of padding, the 405 px width splits into about 173 px and 212 px, so the
            // 195 px lot box fits in the right column.
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(10) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            grid.Controls.Add(new Label { Text = "Lote", AutoSize = true }, 0, 0);
            grid.Controls.Add(codigo, 1, 0);
            grid.Controls.Add(new Label { Text = "Caducidad", AutoSize = true }, 0, 1);
            caducidad.AccessibleName = "Fecha de caducidad";
            grid.Controls.Add(caducidad, 1, 1);
            var aceptar = new Button { Text = "Agregar partida", AutoSize = true, DialogResult = DialogResult.OK };
            var cancelar = new Button { Text = "Cancelar", AutoSize = true, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(aceptar);
            UiTheme.EstiloBoton(cancelar, UiTheme.Acento);
            grid.Controls.Add(cancelar, 0, 2);
            grid.Controls.Add(aceptar, 1, 2);
            Controls.Add(grid);
            AcceptButton = aceptar;
            CancelButton = cancelar;
        }

        /// <summary>
        /// Trimmed text, which is an empty string when only spaces were typed.
        /// </summary>
        internal string CodigoLote => codigo.Text.Trim();
        /// <summary>
        /// .Date drops the time part, so a ticked picker yields midnight of the chosen day.
        /// </summary>
        internal DateTime? Caducidad => caducidad.Checked ? caducidad.Value.Date : null;
    }
}
