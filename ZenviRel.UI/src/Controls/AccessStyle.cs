using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ZenviRel.UI.Controls
{
    /// <summary>Estilo de las pantallas de acceso (elección inicial, asistente, inicio de sesión).</summary>
    public static class AccessStyle
    {
        public static Color Accent => Color.FromArgb(35, 127, 74);
        public static Color Ink => Color.FromArgb(29, 33, 49);
        public static Color Muted => Color.FromArgb(79, 82, 105);
        public static Color Soft => Color.FromArgb(237, 248, 240);

        public static Font Font(float size, FontStyle style = FontStyle.Regular) => new Font("Segoe UI", size, style);

        public static Button Action(string text)
        {
            var button = new Button { Text = text, AccessibleName = text, Height = 44 };
            UiTheme.EstiloBoton(button, Accent);
            return button;
        }

        /// <summary>Una columna que crece hacia abajo con cada control que se le agrega con Add.</summary>
        public static TableLayoutPanel Stack()
        {
            var stack = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 0, Margin = Padding.Empty };
            stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            return stack;
        }

        /// <summary>
        /// In a Stack the child gets a new row of its own height and the full column width, so
        /// labels wrap; any other parent stacks it at the bottom.
        /// </summary>
        public static void Add(Control parent, Control child)
        {
            if (child.Dock == DockStyle.None) child.Dock = DockStyle.Top;
            if (parent is TableLayoutPanel stack)
            {
                stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                stack.RowCount = stack.RowStyles.Count;
                stack.Controls.Add(child, 0, stack.RowCount - 1);
                return;
            }
            parent.Controls.Add(child);
            child.BringToFront();
        }

        public static Label Copy(string text, int size = 10, bool bold = false)
            => new Label { Text = text, AutoSize = true, ForeColor = Ink, Font = Font(size, bold ? FontStyle.Bold : FontStyle.Regular), Margin = new Padding(0, 0, 0, 10) };
    }

    /// <summary>Logo del negocio configurado en Ajustes; sin él, el logo incluido en la aplicación.</summary>
    public class IntegratedLogo : PictureBox
    {
        public static Control Create(int width, int height)
        {
            var image = NegocioLogo() ?? IncluidoLogo();
            var logo = new IntegratedLogo
            {
                Name = "LogoNegocio", Size = new Size(width, height), Image = image, SizeMode = PictureBoxSizeMode.Zoom,
                AccessibleName = "Logo", TabStop = false, Margin = Padding.Empty
            };
            logo.Disposed += (s, e) => image?.Dispose();
            return logo;
        }

        private static Image NegocioLogo()
        {
            // The PNG stored by BusinessLogoEditor, as base64. Before the database exists (the
            // installation choice) there are no services and no logo.
            var png = Program.Services?.Config.Get(Forms.BusinessLogoEditor.PngKey, "");
            if (string.IsNullOrEmpty(png)) return null;
            try { return Copia(new MemoryStream(Convert.FromBase64String(png))); }
            catch (Exception) { return null; }
        }

        private static Image IncluidoLogo()
        {
            var stream = typeof(IntegratedLogo).Assembly.GetManifestResourceStream("ZenviRel.Logo.png");
            return stream == null ? null : Copia(stream);
        }

        /// <summary>A copy that does not keep the stream open.</summary>
        private static Image Copia(Stream stream)
        {
            using (stream)
            using (var original = Image.FromStream(stream))
                return new Bitmap(original);
        }
    }
}
