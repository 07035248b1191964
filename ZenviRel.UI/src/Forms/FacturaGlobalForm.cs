/*
 * Sums the uninvoiced sales in a date range and stamps them as one global CFDI. The constructor
 * builds the controls, presets the range from the chosen periodicity and computes a first summary.
 * After that, a new periodicity resets the range, and any date change or the Calcular button
 * recomputes. Calcular alone decides whether stamping is allowed. Timbrar sends the range, the
 * periodicity key, MesesSat and the end date's year to the stamping service, then audits, offers
 * the PDF and recomputes.
 */
using System;
using System.Windows.Forms;
using ZenviRel.Core.Dtos;
using ZenviRel.UI.Controls;

namespace ZenviRel.UI.Forms
{
    /// <summary>
    /// Factura global: suma las ventas sin facturar del periodo y las timbra
    /// como un CFDI global al público en general.
    /// Periodicidad: diario / semanal / quincenal / mensual / bimestral.
    /// </summary>
    public class FacturaGlobalForm : Form
    {
        private readonly AppServices _s;
        private ComboBox _cboPeriodicidad = null!;
        private DateTimePicker _dtDesde = null!;
        private DateTimePicker _dtHasta = null!;
        private Label _lblResumen = null!;
        private Button _btnTimbrar = null!;

        /// <summary>
        /// Each entry pairs the periodicity key sent with the invoice with the label shown. The
        /// combo lists the labels in this same order, so a combo index maps straight back to its
        /// key through ClavePeriodicidad.
        /// </summary>
        private static readonly string[][] Periodicidades = new[]
        {
            new[] { "01", "Diario" },
            new[] { "02", "Semanal" },
            new[] { "03", "Quincenal" },
            new[] { "04", "Mensual" },
            new[] { "05", "Bimestral" }
        };

        public FacturaGlobalForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            // AjustarRango runs only after ConstruirUi has created both pickers. Its date changes
            // fire ValueChanged and recompute along the way.
            AjustarRango();
            // Explicit call so the summary and the stamp button are set even when the preset dates
            // leave the pickers' values unchanged.
            Calcular();
        }

