using System;
using System.Windows.Forms;

namespace ZenviRel.UI.Forms
{
    public class AperturaCajaForm : Form
    {
        public AperturaCajaForm(AppServices s)
        {
            throw new NotImplementedException();
        }
    }
}
