/*
 * Shared helpers for the transfer screens. They build styled labels, button rows, read-only grids
 * and grid columns, and set up the size and automatic label wrapping of a form. They also turn raw
 * transfer values such as ids, quantities, units, statuses, dates, expiry dates and lots into
 * display text. They validate quantities and expiry dates by throwing ArgumentException with a
 * message meant for the user. They compare and print the medication data sent with a transfer line
 * against a local product. The small classes at the end carry workspace state and the lines chosen
 * for sending or receiving.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Dalrarel.Access.Transfers;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Transfers
{
    internal static class TransferUi
    {
        /// <summary>
        /// Labels start with a wrapping width of 1100; Autosize later replaces it with a width
        /// based on the parent.
        /// </summary>
        internal static Label Copy(string text, int size = 10, bool bold = false)
            => new Label { Text = text, AutoSize = true, MaximumSize = new Size(1100, 0), ForeColor = UiTheme.Texto, Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular), Margin = new Padding(0, 0, 0, 10) };
        internal static FlowLayoutPanel Row() => new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = Padding.Empty, Margin = new Padding(0, 0, 0, 8) };
        internal static Button Action(string text, string name, Action action, int width = 160)
        {
            var button = new Button { Name = name, AccessibleName = text, Text = text, Width = width, Height = 40, Margin = new Padding(0, 0, 8, 8) };
            UiTheme.EstiloBoton(button);
            // The given delegate runs on every click, with no guard against repeated clicks;
            // callers such as ReturnAsync use their own busy flag.
            button.Click += (a, e) => action();
            return button;
        }
        internal static DataGridView Grid(string name)
        {
            // Columns are never generated from the data source, so every visible column has to be
            // added through Column.
            var grid = new DataGridView { Name = name, AccessibleName = name, Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AutoGenerateColumns = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, RowHeadersVisible = false };
            UiTheme.EstiloGrid(grid);
            // With Fill mode the FillWeight values share out the width, so a 380 column gets a bit
            // more than twice the space of a 175 column.
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.RowTemplate.Height = 34;
            return grid;
        }
        /// <summary>
        /// The property name is used as both the column name and the bound member, so it must match
        /// a public property of the row type exactly.
        /// </summary>
        internal static void Column(DataGridView g, string property, string header, int weight = 100)
            => g.Columns.Add(new DataGridViewTextBoxColumn { Name = property, DataPropertyName = property, HeaderText = header, FillWeight = weight, MinimumWidth = 75, ReadOnly = true, SortMode = DataGridViewColumnSortMode.Automatic });
        internal static void Setup(Form form, string title, int width = 1080, int height = 720)
        {
            form.Text = title; form.Icon = UiTheme.AppIcon; form.Font = UiTheme.FuenteBase; form.BackColor = UiTheme.Panel;
            form.StartPosition = FormStartPosition.CenterParent; form.ClientSize = new Size(width, height); form.MinimumSize = new Size(800, 560);
            form.AutoScaleMode = AutoScaleMode.Dpi;
            // Label widths are set when the form first appears and again whenever a visible form
            // changes size.
            form.Shown += (a, e) => Autosize(form);
            form.ClientSizeChanged += (a, e) => { if (form.Visible) Autosize(form); };
            UiTheme.AjustarAlMonitor(form);
        }
        /// <summary>
        /// Keeps at most the first 12 characters in upper case: an id "abcdef1234567890" gives
        /// "TR-ABCDEF123456", and a null or empty id gives "Sin folio".
        /// </summary>
        internal static string Folio(string id) => string.IsNullOrEmpty(id) ? "Sin folio" : "TR-" + id.Substring(0, Math.Min(12, id.Length)).ToUpperInvariant();
        /// <summary>
        /// Drops trailing zeros and keeps up to three decimals, using the current culture's
        /// separator: 2.500 becomes "2.5" and 3 becomes "3".
        /// </summary>
        internal static string Quantity(decimal value) => value.ToString("0.###", CultureInfo.CurrentCulture);
        /// <summary>
        /// "granel" in any letter case is shown as "kg", and a blank unit is shown as "Sin unidad";
        /// any other unit is shown unchanged.
        /// </summary>
        internal static string Unit(string value) => string.Equals(value, "granel", StringComparison.OrdinalIgnoreCase) ? "kg" : string.IsNullOrWhiteSpace(value) ? "Sin unidad" : value;
        /// <summary>
        /// Ignores letter case and surrounding spaces, and null counts as empty, so null, "" and "
        /// " all compare equal; this is also used for text fields that are not units.
        /// </summary>
        internal static bool SameUnit(string a, string b) => string.Equals((a ?? " ").Trim(), (b ?? " ").Trim(), StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Sent minus received minus reserved, never negative: 10 − 4 − 7 gives 0, not −1.
        /// </summary>
        internal static decimal Available(TransferLine line) => Math.Max(0, line.Quantity - line.ReceivedQuantity - line.ReservedQuantity);
        internal static string Status(string status)
        {
            // Codes are compared in lower case, so "IN_TRANSIT" and "in_transit" give the same
            // label.
            switch ((status ?? string.Empty).ToLowerInvariant())
            {
                case "draft": case "borrador": return "Borrador";
                case "draft_cancelled": return "Borrador cancelado";
                case "pending": case "pending_dispatch": case "pending_send": return "Pendiente de envío";
                case "in_transit": case "dispatched": case "en_transito": return "En tránsito";
                case "partial": case "recibido_parcial": case "received_partial": case "partially_received": return "Recibido parcial";
                case "received": case "complete": case "recibido_completo": case "completed": return "Recibido completo";
                case "reserved": case "pending_sync": return "Pendiente de sincronizar";
                case "requires_review": case "reconciliation_required": return "Requiere revisión";
                // An unknown code that is not blank is shown as it is, and a null or blank status
                // reads as waiting to sync.
                default: return string.IsNullOrWhiteSpace(status) ? "Pendiente de sincronizar" : status;
            }
        }
        /// <summary>
        /// Shows local time as day/month and hour:minute with no year; text that cannot be parsed
        /// shows that no communication has been confirmed.
        /// </summary>
        internal static string Date(string utc) => DateTimeOffset.TryParse(utc, out var value) ? value.LocalDateTime.ToString("dd/MM HH:mm") : "Sin comunicación confirmada";
        internal static void ValidateQuantity(decimal quantity, string unit, decimal maximum, bool fractionable = false)
        {
            // Checks run in order and stop at the first failure; the limit is whichever is
            // smaller, the balance or 1,000,000.
            if (quantity <= 0 || quantity > Math.Min(maximum, 1000000m)) throw new ArgumentException("Captura una cantidad mayor que cero y menor o igual al saldo disponible (máximo 1,000,000).");
            // 1.2345 fails here because rounding to three decimals changes it.
            if (decimal.Round(quantity, 3) != quantity) throw new ArgumentException("La cantidad admite hasta tres decimales.");
            // Only "pieza" and "granel" are accepted, with any letter case and surrounding spaces.
            if (!SameUnit(unit, "pieza") && !SameUnit(unit, "granel")) throw new ArgumentException("La unidad del producto no es compatible. Revisa su ficha en Productos.");
            // A "pieza" line that is not fractionable needs whole numbers: 2.5 passes the earlier
            // checks and fails here; callers that leave fractionable at its default get this rule.
            if (SameUnit(unit, "pieza") && !fractionable && quantity != decimal.Truncate(quantity)) throw new ArgumentException("Este producto por pieza no es fraccionable y requiere cantidades enteras.");
        }
        internal static string Expiry(string value)
            => value == null ? "Sin caducidad" : DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed.ToString("dd/MM/yyyy") : "Fecha inválida";
        internal static bool Expired(TransferLine line)
        {
            if (line.ExpiryDate == null) return false;
            // A date that cannot be parsed stops the process with an error instead of being
            // treated as not expired.
            if (!DateTime.TryParseExact(line.ExpiryDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)) throw new ArgumentException("La caducidad del lote no es válida. No se puede recibir; solicita revisión del envío.");
            // Only the date part is compared, so a lot that expires today is not counted as
            // expired.
            return parsed.Date < DateTime.Today;
        }
        internal static string Lot(string code) => string.IsNullOrWhiteSpace(code) ? "Sin código de lote" : code;
        /// <summary>
        /// Returns the label of the first field that differs, checked in a fixed order starting
        /// with the unit, or null when all of them match.
        /// </summary>
        internal static string MedicationMismatch(TransferLine source, Producto product)
        {
            if (source.Medication == null) return "ficha de origen ausente"; var m = source.Medication;
            if (!SameUnit(source.Unit, product.Unidad)) return "unidad";
            // Text fields use SameUnit, so a difference only in letter case or spacing does not
            // count as a mismatch; the flags and pieces per box must be exactly equal.
            if (!SameUnit(m.Substance, product.SustanciaActiva)) return "sustancia activa"; if (!SameUnit(m.Laboratory, product.Laboratorio)) return "laboratorio";
            if (!SameUnit(m.Presentation, product.Presentacion)) return "presentación"; if (!SameUnit(m.Concentration, product.Concentracion)) return "concentración";
            if (!SameUnit(m.SanitaryRegistration, product.RegistroSanitario)) return "registro sanitario"; if (m.RequiresPrescription != product.RequiereReceta) return "requiere receta";
            if (!SameUnit(m.ControlGroup, product.GrupoControl)) return "grupo de control"; if (m.Fractionable != product.Fraccionable) return "fraccionable";
            if (m.PiecesPerBox != product.PiezasPorCaja) return "piezas por caja"; return null;
        }
        internal static string MedicationText(TransferLine source, Producto local = null)
        {
            // Blank values are shown as "(sin dato)", so a line sent without medication data still
            // prints every row.
            string Value(string value) => string.IsNullOrWhiteSpace(value) ? "(sin dato)" : value;
            // The local column is only added when a local product is given.
            string Row(string label, string origin, string destination) => label + ": " + Value(origin) + (local == null ? "" : "  | Local: " + Value(destination));
            var m = source.Medication ?? new TransferMedication();
            // One line per field in the same order as MedicationMismatch, so a user can find the
            // mismatched field in the text.
            return string.Join(Environment.NewLine, new[] { Row("Sustancia", m.Substance, local?.SustanciaActiva), Row("Laboratorio", m.Laboratory, local?.Laboratorio), Row("Presentación", m.Presentation, local?.Presentacion), Row("Concentración", m.Concentration, local?.Concentracion), Row("Registro sanitario", m.SanitaryRegistration, local?.RegistroSanitario), Row("Requiere receta", m.RequiresPrescription ? "Sí" : "No", local?.RequiereReceta == true ? "Sí" : "No"), Row("Grupo de control", m.ControlGroup, local?.GrupoControl), Row("Fraccionable", m.Fractionable ? "Sí" : "No", local?.Fraccionable == true ? "Sí" : "No"), Row("Piezas por caja", Quantity(m.PiecesPerBox), local == null ? null : Quantity(local.PiezasPorCaja)) });
        }
        /// <summary>
        /// Copies a local product's data into the shape sent with a transfer line, the reverse of
        /// the comparison above.
        /// </summary>
        internal static TransferMedication Medication(Producto p) => new TransferMedication { Substance = p.SustanciaActiva, Laboratory = p.Laboratorio, Presentation = p.Presentacion, Concentration = p.Concentracion, SanitaryRegistration = p.RegistroSanitario, RequiresPrescription = p.RequiereReceta, ControlGroup = p.GrupoControl, Fractionable = p.Fraccionable, PiecesPerBox = p.PiezasPorCaja };
        internal static TextBox ReadOnlyText(string name, int height = 100) => new TextBox { Name = name, AccessibleName = "Ficha del medicamento de origen y comparación local", ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Top, Height = height, BackColor = UiTheme.Panel, ForeColor = UiTheme.Texto };
        /// <summary>
        /// Returns true only when the user answers Yes; closing the box counts as No.
        /// </summary>
        internal static bool Confirm(IWin32Window owner, string text) => MessageBox.Show(owner, text, "Confirmar traspaso", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        internal static void Autosize(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                // The width comes from the label's immediate parent: a parent 1080 wide with 22
                // padding on each side gives 1080 − 44 − 16 = 1020, and it never goes below 220.
                if (control is Label label && label.AutoSize) label.MaximumSize = new Size(Math.Max(220, parent.ClientSize.Width - parent.Padding.Horizontal - 16), 0);
                // Walks down through nested containers but does not go inside grids.
                if (!(control is DataGridView)) Autosize(control);
            }
        }
    }
    /// <summary>
    /// AlertHours starts at 24; Context gives the business and branch that the return form checks
    /// the transfer against.
    /// </summary>
    public sealed class TransferWorkspaceState { public bool IsPrimary { get; set; } public bool Linked { get; set; } public bool Enabled { get; set; } public string BlockedReason { get; set; } public string LastError { get; set; } public string LastSyncUtc { get; set; } public int Pending { get; set; } public int AlertHours { get; set; } = 24; public TransferContext Context { get; set; } }
    public sealed class TransferSendSelection { public int ProductId { get; set; } public int LotId { get; set; } public decimal Quantity { get; set; } }
    public sealed class TransferReceiveSelection { public int LineNumber { get; set; } public int ProductId { get; set; } public decimal Quantity { get; set; } public bool AcceptExpired { get; set; } }
}
