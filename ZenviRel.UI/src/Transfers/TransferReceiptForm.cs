/*
 * Lets a user receive a transfer by mapping each incoming line to a local product, setting the
 * quantity that physically arrived today and, for expired lots, explicitly accepting them before
 * submitting. Each TransferLine is wrapped in a Line row that holds the user's choices. Every
 * change goes through AssignProduct, AssignQuantity or SetAcceptExpired, which update that row and
 * call Bind. Bind rebinds the grid, restores the selection and refreshes the editor controls
 * through SelectLine, while the selecting flag stops those programmatic updates from feeding back
 * into the event handlers. ReceiveAsync repeats all the checks, asks for confirmation and sends
 * only the lines with a positive quantity; errors are shown in the message label and are not
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalrarel.Access.Transfers;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Transfers;

public sealed class TransferReceiptForm : Form
{
    private readonly ITransferWorkspace workspace;
    private readonly TransferDocument document;
    private readonly Func<string, bool> confirm;
    /// <summary>
    /// Created once per open form, so every submission attempt from this form, including a retry
    /// after a failure, passes the same id to the workspace.
    /// </summary>
    private readonly string operationId = Guid.NewGuid().ToString("N");
    private readonly DataGridView grid = TransferUi.Grid("LineasRecepcionTraspaso");
    /// <summary>
    /// Range 0 to 1,000,000 with three decimals; SelectLine caps the prefilled value at Maximum.
    /// </summary>
    private readonly NumericUpDown quantity = new() { Name = "CantidadRecibidaHoy", AccessibleName = "Cantidad física recibida hoy", Minimum = 0, Maximum = 1000000, DecimalPlaces = 3, Width = 125 };
    private readonly TextBox medication = TransferUi.ReadOnlyText("ComparacionFichaRecepcion", 124);
    private readonly TextBox note = new() { Name = "NotaDiferenciasTraspaso", AccessibleName = "Nota de diferencias físicas", MaxLength = 1000, Multiline = true, Dock = DockStyle.Top, Height = 40 };
    private readonly CheckBox acceptExpired = new() { Name = "AceptarLoteCaducadoTraspaso", AccessibleName = "Aceptación física explícita del lote caducado seleccionado", Text = "Confirmo que recibí físicamente este lote caducado. Se conserva su fecha y no queda vendible.", AutoSize = true, Dock = DockStyle.Top, ForeColor = UiTheme.Peligro, Margin = new(0, 4, 0, 8) };
    private readonly Label message = TransferUi.Copy(string.Empty, 10, false);
    private readonly List<Line> lines;
    /// <summary>
    /// busy is true from confirmation until the workspace call finishes; selecting is true while
    /// code, not the user, changes the grid or the checkbox.
    /// </summary>
    private bool busy, selecting;

    public TransferReceiptForm(ITransferWorkspace workspace, TransferDocument document, Func<string, bool>? confirm = null)
    {
        this.workspace = workspace;
        this.document = document;
        // When no confirm function is given, a dialog owned by this form asks the question; a
        // caller can pass its own function that returns the answer.
        this.confirm = confirm ?? (t => TransferUi.Confirm(this, t));
        TransferUi.Setup(this, "Confirmar recepción física por lote", 1240, 840);
        Name = "RecepcionFisicaTraspaso";
        // The suggestion is worked out once, here, and is only display text: it never sets
        // Product, so every line starts unmapped.
        lines = document.Lines.Select(x => new Line { Source = x, Suggestion = Suggestion(x) }).ToList();
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new(18), ColumnCount = 1, RowCount = 10 };
        // Row 2, the grid, takes all the remaining height; every other row sizes to its content.
        for (var i = 0; i < 10; i++) layout.RowStyles.Add(new RowStyle(i == 2 ? SizeType.Percent : SizeType.AutoSize, i == 2 ? 100 : 0));
        Controls.Add(layout);
        layout.Controls.Add(TransferUi.Copy(TransferUi.Folio(document.Id) + " · Desde " + document.FromBranchName, 18, true), 0, 0);
        layout.Controls.Add(TransferUi.Copy("Elige el producto local de cada línea y confirma lo que llegó hoy. Lote, caducidad y costo del envío se conservan; no se modifican precios ni fichas locales.", 10, false), 0, 1);
        // The first item of each pair matches a Line property name; Name and Mapping get 210
        // pixels, the others 90.
        foreach (var column in new[] { ("Name", "Medicamento enviado"), ("Lot", "Lote origen"), ("Expiry", "Caducidad"), ("Unit", "Unidad"), ("Sent", "Enviado"), ("Received", "Recibido"), ("Available", "Disponible"), ("Mapping", "Producto local confirmado"), ("Quantity", "Recibir hoy"), ("ExpiredAcceptance", "Acepta caducado") })
            TransferUi.Column(grid, column.Item1, column.Item2, column.Item1 == "Name" || column.Item1 == "Mapping" ? 210 : 90);
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        grid.ColumnHeadersHeight = 50;
        grid.MinimumSize = new Size(0, 115);
        grid.SelectionChanged += (_, _) => SelectLine();
        layout.Controls.Add(grid, 0, 2);
        var actions = TransferUi.Row();
        actions.Controls.Add(TransferUi.Action("Elegir producto local", "AsignarProductoRecepcion", ChooseProduct, 210));
        actions.Controls.Add(TransferUi.Copy("Recibido hoy", 10, true));
        actions.Controls.Add(quantity);
        // Applies the spinner value to the selected row; with no row selected, the click does
        // nothing.
        actions.Controls.Add(TransferUi.Action("Usar cantidad", "AsignarCantidadRecepcion", () => { var current = Current(); if (current != null) AssignQuantity(current.Source.LineNumber, quantity.Value); }, 155));
        layout.Controls.Add(actions, 0, 3);
        layout.Controls.Add(TransferUi.Copy("Ficha de origen | comparación local: si un dato difiere, revisa y corrige la ficha desde Productos antes de recibir.", 10, true), 0, 4);
        layout.Controls.Add(medication, 0, 5);
        // The selecting guard stops SelectLine, which restores Checked from the row, from calling
        // SetAcceptExpired back.
        acceptExpired.CheckedChanged += (_, _) => { if (!selecting && Current() != null) SetAcceptExpired(Current()!.Source.LineNumber, acceptExpired.Checked); };
        layout.Controls.Add(acceptExpired, 0, 6);
        var notes = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1 };
        notes.Controls.Add(TransferUi.Copy("Diferencias o comentario (opcional)", 10, true));
        notes.Controls.Add(note);
        layout.Controls.Add(notes, 0, 7);
        var buttons = TransferUi.Row();
        // The task is discarded because ReceiveAsync catches its own exceptions and reports them
        // in the message label.
        buttons.Controls.Add(TransferUi.Action("Confirmar recepción", "ConfirmarRecepcionTraspaso", () => { _ = ReceiveAsync(); }, 215));
        var cancel = TransferUi.Action("Cerrar sin recibir", "CancelarRecepcionTraspaso", Close, 180);
        buttons.Controls.Add(cancel);
        CancelButton = cancel;
        layout.Controls.Add(buttons, 0, 8);
        message.Name = "ErrorRecepcionTraspaso";
        message.ForeColor = UiTheme.Peligro;
        layout.Controls.Add(message, 0, 9);
        // While a submission is running, closing is cancelled unless DialogResult is already OK,
        // which ReceiveAsync sets right before it closes the form after success.
        FormClosing += (_, e) => { if (busy && DialogResult != DialogResult.OK) { e.Cancel = true; message.Text = "Espera a que termine de registrarse la recepción."; } };
        Bind();
    }

    private string Suggestion(TransferLine source)
    {
        if (string.IsNullOrWhiteSpace(source.Barcode)) return "Sin confirmar";
        // A suggestion needs exactly one active product with the identical barcode and no
        // medication mismatch; zero matches or two or more, such as two active products sharing a
        // barcode, give "Sin confirmar".
        var matches = workspace.Products(source.Barcode).Where(x => x.Activo && x.CodigoBarras == source.Barcode && TransferUi.MedicationMismatch(source, x) == null).ToList();
        return matches.Count == 1 ? "Sugerido: " + matches[0].Nombre + " (confirma al elegir)" : "Sin confirmar";
    }

    private Line? Current() => grid.CurrentRow?.DataBoundItem as Line;

    private void SelectLine()
    {
        // Re-entry guard: setting control values below can raise events that lead back here.
        if (selecting) return;
        selecting = true;
        try
        {
            var current = Current();
            if (current == null) { medication.Text = "Selecciona una línea para comparar la ficha."; acceptExpired.Enabled = false; return; }
            // Prefills with the row's assigned quantity when it is above zero, otherwise with what
            // is still available. For example, Quantity 0 and Available 12.5 give 12.5; Available
            // 2,000,000 gives 1,000,000.
            quantity.Value = Math.Min(quantity.Maximum, current.Quantity > 0 ? current.Quantity : current.Available);
            medication.Text = TransferUi.MedicationText(current.Source, current.Product);
            // The checkbox can only be used for expired lots; Checked is restored while selecting
            // is true, so the CheckedChanged handler ignores it.
            acceptExpired.Enabled = TransferUi.Expired(current.Source);
            acceptExpired.Checked = current.AcceptExpired;
        }
        catch (Exception ex)
        {
            // A failure while filling the controls, such as a value the spinner rejects, leaves
            // the checkbox disabled and shows the error.
            acceptExpired.Enabled = false;
            message.Text = ex.Message;
        }
        finally
        {
            selecting = false;
        }
    }

    private void Bind()
    {
        // The line number is read before the DataSource is reset, because the reset loses the
        // current row.
        var selected = Current()?.Source.LineNumber;
        selecting = true;
        try
        {
            // Line raises no change notifications, so the grid is cleared and given a fresh copy
            // of the list to make it rebuild its rows and reread every property.
            grid.DataSource = null;
            grid.DataSource = lines.ToList();
            // Finds the previously selected line by LineNumber; if it isn't found, the grid keeps
            // its default current row.
            if (selected != null) foreach (DataGridViewRow row in grid.Rows) if (((Line)row.DataBoundItem).Source.LineNumber == selected.Value) { grid.CurrentCell = row.Cells[0]; break; }
        }
        finally
        {
            selecting = false;
        }
        // Runs once after selecting is cleared, so the editor controls show the restored current
        // line.
        SelectLine();
    }

    private void ChooseProduct()
    {
        try
        {
            var current = Current();
            if (current == null) return;
            using var picker = new TransferProductPicker(workspace, current.Source.Barcode, current.Source.Unit);
            // On OK, Selected is used as non-null and goes through the same checks as any other
            // assignment.
            if (picker.ShowDialog(this) == DialogResult.OK) AssignProduct(current.Source.LineNumber, picker.Selected!);
        }
        catch (Exception ex) { message.Text = ex.Message; }
    }

    public void AssignProduct(int lineNumber, Producto product)
    {
        try
        {
            // Single throws when the line number is absent or duplicated; the catch below shows
            // that as a message.
            var line = lines.Single(x => x.Source.LineNumber == lineNumber);
            // The old mapping and quantity are cleared before validating, so a rejected product
            // leaves the line unmapped with nothing to receive instead of keeping the previous
            // product.
            line.Product = null;
            line.Quantity = 0;
            Bind();
            if (product == null || !product.Activo) throw new ArgumentException("Selecciona un producto local activo.");
            var mismatch = TransferUi.MedicationMismatch(line.Source, product);
            // For a mismatch, the comparison text is shown for the rejected product so the user
            // can see which data differs.
            if (mismatch != null) { medication.Text = TransferUi.MedicationText(line.Source, product); throw new ArgumentException("La ficha no coincide: " + mismatch + ". Revisa el medicamento desde Productos; no se modifica automáticamente."); }
            line.Product = product;
            Bind();
            message.Text = "Producto local confirmado. Captura y aplica la cantidad recibida hoy.";
        }
        catch (Exception ex) { message.Text = ex.Message; }
    }

    public void AssignQuantity(int lineNumber, decimal qty)
    {
        try
        {
            var line = lines.Single(x => x.Source.LineNumber == lineNumber);
            if (line.Product == null) throw new ArgumentException("Confirma primero qué producto local corresponde a esta línea.");
            // A zero skips validation and clears the line, and ReceiveAsync leaves zero lines out;
            // any other value is checked against the unit and the availability, and a missing
            // Medication counts as not fractionable.
            if (qty != 0) TransferUi.ValidateQuantity(qty, line.Source.Unit, line.Available, line.Source.Medication?.Fractionable == true);
            line.Quantity = qty;
            Bind();
            message.Text = "";
        }
        catch (Exception ex) { message.Text = ex.Message; }
    }

    public void SetAcceptExpired(int lineNumber, bool accept)
    {
        try
        {
            var line = lines.Single(x => x.Source.LineNumber == lineNumber);
            // Clearing the acceptance is always allowed; setting it is allowed only on an expired
            // lot.
            if (accept && !TransferUi.Expired(line.Source)) throw new ArgumentException("Esta línea no corresponde a un lote caducado.");
            line.AcceptExpired = accept;
            Bind();
            message.Text = accept ? "Aceptación física registrada sólo para la línea seleccionada. Este lote seguirá no vendible." : "";
        }
        catch (Exception ex) { message.Text = ex.Message; }
    }

    public async Task ReceiveAsync()
    {
        // Ignores a second click while a submission is still running.
        if (busy) return;
        try
        {
            if (!workspace.Can("traspasos.recibir")) throw new InvalidOperationException("Tu usuario no puede recibir traspasos.");
            var state = workspace.State();
            // Receiving needs a primary workstation that is enabled and has no blocking reason.
            if (!state.IsPrimary || !state.Enabled || !string.IsNullOrEmpty(state.BlockedReason)) throw new InvalidOperationException("Revisa el estado de Traspasos en esta computadora principal antes de recibir.");
            // The document's destination branch and business must both match the workstation
            // context.
            if (document.ToBranchId != state.Context?.BranchId || document.BusinessId != state.Context?.BusinessId) throw new InvalidOperationException("Este envío no pertenece a esta sucursal y negocio.");
            // Only lines with a positive quantity are submitted; the rest stay pending for a later
            // receipt.
            var captured = lines.Where(x => x.Quantity > 0).ToList();
            if (captured.Count == 0) throw new ArgumentException("Confirma al menos un producto local y su cantidad física recibida hoy.");
            // Repeats the assign-time checks on each submitted line; the first failing line stops
            // the whole submission before anything is sent.
            foreach (var line in captured)
            {
                if (line.Product == null) throw new ArgumentException("Falta confirmar un producto local.");
                var mismatch = TransferUi.MedicationMismatch(line.Source, line.Product);
                if (mismatch != null) throw new ArgumentException("La ficha cambió: " + mismatch + ". Revisa Productos antes de recibir.");
                TransferUi.ValidateQuantity(line.Quantity, line.Source.Unit, line.Available, line.Source.Medication?.Fractionable == true);
                if (TransferUi.Expired(line.Source) && !line.AcceptExpired) throw new ArgumentException("El lote " + TransferUi.Lot(line.Source.LotCode) + " caducó. Selecciona su línea y confirma explícitamente la recepción física del lote caducado.");
            }
            // Lot labels of the expired lines being received; when the list is empty, the
            // confirmation text leaves out the warning paragraph.
            var expired = string.Join(", ", captured.Where(x => TransferUi.Expired(x.Source)).Select(x => TransferUi.Lot(x.Source.LotCode)));
            if (!confirm("Registrar lo que llegó físicamente en " + captured.Count + " líneas.\n\nEl resto seguirá pendiente. Precios y fichas locales se conservan." + (expired.Length == 0 ? "" : "\n\nACEPTAS LOTES CADUCADOS: " + expired + ". Se mantienen no vendibles.") + "\n\n¿Confirmar recepción?")) return;
            // Set only after the user confirms, so cancelling the question never blocks the form.
            // On failure, the catch refreshes the controls and shows the error if the form still
            // exists, and finally clears busy and re-enables the form.
            busy = true; Enabled = false; UseWaitCursor = true;
            await workspace.ReceiveAsync(document.Id, captured.Select(x => new TransferReceiveSelection { LineNumber = x.Source.LineNumber, ProductId = x.Product!.Id, Quantity = x.Quantity, AcceptExpired = x.AcceptExpired }).ToList(), note.Text, operationId);
            // Set before Close so the FormClosing handler lets the close go ahead even though busy
            // is still true.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex) { if (!IsDisposed) { SelectLine(); message.Text = ex.Message; } }
        finally { busy = false; if (!IsDisposed) { Enabled = true; UseWaitCursor = false; } }
    }

    /// <summary>
    /// One grid row: the source line, the user's product, quantity and expiry acceptance, plus
    /// read-only properties whose names match the grid columns.
    /// </summary>
    private sealed class Line
    {
        public TransferLine Source { get; set; } = default!;
        public Producto? Product { get; set; }
        public string Suggestion { get; set; } = "Sin confirmar";
        public decimal Quantity { get; set; }
        public bool AcceptExpired { get; set; }
        public string Name => Source.Name;
        public string Lot => TransferUi.Lot(Source.LotCode);
        public string Expiry => TransferUi.Expiry(Source.ExpiryDate);
        public string Unit => TransferUi.Unit(Source.Unit);
        public decimal Sent => Source.Quantity;
        public decimal Received => Source.ReceivedQuantity;
        /// <summary>
        /// Recomputed from the source line on every read.
        /// </summary>
        public decimal Available => TransferUi.Available(Source);
        /// <summary>
        /// Shows the confirmed product's name, or the suggestion text while no product is
        /// confirmed.
        /// </summary>
        public string Mapping => Product?.Nombre ?? Suggestion;
        public string ExpiredAcceptance => AcceptExpired ? "Sí, explícita" : "No";
    }
}
