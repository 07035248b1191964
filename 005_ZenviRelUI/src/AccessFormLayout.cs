using System;
using System.Windows.Forms;

namespace ZenviRel.UI
{
    public static class AccessFormLayout
    {
        public static FlowLayoutPanel Start(Form form, string title, string subtitle) { throw new NotImplementedException(); }
        public static void Add(FlowLayoutPanel layout, Control control) { throw new NotImplementedException(); }
        public static TextBox Field(FlowLayoutPanel layout, string label, string name, bool password = false) { throw new NotImplementedException(); }
        public static Button Button(FlowLayoutPanel layout, string text, string name) { throw new NotImplementedException(); }
        public static Label Status(FlowLayoutPanel layout) { throw new NotImplementedException(); }
        public static LinkLabel Link(FlowLayoutPanel layout, string text) { throw new NotImplementedException(); }
        public static void ShowPassword(FlowLayoutPanel layout, TextBox password, TextBox confirmation) { throw new NotImplementedException(); }
    }

    public static class PermisoHelper
    {
        public static bool Asegurar(AppServices s, IWin32Window owner, string permiso, string accion) { throw new NotImplementedException(); }
    }
}
