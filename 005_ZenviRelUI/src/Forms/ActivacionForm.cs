using System;
using System.Windows.Forms;
using ZenviRel.Services;

namespace ZenviRel.UI.Forms
{
    public class ActivacionForm : Form
    {
        public ActivacionForm(LicenseService licencia)
        {
            throw new NotImplementedException();
        }
    }
}
