using System;
using System.Windows.Forms;

namespace ZenviRel.UI.Forms
{
    public class ProductoComunForm : Form
    {
        public ProductoComunForm()
        {
            throw new NotImplementedException();
        }
        public string Descripcion { get; private set; }
        public decimal Precio { get; private set; }
        public decimal Cantidad { get; private set; }
    }
}
