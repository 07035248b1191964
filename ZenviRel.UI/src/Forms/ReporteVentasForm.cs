/*
 * Shows a sales report window for a date range picked with two date controls. Generar pulls a
 * range report and a promotions report into the grids and the summary label. It then calls
 * GenerarResumenNegocio, which loads a business summary into the cards and the weekday grid. Last
 * it calls ActualizarGrafica, which draws the chart from the two cached results, _reporte and
 * _resumen. The PDF, Excel and CSV exports reuse the cached _reporte, while the invoicing export
 * runs its own query on the pickers' dates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Dtos;

namespace ZenviRel.UI.Forms
{
    public class ReporteVentasForm : Form
    {
        /// <summary>
        /// Service bundle that every data call goes through: range report, business summary,
        /// promotions report and the exports.
        /// </summary>
        private readonly AppServices _s;
        private DateTimePicker _dtDesde, _dtHasta;
        private DataGridView _gVentas, _gMas, _gUsuarios, _gDias, _gPromociones;
        private Label _lblResumen;
        /// <summary>
        /// Value labels returned by Tarjeta; setting their Text changes the large figure shown
        /// inside each card.
        /// </summary>
        private Label _vEstrella, _vMejorDia, _vTicket, _vMargen, _vComparativa, _vVentasNum, _vUtilidad;

        /// <summary>
        /// ConstruirUi must run before Generar, because Generar reads the pickers and fills grids
        /// that ConstruirUi creates. Both pickers default to today, so the first report covers
        /// today only.
        /// </summary>
        public ReporteVentasForm(AppServices s)
        {
            _s = s;
            ConstruirUi();
            Generar();
        }

        /// <summary>
        /// Last successful result of VentasRango; it stays null until a Generar call succeeds.
        /// Exportar checks it and the chart reads it.
        /// </summary>
        private ReporteVentas _reporte;
        /// <summary>
        /// Set by GenerarResumenNegocio; it feeds the default "Ventas por día de la semana" chart
        /// dataset.
        /// </summary>
        private ResumenNegocio _resumen;
        /// <summary>
        /// Left null by ConstruirGraficas when the charting library cannot set up an area, and
        /// ActualizarGrafica then does nothing.
        /// </summary>
        private System.Windows.Forms.DataVisualization.Charting.Chart _chart;
        private ComboBox _cboDatos, _cboTipo;

        private void ConstruirUi()
        {
            Text = "Reportes de ventas"; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(940, 620); BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;

            var pTop = new Panel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(8) };
            pTop.Controls.Add(new Label { Text = "Del:", Left = 8, Top = 18, Width = 36 });
            _dtDesde = new DateTimePicker { Left = 48, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = System.DateTime.Today };
            pTop.Controls.Add(new Label { Text = "Al:", Left = 178, Top = 18, Width = 28 });
            _dtHasta = new DateTimePicker { Left = 210, Top = 14, Width = 120, Format = DateTimePickerFormat.Short, Value = System.DateTime.Today };
            pTop.Controls.Add(_dtDesde); pTop.Controls.Add(_dtHasta);
            // Setting the picker values does not regenerate the report on its own, because no
            // ValueChanged handler is attached, so "Hoy" calls Generar explicitly.
            pTop.Controls.Add(Boton("Hoy", 344, 84, (a, b) => { _dtDesde.Value = System.DateTime.Today; _dtHasta.Value = System.DateTime.Today; Generar(); }));
            pTop.Controls.Add(Boton("Generar", 434, 90, (a, b) => Generar()));
            pTop.Controls.Add(Boton("PDF", 532, 70, (a, b) => Exportar("pdf")));
            pTop.Controls.Add(Boton("Excel", 608, 70, (a, b) => Exportar("xlsx")));
            pTop.Controls.Add(Boton("CSV", 684, 60, (a, b) => Exportar("csv")));
            pTop.Controls.Add(Boton("Exportar para facturar", 750, 180, (a, b) => ExportarFacturacion()));

            // Holds the two-line text summary written by Generar: totals on the first line,
            // payment methods on the second.
            _lblResumen = new Label { Dock = DockStyle.Top, Height = 70, Padding = new Padding(12, 6, 12, 6), BackColor = UiTheme.Fondo };

            // Tab order matters: MostrarGraficas selects index 1, which is the Gráficas page only
            // because it is added second.
            _tabs = new TabControl { Dock = DockStyle.Fill };
            var tabs = _tabs;
            // These grids must exist before Pestana wraps them; _gDias is created separately
            // inside ConstruirResumenNegocio.
            _gVentas = NuevaGrid(); _gMas = NuevaGrid(); _gUsuarios = NuevaGrid(); _gPromociones = NuevaGrid();
            tabs.TabPages.Add(ConstruirResumenNegocio());
            tabs.TabPages.Add(ConstruirGraficas());
            tabs.TabPages.Add(Pestana("Ventas", _gVentas));
            tabs.TabPages.Add(Pestana("Más vendidos", _gMas));
            tabs.TabPages.Add(Pestana("Por usuario", _gUsuarios));
            tabs.TabPages.Add(Pestana("Promociones", _gPromociones));

            // Column order must match the argument order of the Rows.Add call in Generar: folio,
            // date, cashier, concepts, discount, total.
            _gVentas.Columns.Add(Col("Folio", "Folio", 120));
            _gVentas.Columns.Add(Col("Fecha", "Fecha", 160));
            _gVentas.Columns.Add(Col("Cajero", "Cajero", 130));
            // The concepts column fills the spare width and wraps its text, and rows auto-size for
            // displayed cells, so a sale with many concepts shows as a taller row.
            _gVentas.Columns.Add(Col("Conceptos", "Qué se vendió", 330, true));
            _gVentas.Columns["Conceptos"].MinimumWidth = 260;
            _gVentas.Columns["Conceptos"].DefaultCellStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            _gVentas.AutoSizeRowsMode = System.Windows.Forms.DataGridViewAutoSizeRowsMode.DisplayedCells;
            _gVentas.ShowCellToolTips = true;
            _gVentas.Columns.Add(Col("Desc", "Descuento", 120, false, true));
            _gVentas.Columns.Add(Col("Total", "Total", 130, false, true));
            _gMas.Columns.Add(Col("Producto", "Artículo o concepto", 320, true));
            _gMas.Columns.Add(Col("Cantidad", "Cantidad", 120, false, true));
            _gMas.Columns.Add(Col("Importe", "Importe", 140, false, true));
            _gMas.Columns.Add(Col("Utilidad", "Utilidad estimada", 160, false, true));

            _gUsuarios.Columns.Add(Col("Cajero", "Cajero", 320, true));
            _gUsuarios.Columns.Add(Col("Num", "N° ventas", 140, false, true));
            _gUsuarios.Columns.Add(Col("Total", "Total", 160, false, true));

            _gPromociones.Columns.Add(Col("Nombre", "Promoción", 220, true));
            _gPromociones.Columns.Add(Col("Tipo", "Tipo", 100));
            _gPromociones.Columns.Add(Col("Ventas", "Ventas", 80, false, true));
            _gPromociones.Columns.Add(Col("Pares", "Pares 2x1", 95, false, true));
            _gPromociones.Columns.Add(Col("Unidades", "Unidades", 95, false, true));
            _gPromociones.Columns.Add(Col("Ingreso", "Ingresos", 110, false, true));
            _gPromociones.Columns.Add(Col("Ahorro", "Ahorro", 110, false, true));

            // Docked controls lay out in reverse z-order, so pTop (added last) takes the top edge,
            // the summary label sits under it and the tabs fill the rest.
            Controls.Add(tabs); Controls.Add(_lblResumen); Controls.Add(pTop);
        }

        /// <summary>
        /// Brings the Gráficas page to the front; it does nothing if called before ConstruirUi has
        /// created _tabs.
        /// </summary>
        public void MostrarGraficas()
        {
            if (_tabs != null) _tabs.SelectedIndex = 1;
        }

        private TabControl _tabs;

        // ---- Resumen del negocio (tarjetas) ----

        private TabPage ConstruirResumenNegocio()
        {
            var tab = new TabPage("Salud del negocio") { BackColor = UiTheme.Fondo, Padding = new Padding(14) };
            var cards = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 300, AutoScroll = true, Padding = new Padding(4) };

            _vVentasNum = Tarjeta(cards, "Ventas en el periodo", UiTheme.Primario, 200, 130);
            _vUtilidad = Tarjeta(cards, "Utilidad estimada", UiTheme.Exito, 200, 130);
            _vTicket = Tarjeta(cards, "Ticket promedio", UiTheme.Acento, 200, 130);
            _vMargen = Tarjeta(cards, "Margen de ganancia", UiTheme.Acento, 200, 130);
            _vEstrella = Tarjeta(cards, "Producto estrella", UiTheme.Primario, 290, 130);
            _vMejorDia = Tarjeta(cards, "Mejor día de la semana", UiTheme.Primario, 246, 130);
            _vComparativa = Tarjeta(cards, "Este mes vs. mes anterior", UiTheme.Exito, 290, 130);

            var lblDias = new Label { Text = "Ventas por día de la semana", Dock = DockStyle.Top, Height = 30, Padding = new Padding(6, 6, 0, 0), Font = UiTheme.FuenteGrande, ForeColor = UiTheme.Primario };
            _gDias = NuevaGrid(); _gDias.Dock = DockStyle.Fill;
            _gDias.Columns.Add(Col("Dia", "Día", 200, true));
            _gDias.Columns.Add(Col("Num", "N° ventas", 130, false, true));
            _gDias.Columns.Add(Col("Total", "Total vendido", 180, false, true));

            // Same reverse docking: the cards take the top 300 pixels, the caption sits below them
            // and the weekday grid fills what is left.
            tab.Controls.Add(_gDias);
            tab.Controls.Add(lblDias);
            tab.Controls.Add(cards);
            return tab;
        }

        // ---- Gráficas ----

        private TabPage ConstruirGraficas()
        {
            var tab = new TabPage("Gráficas") { BackColor = UiTheme.Panel };
            var pTop = new Panel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(8) };
            pTop.Controls.Add(new Label { Text = "Datos:", Left = 8, Top = 16, Width = 48 });
            _cboDatos = new ComboBox { Left = 58, Top = 12, Width = 240, DropDownStyle = ComboBoxStyle.DropDownList };
            _cboDatos.Items.AddRange(new object[] { "Ventas por día de la semana", "Productos más vendidos", "Formas de pago" });
            // SelectedIndex is set before the handler is attached, so building the tab does not
            // trigger a redraw while no data exists yet.
            _cboDatos.SelectedIndex = 0;
            _cboDatos.SelectedIndexChanged += (a, b) => ActualizarGrafica();
            pTop.Controls.Add(new Label { Text = "Tipo:", Left = 314, Top = 16, Width = 40 });
            _cboTipo = new ComboBox { Left = 356, Top = 12, Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
            _cboTipo.Items.AddRange(new object[] { "Columnas", "Barras", "Líneas", "Área", "Pastel" });
            _cboTipo.SelectedIndex = 0;
            _cboTipo.SelectedIndexChanged += (a, b) => ActualizarGrafica();
            pTop.Controls.Add(_cboDatos); pTop.Controls.Add(_cboTipo);

            _chart = new System.Windows.Forms.DataVisualization.Charting.Chart { Dock = DockStyle.Fill, BackColor = UiTheme.Panel };
            var ca = new System.Windows.Forms.DataVisualization.Charting.ChartArea("a");
            // Mono's charting library is incomplete (no axes, ChartAreas.Add not implemented): there
            // the tab says so and the rest of the report keeps working.
            try
            {
                ca.AxisX.MajorGrid.Enabled = false;
                ca.AxisX.Interval = 1;
                ca.AxisX.LabelStyle.Angle = -25;
                ca.AxisY.LabelStyle.Format = "C0";
                // The area is added only after every axis setting succeeds, so a failure leaves
                // nothing half-configured in the chart.
                _chart.ChartAreas.Add(ca);
            }
            catch (Exception ex) when (ex is NullReferenceException || ex is NotImplementedException)
            {
                // Only these two exception types are treated as "charting unavailable"; any other
                // exception propagates out of the constructor.
                _chart = null;
                tab.Controls.Add(new Label { Text = "Las gráficas necesitan .NET Framework en Windows; este sistema no las puede dibujar.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = UiTheme.TextoSuave });
            }

            // pTop is added after the chart so that it docks at the top and the chart fills the
            // space beneath it.
            if (_chart != null) tab.Controls.Add(_chart);
            tab.Controls.Add(pTop);
            return tab;
        }

        /// <summary>
        /// Rebuilds the single series from scratch from the cached _reporte and _resumen. It runs
        /// on either combo change and at the end of Generar, so it never queries the services
        /// itself.
        /// </summary>
        private void ActualizarGrafica()
        {
            if (_chart == null) return;
            _chart.Series.Clear();
            var tipo = _cboTipo.SelectedIndex;
            // Index 4 is "Pastel" in the _cboTipo items; the switch cases follow that item order,
            // and unknown indexes fall back to columns.
            bool pastel = tipo == 4;
            var serie = new System.Windows.Forms.DataVisualization.Charting.Series("s");
            serie.Color = UiTheme.Primario;
            serie.IsVisibleInLegend = false;
            switch (tipo)
            {
                case 1: serie.ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Bar; break;
                case 2: serie.ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Line; serie.BorderWidth = 3; serie.MarkerStyle = System.Windows.Forms.DataVisualization.Charting.MarkerStyle.Circle; serie.MarkerSize = 8; break;
                case 3: serie.ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Area; break;
                // Pie labels combine the category name and its share rounded to a whole percent,
                // for example a slice worth 25.4% of the total shows "25%".
                case 4: serie.ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Pie; serie.IsValueShownAsLabel = true; serie.Label = "#VALX\n#PERCENT{P0}"; serie.Palette = System.Windows.Forms.DataVisualization.Charting.ChartColorPalette.BrightPastel; break;
                default: serie.ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Column; break;
            }

            // A pie has no axes, so both are hidden for it and switched back on for every other
            // type.
            _chart.ChartAreas[0].AxisX.Enabled = pastel ? System.Windows.Forms.DataVisualization.Charting.AxisEnabled.False : System.Windows.Forms.DataVisualization.Charting.AxisEnabled.True;
            _chart.ChartAreas[0].AxisY.Enabled = pastel ? System.Windows.Forms.DataVisualization.Charting.AxisEnabled.False : System.Windows.Forms.DataVisualization.Charting.AxisEnabled.True;

            switch (_cboDatos.SelectedIndex)
            {
                case 1: // Productos más vendidos
                    int n = 0;
                    if (_reporte != null)
                        foreach (var p in _reporte.MasVendidos)
                        {
                            // The check happens before the increment, so n = 0 to 7 add points and
                            // the ninth item (n = 8) breaks. At most the first 8 products are
                            // drawn, in the order MasVendidos provides.
                            if (n++ >= 8) break;
                            serie.Points.AddXY(p.Nombre, (double)p.ImporteTotal);
                        }
                    break;
                case 2: // Formas de pago
                    if (_reporte != null)
                    {
                        // All three payment methods are always plotted, including those with a
                        // zero total.
                        serie.Points.AddXY("Efectivo", (double)_reporte.TotalEfectivo);
                        serie.Points.AddXY("Tarjeta", (double)_reporte.TotalTarjeta);
                        serie.Points.AddXY("Transferencia", (double)_reporte.TotalTransferencia);
                    }
                    break;
                default: // Ventas por día de la semana
                    // The default case also covers index 0, the weekday sales dataset.
                    if (_resumen != null)
                        foreach (var d in _resumen.PorDiaSemana)
                            serie.Points.AddXY(d.Nombre, (double)d.Total);
                    break;
            }
            _chart.Series.Add(serie);
        }

        /// <summary>
        /// Builds a card panel, adds it to parent and returns only its value label. The value
        /// label's height is alto minus 44, for example 86 for the 130 that every caller passes.
        /// </summary>
        private Label Tarjeta(FlowLayoutPanel parent, string titulo, System.Drawing.Color color, int ancho = 200, int alto = 96)
        {
            var card = new Panel { Width = ancho, Height = alto, Margin = new Padding(6), BackColor = UiTheme.Panel };
            card.Paint += (s, e) =>
            {
                using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(225, 225, 225)))
                    e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
                using (var br = new System.Drawing.SolidBrush(color))
                    e.Graphics.FillRectangle(br, 0, 0, 5, card.Height);
            };
            var lblTit = new Label { Text = titulo, Left = 14, Top = 12, Width = ancho - 24, Height = 22, ForeColor = UiTheme.TextoSuave };
            var lblVal = new Label { Left = 12, Top = 36, Width = ancho - 22, Height = alto - 44, Font = new System.Drawing.Font("Segoe UI", 15f, System.Drawing.FontStyle.Bold), ForeColor = color, Text = "—" };
            card.Controls.Add(lblTit); card.Controls.Add(lblVal);
            parent.Controls.Add(card);
            return lblVal;
        }

        private TabPage Pestana(string titulo, DataGridView grid)
        {
            var t = new TabPage(titulo) { BackColor = UiTheme.Panel };
            grid.Dock = DockStyle.Fill;
            t.Controls.Add(grid);
            return t;
        }

        private DataGridView NuevaGrid()
        {
            var g = new DataGridView();
            UiTheme.EstiloGrid(g);
            // With column auto-sizing off, each column keeps the Width given by Col, except
            // columns marked Fill.
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            return g;
        }

        private Button Boton(string t, int left, int width, EventHandler h)
        {
            var b = new Button { Text = t, Left = left, Top = 12, Width = width, Height = 34 };
            UiTheme.EstiloBoton(b, UiTheme.Acento);
            // The height is set again after the theme call, so the button ends up 34 pixels tall
            // whatever the styling set.
            b.Height = 34;
            b.Click += h;
            return b;
        }

        private DataGridViewTextBoxColumn Col(string name, string header, int w, bool fill = false, bool right = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = w };
            if (fill) c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            return c;
        }

        private void Generar()
        {
            try
            {
                // Passes the picker values as they are, including any time of day, unlike
                // ExportarFacturacion, which uses .Date. If this call throws, the grids keep their
                // previous rows and _reporte keeps its previous value.
                _reporte = _s.Reportes.VentasRango(_dtDesde.Value, _dtHasta.Value, 20);
                _gVentas.Rows.Clear();
                // The date is shown as day/month/year with a 24-hour time, for example 05/03/2024
                // 14:07.
                foreach (var v in _reporte.Ventas)
                    _gVentas.Rows.Add(v.Folio, v.Fecha.ToString("dd/MM/yyyy HH:mm"), v.UsuarioNombre, v.Conceptos, UiTheme.Money(v.Descuento), UiTheme.Money(v.Total));

                _gMas.Rows.Clear();
                foreach (var p in _reporte.MasVendidos)
                    _gMas.Rows.Add(p.Nombre, p.CantidadVendida.ToString("0.###"), UiTheme.Money(p.ImporteTotal), UiTheme.Money(p.UtilidadEstimada));

                _gUsuarios.Rows.Clear();
                foreach (var u in _reporte.PorUsuario)
                    _gUsuarios.Rows.Add(u.UsuarioNombre, u.NumeroVentas.ToString(), UiTheme.Money(u.Total));

                _gPromociones.Rows.Clear();
                // Promotion type "dos_por_uno" is shown as "2x1" and any other value as "Precio
                // especial". Units use "0.###", so 3 shows as "3" and 2.5 as "2.5".
                foreach (var p in _s.Promociones.Reporte(_dtDesde.Value, _dtHasta.Value))
                    _gPromociones.Rows.Add(p.Nombre, p.Tipo == "dos_por_uno" ? "2x1" : "Precio especial", p.Ventas, p.Pares, p.Unidades.ToString("0.###"), UiTheme.Money(p.Ingreso), UiTheme.Money(p.Ahorro));

                _lblResumen.Text = "Ventas: " + _reporte.NumeroVentas + "    Total: " + UiTheme.Money(_reporte.TotalVendido) +
                                   "    Descuentos: " + UiTheme.Money(_reporte.TotalDescuentos) +
                                   "    Utilidad estimada: " + UiTheme.Money(_reporte.UtilidadEstimada) + "\n" +
                                   "Efectivo: " + UiTheme.Money(_reporte.TotalEfectivo) +
                                   "    Tarjeta: " + UiTheme.Money(_reporte.TotalTarjeta) +
                                   "    Transferencia: " + UiTheme.Money(_reporte.TotalTransferencia);
                // Runs inside the same try, so a failure in the summary also shows the warning
                // box. The chart is refreshed last because it reads both cached results.
                GenerarResumenNegocio();
                ActualizarGrafica();
            }
            catch (System.Exception ex) { MessageBox.Show(ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void GenerarResumenNegocio()
        {
            // A second service query over the same picker range; only a successful result is
            // cached in _resumen.
            var r = _s.Reportes.ResumenNegocio(_dtDesde.Value, _dtHasta.Value);
            _resumen = r;
            _vVentasNum.Text = r.NumeroVentas.ToString();
            _vUtilidad.Text = UiTheme.Money(r.UtilidadEstimada);
            _vTicket.Text = UiTheme.Money(r.TicketPromedio);
            // A margin of 23.46 prints as "23.5 %", using the current culture's decimal separator.
            _vMargen.Text = r.MargenPorcentaje.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " %";
            // An empty star product name means there were no sales in the period.
            _vEstrella.Text = string.IsNullOrEmpty(r.ProductoEstrella)
                ? "Sin ventas"
                : r.ProductoEstrella + "\n" + r.ProductoEstrellaCantidad.ToString("0.###") + " uds · " + UiTheme.Money(r.ProductoEstrellaImporte);
            _vMejorDia.Text = string.IsNullOrEmpty(r.MejorDiaNombre)
                ? "Sin datos"
                : r.MejorDiaNombre + "\n" + UiTheme.Money(r.MejorDiaTotal);

            // The arrow follows the sign. Zero shows "=" and stays green, because the colour test
            // uses >= 0. For example, -4.26 shows "▼ -4.3 %" in red.
            string tendencia = r.VariacionPorcentaje > 0 ? "▲ " : (r.VariacionPorcentaje < 0 ? "▼ " : "= ");
            _vComparativa.ForeColor = r.VariacionPorcentaje >= 0 ? UiTheme.Exito : UiTheme.Peligro;
            _vComparativa.Text = tendencia + r.VariacionPorcentaje.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " %\n" +
                                 r.MesActualNombre + ": " + UiTheme.Money(r.MesActualTotal) + "\n" +
                                 r.MesAnteriorNombre + ": " + UiTheme.Money(r.MesAnteriorTotal);

            _gDias.Rows.Clear();
            foreach (var d in r.PorDiaSemana)
            {
                int idx = _gDias.Rows.Add(d.Nombre, d.NumeroVentas.ToString(), UiTheme.Money(d.Total));
                // A row is highlighted only when its name matches the best day and its total is
                // positive, so a best day with no sales is not highlighted.
                if (!string.IsNullOrEmpty(r.MejorDiaNombre) && d.Nombre == r.MejorDiaNombre && d.Total > 0)
                {
                    _gDias.Rows[idx].DefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(232, 245, 233);
                    _gDias.Rows[idx].DefaultCellStyle.Font = new Font(UiTheme.FuenteBase, FontStyle.Bold);
                }
            }
        }

        /// <summary>
        /// When no report is cached it tries Generar once; if that also fails, the error has
        /// already been shown and it returns. It exports the cached report, which reflects the last
        /// Generar call, not necessarily the current picker values.
        /// </summary>
        private void Exportar(string formato)
        {
            if (_reporte == null) { Generar(); if (_reporte == null) return; }
            using (var sfd = new SaveFileDialog())
            {
                sfd.Filter = formato == "pdf" ? "PDF|*.pdf" : (formato == "xlsx" ? "Excel|*.xlsx" : "CSV|*.csv");
                // The file name is stamped with the current time to the minute, for example
                // reporte_ventas_20240305_1407.pdf.
                sfd.FileName = "reporte_ventas_" + System.DateTime.Now.ToString("yyyyMMdd_HHmm") + "." + formato;
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    if (formato == "pdf") _s.Reportes.ExportarPdf(_reporte, sfd.FileName);
                    else if (formato == "xlsx") _s.Reportes.ExportarExcel(_reporte, sfd.FileName);
                    else _s.Reportes.ExportarCsv(_reporte, sfd.FileName);
                    MessageBox.Show("Reporte exportado:\n" + sfd.FileName, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (System.Exception ex) { MessageBox.Show("No se pudo exportar:\n" + ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
        }

        /// <summary>
        /// Runs its own service query on date-only picker values and never uses the cached
        /// _reporte.
        /// </summary>
        private void ExportarFacturacion()
        {
            var desde = _dtDesde.Value.Date;
            var hasta = _dtHasta.Value.Date;
            List<VentaFacturacion> datos;
            try { datos = _s.Reportes.Facturacion(desde, hasta); }
            catch (System.Exception ex)
            {
                MessageBox.Show("No se pudieron leer las ventas:\n" + ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // With no sales the save dialog is never opened, so no empty file is written.
            if (datos.Count == 0)
            {
                MessageBox.Show("No hay ventas completadas en el periodo seleccionado.", "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var sfd = new SaveFileDialog())
            {
                // The Excel or CSV choice is made by the chosen file name's extension, not by the
                // selected filter: any name not ending in .csv goes to the Excel exporter.
                sfd.Filter = "Excel|*.xlsx|CSV|*.csv";
                sfd.FileName = "facturacion_" + desde.ToString("yyyyMMdd") + "_" + hasta.ToString("yyyyMMdd") + ".xlsx";
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    if (sfd.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                        _s.Reportes.ExportarFacturacionCsv(datos, desde, hasta, sfd.FileName);
                    else
                        _s.Reportes.ExportarFacturacionExcel(datos, desde, hasta, sfd.FileName);
                    // The message states that the file is not a CFDI and must be handed to an
                    // accountant or uploaded to a portal for stamping.
                    MessageBox.Show("Ventas exportadas para facturar:\n" + sfd.FileName +
                        "\n\nEste archivo NO es un CFDI: entrégalo a tu contador o súbelo a tu portal para timbrar.",
                        "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (System.Exception ex) { MessageBox.Show("No se pudo exportar:\n" + ex.Message, "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
        }
    }
}
