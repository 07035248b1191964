using System;
using System.Windows.Forms;

namespace ZenviRel.UI.Forms
{
    public class WhatsNewForm : Form
    {
        public WhatsNewForm()
        {
            throw new NotImplementedException();
        }
        public static void ShowOnce(bool primerInicio) { throw new NotImplementedException(); }
    }
}
