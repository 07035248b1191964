/*
 * Lets the user search local products and pick the one that receives a transfer line, returning it
 * through Selected when the dialog ends with OK. Searching calls workspace.Products with the
 * trimmed text, keeps only active products that TransferUi.SameUnit accepts for the line's unit,
 * and binds the result to the grid. Choosing reads the grid's current row, so it depends on a
 * search having filled the grid first. When a barcode is passed in, the search runs as the dialog
 * is built. Errors and empty results go to the message label rather than a message box.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Transfers
{
    /// <summary>
    /// Elige el producto local que recibe una línea. Sólo ofrece productos activos de la misma
    /// unidad; la ficha del medicamento se compara después, al asignarlo.
    /// </summary>
    public sealed class TransferProductPicker : Form
    {
        /// <summary>
        /// Only Products is called on the workspace here.
        /// </summary>
        private readonly ITransferWorkspace workspace;
        /// <summary>
        /// The unit of the line being received; every search result is filtered against it.
        /// </summary>
        private readonly string unit;
        private readonly TextBox term = new TextBox { Name = "BuscarProductoLocal", AccessibleName = "Nombre, código de barras o SKU", Width = 340, MaxLength = 100 };
        private readonly DataGridView grid = TransferUi.Grid("ProductosLocales");
        /// <summary>
        /// Shows the no-match notice, the text of any search exception and the prompt to select a
        /// row; a search that finds products clears it.
        /// </summary>
        private readonly Label message = TransferUi.Copy(string.Empty, 10, false);

        public TransferProductPicker(ITransferWorkspace workspace, string barcode, string unit)
        {
            this.workspace = workspace;
            this.unit = unit;
            TransferUi.Setup(this, "Elegir producto local", 860, 560);
            Name = "ElegirProductoTraspaso";
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, RowCount = 5 };
            // Five rows: intro text, search bar, grid, buttons, message. Only row 2, the grid, is
            // sized by percent, so it takes the height the auto-sized rows leave.
            for (var i = 0; i < 5; i++) layout.RowStyles.Add(new RowStyle(i == 2 ? SizeType.Percent : SizeType.AutoSize, i == 2 ? 100 : 0));
            Controls.Add(layout);
            layout.Controls.Add(TransferUi.Copy("Productos activos por " + TransferUi.Unit(unit) + ". Si la ficha difiere, corrígela en Productos antes de recibir.", 10, false), 0, 0);
            var bar = TransferUi.Row();
            // A null barcode leaves the box empty.
            term.Text = barcode ?? string.Empty;
            term.Margin = new Padding(0, 8, 10, 8);
            var find = TransferUi.Action("Buscar", "BuscarProductosLocales", Search, 120);
            bar.Controls.Add(term);
            bar.Controls.Add(find);
            layout.Controls.Add(bar, 0, 1);
            // Each pair is passed to TransferUi.Column as its two strings; "Nombre" gets width 260
            // and the other three get 110.
            foreach (var column in new[] { new[] { "Nombre", "Producto" }, new[] { "CodigoBarras", "Código" }, new[] { "Unidad", "Unidad" }, new[] { "Existencia", "Existencia" } })
                TransferUi.Column(grid, column[0], column[1], column[0] == "Nombre" ? 260 : 110);
            // A header double-click has RowIndex -1 and is ignored; a data-row double-click
            // chooses through grid.CurrentRow.
            grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Choose(); };
            layout.Controls.Add(grid, 0, 2);
            var buttons = TransferUi.Row();
            buttons.Controls.Add(TransferUi.Action("Elegir producto", "ElegirProductoLocal", Choose, 170));
            var cancel = TransferUi.Action("Cancelar", "CancelarProductoLocal", Close, 120);
            buttons.Controls.Add(cancel);
            CancelButton = cancel;
            // Enter runs the search, not Choose, so typing a code and pressing Enter refreshes the
            // list; Esc closes through Cancel and leaves Selected null.
            AcceptButton = find;
            layout.Controls.Add(buttons, 0, 3);
            message.ForeColor = UiTheme.Peligro;
            layout.Controls.Add(message, 0, 4);
            // With a blank barcode the grid stays empty until the user searches.
            if (!string.IsNullOrWhiteSpace(barcode)) Search();
        }

        /// <summary>
        /// Null unless Choose succeeded; read it only after the dialog returns OK.
        /// </summary>
        public Producto Selected { get; private set; }

        private void Search()
        {
            // Any exception from the workspace is shown as its message, and the grid keeps the
            // rows of the previous search.
            try
            {
                // Filtering happens after the workspace returns. For example, of three products
                // found, an inactive one and one whose unit SameUnit rejects are dropped, leaving
                // one row.
                var found = workspace.Products(term.Text.Trim()).Where(x => x.Activo && TransferUi.SameUnit(x.Unidad, unit)).ToList();
                // Binding the list makes each row's DataBoundItem a Producto, which Choose relies
                // on.
                grid.DataSource = found;
                message.Text = found.Count == 0 ? "No hay productos activos de esa unidad que coincidan." : string.Empty;
            }
            catch (Exception ex) { message.Text = ex.Message; }
        }

        private void Choose()
        {
            // An empty grid or no current row leaves the dialog open with a prompt.
            if (!(grid.CurrentRow?.DataBoundItem is Producto product)) { message.Text = "Selecciona un producto de la lista."; return; }
            Selected = product;
            // DialogResult is set before Close so the caller of ShowDialog sees OK.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
