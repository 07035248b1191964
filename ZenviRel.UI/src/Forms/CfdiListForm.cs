/*
 * Lists invoice documents between two picked dates and acts on the selected one: reprint its PDF,
 * show its status message, cancel it, or open the global-invoice dialog. The constructor builds
 * the controls and then loads. The search button, a successful cancel and the closing of the
 * global dialog each reload as well. Cargar keeps documents whose state is "global" out of the
 * grid and out of _visibles, and it tags each row with its document. Every action therefore reads
 * the selection from the current row's Tag rather than by index. Listing, PDF, cancelling,
 * auditing and the current user all come through the shared AppServices.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Models;
using ZenviRel.Services;

namespace ZenviRel.UI.Forms
{
    public class CfdiListForm : Form
    {
        private readonly AppServices _s;
        /// <summary>
        /// Everything the last Listar call returned, including the global documents the grid hides.
        /// Each load replaces this list rather than clearing it.
        /// </summary>
        private List<CfdiDocumento> _docs = new List<CfdiDocumento>();
        /// <summary>
        /// Only the documents actually shown, in grid order. Its Count is the total printed in the
        /// summary label.
        /// </summary>
        private readonly List<CfdiDocumento> _visibles = new List<CfdiDocumento>();
        private DateTimePicker _dtDesde, _dtHasta;
        private DataGridView _grid;
        private Label _lblResumen;

        public CfdiListForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            // Cargar uses the grid, both pickers and the summary label, so it must run after
            // ConstruirUi has created them.
            Cargar();
        }

        private void ConstruirUi()
        {
            Text = "Facturas (CFDI)";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1180, 600);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
            header.Controls.Add(new Label
            {
                Text = "  Facturas (CFDI)", ForeColor = Color.White, Font = UiTheme.FuenteTitulo,
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft
            });

            var filtros = new Panel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(10, 8, 10, 8) };
            filtros.Controls.Add(new Label { Text = "Del:", Left = 6, Top = 16, Width = 32 });
            // Starts 30 days before today, so the first load covers the last month up to today.
            _dtDesde = new DateTimePicker { Left = 40, Top = 12, Width = 120, Format = DateTimePickerFormat.Short,
                Value = DateTime.Today.AddDays(-30) };
            filtros.Controls.Add(new Label { Text = "Al:", Left = 170, Top = 16, Width = 26 });
            _dtHasta = new DateTimePicker { Left = 198, Top = 12, Width = 120, Format = DateTimePickerFormat.Short,
                Value = DateTime.Today };
            filtros.Controls.Add(_dtDesde); filtros.Controls.Add(_dtHasta);
            var btnBuscar = new Button { Text = "Buscar", Left = 332, Top = 10, Width = 100, Height = 30 };
            // Height is set to 30 again after EstiloBoton so the button keeps the 30-pixel height
            // set in its initializer and fits the 50-pixel filter bar.
            UiTheme.EstiloBoton(btnBuscar, UiTheme.Acento); btnBuscar.Height = 30;
            btnBuscar.Click += (s, e) => Cargar();
            filtros.Controls.Add(btnBuscar);

            _grid = new DataGridView { Dock = DockStyle.Fill };
            UiTheme.EstiloGrid(_grid);
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            // Cargar passes cell values by position, so these columns must stay in the same order
            // as its Rows.Add arguments.
            _grid.Columns.Add(Col("Fecha", "Fecha", 130, false, false));
            _grid.Columns.Add(Col("Folio", "Serie-Folio", 90, false, false));
            _grid.Columns.Add(Col("Uuid", "UUID", 280, false, false));
            _grid.Columns.Add(Col("Receptor", "Receptor", 220, true, false));
            _grid.Columns.Add(Col("Total", "Total", 110, false, true));
            _grid.Columns.Add(Col("Estado", "Estado", 110, false, false));

            // Footer
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(10, 8, 10, 8) };
            _lblResumen = new Label { Dock = DockStyle.Left, Width = 280, Font = UiTheme.FuenteBase, ForeColor = UiTheme.Primario, TextAlign = ContentAlignment.MiddleLeft };
            var btnPdf = Boton("Reimprimir PDF", UiTheme.Acento, () => ReimprimirPdf());
            var btnVerMsg = Boton("Ver mensaje", UiTheme.TextoSuave, () => VerMensaje());
            var btnGlobal = Boton("Factura global…", UiTheme.Primario, () => AbrirGlobal());
            var btnCancelar = Boton("Cancelar CFDI", UiTheme.Peligro, () => CancelarCfdi());
            var btnCerrar = Boton("Cerrar", UiTheme.Primario, () => Close());
            // With right-to-left flow, the first button added sits at the far right. The footer
            // therefore reads Reimprimir PDF, Ver mensaje, Factura global, Cancelar CFDI, Cerrar
            // from left to right.
            var flow = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 860, FlowDirection = FlowDirection.RightToLeft };
            flow.Controls.Add(btnCerrar);
            flow.Controls.Add(btnCancelar);
            flow.Controls.Add(btnGlobal);
            flow.Controls.Add(btnVerMsg);
            flow.Controls.Add(btnPdf);
            footer.Controls.Add(flow);
            footer.Controls.Add(_lblResumen);

            // Docking is laid out from the last-added control first. Header and filters take the
            // top edge, the footer takes the bottom, and the Fill grid gets the space that
            // remains.
            Controls.Add(_grid);
            Controls.Add(footer);
            Controls.Add(filtros);
            Controls.Add(header);
        }

        private Button Boton(string t, Color c, Action a)
        {
            var b = new Button { Text = t, Width = 160, Height = 40, Margin = new Padding(4) };
            UiTheme.EstiloBoton(b, c);
            b.Click += (s, e) => a();
            return b;
        }
        /// <summary>
        /// fill lets the column absorb leftover width; right aligns the cell text to the right,
        /// which is used for the money column.
        /// </summary>
        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false, bool right = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        /// <summary>
        /// Reloads for the current picker dates and rebuilds the grid, _visibles and the count of
        /// stamped documents together. Rows.Add returns the new row index, which is used at once to
        /// put the document in that row's Tag. A document with Serie "A" and Folio "15" shows as
        /// "A15". The receptor shows as "Name (RFC)", or only the RFC when the name is empty.
        /// </summary>
        private void Cargar()
        {
            _docs = _s.Cfdi.Listar(_dtDesde.Value, _dtHasta.Value);
            _grid.Rows.Clear();
            _visibles.Clear();
            int timbrados = 0;
            foreach (var c in _docs)
            {
                // The match ignores case. Skipped documents are not counted, are not shown and
                // stay only in _docs.
                if (string.Equals(c.Estado, "global", StringComparison.OrdinalIgnoreCase)) continue;
                // The stamped count follows the Timbrado flag, not the Estado text.
                if (c.Timbrado) timbrados++;
                _visibles.Add(c);
                _grid.Rows[_grid.Rows.Add(
                    c.Fecha.HasValue ? c.Fecha.Value.ToString("dd/MM/yyyy HH:mm") : "",
                    c.Serie + c.Folio,
                    c.Uuid ?? "",
                    string.IsNullOrEmpty(c.NombreReceptor) ? c.RfcReceptor : c.NombreReceptor + " (" + c.RfcReceptor + ")",
                    UiTheme.Money(c.Total),
                    EstadoTexto(c.Estado))].Tag = c;
            }
            // For example, 12 shown rows of which 9 are stamped give "12 comprobantes — 9
            // timbrados".
            _lblResumen.Text = _visibles.Count + " comprobantes — " + timbrados + " timbrados";
        }

        /// <summary>
        /// Matching ignores case. Null, empty and any other value, including "global", all show as
        /// "Pendiente".
        /// </summary>
        private static string EstadoTexto(string estado)
        {
            switch ((estado ?? "").ToLowerInvariant())
            {
                case "timbrado": return "Timbrado";
                case "cancelado": return "Cancelado";
                case "error": return "Error";
                default: return "Pendiente";
            }
        }

        private CfdiDocumento Seleccionado()
        {
            return _grid.CurrentRow?.Tag as CfdiDocumento;
        }

        private void ReimprimirPdf()
        {
            var doc = Seleccionado();
            if (doc == null) { MessageBox.Show("Selecciona un comprobante.", "ZenviRel"); return; }
            // The PDF is built from the document itself, so both the stamped flag and non-blank
            // XML are required.
            if (!doc.Timbrado || string.IsNullOrWhiteSpace(doc.Xml))
            {
                MessageBox.Show("Solo se puede imprimir un comprobante timbrado.", "ZenviRel",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                using (var sfd = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = "CFDI_" + doc.Serie + doc.Folio + ".pdf" })
                {
                    // Dismissing the save dialog ends here silently, without generating anything.
                    if (sfd.ShowDialog() != DialogResult.OK) return;
                    _s.Timbrado.GenerarPdf(doc, sfd.FileName);
                    var abrir = MessageBox.Show("PDF guardado:\n" + sfd.FileName + "\n\n¿Abrirlo ahora?", "ZenviRel",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                    // Passing the file path opens it in the application associated with .pdf
                    // files.
                    if (abrir == DialogResult.Yes) System.Diagnostics.Process.Start(sfd.FileName);
                }
            }
            catch (Exception ex) { MessageBox.Show("No se pudo generar el PDF:\n" + ex.Message, "ZenviRel"); }
        }

        private void CancelarCfdi()
        {
            var doc = Seleccionado();
            if (doc == null) { MessageBox.Show("Selecciona un comprobante.", "ZenviRel"); return; }
            if (!doc.Timbrado)
            {
                MessageBox.Show("Solo se puede cancelar un comprobante timbrado.", "ZenviRel",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The confirmation names the same fixed reason code "02" that is then sent to
            // CancelarCfdi; the third argument is sent as null.
            if (MessageBox.Show("¿Cancelar el CFDI " + doc.Uuid + " ?\n\nMotivo: 02 (comprobante emitido con errores sin relación).",
                "Cancelar CFDI", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            // The finally block restores the cursor on every path, including the early return when
            // the cancellation is refused.
            Cursor = Cursors.WaitCursor;
            try
            {
                var r = _s.Timbrado.CancelarCfdi(doc.Id, "02", null);
                Cursor = Cursors.Default;
                // A refusal is reported with the service's message and skips both the audit entry
                // and the reload.
                if (!r.Ok)
                {
                    MessageBox.Show("El PAC no aceptó la cancelación:\n\n" + r.Mensaje, "ZenviRel",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The audit entry is written only after the cancellation is accepted. It records
                // the current user's id, the action key, the entity name, the document id and its
                // UUID.
                _s.Auditoria.Registrar(_s.Session.UsuarioActual.Id, "cfdi.cancelar", "cfdi", doc.Id.ToString(), doc.Uuid);
                MessageBox.Show("Comprobante cancelado.", "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Reloads so the grid shows the document's new state.
                Cargar();
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                MessageBox.Show("No se pudo cancelar:\n\n" + ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        private void AbrirGlobal()
        {
            using (var f = new FacturaGlobalForm(_s))
                f.ShowDialog(this);
            // Reloads whatever the dialog returned, so any documents it created or changed appear
            // in the list.
            Cargar();
        }

        private void VerMensaje()
        {
            var doc = Seleccionado();
            if (doc == null) { MessageBox.Show("Selecciona un comprobante.", "ZenviRel"); return; }
            var mensaje = string.IsNullOrWhiteSpace(doc.Mensaje) ? "(sin mensaje)" : doc.Mensaje;
            // The icon depends on an exact, case-sensitive match on "error", while the label text
            // comes from EstadoTexto, which ignores case.
            MessageBox.Show("Estado: " + EstadoTexto(doc.Estado) + "\n\n" + mensaje, "Detalle del comprobante",
                MessageBoxButtons.OK, doc.Estado == "error" ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }
    }
}