        private void ConstruirUi()
        {
            Text = "Factura global (público en general)";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new System.Drawing.Size(460, 300);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            int y = 18;
            Controls.Add(new Label { Text = "Periodicidad", Left = 20, Top = y, Width = 200 });
            y += 24;
            _cboPeriodicidad = new ComboBox { Left = 20, Top = y, Width = 240, DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (var p in Periodicidades) _cboPeriodicidad.Items.Add(p[1]);
            // The index is set before the handler is attached, so selecting the default does not
            // call AjustarRango while the date pickers are still unassigned.
            _cboPeriodicidad.SelectedIndex = 0;
            _cboPeriodicidad.SelectedIndexChanged += (_, _) => { AjustarRango(); Calcular(); };
            Controls.Add(_cboPeriodicidad);
            y += 40;

            Controls.Add(new Label { Text = "Del:", Left = 20, Top = y + 4, Width = 32 });
            _dtDesde = new DateTimePicker { Left = 56, Top = y, Width = 150, Format = DateTimePickerFormat.Short };
            Controls.Add(new Label { Text = "Al:", Left = 220, Top = y + 4, Width = 26 });
            _dtHasta = new DateTimePicker { Left = 250, Top = y, Width = 150, Format = DateTimePickerFormat.Short };
            _dtDesde.ValueChanged += (_, _) => Calcular();
            _dtHasta.ValueChanged += (_, _) => Calcular();
            Controls.Add(_dtDesde);
            Controls.Add(_dtHasta);
            y += 44;

            var btnCalc = new Button { Text = "Calcular", Left = 20, Top = y, Width = 120, Height = 32 };
            btnCalc.Click += (_, _) => Calcular();
            Controls.Add(btnCalc);
            y += 44;

            _lblResumen = new Label
            {
                Left = 20, Top = y, Width = 420, Height = 40,
                Font = UiTheme.FuenteBase, ForeColor = UiTheme.Primario
            };
            Controls.Add(_lblResumen);
            y += 46;

            _btnTimbrar = new Button
            {
                Text = "Timbrar factura global",
                Left = 20, Top = y, Width = 240, Height = 38
            };
            UiTheme.EstiloBoton(_btnTimbrar);
            _btnTimbrar.Click += (_, _) => Timbrar();
            var btnCerrar = new Button
            {
                Text = "Cerrar",
                Left = 280, Top = y, Width = 120, Height = 38
            };
            UiTheme.EstiloBoton(btnCerrar, UiTheme.TextoSuave);
            btnCerrar.Click += (_, _) => Close();
            Controls.Add(_btnTimbrar);
            Controls.Add(btnCerrar);
        }

        /// <summary>
        /// Key of the selected periodicity. For example, index 3 (Mensual) gives "04".
        /// </summary>
        private string ClavePeriodicidad => Periodicidades[_cboPeriodicidad.SelectedIndex][0];

        private void AjustarRango()
        {
            // Ranges are inclusive and use today's date with no time part. Setting Desde before
            // Hasta means Calcular briefly runs with the new start and the old end.
            var hoy = DateTime.Today;
            switch (ClavePeriodicidad)
            {
                case "01": // Diario: hoy.
                    _dtDesde.Value = hoy;
                    _dtHasta.Value = hoy;
                    break;
                case "02": // Semanal: últimos 7 días.
                    // Six days back plus today makes seven days: on the 10th, the range is the 4th
                    // through the 10th.
                    _dtDesde.Value = hoy.AddDays(-6);
                    _dtHasta.Value = hoy;
                    break;
                case "03": // Quincenal: últimos 15 días.
                    _dtDesde.Value = hoy.AddDays(-14);
                    _dtHasta.Value = hoy;
                    break;
                case "04": // Mensual: este mes.
                    _dtDesde.Value = new DateTime(hoy.Year, hoy.Month, 1);
                    // Last day of the month: the first of next month minus one day, so February
                    // 2024 ends on the 29th.
                    _dtHasta.Value = new DateTime(hoy.Year, hoy.Month, 1).AddMonths(1).AddDays(-1);
                    break;
                case "05": // Bimestral: el bimestre en curso.
                    // Bimesters start on odd months. In April (4) the start is March, giving March
                    // 1 through April 30; in March (3) the start stays March.
                    int mesIni = hoy.Month % 2 == 0 ? hoy.Month - 1 : hoy.Month;
                    _dtDesde.Value = new DateTime(hoy.Year, mesIni, 1);
                    _dtHasta.Value = new DateTime(hoy.Year, mesIni, 1).AddMonths(2).AddDays(-1);
                    break;
            }
        }

        private void Calcular()
        {
            try
            {
                // Only the count and the summed Total of the returned sales are used here.
                var ventas = _s.Timbrado.VentasParaGlobal(_dtDesde.Value, _dtHasta.Value);
                decimal total = 0;
                foreach (var v in ventas) total += v.Total;
                _lblResumen.Text = $"Ventas sin facturar en el periodo: {ventas.Count}\n" +
                                   $"Total a facturar: {UiTheme.Money(total)}";
                // Stamping is enabled only when there is at least one sale; an empty range or an
                // error keeps it disabled.
                _btnTimbrar.Enabled = ventas.Count > 0;
            }
            catch (Exception ex)
            {
                // A failed query is shown in the summary label instead of a dialog.
                _lblResumen.Text = ex.Message;
                _btnTimbrar.Enabled = false;
            }
        }

        // Meses que ampara el comprobante: el mes de la fecha final ("01".."12");
        // en bimestral, el par del bimestre en curso
        // ("13".."18" mapeando enero-feb, mar-abr, may-jun, jul-ago, sep-oct,
        // nov-dic).
        private string MesesSat()
        {
            // Uses the end date, not today, so a range edited by hand still gives the month it
            // ends in.
            var hoy = _dtHasta.Value;
            if (ClavePeriodicidad == "05") // Bimestral.
                return (13 + (hoy.Month - 1) / 2).ToString();
            return hoy.Month.ToString("00");
        }

        private void Timbrar()
        {
            var confirm = MessageBox.Show(
                "¿Generar y timbrar la factura global del periodo?\n\nGastará un timbre.",
                "Factura global", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes) return;

            Cursor = Cursors.WaitCursor;
            try
            {
                // The year comes from the end date, matching the month that MesesSat derives from
                // it.
                var r = _s.Timbrado.TimbrarGlobal(_dtDesde.Value, _dtHasta.Value,
                    ClavePeriodicidad, MesesSat(), _dtHasta.Value.Year.ToString());
                Cursor = Cursors.Default;
                // On rejection, the result's message is shown and nothing is audited; the finally
                // block restores the cursor.
                if (!r.Ok)
                {
                    MessageBox.Show("El PAC rechazó la factura global:\n\n" + r.Mensaje,
                        "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The audit entry uses the logged-in user and the returned UUID; the ! asserts
                // that a user is present in the session.
                _s.Auditoria.Registrar(_s.Session.UsuarioActual!.Id, "cfdi.global", "cfdi", null, r.Uuid);
                MessageBox.Show($"Factura global timbrada.\n\nUUID: {r.Uuid}\nTimbres restantes: {r.FoliosRestantes}",
                    "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                GuardarPdf(r.Documento);
                // Recomputes the summary and the button state for the same range after stamping.
                Calcular();
            }
            catch (Exception ex)
            {
                // Exceptions from the service call or the audit entry are reported here rather
                // than thrown.
                Cursor = Cursors.Default;
                MessageBox.Show("No se pudo timbrar la global:\n\n" + ex.Message,
                    "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>Ofrece guardar la factura global en PDF y abrirla.</summary>
        private void GuardarPdf(ZenviRel.Core.Models.CfdiDocumento doc)
        {
            try
            {
                using var sfd = new SaveFileDialog
                {
                    Filter = "PDF (*.pdf)|*.pdf",
                    FileName = $"CFDI_GLOBAL_{doc.Serie}{doc.Folio}.pdf"
                };
                // Cancelling the save dialog skips the PDF without a message.
                if (sfd.ShowDialog() != DialogResult.OK) return;
                _s.Timbrado.GenerarPdf(doc, sfd.FileName);
                if (MessageBox.Show($"PDF guardado:\n{sfd.FileName}\n\n¿Abrirlo ahora?",
                        "ZenviRel", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    System.Diagnostics.Process.Start(sfd.FileName);
                }
            }
            catch (Exception ex)
            {
                // Errors generating or opening the PDF stop here, so they never reach Timbrar's
                // handler; the invoice is already stamped by then.
                MessageBox.Show("No se pudo generar el PDF:\n" + ex.Message, "ZenviRel");
            }
        }
    }
}
