using System;
using System.Windows.Forms;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Forms
{
    public class MermaForm : Form
    {
        public MermaForm(AppServices s, Lote lote)
        {
            throw new NotImplementedException();
        }
    }
}
