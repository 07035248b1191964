using System;
using System.Windows.Forms;

namespace ZenviRel.UI.Forms
{
    public class CentroSoporteForm : Form
    {
        public CentroSoporteForm(AppServices s)
        {
            throw new NotImplementedException();
        }
    }
}
