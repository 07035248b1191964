using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Forms
{
    public class AjusteInventarioForm : Form
    {
        public AjusteInventarioForm(Producto producto, List<Lote> lotes, Action<Lote, decimal, string> aplicar)
        {
            throw new NotImplementedException();
        }
    }
}
