/*
 * Shows this branch's transfers between branches and composes new shipments. All data and
 * operations come from the ITransferWorkspace. The list tab rebuilds its summary, documents,
 * alerts and detail in Reload, keeping the selected document by id. Actions act on the current
 * document after checking its direction and status. The send tab appears only when sending is
 * allowed and permitted; it keeps the composed lots in selected and rebinds them through Changed,
 * which also gives the shipment a new operationId. Asynchronous work goes through Run, which lets
 * one operation run at a time. Branch names are collected in names for drafts and directions.
 */
using Dalrarel.Access.Backups;
using Dalrarel.Access.Transfers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZenviRel.Core.Models;
using ZenviRel.Services;
using ZenviRel.UI.Transfers;

namespace ZenviRel.UI.Forms
{
    /// <summary>
    /// Traspasos de esta sucursal: lista con detalle y avisos, recepción, devolución, borradores y
    /// un envío nuevo de lotes a otra sucursal del negocio.
    /// </summary>
    public class TraspasosForm : Form
    {
        private readonly ITransferWorkspace workspace;
        /// <summary>
        /// Called by Enable with this window as owner; a null result, or no delegate at all, means
        /// transfers are not enabled.
        /// </summary>
        private readonly Func<IWin32Window, CloudReply> verifyOwner;
        private readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill, Name = "PestanasTraspasos" };
        private readonly DataGridView documents = TransferUi.Grid("ListaTraspasos");
        private readonly TextBox detail = TransferUi.ReadOnlyText("DetalleTraspaso", 140);
        /// <summary>
        /// message reports on the list tab, sendMessage on the send tab; Run writes errors into
        /// whichever label it is given.
        /// </summary>
        private readonly Label summary = TransferUi.Copy(string.Empty, 11, true), alerts = TransferUi.Copy(string.Empty, 10, false), message = TransferUi.Copy(string.Empty, 10, false);
        // Envío nuevo
        private readonly ComboBox destination = new ComboBox { Name = "SucursalDestinoTraspaso", AccessibleName = "Sucursal destino", DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
        private readonly TextBox term = new TextBox { Name = "BuscarProductoTraspaso", AccessibleName = "Nombre, código de barras o SKU", Width = 260, MaxLength = 100 };
        private readonly ComboBox products = new ComboBox { Name = "ProductoTraspaso", AccessibleName = "Producto", DropDownStyle = ComboBoxStyle.DropDownList, Width = 380 };
        private readonly ComboBox lots = new ComboBox { Name = "LoteTraspaso", AccessibleName = "Lote", DropDownStyle = ComboBoxStyle.DropDownList, Width = 380 };
        /// <summary>
        /// Zero is allowed by the control; ValidateQuantity in AddLine decides what a lot can send.
        /// </summary>
        private readonly NumericUpDown quantity = new NumericUpDown { Name = "CantidadTraspaso", AccessibleName = "Cantidad a enviar", Minimum = 0, Maximum = 1000000, DecimalPlaces = 3, Width = 120 };
        private readonly DataGridView lines = TransferUi.Grid("LineasNuevoTraspaso");
        private readonly TextBox note = new TextBox { Name = "NotaTraspaso", AccessibleName = "Nota del envío", MaxLength = 1000, Multiline = true, Dock = DockStyle.Top, Height = 44 };
        private readonly Label sendMessage = TransferUi.Copy(string.Empty, 10, false);
        /// <summary>
        /// Lots of the shipment being composed; the lines grid shows a copy of this list, rebound
        /// in Changed.
        /// </summary>
        private readonly List<SendLine> selected = new List<SendLine>();
        /// <summary>
        /// Branch id to name, filled by Reload from documents and the own context and by
        /// LoadPeersAsync from peers. It is never cleared, so a name once seen stays available.
        /// </summary>
        private readonly Dictionary<string, string> names = new Dictionary<string, string>();
        /// <summary>
        /// One id per composed envío, kept across retries; any change to it starts a new one, since
        /// the same id with other lots is refused.
        /// </summary>
        private string operationId = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Set while a Run operation is in progress; Run and FormClosing check it.
        /// </summary>
        private bool busy;

        public TraspasosForm(ITransferWorkspace workspace, Func<IWin32Window, CloudReply> verifyOwner, bool allowSend)
        {
            // The workspace is required, while verifyOwner may be null, in which case Enable does
            // nothing.
            this.workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
            this.verifyOwner = verifyOwner;
            TransferUi.Setup(this, "Traspasos entre sucursales", 1180, 800);
            Name = "Traspasos";
            Controls.Add(tabs);
            tabs.TabPages.Add(ListPage());
            // The send tab needs both the caller's allowSend and the workspace permission; without
            // it, only the list exists.
            if (allowSend && workspace.Can("traspasos.enviar")) tabs.TabPages.Add(SendPage());
            // Destinations are loaded the first time the send tab is shown with an empty
            // destination list.
            tabs.SelectedIndexChanged += (_, _) => { if (tabs.SelectedTab?.Name == "NuevoTraspaso" && destination.Items.Count == 0) Run(LoadPeersAsync, sendMessage); };
            // Closing is refused while an operation runs, so work does not continue on a closed
            // window.
            FormClosing += (_, e) => { if (busy) e.Cancel = true; };
            Shown += (_, _) =>
            {
                // The local list is shown at once, before any network work.
                Reload();
                var state = workspace.State();
                // Drafts name their destination from the branches of the business.
                if (state.IsPrimary && state.Enabled) Run(async () => { await workspace.SyncAsync(); Reload(); await LoadPeersAsync(); Reload(); }, message);
            };
        }

        private TabPage ListPage()
        {
            var page = new TabPage("Traspasos") { Name = "ListaDeTraspasos", BackColor = UiTheme.Panel };
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, RowCount = 7 };
            // Row 4, the document grid, takes the remaining height; every other row sizes to its
            // content.
            for (var i = 0; i < 7; i++) layout.RowStyles.Add(new RowStyle(i == 4 ? SizeType.Percent : SizeType.AutoSize, i == 4 ? 100 : 0));
            page.Controls.Add(layout);
            layout.Controls.Add(TransferUi.Copy("Traspasos entre sucursales", 20, true), 0, 0);
            layout.Controls.Add(summary, 0, 1);
            alerts.Name = "AvisosTraspasos";
            alerts.ForeColor = UiTheme.Peligro;
            layout.Controls.Add(alerts, 0, 2);
            var actions = TransferUi.Row();
            actions.Controls.Add(TransferUi.Action("Sincronizar", "SincronizarTraspasos", () => Run(async () => { await workspace.SyncAsync(); Reload(); }, message), 140));
            actions.Controls.Add(TransferUi.Action("Habilitar traspasos", "HabilitarTraspasos", Enable, 190));
            actions.Controls.Add(TransferUi.Action("Recibir", "RecibirTraspaso", Receive, 120));
            actions.Controls.Add(TransferUi.Action("Devolver", "DevolverTraspaso", Return, 120));
            actions.Controls.Add(TransferUi.Action("Enviar borrador", "EnviarBorradorTraspaso", DispatchDraft, 170));
            actions.Controls.Add(TransferUi.Action("Cancelar borrador", "CancelarBorradorTraspaso", CancelDraft, 175));
            layout.Controls.Add(actions, 0, 3);
            foreach (var column in new[] { new[] { "Folio", "Folio" }, new[] { "Direction", "Movimiento" }, new[] { "Status", "Estado" }, new[] { "Lots", "Lotes" }, new[] { "Updated", "Actualizado" }, new[] { "Note", "Nota" } })
                TransferUi.Column(documents, column[0], column[1], column[0] == "Direction" || column[0] == "Note" ? 220 : 110);
            // Also fires when Reload rebinds the grid, so the detail follows the restored
            // selection.
            documents.SelectionChanged += (_, _) => ShowDetail();
            layout.Controls.Add(documents, 0, 4);
            layout.Controls.Add(detail, 0, 5);
            message.Name = "MensajeTraspasos";
            message.ForeColor = UiTheme.Peligro;
            layout.Controls.Add(message, 0, 6);
            return page;
        }

