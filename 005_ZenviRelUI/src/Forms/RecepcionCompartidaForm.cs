using System;
using System.Windows.Forms;

namespace ZenviRel.UI.Forms
{
    public class RecepcionCompartidaForm : Form
    {
        public RecepcionCompartidaForm(AppServices s)
        {
            throw new NotImplementedException();
        }
        public bool CompraConfirmada { get; private set; }
    }
}
