using System;
using System.Windows.Forms;
using ZenviRel.Core.Models;

namespace ZenviRel.UI.Forms
{
    public class CategoriasForm : Form
    {
        public CategoriasForm(AppServices s)
        {
            throw new NotImplementedException();
        }
        public Categoria CategoriaSeleccionada { get; private set; }
        public event EventHandler SeleccionCambiada;
    }
}
