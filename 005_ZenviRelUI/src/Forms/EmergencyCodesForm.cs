using System;
using System.Windows.Forms;

namespace ZenviRel.UI.Forms
{
    public class EmergencyCodesForm : Form
    {
        public EmergencyCodesForm(string[] codes)
        {
            throw new NotImplementedException();
        }
    }
}
