using System;
using System.Windows.Forms;

namespace ZenviRel.UI.Forms
{
    public class MermasForm : Form
    {
        public MermasForm(AppServices s)
        {
            throw new NotImplementedException();
        }
    }
}
