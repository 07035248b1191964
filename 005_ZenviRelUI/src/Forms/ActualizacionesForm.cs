using System;
using System.Windows.Forms;
using ZenviRel.Updates;

namespace ZenviRel.UI.Forms
{
    public class ActualizacionesForm : Form
    {
        public ActualizacionesForm(UpdateClient client, bool puedeActualizar)
        {
            throw new NotImplementedException();
        }
    }
}
