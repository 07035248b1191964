/*
 * Shows a summary of a product list and exports it as an Excel or PDF inventory report. The
 * constructor copies the given products into a ReporteInventario, counting the low-stock ones and
 * adding up stock value at cost and at sale price, and shows those totals with the criteria text.
 * Exportar asks for a file path with the extension of the chosen format and passes the prepared
 * report to the reports service. Success closes the dialog with OK; failure leaves it open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Dtos;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Forms
{
    /// <summary>
    /// Exporta a Excel o PDF la lista de productos que muestra Productos, con los filtros que la
    /// produjeron y su valuación.
    /// </summary>
    public class ExportarInventarioForm : Form
    {
        private readonly AppServices _s;
        /// <summary>
        /// Built once in the constructor, so every export from this dialog writes the same totals
        /// and timestamp.
        /// </summary>
        private readonly ReporteInventario _reporte;
        private RadioButton _rbExcel, _rbPdf;

        public ExportarInventarioForm(AppServices s, List<Producto> productos, string criterios)
        {
            _s = s;
            // The list is copied, so adding or removing products in the caller's list afterwards
            // does not change the report; Generado is the moment the dialog opened.
            _reporte = new ReporteInventario { Generado = DateTime.Now, Alcance = criterios, Productos = new List<Producto>(productos) };
            foreach (var p in _reporte.Productos)
            {
                if (p.BajoStock) _reporte.BajoStock++;
                // Value is stock times unit price: 3 units at cost 10 and price 15 add 30 to
                // ValorCosto and 45 to ValorVenta.
                _reporte.ValorCosto += p.Existencia * p.Costo;
                _reporte.ValorVenta += p.Existencia * p.PrecioVenta;
            }

            Text = "Exportar inventario";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(480, 330);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            Controls.Add(new Label { Text = "Exportar inventario", Left = 24, Top = 14, Width = 432, Height = 28, Font = UiTheme.FuenteGrande });
            Controls.Add(new Label { Text = criterios, Left = 24, Top = 48, Width = 432, Height = 40, ForeColor = UiTheme.TextoSuave });
            Controls.Add(new Label
            {
                Text = "Productos: " + _reporte.Productos.Count + "   ·   Bajo stock: " + _reporte.BajoStock +
                    "\nValor a costo: " + UiTheme.Money(_reporte.ValorCosto) +
                    "\nValor a precio de venta: " + UiTheme.Money(_reporte.ValorVenta),
                Left = 24, Top = 92, Width = 432, Height = 66
            });

            _rbExcel = new RadioButton { Text = "Excel (.xlsx)", Left = 24, Top = 172, Width = 180, Checked = true };
            _rbPdf = new RadioButton { Text = "PDF", Left = 220, Top = 172, Width = 180 };
            Controls.Add(_rbExcel); Controls.Add(_rbPdf);

            var ok = new Button { Text = "Exportar...", Left = 24, Top = 262, Width = 210, Height = 44 };
            var cancel = new Button { Text = "Cerrar", Left = 246, Top = 262, Width = 210, Height = 44, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(ok); UiTheme.EstiloBoton(cancel, UiTheme.TextoSuave);
            ok.Click += (a, b) => Exportar();
            Controls.Add(ok); Controls.Add(cancel);
            // Enter starts the export and Escape closes the dialog.
            AcceptButton = ok; CancelButton = cancel;
        }

        private void Exportar()
        {
            bool pdf = _rbPdf.Checked;
            using (var sfd = new SaveFileDialog())
            {
                sfd.Filter = pdf ? "PDF|*.pdf" : "Excel|*.xlsx";
                // The suggested name carries the current date and minute, as inventario_ followed
                // by yyyyMMdd_HHmm and the extension matching the format.
                sfd.FileName = "inventario_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + (pdf ? ".pdf" : ".xlsx");
                // Cancelling the save dialog returns to the form without exporting.
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                // Any exception from the export is shown as a warning, and the dialog stays open
                // for another try.
                try
                {
                    _s.Reportes.ExportarInventario(_reporte, pdf, sfd.FileName);
                    MessageBox.Show(this, "Inventario exportado:\n" + sfd.FileName, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    DialogResult = DialogResult.OK; Close();
                }
                catch (Exception ex) { MessageBox.Show(this, "No se pudo exportar:\n" + ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
        }
    }
}
