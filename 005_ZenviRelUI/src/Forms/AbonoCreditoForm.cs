using System;
using System.Windows.Forms;
using ZenviRel.Core.Enums;

namespace ZenviRel.UI.Forms
{
    public class AbonoCreditoForm : Form
    {
        public AbonoCreditoForm(decimal saldo, Action<decimal, MetodoPago> registrar)
        {
            throw new NotImplementedException();
        }
    }
}
