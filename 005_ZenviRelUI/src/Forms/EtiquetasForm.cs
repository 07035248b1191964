using System;
using System.Windows.Forms;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Forms
{
    public class EtiquetasForm : Form
    {
        public EtiquetasForm(Producto producto)
        {
            throw new NotImplementedException();
        }
    }
}
