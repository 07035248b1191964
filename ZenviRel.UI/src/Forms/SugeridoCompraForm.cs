/*
 * Shows which products to restock, recalculated whenever the user changes how many days of sales
 * to cover (3 to 180, default 15). Cargar asks the product service for suggestions with a fixed 30
 * alongside the chosen days, matching the 30-day window in the labels. It then rebuilds the grid
 * from the result. The list in _datos is replaced on every load.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Dtos;

namespace ZenviRel.UI.Forms;

public class SugeridoCompraForm : Form
{
    private readonly AppServices _s;
    private NumericUpDown _numDias = null!;
    private DataGridView _grid = null!;
    private Label _lblResumen = null!;
    private List<SugerenciaCompra> _datos = new();

    public SugeridoCompraForm(AppServices s)
    {
        _s = s;
        Text = "Pedido sugerido";
        StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(820, 560);
        UiTheme.AjustarAlMonitor(this);
        BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

        var header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
        header.Controls.Add(new Label { Text = "  Pedido sugerido (qué reabastecer)", ForeColor = Color.White, Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });

        var top = new Panel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(10, 10, 10, 6) };
        top.Controls.Add(new Label { Text = "Cubrir ventas de los próximos", Left = 10, Top = 14, Width = 200 });
        _numDias = new NumericUpDown { Left = 212, Top = 10, Width = 70, Minimum = 3, Maximum = 180, Value = 15 };
        _numDias.ValueChanged += (_, _) => Cargar();
        top.Controls.Add(new Label { Text = "días (según ventas de los últimos 30 días)", Left = 288, Top = 14, Width = 320 });
        top.Controls.Add(_numDias);

        _grid = new DataGridView { Dock = DockStyle.Fill };
        UiTheme.EstiloGrid(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _grid.Columns.Add(Col("Codigo", "Código", 120));
        _grid.Columns.Add(Col("Producto", "Producto", 280, true));
        _grid.Columns.Add(Col("Existencia", "Existencia", 100, true));
        _grid.Columns.Add(Col("Minimo", "Mínimo", 90, true));
        _grid.Columns.Add(Col("Vendido", "Vendido 30d", 110, true));
        _grid.Columns.Add(Col("Sugerido", "Pedir", 90, true));

        _lblResumen = new Label { Dock = DockStyle.Bottom, Height = 38, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0), Font = UiTheme.FuenteGrande, ForeColor = UiTheme.Primario };
        // WinForms docks the last-added control first, so header takes the top edge, the days
        // panel sits below it and the summary takes the bottom. The grid fills what remains.
        Controls.Add(_grid); Controls.Add(_lblResumen); Controls.Add(top); Controls.Add(header);
        Cargar();
    }

    /// <summary>
    /// Only the "Producto" column stretches with the form. The others keep width w, and right is
    /// used for the numeric columns.
    /// </summary>
    DataGridViewTextBoxColumn Col(string name, string header, int w, bool right = false)
    {
        var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
        if (name == "Producto") c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        c.DefaultCellStyle.Alignment = right ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft;
        return c;
    }

    void Cargar()
    {
        // The service result is used as returned. The form does no filtering or sorting of its
        // own.
        _datos = _s.Productos.SugeridoCompra(30, (int)_numDias.Value);
        _grid.Rows.Clear();
        foreach (var d in _datos)
        {
            var idx = _grid.Rows.Add(new object[]
            {
                string.IsNullOrEmpty(d.Codigo) ? "—" : d.Codigo, d.Nombre,
                d.Existencia.ToString("0.###"), d.StockMinimo.ToString("0.###"),
                d.VendidoPeriodo.ToString("0.###"), d.Sugerido.ToString("0"),
            });
            // Products with no stock, or negative stock, show the whole row in the danger colour.
            if (d.Existencia <= 0) _grid.Rows[idx].DefaultCellStyle.ForeColor = UiTheme.Peligro;
            // Column 5 is "Pedir", the suggested quantity. It is shown bold and rounded to a whole
            // number by the "0" format.
            _grid.Rows[idx].Cells[5].Style.Font = new Font("Segoe UI", 10, FontStyle.Bold);
        }
        _lblResumen.Text = _datos.Count == 0 ? "Nada por pedir: el inventario cubre la demanda." : $"{_datos.Count} producto(s) por reabastecer.";
    }
}
