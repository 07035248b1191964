/*
 * Shows one image file scaled to fit the window over a dark background, with a Cerrar button at
 * the bottom that Esc also triggers. If the path is empty or missing, or the image cannot be read,
 * the viewer opens with an empty picture box and no message.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ZenviRel.UI.Controls;

namespace ZenviRel.UI.Forms
{
    /// <summary>
    /// Visor de imágenes (escaneos de requisición de frontera): muestra la
    /// imagen ajustada a la ventana.
    /// </summary>
    public class ImagenViewerForm : Form
    {
        public ImagenViewerForm(string titulo, string rutaImagen)
        {
            Text = titulo;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(820, 620);
            UiTheme.AjustarAlMonitor(this);
            BackColor = Color.FromArgb(30, 33, 36);

            var visor = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.FromArgb(30, 33, 36)
            };
            try
            {
                if (!string.IsNullOrEmpty(rutaImagen) && File.Exists(rutaImagen))
                {
                    // The whole file is read into memory and copied into a new Bitmap before the
                    // stream is disposed. The picture then no longer depends on the stream, and
                    // the file is not held open.
                    var bytes = File.ReadAllBytes(rutaImagen);
                    using var ms = new MemoryStream(bytes);
                    using var img = Image.FromStream(ms);
                    visor.Image = new Bitmap(img);
                }
            }
            catch
            {
            }

            var pie = new Panel { Dock = DockStyle.Bottom, Height = 44, BackColor = UiTheme.Panel };
            var btnCerrar = new Button { Text = "Cerrar", Dock = DockStyle.Right, Width = 140,
                                         DialogResult = DialogResult.Cancel };
            UiTheme.EstiloBoton(btnCerrar, UiTheme.TextoSuave);
            pie.Controls.Add(btnCerrar);

            // The Fill viewer is added before the bottom panel, so the panel keeps its strip and
            // the image takes the rest.
            Controls.Add(visor);
            Controls.Add(pie);
            CancelButton = btnCerrar;
        }
    }
}
