using System;
using System.Windows.Forms;

namespace ZenviRel.UI.Forms
{
    public class VerificadorPreciosForm : Form
    {
        public VerificadorPreciosForm(AppServices s)
        {
            throw new NotImplementedException();
        }
    }
}
