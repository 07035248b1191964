/*
 * Displays the text preview of a sale ticket, with an optional logo above it, and lets the user
 * send the same ticket to the printer. The preview text and the printing both come from the sales
 * service and use the TicketData kept in _ticket. Closing returns DialogResult.OK.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using ZenviRel.Core.Dtos;

namespace ZenviRel.UI.Forms;

public class TicketPreviewForm : Form
{
    private readonly AppServices _s;
    private readonly TicketData _ticket;

    public TicketPreviewForm(AppServices s, TicketData ticket, string mensaje)
    {
        _s = s; _ticket = ticket;
        Text = "Ticket";
        StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(380, 560);
        BackColor = UiTheme.Panel; Font = UiTheme.FuenteBase;
        UiTheme.AjustarAlMonitor(this);

        var lbl = new Label { Text = mensaje, Dock = DockStyle.Top, Height = 50, ForeColor = UiTheme.Primario, Font = UiTheme.FuenteGrande, Padding = new Padding(8) };
        var txt = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9.5F), Text = _s.Ventas.VistaPreviaTicket(_ticket), BackColor = Color.White };
        var panel = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(8) };
        var btnPrint = new Button { Text = "Imprimir", Dock = DockStyle.Left, Width = 160 };
        UiTheme.EstiloBoton(btnPrint);
        btnPrint.Click += (_, _) => Imprimir();
        var btnClose = new Button { Text = "Cerrar", Dock = DockStyle.Right, Width = 120, DialogResult = DialogResult.OK };
        UiTheme.EstiloBoton(btnClose, UiTheme.TextoSuave);
        panel.Controls.Add(btnPrint); panel.Controls.Add(btnClose);
        // The later Top-docked controls stack in reverse order. The message label ends up above
        // the logo, the buttons take the bottom, and the text fills the rest.
        Controls.Add(txt);
        if (!string.IsNullOrEmpty(ticket.LogoPng))
        {
            try
            {
                // LogoPng is base64 image data. If it fails to decode or load, the catch skips it
                // and the ticket shows without a logo.
                using var ms = new MemoryStream(Convert.FromBase64String(ticket.LogoPng));
                using var img = Image.FromStream(ms);
                // The image is copied into a new Bitmap, because an image from Image.FromStream
                // needs its stream open and the stream is disposed when this block ends.
                var logo = new PictureBox { Image = new Bitmap(img), Dock = DockStyle.Top, Height = 105, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
                // The form owns the copied bitmap and frees it when the PictureBox is disposed.
                logo.Disposed += (_, _) => logo.Image?.Dispose();
                Controls.Add(logo);
            }
            catch { }
        }
        Controls.Add(panel);
        Controls.Add(lbl);
    }

    void Imprimir()
    {
        // Print errors are shown to the user instead of propagating, and the dialog stays open so
        // they can retry.
        try { _s.Ventas.ImprimirTicket(_ticket); MessageBox.Show("Ticket enviado a la impresora.", "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        catch (Exception ex) { MessageBox.Show("No se pudo imprimir:\n" + ex.Message + "\n\nConfigure la impresora en Configuración.", "ZenviRel", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
}
