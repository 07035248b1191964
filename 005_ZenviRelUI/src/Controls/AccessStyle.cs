using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenviRel.UI.Controls
{
    public static class AccessStyle
    {
        public static Color Accent => throw new NotImplementedException();
        public static Color Ink => throw new NotImplementedException();
        public static Color Muted => throw new NotImplementedException();
        public static Color Soft => throw new NotImplementedException();
        public static Font Font(float size, FontStyle style = FontStyle.Regular) { throw new NotImplementedException(); }
        public static Button Action(string text) { throw new NotImplementedException(); }
        public static TableLayoutPanel Stack() { throw new NotImplementedException(); }
        public static void Add(Control parent, Control child) { throw new NotImplementedException(); }
        public static Label Copy(string text, int size = 10, bool bold = false) { throw new NotImplementedException(); }
    }

    public class IntegratedLogo : PictureBox
    {
        public static Control Create(int width, int height) { throw new NotImplementedException(); }
    }
}
