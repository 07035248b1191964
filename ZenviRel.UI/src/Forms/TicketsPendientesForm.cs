/*
 * Lists suspended (pending) tickets and lets the user suspend the current sale, recover a pending
 * ticket, or delete one. The dialog reports its outcome through two properties rather than acting
 * on the sale itself. SuspenderSolicitado is set with OK for a suspend. PendienteSeleccionado is
 * set with OK for a recovery. Cancel means nothing was chosen. Deleting stays in the dialog and
 * reloads the list from the service.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Forms;

public class TicketsPendientesForm : Form
{
    private readonly AppServices _s;
    private DataGridView _grid = null!;
    private List<Pendiente> _datos = new();
    /// <summary>
    /// When true, the caller is expected to suspend its current sale. This form does no saving.
    /// </summary>
    public bool SuspenderSolicitado { get; private set; }
    /// <summary>
    /// Loaded again by Id when recovering, rather than taken from the grid's list entry.
    /// </summary>
    public Pendiente? PendienteSeleccionado { get; private set; }

    public TicketsPendientesForm(AppServices s, int partidasActuales)
    {
        _s = s;
        Text = "Tickets pendientes";
        StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(700, 460);
        BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

        var header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTheme.Header };
        header.Controls.Add(new Label { Text = "  Tickets pendientes", ForeColor = Color.White, Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });

        _grid = new DataGridView { Dock = DockStyle.Fill };
        UiTheme.EstiloGrid(_grid);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _grid.Columns.Add(Col("Num", "Ticket", 90));
        _grid.Columns.Add(Col("Part", "Partidas", 100, false, true));
        _grid.Columns.Add(Col("Total", "Total", 130, false, true));
        _grid.Columns.Add(Col("Atendio", "Atendió", 170, true));
        _grid.Columns.Add(Col("Fecha", "Fecha", 150));
        // RowIndex is -1 for the header row, so a double-click there does not recover anything.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Recuperar(); };

        var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(8), FlowDirection = FlowDirection.LeftToRight };
        var btnSus = Boton("Suspender ticket actual", UiTheme.Advertencia, () => { SuspenderSolicitado = true; DialogResult = DialogResult.OK; Close(); });
        // Suspending is only offered when the current sale has at least one line.
        btnSus.Enabled = partidasActuales > 0;
        btnSus.Width = 220;
        footer.Controls.Add(btnSus);
        footer.Controls.Add(Boton("Recuperar", UiTheme.Exito, Recuperar));
        footer.Controls.Add(Boton("Eliminar", UiTheme.Peligro, Eliminar));
        footer.Controls.Add(Boton("Cerrar", UiTheme.TextoSuave, () => { DialogResult = DialogResult.Cancel; Close(); }));

        Controls.Add(_grid); Controls.Add(footer); Controls.Add(header);
        Cargar();
    }

    /// <summary>
    /// Every footer button uses the same 130×44 size unless the caller changes it afterwards, as is
    /// done for the suspend button.
    /// </summary>
    Button Boton(string t, Color c, Action a)
    {
        var b = new Button { Text = t, Width = 130, Height = 44, Margin = new Padding(4) };
        UiTheme.EstiloBoton(b, c); b.Click += (_, _) => a(); return b;
    }
    DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false, bool right = false)
    {
        var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
        if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        return c;
    }

    void Cargar()
    {
        _datos = _s.Pendientes.Listar();
        _grid.Rows.Clear();
        // Each row's Tag holds its Pendiente, which Sel reads back. Dates show day, month and time
        // without the year.
        foreach (var p in _datos)
            _grid.Rows[_grid.Rows.Add("#" + p.Numero, p.Partidas.ToString(), UiTheme.Money(p.Total), p.UsuarioNombre, p.Fecha.ToString("dd/MM HH:mm"))].Tag = p;
    }

    /// <summary>
    /// Cargar stores each entry of _datos in the Tag of its grid row. Null means there is no current row or no matching
    /// entry.
    /// </summary>
    Pendiente? Sel()
    {
        if (_grid.CurrentRow == null) return null;
        return _grid.CurrentRow.Tag as Pendiente;
    }

    void Recuperar()
    {
        var p = Sel(); if (p == null) return;
        // The full record is fetched by Id, and the dialog closes with OK whatever that call
        // returns.
        PendienteSeleccionado = _s.Pendientes.ObtenerPorId(p.Id);
        DialogResult = DialogResult.OK; Close();
    }
    void Eliminar()
    {
        var p = Sel(); if (p == null) return;
        if (MessageBox.Show("¿Eliminar el ticket pendiente #" + p.Numero + "?", "ZenviRel", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // Reloads after deleting, so the grid and _datos stay in step with the service.
        _s.Pendientes.Eliminar(p.Id); Cargar();
    }
}
