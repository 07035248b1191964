/*
 * Lets the branch that received a transfer send part of that stock back to the branch it came
 * from. The constructor builds the grid from the returnable lines that still have a balance and
 * wires the quantity box, the reason box and the buttons. Picking a row and pressing "Usar
 * cantidad" stores a quantity on that row through AssignQuantity. ReturnAsync then checks
 * permissions, branch context, the reason and every quantity, asks for confirmation, and sends the
 * chosen lines with one operation id that stays fixed for the form's lifetime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalrarel.Access.Transfers;

namespace ZenviRel.UI.Transfers
{
    public sealed class TransferReturnForm : Form
    {
        private readonly ITransferReturnWorkspace workspace;
        private readonly TransferReply options;
        /// <summary>
        /// Called with the confirmation text and must return true for the return to go ahead; a
        /// test can pass its own function instead of the message box.
        /// </summary>
        private readonly Func<string, bool> confirm;
        /// <summary>
        /// Created once per form, so every retry after a failed submit sends the same id to the
        /// workspace.
        /// </summary>
        private readonly string operationId = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Rows bound to the grid; each row keeps its own Quantity, which starts at 0 and is only
        /// changed by AssignQuantity.
        /// </summary>
        private readonly List<ReturnRow> lines;
        private readonly DataGridView grid = TransferUi.Grid("LineasDevolucion");
        private readonly NumericUpDown quantity = new NumericUpDown { Name = "CantidadDevolver", Minimum = 0, Maximum = 1000000, DecimalPlaces = 3, Width = 130 };
        private readonly TextBox reason = new TextBox { Name = "MotivoDevolucion", AccessibleName = "Motivo de la devolución", Multiline = true, Height = 55, MaxLength = 1000, Dock = DockStyle.Top };
        private readonly Label message = TransferUi.Copy(string.Empty, 10, false);
        /// <summary>
        /// True only while the workspace call is running; it blocks a second submit, blocks closing
        /// the form and stops the reason box from clearing the message.
        /// </summary>
        private bool busy;
        public TransferReturnForm(ITransferReturnWorkspace workspace, TransferReply options, Func<string, bool> confirm = null)
        {
            this.workspace = workspace;
            this.options = options;
            this.confirm = confirm ?? (text => TransferUi.Confirm(this, text));
            // Both the original transfer and its returnable lines are required, because the title,
            // the rows and the checks in ReturnAsync all read them.
            if (options?.Transfer == null || options.Returnable == null)
            {
                throw new ArgumentException("Falta consultar el envío original y las cantidades recibidas.");
            }
            TransferUi.Setup(this, "Devolver mercancía recibida", 1080, 720);
            Name = "DevolucionTraspaso";
            // Lines with nothing left to return never show up, so a return can only ask for lines
            // that still have a positive balance.
            lines = options.Returnable.Where(x => x.Available > 0).Select(x => new ReturnRow { Source = x }).ToList();

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 1, RowCount = 7 };
            for (var i = 0; i < 7; i++)
            {
                // Only row 2, the grid, takes the remaining height (Percent 100); every other row
                // is sized to its content.
                layout.RowStyles.Add(new RowStyle(i == 2 ? SizeType.Percent : SizeType.AutoSize, i == 2 ? 100 : 0));
            }
            Controls.Add(layout);
            var transfer = options.Transfer;
            layout.Controls.Add(TransferUi.Copy($"Devolución de {TransferUi.Folio(transfer.Id)} · {transfer.ToBranchName} → {transfer.FromBranchName}", 18, true), 0, 0);
            layout.Controls.Add(TransferUi.Copy("Elige sólo piezas recibidas que regresarán físicamente al origen. Se crea otro folio; el envío original y los precios de cada local se conservan."), 0, 1);
            foreach (var column in new[] { new[] { "Product", "Producto recibido en esta sucursal" }, new[] { "Unit", "Unidad" }, new[] { "Available", "Todavía puedes devolver" }, new[] { "Quantity", "Devolver ahora" } })
            {
                TransferUi.Column(grid, column[0], column[1], column[0] == "Product" ? 380 : 175);
            }
            grid.SelectionChanged += (s, e) =>
            {
                if (grid.CurrentRow?.DataBoundItem is ReturnRow row)
                {
                    // Rows whose unit is exactly "pieza" show whole numbers; every other unit
                    // shows three decimals.
                    quantity.DecimalPlaces = row.Source.Unit == "pieza" ? 0 : 3;
                    // The current row's stored quantity is loaded, capped at the box's maximum of
                    // 1,000,000 so that setting Value cannot throw.
                    quantity.Value = Math.Min(quantity.Maximum, row.Quantity);
                }
            };
            grid.DataSource = lines;
            layout.Controls.Add(grid, 0, 2);
            var amount = TransferUi.Row();
            amount.Controls.Add(TransferUi.Copy("Cantidad", 10, true));
            amount.Controls.Add(quantity);
            amount.Controls.Add(TransferUi.Action("Usar cantidad", "UsarCantidadDevolucion", () => { if (grid.CurrentRow?.DataBoundItem is ReturnRow row) AssignQuantity(row.Source.OriginalLineNumber, row.Source.ProductId, quantity.Value); }, 170));
            layout.Controls.Add(amount, 0, 3);
            var reasonPanel = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1 };
            reasonPanel.Controls.Add(TransferUi.Copy("Motivo obligatorio", 10, true));
            reasonPanel.Controls.Add(reason);
            layout.Controls.Add(reasonPanel, 0, 4);
            var actions = TransferUi.Row();
            actions.Controls.Add(TransferUi.Action("Confirmar devolución", "ConfirmarDevolucion", () => ReturnAsync(), 230));
            var closeButton = TransferUi.Action("Cerrar", "CerrarDevolucion", Close, 110);
            actions.Controls.Add(closeButton);
            // Escape runs the same Close as the button, so it is also held back by the FormClosing
            // handler while a submit is running.
            CancelButton = closeButton;
            layout.Controls.Add(actions, 0, 5);
            message.Name = "ResultadoDevolucion";
            message.ForeColor = UiTheme.Peligro;
            layout.Controls.Add(message, 0, 6);
            // Keeps the error text wrapping inside the layout: a layout 1036 wide gives a maximum
            // width of 988, and it never goes below 300.
            layout.Resize += (s, e) => message.MaximumSize = new System.Drawing.Size(Math.Max(300, layout.ClientSize.Width - 48), 0);
            // Only the missing-reason error is cleared as the user types; any other message stays
            // until the next action.
            reason.TextChanged += (s, e) => { if (!busy && message.Text.StartsWith("Escribe el motivo", StringComparison.Ordinal)) message.Text = string.Empty; };
            // While the workspace call is running the form cannot be closed, except through the
            // Close that follows DialogResult OK.
            FormClosing += (s, e) => { if (busy && DialogResult != DialogResult.OK) e.Cancel = true; };
        }
        /// <summary>
        /// Finds the row by original line number and product id, checks the amount against that
        /// row's unit and balance, and stores it; any failure is shown in the message label instead
        /// of being thrown.
        /// </summary>
        public void AssignQuantity(int originalLine, int product, decimal amount)
        {
            try
            {
                // Single throws when no row matches or more than one does, and the catch below
                // turns that into a message.
                var row = lines.Single(x => x.Source.OriginalLineNumber == originalLine && x.Source.ProductId == product);
                // Zero skips the check because ValidateQuantity rejects zero, and zero is how a
                // row is taken out of the return.
                if (amount != 0) TransferUi.ValidateQuantity(amount, row.Source.Unit, row.Source.Available);
                row.Quantity = amount; grid.Refresh(); message.Text = string.Empty;
            }
            catch (Exception ex) { message.Text = ex.Message; }
        }
        public async Task ReturnAsync()
        {
            // Ignores clicks that arrive while an earlier submit is still in progress.
            if (busy) return;
            try
            {
                if (!workspace.Can("traspasos.devolver") || !workspace.Can("traspasos.enviar")) throw new InvalidOperationException("Tu usuario necesita permiso para enviar y devolver mercancía.");
                var state = workspace.State();
                var transfer = options.Transfer;
                // The transfer has to belong to the current business and have the current branch
                // as its destination, and it cannot itself be a return.
                if (transfer.BusinessId != state.Context?.BusinessId || transfer.ToBranchId != state.Context?.BranchId || !string.IsNullOrEmpty(transfer.ReturnOfTransferId)) throw new InvalidOperationException("Selecciona el envío original recibido en esta sucursal.");
                if (string.IsNullOrWhiteSpace(reason.Text)) throw new ArgumentException("Escribe el motivo de la devolución.");
                var selected = lines.Where(x => x.Quantity > 0).ToList();
                if (selected.Count == 0) throw new ArgumentException("Indica al menos una cantidad física que devolverás.");
                // Checked again on submit, because a stored quantity cannot go above the balance
                // that came with the options.
                foreach (var row in selected) TransferUi.ValidateQuantity(row.Quantity, row.Source.Unit, row.Source.Available);
                // Declining returns before busy is set, and the finally block still puts the form
                // back into its normal state.
                if (!confirm($"Negocio: {state.Context.BusinessName}\nDevuelves desde: {transfer.ToBranchName}\nDestino: {transfer.FromBranchName}\nEnvío original: {TransferUi.Folio(transfer.Id)}\n\nSe autorizarán las cantidades y se descontarán de esta sucursal una sola vez. El destino las sumará al confirmar su recepción física. ¿Continuar?")) return;
                busy = true; Enabled = false; UseWaitCursor = true;
                // Only rows with a positive quantity are sent, and the reason is trimmed of
                // surrounding spaces.
                await workspace.ReturnAsync(transfer.Id, selected.Select(x => new TransferReturnLine { OriginalLineNumber = x.Source.OriginalLineNumber, ProductId = x.Source.ProductId, Unit = x.Source.Unit, Quantity = x.Quantity }).ToList(), reason.Text.Trim(), operationId);
                // DialogResult is set before Close so that the FormClosing handler lets the form
                // close even though busy is still true.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // The form can already be disposed after Close, so the label is only touched while
                // it still exists.
                if (!IsDisposed) message.Text = ex.Message + " Si ya se creó el borrador, consérvalo en Salientes y continúa con el mismo folio; para modificarlo, cancélalo antes de crear otro.";
            }
            finally
            {
                busy = false;
                if (!IsDisposed) { Enabled = true; UseWaitCursor = false; }
            }
        }
        /// <summary>
        /// Property names match the grid columns' DataPropertyName values; Unit shows the display
        /// form of the source unit.
        /// </summary>
        private sealed class ReturnRow
        {
            public TransferReturnLine Source { get; set; }
            public string Product => Source.Name;
            public string Unit => TransferUi.Unit(Source.Unit);
            public decimal Available => Source.Available;
            public decimal Quantity { get; set; }
        }
    }
}