        private TabPage SendPage()
        {
            var page = new TabPage("Nuevo envío") { Name = "NuevoTraspaso", BackColor = UiTheme.Panel };
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, RowCount = 9 };
            // Row 5, the lines grid, takes the remaining height.
            for (var i = 0; i < 9; i++) layout.RowStyles.Add(new RowStyle(i == 5 ? SizeType.Percent : SizeType.AutoSize, i == 5 ? 100 : 0));
            page.Controls.Add(layout);
            layout.Controls.Add(TransferUi.Copy("Elige la sucursal destino y los lotes. El inventario se descuenta de esta sucursal al enviar; el destino lo suma al confirmar su recepción física.", 10, false), 0, 0);
            var target = TransferUi.Row();
            target.Controls.Add(TransferUi.Copy("Sucursal destino", 10, true));
            target.Controls.Add(destination);
            target.Controls.Add(TransferUi.Action("Actualizar sucursales", "ActualizarDestinosTraspaso", () => Run(LoadPeersAsync, sendMessage), 200));
            // A new destination makes a new shipment, so Changed issues a new operationId.
            destination.SelectedIndexChanged += (_, _) => Changed();
            layout.Controls.Add(target, 0, 1);
            var find = TransferUi.Row();
            find.Controls.Add(term);
            find.Controls.Add(TransferUi.Action("Buscar", "BuscarProductosTraspaso", FindProducts, 110));
            find.Controls.Add(products);
            // Each product choice replaces the lot list with that product's lots.
            products.SelectedIndexChanged += (_, _) => LoadLots();
            layout.Controls.Add(find, 0, 2);
            var add = TransferUi.Row();
            add.Controls.Add(lots);
            add.Controls.Add(TransferUi.Copy("Cantidad", 10, true));
            add.Controls.Add(quantity);
            add.Controls.Add(TransferUi.Action("Agregar lote", "AgregarLoteTraspaso", AddLine, 150));
            add.Controls.Add(TransferUi.Action("Quitar lote", "QuitarLoteTraspaso", RemoveLine, 140));
            layout.Controls.Add(add, 0, 3);
            layout.Controls.Add(TransferUi.Copy("Lotes del envío", 10, true), 0, 4);
            foreach (var column in new[] { new[] { "Product", "Producto" }, new[] { "Lot", "Lote" }, new[] { "Expiry", "Caducidad" }, new[] { "Quantity", "Cantidad" }, new[] { "Unit", "Unidad" } })
                TransferUi.Column(lines, column[0], column[1], column[0] == "Product" ? 260 : 110);
            layout.Controls.Add(lines, 0, 5);
            var notes = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1 };
            notes.Controls.Add(TransferUi.Copy("Nota (opcional)", 10, true));
            notes.Controls.Add(note);
            // Each keystroke in the note also issues a new operationId.
            note.TextChanged += (_, _) => Changed();
            layout.Controls.Add(notes, 0, 6);
            var buttons = TransferUi.Row();
            buttons.Controls.Add(TransferUi.Action("Enviar traspaso", "EnviarTraspaso", Send, 170));
            buttons.Controls.Add(TransferUi.Action("Guardar borrador", "GuardarBorradorTraspaso", SaveDraft, 175));
            layout.Controls.Add(buttons, 0, 7);
            sendMessage.Name = "MensajeNuevoTraspaso";
            sendMessage.ForeColor = UiTheme.Peligro;
            layout.Controls.Add(sendMessage, 0, 8);
            return page;
        }

        /// <summary>Runs one operation at a time and shows its error in the given label.</summary>
        private async void Run(Func<Task> action, Label target)
        {
            if (busy) return;
            busy = true; UseWaitCursor = true; target.Text = string.Empty;
            try { await action(); }
            catch (Exception ex) { if (!IsDisposed) target.Text = ex.Message; }
            finally { busy = false; if (!IsDisposed) UseWaitCursor = false; }
        }

        private void Reload()
        {
            // The summary shows the business, branch, enabled state, pending count and last sync
            // time, plus notes for a non-primary computer, a block reason or the last error.
            var state = workspace.State();
            var context = state.Context;
            summary.Text = "Negocio: " + (context?.BusinessName ?? "Sin vincular") + " · Sucursal: " + (context?.BranchName ?? "Sin configurar")
                + " · " + (state.Enabled ? "Traspasos habilitados" : "Traspasos sin habilitar") + " · Pendientes de sincronizar: " + state.Pending
                + " · Última sincronización: " + TransferUi.Date(state.LastSyncUtc)
                + (state.IsPrimary ? "" : "\nEsta computadora no es la principal de la sucursal: aquí se consultan los traspasos; se envían y reciben en la principal.")
                + (string.IsNullOrEmpty(state.BlockedReason) ? "" : "\n" + state.BlockedReason)
                + (string.IsNullOrEmpty(state.LastError) ? "" : "\nÚltimo error: " + state.LastError);
            // The selected id is kept before rebinding, because replacing the DataSource resets
            // the current row.
            var selectedId = Current()?.Id;
            var list = workspace.List();
            // Drafts carry no branch names; they come from the other documents and the destinations.
            foreach (var document in list)
            {
                if (document.FromBranchName != null) names[document.FromBranchId] = document.FromBranchName;
                if (document.ToBranchName != null) names[document.ToBranchId] = document.ToBranchName;
            }
            // The own branch name comes from the context, overriding any name a document carried.
            if (context != null) names[context.BranchId] = context.BranchName;
            // Each row's Direction is fixed when built, using the names known at this point.
            documents.DataSource = list.Select(x => new DocumentRow(x, context?.BranchId, names)).ToList();
            // Restores the previous selection by id; when that document is gone, the grid's
            // default selection stays.
            foreach (DataGridViewRow row in documents.Rows)
                if (((DocumentRow)row.DataBoundItem).Document.Id == selectedId) { documents.CurrentCell = row.Cells[0]; break; }
            // Alerts are built only with a context, from the list, the business and branch, the
            // current time and the configured AlertHours.
            var found = context == null ? new List<TransferAlert>() : TransferAlerts.Build(list, context.BusinessId, context.BranchId, DateTimeOffset.Now, state.AlertHours);
            alerts.Text = found.Count == 0 ? string.Empty : "Avisos (" + found.Count + "): " + string.Join(" · ", found.Select(x => x.Message));
            // Called explicitly because the selection may not have changed, yet the document's
            // content may have.
            ShowDetail();
        }

        /// <summary>
        /// Falls back to a generic label for a null id or a branch whose name was never seen.
        /// </summary>
        private string BranchName(string branch) => branch != null && names.TryGetValue(branch, out var name) ? name : "sucursal del negocio";

        private TransferDocument Current() => (documents.CurrentRow?.DataBoundItem as DocumentRow)?.Document;

        private void ShowDetail()
        {
            // The first line is the folio, the route, the status and the actor, plus the original
            // folio for a return; each lot follows on its own line with sent and received
            // quantities. Reserved quantity shows only when above zero.
            var document = Current();
            if (document == null) { detail.Text = "Selecciona un traspaso para ver sus lotes."; return; }
            detail.Text = TransferUi.Folio(document.Id) + " · " + BranchName(document.FromBranchId) + " → " + BranchName(document.ToBranchId) + " · " + TransferUi.Status(document.Status) + " · " + document.Actor
                + (string.IsNullOrEmpty(document.ReturnOfTransferId) ? "" : " · Devolución de " + TransferUi.Folio(document.ReturnOfTransferId)) + Environment.NewLine
                + string.Join(Environment.NewLine, document.Lines.Select(x => x.LineNumber + ". " + x.Name + " · " + TransferUi.Lot(x.LotCode) + " · Caducidad " + TransferUi.Expiry(x.ExpiryDate)
                    + " · Enviado " + TransferUi.Quantity(x.Quantity) + " " + TransferUi.Unit(x.Unit) + " · Recibido " + TransferUi.Quantity(x.ReceivedQuantity)
                    + (x.ReservedQuantity > 0 ? " · Por confirmar " + TransferUi.Quantity(x.ReservedQuantity) : "")));
        }

        private void Enable()
        {
            // Asks for owner verification first; the enable call then receives the verifier's
            // reply.
            var owner = verifyOwner?.Invoke(this);
            if (owner == null) return;
            Run(async () => { await workspace.EnableAsync(owner); Reload(); message.Text = "Traspasos habilitados en esta sucursal."; }, message);
        }

        private void Receive()
        {
            var document = Current();
            var own = workspace.State().Context?.BranchId;
            // Only documents addressed to this branch that are in transit or partly received can
            // be received.
            if (document == null || document.ToBranchId != own || (document.Status != "en_transito" && document.Status != "recibido_parcial"))
            { message.Text = "Selecciona un envío en tránsito hacia esta sucursal."; return; }
            // The receipt dialog gets the full document from Detail and runs outside Run, so the
            // busy flag is not checked.
            using (var form = new TransferReceiptForm(workspace, workspace.Detail(document.Id)))
                if (form.ShowDialog(this) == DialogResult.OK) { Reload(); message.Text = "Recepción registrada."; }
        }

        private void Return()
        {
            var document = Current();
            // Only an original shipment, not a return, addressed to this branch with at least one
            // lot received can be returned. A document with no lines is refused too, since All is
            // true on an empty list.
            if (document == null || document.ToBranchId != workspace.State().Context?.BranchId || !string.IsNullOrEmpty(document.ReturnOfTransferId) || document.Lines.All(x => x.ReceivedQuantity == 0))
            { message.Text = "Selecciona un envío original recibido en esta sucursal."; return; }
            Run(async () =>
            {
                // The options are fetched and the dialog shown inside Run, so the window stays
                // busy until the dialog closes.
                var options = await workspace.ReturnOptionsAsync(document.Id);
                using (var form = new TransferReturnForm(workspace, options))
                    if (form.ShowDialog(this) == DialogResult.OK) { Reload(); message.Text = "Devolución enviada."; }
            }, message);
        }

        private TransferDocument OwnDraft()
        {
            var document = Current();
            // Writes the refusal message itself and returns null, so callers only need to check
            // for null.
            if (document == null || document.Status != "draft" || document.FromBranchId != workspace.State().Context?.BranchId)
            { message.Text = "Selecciona un borrador de esta sucursal."; return null; }
            return document;
        }

        private void DispatchDraft()
        {
            var document = OwnDraft();
            if (document == null || !TransferUi.Confirm(this, "Enviar " + TransferUi.Folio(document.Id) + " a " + BranchName(document.ToBranchId) + "?\n\nLos lotes se descuentan de esta sucursal una sola vez.")) return;
            // The draft id goes to the workspace; the list is reloaded once it returns.
            Run(async () => { await workspace.DispatchDraftAsync(document.Id); Reload(); message.Text = "Borrador enviado."; }, message);
        }

        private void CancelDraft()
        {
            var document = OwnDraft();
            if (document == null || !TransferUi.Confirm(this, "Cancelar el borrador " + TransferUi.Folio(document.Id) + "? No se movió inventario.")) return;
            // A return draft first releases its reservation on the server.
            if (!string.IsNullOrEmpty(document.ReturnOfTransferId)) Run(async () => { await workspace.CancelDraftAsync(document.Id); Reload(); }, message);
            else
            {
                try { workspace.CancelDraft(document.Id); Reload(); message.Text = "Borrador cancelado."; }
                catch (Exception ex) { message.Text = ex.Message; }
            }
        }

        private async Task LoadPeersAsync()
        {
            // The list is replaced and each peer's name recorded. Selecting the first peer fires
            // SelectedIndexChanged, which calls Changed and issues a new operationId.
            var peers = await workspace.PeersAsync();
            destination.Items.Clear();
            foreach (var peer in peers) { destination.Items.Add(new Choice<TransferPeer>(peer, peer.Name)); names[peer.BranchId] = peer.Name; }
            if (destination.Items.Count > 0) destination.SelectedIndex = 0;
            else sendMessage.Text = "No hay otras sucursales del negocio con traspasos habilitados.";
        }

        private void FindProducts()
        {
            try
            {
                // Both lists are cleared first so no lot from a previous product stays selectable.
                products.Items.Clear(); lots.Items.Clear();
                foreach (var product in workspace.Products(term.Text.Trim()))
                    products.Items.Add(new Choice<Producto>(product, product.Nombre + " · " + (product.CodigoBarras ?? product.Clave) + " · Existencia " + TransferUi.Quantity(product.Existencia)));
                // Selecting the first product fires LoadLots for it.
                if (products.Items.Count > 0) products.SelectedIndex = 0;
                sendMessage.Text = products.Items.Count == 0 ? "No se encontraron productos activos." : string.Empty;
            }
            catch (Exception ex) { sendMessage.Text = ex.Message; }
        }

        private void LoadLots()
        {
            lots.Items.Clear();
            if (!(products.SelectedItem is Choice<Producto> product)) return;
            try
            {
                // Each entry shows the lot code, the expiry or "Sin caducidad", and the available
                // quantity.
                foreach (var lot in workspace.Lots(product.Value.Id))
                    lots.Items.Add(new Choice<Lote>(lot, TransferUi.Lot(lot.CodigoLote) + " · Caducidad " + (lot.FechaCaducidad?.ToString("dd/MM/yyyy") ?? "Sin caducidad") + " · Disponible " + TransferUi.Quantity(lot.Cantidad)));
                if (lots.Items.Count > 0) lots.SelectedIndex = 0;
                sendMessage.Text = lots.Items.Count == 0 ? "El producto no tiene lotes vigentes con existencia." : string.Empty;
            }
            catch (Exception ex) { sendMessage.Text = ex.Message; }
        }

        private void AddLine()
        {
            try
            {
                // Checks run in order: a product and lot chosen, the lot not already present,
                // fewer than 100 lots, then the quantity. The first failure's message goes to
                // sendMessage and nothing is added; with 100 lots already, the quantity is never
                // checked.
                if (!(products.SelectedItem is Choice<Producto> product) || !(lots.SelectedItem is Choice<Lote> lot)) throw new ArgumentException("Elige un producto y uno de sus lotes.");
                // The same lot can appear only once, while one product can contribute several
                // different lots.
                if (selected.Any(x => x.LotId == lot.Value.Id)) throw new ArgumentException("Ese lote ya está en el envío.");
                if (selected.Count >= 100) throw new ArgumentException("Un envío lleva hasta 100 lotes.");
                TransferUi.ValidateQuantity(quantity.Value, product.Value.Unidad, lot.Value.Cantidad, product.Value.Fraccionable);
                // The display text is captured now; later changes to the product or lot do not
                // update the line.
                selected.Add(new SendLine
                {
                    ProductId = product.Value.Id, LotId = lot.Value.Id, Product = product.Value.Nombre, Lot = TransferUi.Lot(lot.Value.CodigoLote),
                    Expiry = lot.Value.FechaCaducidad?.ToString("dd/MM/yyyy") ?? "Sin caducidad", Quantity = quantity.Value, Unit = TransferUi.Unit(product.Value.Unidad)
                });
                Changed();
                sendMessage.Text = string.Empty;
            }
            catch (Exception ex) { sendMessage.Text = ex.Message; }
        }

        private void RemoveLine()
        {
            // The grid shows a copy of the list holding the same SendLine objects, so the bound
            // item is found and removed from selected.
            if (lines.CurrentRow?.DataBoundItem is SendLine line) { selected.Remove(line); Changed(); }
        }

        private void Changed()
        {
            // Every change to the composed shipment gets a new id, so a retry reuses the id only
            // while nothing has changed.
            operationId = Guid.NewGuid().ToString("N");
            // Setting null before the new copy forces the grid to rebind even when the list
            // contents look alike.
            lines.DataSource = null;
            lines.DataSource = selected.ToList();
        }

        /// <summary>
        /// Throws ArgumentException when no destination is chosen or no lot was added; callers show
        /// the message.
        /// </summary>
        private TransferPeer Target()
        {
            if (!(destination.SelectedItem is Choice<TransferPeer> peer)) throw new ArgumentException("Elige la sucursal destino.");
            if (selected.Count == 0) throw new ArgumentException("Agrega al menos un lote al envío.");
            return peer.Value;
        }

        /// <summary>
        /// Only the product, lot and quantity of each line go to the workspace; the display strings
        /// stay here.
        /// </summary>
        private List<TransferSendSelection> Selections() => selected.Select(x => new TransferSendSelection { ProductId = x.ProductId, LotId = x.LotId, Quantity = x.Quantity }).ToList();

        private void Send()
        {
            TransferPeer peer;
            // The shipment is validated before the confirmation is asked.
            try { peer = Target(); } catch (Exception ex) { sendMessage.Text = ex.Message; return; }
            if (!TransferUi.Confirm(this, "Enviar " + selected.Count + " lote(s) a " + peer.Name + "?\n\nSe descuentan ahora de esta sucursal; " + peer.Name + " los suma al confirmar su recepción física.")) return;
            Run(async () =>
            {
                // The note goes as typed, untrimmed, together with the current operationId.
                var document = await workspace.DispatchAsync(peer.BranchId, Selections(), note.Text, operationId);
                Sent("Enviado " + TransferUi.Folio(document.Id) + " · " + TransferUi.Status(document.Status) + ".");
            }, sendMessage);
        }

        /// <summary>
        /// Saves synchronously outside Run, so it does not check or set the busy flag.
        /// </summary>
        private void SaveDraft()
        {
            try
            {
                var document = workspace.SaveDraft(Target().BranchId, Selections(), note.Text, operationId);
                Sent("Borrador " + TransferUi.Folio(document.Id) + " guardado. Envíalo o cancélalo desde la lista.");
            }
            catch (Exception ex) { sendMessage.Text = ex.Message; }
        }

        /// <summary>
        /// Clears the composed shipment, and Changed gives the next one a fresh id. The window then
        /// reloads and switches to the list tab so the message is shown where the new document
        /// appears.
        /// </summary>
        private void Sent(string text)
        {
            selected.Clear();
            note.Text = string.Empty;
            Changed();
            Reload();
            tabs.SelectedIndex = 0;
            message.Text = text;
        }

        /// <summary>
        /// ToString supplies the combo box text while Value keeps the object for the operations.
        /// </summary>
        private sealed class Choice<T>
        {
            public Choice(T value, string text) { Value = value; Text = text; }
            public T Value { get; }
            public string Text { get; }
            public override string ToString() => Text;
        }

        /// <summary>
        /// One composed lot: the ids feed Selections, and the text properties hold what the lines
        /// grid shows.
        /// </summary>
        private sealed class SendLine
        {
            public int ProductId { get; set; }
            public int LotId { get; set; }
            public string Product { get; set; }
            public string Lot { get; set; }
            public string Expiry { get; set; }
            public decimal Quantity { get; set; }
            public string Unit { get; set; }
        }

        /// <summary>Property names match the list's columns.</summary>
        private sealed class DocumentRow
        {
            /// <summary>
            /// A document counts as outgoing when it leaves the given branch. Direction combines
            /// send or receive with return or original, plus the other branch's name; a return sent
            /// from here reads "Devolución a " followed by the destination, with a generic label
            /// when the name is unknown.
            /// </summary>
            public DocumentRow(TransferDocument document, string branch, Dictionary<string, string> names)
            {
                Document = document;
                var outgoing = document.FromBranchId == branch;
                Direction = (string.IsNullOrEmpty(document.ReturnOfTransferId) ? (outgoing ? "Envío a " : "Recepción de ") : (outgoing ? "Devolución a " : "Devolución de "))
                    + (names.TryGetValue(outgoing ? document.ToBranchId : document.FromBranchId, out var name) ? name : "sucursal del negocio");
            }
            public TransferDocument Document { get; }
            public string Folio => TransferUi.Folio(Document.Id);
            public string Direction { get; }
            public string Status => TransferUi.Status(Document.Status);
            public string Lots => Document.Lines.Count + " lote(s)";
            public string Updated => TransferUi.Date(Document.UpdatedUtc);
            public string Note => Document.Note;
        }
    }
}
