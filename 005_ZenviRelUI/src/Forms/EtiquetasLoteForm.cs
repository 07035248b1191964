using System;
using System.Windows.Forms;

namespace ZenviRel.UI.Forms
{
    public class EtiquetasLoteForm : Form
    {
        public EtiquetasLoteForm(AppServices s)
        {
            throw new NotImplementedException();
        }
    }
}
