using System;
using System.Windows.Forms;

namespace ZenviRel.UI.Forms
{
    public class MovimientoCajaForm : Form
    {
        public MovimientoCajaForm(AppServices s)
        {
            throw new NotImplementedException();
        }
    }
}
