/*
 * Lets the user split one product sale across its stock lots, including a row for stock with no
 * lot, and returns the chosen per-lot quantities. The constructor builds one grid row per eligible
 * lot and keeps each Lote in its row's Tag. Every edit of a quantity or of the total runs
 * Actualizar, which uses Read to validate the rows and enable Confirmar. Repartir fills the rows
 * in grid order, which puts the earliest expiry first. The caller reads Seleccion and Cantidad
 * only after the dialog returns OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Forms;

public sealed class SeleccionLotesVentaForm : Form
{
    /// <summary>
    /// Stays null until Confirmar accepts a valid split. It then holds one entry per row with a
    /// positive quantity.
    /// </summary>
    public List<VentaLote>? Seleccion { get; private set; }
    /// <summary>
    /// This is the total the user settled on, which may differ from the quantity passed to the
    /// constructor.
    /// </summary>
    public decimal Cantidad => total.Value;
    readonly DataGridView grid = new();
    readonly NumericUpDown total = new();
    readonly Label summary = new();
    readonly Button accept = new();

    public SeleccionLotesVentaForm(Producto producto, IList<Lote> lotes, decimal sinLote, decimal cantidad, IList<VentaLote>? anterior = null)
    {
        Name = "SeleccionLotesVenta";
        Text = "Elegir lotes · " + producto.Nombre;
        Icon = UiTheme.AppIcon;
        Font = UiTheme.FuenteBase;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(830, 530);
        MinimumSize = new Size(620, 420);
        BackColor = UiTheme.Fondo;
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(16) };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 45)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        root.Controls.Add(new Label { Text = producto.Nombre + "\nElige lo que entregarás. Sólo aparecen lotes vigentes con existencia; se comprueban otra vez al cobrar.", Dock = DockStyle.Fill, Font = UiTheme.FuenteBase, ForeColor = UiTheme.Texto }, 0, 0);
        var tools = new FlowLayoutPanel { Dock = DockStyle.Fill };
        tools.Controls.Add(new Label { Text = "Cantidad del producto", AutoSize = true, Margin = new Padding(0, 8, 12, 0) });
        // The starting quantity is clamped into [0.001, 999999]. A request of 0 opens as 0.001 and
        // one of 2000000 opens as 999999, because setting Value outside the range would throw.
        total.Name = "CantidadProductoLotes"; total.AccessibleName = "Cantidad total a vender"; total.DecimalPlaces = 3; total.Minimum = .001M; total.Maximum = 999999; total.Value = Math.Min(total.Maximum, Math.Max(total.Minimum, cantidad)); total.Width = 140; tools.Controls.Add(total);
        var distribute = new Button { Text = "Repartir por caducidad", AutoSize = true }; distribute.Click += (_, _) => Repartir(); tools.Controls.Add(distribute);
        root.Controls.Add(tools, 0, 1);
        grid.Name = "LotesVentaDisponibles"; grid.AccessibleName = "Lotes y cantidades que se venderán"; grid.Dock = DockStyle.Fill; UiTheme.EstiloGrid(grid);
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None; grid.ReadOnly = false; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false; grid.SelectionMode = DataGridViewSelectionMode.CellSelect; grid.MultiSelect = false;
        // Only the "Vender" column can be edited. The other three are display only.
        foreach (var (h, n) in new[] { ("Lote", "Lote"), ("Caducidad", "Caducidad"), ("Disponible", "Disponible"), ("Vender", "Vender") }) { grid.Columns.Add(h, n); grid.Columns[h].ReadOnly = h != "Vender"; }
        grid.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; grid.Columns[0].MinimumWidth = 160; grid.Columns[1].Width = 125; grid.Columns[2].Width = 100; grid.Columns[3].Width = 100;
        // Keeps active lots with stock that have no expiry or expire today or later. It orders
        // them by expiry with undated lots last, then by Id, so Repartir uses the oldest stock
        // first.
        foreach (var l in lotes.Where(x => x.Activo && x.Cantidad > 0 && (!x.FechaCaducidad.HasValue || x.FechaCaducidad.Value.Date >= DateTime.Today)).OrderBy(x => x.FechaCaducidad ?? DateTime.MaxValue).ThenBy(x => x.Id)) Add(l, anterior);
        // Unlotted stock goes in as a synthetic lot with Id 0, added after every real lot, so it
        // is used last. A previous VentaLote with LoteId 0 restores its quantity.
        if (sinLote > 0) Add(new Lote { Id = 0, ProductoId = producto.Id, CodigoLote = "Sin lote registrado", Cantidad = sinLote, Activo = true }, anterior);
        root.Controls.Add(grid, 0, 2);
        summary.Name = "ResumenSeleccionLotes"; summary.Dock = DockStyle.Fill; summary.TextAlign = ContentAlignment.MiddleLeft; root.Controls.Add(summary, 0, 3);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        accept.Name = "ConfirmarLotesVenta"; accept.Text = "Confirmar selección"; accept.Width = 190; accept.Height = 40; UiTheme.EstiloBoton(accept); accept.Click += (_, _) => Confirmar();
        var cancel = new Button { Text = "Cancelar", Width = 110, Height = 40, DialogResult = DialogResult.Cancel }; UiTheme.EstiloBoton(cancel, UiTheme.TextoSuave); buttons.Controls.Add(accept); buttons.Controls.Add(cancel); root.Controls.Add(buttons, 0, 4);
        Controls.Add(root); CancelButton = cancel;
        // A value the grid cannot accept does not throw. The dialog reports it and disables
        // Confirmar until a later edit revalidates.
        grid.CellValueChanged += (_, _) => Actualizar(); grid.DataError += (_, e) => { e.ThrowException = false; summary.Text = "Escribe cantidades numéricas válidas."; accept.Enabled = false; };
        // With no previous selection the quantities are filled automatically when the dialog is
        // shown. With one, the restored quantities are only validated.
        total.ValueChanged += (_, _) => Actualizar(); Shown += (_, _) => { if (anterior == null) Repartir(); else Actualizar(); grid.Focus(); };
        UiTheme.AjustarAlMonitor(this);
    }

    void Add(Lote l, IList<VentaLote>? anterior)
    {
        // The "Vender" cell starts at the quantity an earlier selection gave this lot, or 0.
        var row = grid.Rows.Add(l.CodigoLote ?? "Sin código", l.FechaCaducidad?.ToString("dd/MM/yyyy") ?? "Sin caducidad", l.Cantidad.ToString("0.###"), (anterior?.FirstOrDefault(x => x.LoteId == l.Id)?.Cantidad ?? 0).ToString("0.###"));
        grid.Rows[row].Tag = l;
    }

    /// <summary>
    /// Returns false as soon as any row is invalid. A row is invalid when its text does not parse
    /// in the current culture, or its value is negative, above the lot's stock or finer than three
    /// decimals (1.2345 fails). Rows with 0 are skipped.
    /// </summary>
    bool Read(out List<VentaLote> result)
    {
        result = [];
        foreach (DataGridViewRow r in grid.Rows)
        {
            var l = (Lote)r.Tag!;
            if (!decimal.TryParse(Convert.ToString(r.Cells["Vender"].Value), NumberStyles.Number, CultureInfo.CurrentCulture, out var q) || q < 0 || q > l.Cantidad || decimal.Round(q, 3) != q) return false;
            if (q > 0) result.Add(new VentaLote { ProductoId = l.ProductoId, LoteId = l.Id, Cantidad = q, CodigoLote = l.CodigoLote, FechaCaducidad = l.FechaCaducidad });
        }
        // The sum must equal the total exactly. With a total of 5, rows of 3 and 1 fail and rows
        // of 3 and 2 pass.
        return result.Sum(x => x.Cantidad) == total.Value;
    }

    void Actualizar()
    {
        accept.Enabled = Read(out _);
        summary.ForeColor = accept.Enabled ? UiTheme.Exito : UiTheme.Peligro;
        summary.Text = accept.Enabled ? "Selección completa · " + total.Value.ToString("0.###") + " unidades." : "La suma debe ser " + total.Value.ToString("0.###") + ". No excedas la existencia de cada lote.";
    }

    /// <summary>
    /// Fills rows greedily in grid order. With a total of 5 and lots of 3 and 4 it writes 3 and 2.
    /// If the total exceeds all stock the rows stay full, the sum falls short and Confirmar stays
    /// disabled.
    /// </summary>
    void Repartir()
    {
        var restante = total.Value;
        foreach (DataGridViewRow r in grid.Rows)
        {
            var l = (Lote)r.Tag!; var usar = Math.Min(restante, l.Cantidad); r.Cells["Vender"].Value = usar.ToString("0.###"); restante -= usar;
        }
        Actualizar();
    }

    void Confirmar()
    {
        // Commits a cell still being edited, so Read sees the value the user last typed.
        grid.EndEdit();
        if (!Read(out var list)) { Actualizar(); return; }
        Seleccion = list;
        DialogResult = DialogResult.OK;
        Close();
    }
}
