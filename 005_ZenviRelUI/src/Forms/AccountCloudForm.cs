using System;
using System.Windows.Forms;

namespace ZenviRel.UI.Forms
{
    public class AccountCloudForm : Form
    {
        public AccountCloudForm(AppServices s, IWin32Window owner = null, string section = null)
        {
            throw new NotImplementedException();
        }
    }
}
