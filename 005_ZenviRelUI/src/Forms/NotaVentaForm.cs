using System;
using System.Windows.Forms;

namespace ZenviRel.UI.Forms
{
    public class NotaVentaForm : Form
    {
        public static void Abrir(AppServices s, int ventaId, IWin32Window owner) { throw new NotImplementedException(); }
    }
}
