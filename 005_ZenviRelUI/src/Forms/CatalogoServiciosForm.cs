using System;
using System.Windows.Forms;
using ZenviRel.Core.Models;
using ZenviRel.Services;

namespace ZenviRel.UI.Forms
{
    public class CatalogoServiciosForm : Form
    {
        public CatalogoServiciosForm(CatalogoServiciosService servicios, bool administrar)
        {
            throw new NotImplementedException();
        }
        public ServicioCatalogo Seleccionado { get; private set; }
    }
}
