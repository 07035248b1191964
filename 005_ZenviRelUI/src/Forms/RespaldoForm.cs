using System;
using System.Windows.Forms;

namespace ZenviRel.UI.Forms
{
    public class RespaldoForm : Form
    {
        public RespaldoForm(AppServices s)
        {
            throw new NotImplementedException();
        }
    }
}
