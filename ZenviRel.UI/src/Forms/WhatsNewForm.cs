/*
 * Shows a fixed dialog of release notes titled with the assembly version, and decides when it
 * should appear. ShowOnce asks a WhatsNewService rooted at the data directory whether the current
 * version is still unseen. On an ordinary start it shows the dialog modally, and in either case it
 * then records the version as seen.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Data;
using ZenviRel.Services;

namespace ZenviRel.UI.Forms
{
    /// <summary>Novedades de esta versión.</summary>
    public class WhatsNewForm : Form
    {
        private const string Notas =
            "Esta versión de ZenviRel POS incluye:\r\n\r\n" +
            "• Venta en mostrador con varios tickets a la vez, tickets pendientes, descuentos autorizados con PIN de supervisor, devoluciones y consulta de tickets.\r\n" +
            "• Caja por usuario: apertura, entradas y salidas de efectivo, corte de caja y turnos.\r\n" +
            "• Inventario por lotes con caducidades, mermas, ajustes, compras a proveedores y sugerido de compra.\r\n" +
            "• Control farmacéutico: recetas y libro de medicamentos controlados.\r\n" +
            "• Clientes con crédito y puntos, y facturación CFDI 4.0.\r\n" +
            "• Reportes de ventas en PDF y Excel, y bitácora de acciones.\r\n" +
            "• Respaldo local automático; la cuenta en la nube, los informes por correo y los traspasos entre sucursales son opcionales.\r\n\r\n" +
            "Todo funciona sin internet; los servicios en línea se sincronizan cuando hay conexión.";

        public WhatsNewForm()
        {
            var version = typeof(WhatsNewForm).Assembly.GetName().Version;
            Text = "Novedades de ZenviRel"; Icon = UiTheme.AppIcon; Font = UiTheme.FuenteBase; BackColor = UiTheme.Panel;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(600, 460);
            var titulo = new Label { Text = "Novedades de la versión " + version.ToString(3), Dock = DockStyle.Top, Height = 52, Padding = new Padding(20, 14, 20, 0), Font = UiTheme.FuenteTitulo, ForeColor = UiTheme.Texto };
            var notas = new TextBox { Name = "NotasVersion", Text = Notas, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = UiTheme.Panel, Font = new Font("Segoe UI", 11) };
            var cuerpo = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 8, 20, 8) };
            cuerpo.Controls.Add(notas);
            var pie = new Panel { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(20, 10, 20, 10) };
            var cerrar = new Button { Text = "Entendido", Dock = DockStyle.Right, Width = 160, DialogResult = DialogResult.OK };
            UiTheme.EstiloBoton(cerrar);
            pie.Controls.Add(cerrar);
            // The fill panel is added first so the footer and title dock around it.
            Controls.Add(cuerpo); Controls.Add(pie); Controls.Add(titulo);
            // Enter and Esc both trigger the same button, so closing by either key returns OK.
            AcceptButton = cerrar; CancelButton = cerrar;
            // Clearing the selection keeps the read-only notes from appearing highlighted, and
            // focus moves to the button so a single keypress closes the dialog.
            Shown += (s, e) => { notas.SelectionLength = 0; cerrar.Focus(); };
        }

        /// <summary>
        /// Shows the notes once per version. On the first start of a new installation everything
        /// is new, so the version is only marked as seen.
        /// </summary>
        public static void ShowOnce(bool primerInicio)
        {
            var version = typeof(WhatsNewForm).Assembly.GetName().Version;
            var vistas = new WhatsNewService(AppPaths.DataDirectory);
            // Once the version has been marked as seen, this returns at once and nothing is shown
            // or written.
            if (!vistas.ShouldShow(version)) return;
            // On a first start the dialog is skipped, but the version is still marked below, so
            // the notes never appear for it later.
            if (!primerInicio)
                using (var f = new WhatsNewForm()) f.ShowDialog();
            try { vistas.MarkSeen(version); }
            catch (Exception) { /* se vuelven a mostrar en el siguiente inicio */ }
        }
    }
}
