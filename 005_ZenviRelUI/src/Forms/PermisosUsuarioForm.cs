using System;
using System.Windows.Forms;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Forms
{
    public class PermisosUsuarioForm : Form
    {
        public PermisosUsuarioForm(AppServices s, Usuario usuario)
        {
            throw new NotImplementedException();
        }
    }
}
