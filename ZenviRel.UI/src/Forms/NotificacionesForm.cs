/*
 * Shows a list of notices in a fixed-size modal dialog, with one card per notice in a scrolling
 * panel. An empty list shows a single "all in order" message instead. A card whose notice has an
 * action gets a button that stores that action in AccionSeleccionada and closes the dialog with
 * OK. Closing any other way returns Cancel and leaves AccionSeleccionada null, so the caller
 * should read it only after an OK result.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Dtos;

namespace ZenviRel.UI.Forms
{
    /// <summary>Notificaciones en un solo lugar.</summary>
    public class NotificacionesForm : Form
    {
        /// <summary>
        /// A null argument becomes an empty list, so the header count and the empty-list branch
        /// below still work.
        /// </summary>
        private readonly List<Notificacion> _avisos;
        /// <summary>
        /// Null until a card button is clicked; it is set before DialogResult, so it is ready when
        /// ShowDialog returns OK.
        /// </summary>
        public string AccionSeleccionada { get; private set; }

        public NotificacionesForm(List<Notificacion> avisos)
        {
            _avisos = avisos ?? new List<Notificacion>();
            Text = "Notificaciones";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(540, 560);
            UiTheme.AjustarAlMonitor(this);
            BackColor = UiTheme.Panel;
            Font = UiTheme.FuenteBase;

            var header = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = UiTheme.Header };
            header.Controls.Add(new Label { Text = "  Notificaciones (" + _avisos.Count + ")", ForeColor = Color.White, Font = UiTheme.FuenteTitulo, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
            Controls.Add(header);
            var pie = new Panel { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(10) };
            var btnCerrar = new Button { Text = "Cerrar", Dock = DockStyle.Right, Width = 150, DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnCerrar, UiTheme.TextoSuave);
            pie.Controls.Add(btnCerrar);
            Controls.Add(pie);
            // Escape triggers Cerrar, which closes with Cancel.
            CancelButton = btnCerrar;
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(10) };
            Controls.Add(panel);
            // Docking runs from the back of the z-order to the front, and the last control added
            // sits at the back. Bringing the Fill panel to the front makes it dock last, so it
            // takes only the space left between the header and the footer.
            panel.BringToFront();

            // With no notices, only the message label is added and the constructor returns before
            // building cards.
            if (_avisos.Count == 0)
            {
                panel.Controls.Add(new Label
                {
                    Text = "Sin avisos. Todo está en orden.",
                    AutoSize = false, Width = 480, Height = 60,
                    TextAlign = ContentAlignment.MiddleCenter, Font = UiTheme.FuenteGrande,
                    ForeColor = UiTheme.ExitoOscuro, Margin = new Padding(4, 20, 4, 4)
                });
                return;
            }
            foreach (var n in _avisos)
                panel.Controls.Add(Tarjeta(n));
        }

        private Panel Tarjeta(Notificacion n)
        {
            // Danger maps to Peligro and Warning to Advertencia. Any other severity falls
            // back to Primario. The same color is used for the side bar, the title and the button.
            Color color = n.Severidad == SeveridadNotif.Danger ? UiTheme.Peligro
                        : n.Severidad == SeveridadNotif.Warning ? UiTheme.Advertencia : UiTheme.Primario;
            // The card has a fixed size, and its children below are placed at absolute Left/Top
            // positions inside it.
            var card = new Panel { Width = 488, Height = 86, Margin = new Padding(4), BackColor = Color.FromArgb(248, 250, 252) };
            // Each repaint draws a 1-pixel border and a 6-pixel severity bar on the left edge.
            // Width-1 and Height-1 keep the right and bottom border lines inside the painted area.
            card.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(225, 228, 232))) e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
                using (var bar = new SolidBrush(color)) e.Graphics.FillRectangle(bar, 0, 0, 6, card.Height);
            };
            // Left 14 places the icon just right of the 6-pixel bar.
            var icon = new Label { Text = n.Icono, Left = 14, Top = 10, Width = 40, Height = 40, Font = new Font("Segoe UI Emoji", 18f), TextAlign = ContentAlignment.MiddleCenter };
            var title = new Label { Text = n.Titulo, Left = 60, Top = 12, Width = 300, Height = 24, Font = new Font("Segoe UI", 11.5f, FontStyle.Bold), ForeColor = color };
            var det = new Label { Text = n.Detalle, Left = 60, Top = 38, Width = 320, Height = 40, ForeColor = UiTheme.Texto };
            card.Controls.Add(icon); card.Controls.Add(title); card.Controls.Add(det);

            // A notice with a null or empty action gets no button, so its card is informational
            // only.
            if (!string.IsNullOrEmpty(n.Accion))
            {
                var btn = new Button { Text = "Ir →", Left = 384, Top = 24, Width = 90, Height = 40 };
                UiTheme.EstiloBoton(btn, color);
                btn.Height = 40;
                // The lambda captures this card's n, so each button reports its own notice's
                // action.
                btn.Click += (s, e) => { AccionSeleccionada = n.Accion; DialogResult = DialogResult.OK; Close(); };
                card.Controls.Add(btn);
            }
            return card;
        }
    }
}
