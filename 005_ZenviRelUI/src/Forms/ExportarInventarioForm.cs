using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Forms
{
    public class ExportarInventarioForm : Form
    {
        public ExportarInventarioForm(AppServices s, List<Producto> productos, string criterios)
        {
            throw new NotImplementedException();
        }
    }
}
